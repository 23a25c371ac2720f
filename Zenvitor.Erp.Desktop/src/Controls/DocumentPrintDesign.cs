/*
 * Defines the print layout model for a document, covering its positioned elements and item-table
 * columns, and a default layout built from a template's options. CreateDefault turns fixed
 * coordinates into fractions of the page and fills in texts with {{...}} placeholders. Validate
 * checks a whole design before it is used. It walks every element and then hands the column array
 * to ValidateColumns. Each check throws InvalidOperationException with a Portuguese message for
 * the user, and the first failure stops the check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// One positioned block of the layout; Bounds holds fractions of the page, which ValidBounds keeps
/// within 0..1.
/// </summary>
internal sealed record PrintElement(
    Guid Id, PrintElementKind Kind, string Name, PrintBounds Bounds)
{
    public string Text { get; init; } = "";
    public double FontPoints { get; init; } = 9;
    public string Color { get; init; } = "#152635";
    public bool Bold { get; init; }
    public TextAlignment Alignment { get; init; } = TextAlignment.Left;
    /// <summary>
    /// Selects which pages the element appears on; Validate only accepts declared enum members.
    /// </summary>
    public PrintElementPages Pages { get; init; } = PrintElementPages.First;
    public bool Visible { get; init; } = true;
    /// <summary>
    /// A null Style is left out of the JSON output and is also accepted by ValidStyle, so elements
    /// without styling stay valid.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PrintElementStyle? Style { get; init; }
}

/// <summary>
/// Weight is a relative width, not an absolute one; ValidateColumns keeps it between 1 and 100.
/// </summary>
internal sealed record PrintDesignColumn(
    PrintLineField Field, string Name, double Weight, TextAlignment Alignment,
    bool Visible = true);

internal sealed partial record DocumentPrintDesign(
    PrintElement[] Elements, PrintDesignColumn[] Columns)
{
    /// <summary>
    /// Raw logo bytes, capped at 512 KB by Validate.
    /// </summary>
    public byte[]? LogoPng { get; init; }

    /// <summary>
    /// Builds the stock layout of thirteen elements. Each element gets a fresh Guid, so a new
    /// default always passes the uniqueness check in Validate.
    /// </summary>
    public static DocumentPrintDesign CreateDefault(DocumentPrintTemplate model)
    {
        // Maps coordinates on an 803 by 1194 area whose top-left corner sits at (45, 39) into
        // fractions. For example, Position(45, 411, 803, 364) gives X 0, Y 372/1194 ≈ 0.312, width
        // 1 and height ≈ 0.305. The footer's Position(45, 1203, 803, 30) ends exactly at Bottom 1.
        PrintBounds Position(double x, double y, double width, double height) =>
            new((x - 45) / 803, (y - 39) / 1194, width / 803, height / 1194);
        // Passed into several styles below; A5 paper gets the smaller value, 7 instead of 11.
        var rounding = model.Paper == DocumentPaper.A5 ? 7d : 11d;
        // Adds one more line to the entity block only when the template asks for a reference.
        var reference = model.ShowReference
            ? "\nReferência: {{documento.referencia}}" : "";
        // Elements built with Text(...) are copied with `with` to add a Style or visibility; the
        // copy keeps the same Id.
        var elements = new[]
        {
            Text("Faixa superior", Position(45, 39, 803, 8), "", 8,
                pages: PrintElementPages.Every, color: "#1C2638") with
            {
                Style = new PrintElementStyle("#BB1748", null, 0, 4, false, false,
                    null, null, false, false, false, false)
            },
            new PrintElement(Guid.NewGuid(), PrintElementKind.Logo, "Logótipo",
                Position(45, 73, 308, 66))
            {
                Text = "{{empresa.nome}}",
                FontPoints = model.Paper == DocumentPaper.A5 ? 13 : 17,
                Bold = true,
                Style = new PrintElementStyle(null, null, 0, 0, false, false,
                    null, null, false, false, false, true)
            },
            Text("Dados da empresa", Position(45, 146, 460, 99),
                "{{empresa.nome}}\n{{empresa.morada}}\n{{empresa.contacto}}\n{{empresa.email}}",
                8, pages: PrintElementPages.First, color: "#1C2638") with
            {
                Style = new PrintElementStyle(null, null, 0, 0, false, false,
                    null, null, false, false, true, true)
            },
            Text("Identificação do documento", Position(526, 73, 322, 135),
                "DOCUMENTO\n{{documento.codigo}} {{documento.numero}}\nEmissão: {{documento.data}}\nVencimento: {{documento.vencimento}}",
                9, true, pages: PrintElementPages.First, color: "#1C2638") with
            {
                Style = new PrintElementStyle("#F5F7FA", "#BB1748", rounding, 7, true, false,
                    null, null, false, false, true, true)
            },
            Text("Título da entidade", Position(45, 250, 803, 26),
                "{{entidade.titulo}}", 8, true, pages: PrintElementPages.First,
                color: "#BB1748"),
            Text("Dados da entidade", Position(45, 279, 803, 111),
                "{{entidade.rotulo}}: {{entidade.nome}}\nMorada: {{entidade.morada}}\nNIF: {{entidade.nif}}" + reference,
                8, pages: PrintElementPages.First, color: "#1C2638") with
            {
                Style = new PrintElementStyle("#F5F7FA", "#D7E1ED", rounding, 7, false, false,
                    null, null, false, false, true, true)
            },
            new PrintElement(Guid.NewGuid(), PrintElementKind.Items,
                "Tabela de artigos", Position(45, 411, 803, 364))
            {
                Color = "#1C2638", FontPoints = 8, Pages = PrintElementPages.Every,
                Style = new PrintElementStyle(null, null, 0, 0, false, false,
                    "#1C2638", "#FFFFFF", false, true, false, false)
            },
            new PrintElement(Guid.NewGuid(), PrintElementKind.TaxSummary,
                "Resumo de IVA", Position(45, 799, 485, 141))
            {
                Color = "#1C2638", FontPoints = 7.5, Pages = PrintElementPages.Last,
                Style = new PrintElementStyle(null, "#D7E1ED", 0, 6, false, false,
                    "#EFF3F8", "#1C2638", true, false, false, false)
            },
            Text("Totais", Position(562, 799, 286, 141),
                "Subtotal: {{subtotal.moeda}}\nIVA: {{imposto.moeda}}\nTotal: {{total.moeda}}",
                9.5, true, TextAlignment.Right, PrintElementPages.Last,
                "#FFFFFF") with
            {
                Style = new PrintElementStyle("#1C2638", null, rounding, 7, false, true,
                    null, null, false, false, false, true)
            },
            Text("Valor por extenso", Position(45, 946, 803, 54),
                "Valor por extenso: {{total.extenso}}", 8,
                pages: PrintElementPages.Last, color: "#1C2638") with
            {
                Style = new PrintElementStyle("#FFF7EC", "#F7C58B", rounding, 6, false, false,
                    null, null, false, false, true, true)
            },
            Text("Observações", Position(45, 1018, 803, 82),
                "OBSERVAÇÕES\n{{documento.observacoes}}", 8,
                pages: PrintElementPages.Last, color: "#465970") with
            {
                Visible = model.ShowNotes
            },
            Text("Rodapé", Position(45, 1108, 803, 83),
                "{{documento.rodape}}\n{{modelo.rodape}}", 8,
                pages: PrintElementPages.Last, color: "#1C2638") with
            {
                Style = new PrintElementStyle("#F5F7FA", "#D7E1ED", rounding, 6, false, false,
                    null, null, false, false, true, false)
            },
            Text("Paginação", Position(45, 1203, 803, 30), "Página {{pagina}} de {{paginas}}", 7,
                align: TextAlignment.Center, pages: PrintElementPages.Every, color: "#697D95")
        };
        // The template's ShowCode option decides whether the code column starts out visible.
        return new DocumentPrintDesign(elements, DefaultColumns(model.ShowCode));
    }

    /// <summary>
    /// Eleven columns, the most that ValidateColumns allows. With showCode true, the eight visible
    /// weights add up to 100; lot, discount value and tax value start hidden.
    /// </summary>
    public static PrintDesignColumn[] DefaultColumns(bool showCode) =>
    [
        new(PrintLineField.Code, "Código", 10, TextAlignment.Left, showCode),
        new(PrintLineField.Description, "Descrição", 32, TextAlignment.Left),
        new(PrintLineField.Quantity, "Qtd.", 8, TextAlignment.Right),
        new(PrintLineField.Unit, "Un.", 7, TextAlignment.Center),
        new(PrintLineField.UnitPrice, "Preço s/ IVA", 14, TextAlignment.Right),
        new(PrintLineField.DiscountRate, "Desc.", 8, TextAlignment.Right),
        new(PrintLineField.TaxRate, "IVA", 7, TextAlignment.Right),
        new(PrintLineField.Total, "Total", 14, TextAlignment.Right),
        new(PrintLineField.Lot, "Lote", 12, TextAlignment.Left, false),
        new(PrintLineField.Discount, "Valor desconto", 12, TextAlignment.Right, false),
        new(PrintLineField.Tax, "Valor IVA", 12, TextAlignment.Right, false)
    ];

    /// <summary>
    /// Smallest allowed height as a fraction of the page; ValidBounds enforces it.
    /// </summary>
    internal const double MinimumElementHeight = 0.006;

    /// <summary>
    /// Needs a fully built design; it throws on the first rule broken instead of collecting every
    /// error.
    /// </summary>
    public void Validate()
    {
        // Allows 1 to 48 elements; the logo may be absent or at most 512 * 1024 bytes.
        if (Elements == null || Elements.Length is < 1 or > 48 ||
            LogoPng is { Length: > 512 * 1024 })
            throw new InvalidOperationException(
                "O desenho admite até 48 elementos e um logótipo de até 512 KB.");
        // Collects Ids as it goes, so a repeated Id makes Add return false and fails the element.
        var identifiers = new HashSet<Guid>();
        foreach (var element in Elements)
        {
            // Enum.IsDefined rejects numeric values that are not declared members. Text may be
            // empty but not null and at most 1200 characters, and FontPoints must be a finite
            // number from 6 to 28.
            if (element == null || element.Id == Guid.Empty ||
                !identifiers.Add(element.Id) ||
                !Enum.IsDefined(element.Kind) || !Enum.IsDefined(element.Pages) ||
                !ValidAlignment(element.Alignment) || string.IsNullOrWhiteSpace(element.Name) ||
                element.Name.Length > 60 || element.Text is null or { Length: > 1200 } ||
                !double.IsFinite(element.FontPoints) ||
                element.FontPoints is < 6 or > 28 ||
                element.Color is null || !HexColor().IsMatch(element.Color) ||
                !ValidBounds(element.Bounds) || !ValidStyle(element.Style))
            {
                throw new InvalidOperationException(
                    "Verifique o nome, a cor, o tamanho e a posição dos elementos do desenho.");
            }
        }
        // The first count demands exactly one visible table on every page. The second forbids any
        // further Items element, even a hidden one or one shown on other pages.
        if (Elements.Count(element => element.Kind == PrintElementKind.Items &&
                element.Visible && element.Pages == PrintElementPages.Every) != 1 ||
            Elements.Count(element => element.Kind == PrintElementKind.Items) != 1)
            throw new InvalidOperationException(
                "O desenho deve conter uma tabela de itens visível em todas as páginas.");
        ValidateColumns(Columns);
    }

    /// <summary>
    /// Public so a column set can be checked apart from a full design.
    /// </summary>
    public static void ValidateColumns(PrintDesignColumn[]? columns)
    {
        // Null, empty or more than eleven columns are all rejected.
        if (columns == null || columns.Length is < 1 or > 11)
            throw new InvalidOperationException(
                "A tabela de itens admite de 1 a 11 colunas.");
        var fields = new HashSet<PrintLineField>();
        foreach (var column in columns)
        {
            // The field set makes each PrintLineField usable once; names are 1 to 24 non-blank
            // characters.
            if (column == null || !Enum.IsDefined(column.Field) ||
                !fields.Add(column.Field) || !ValidAlignment(column.Alignment) ||
                string.IsNullOrWhiteSpace(column.Name) || column.Name.Length > 24 ||
                !double.IsFinite(column.Weight) ||
                column.Weight is < 1 or > 100)
                throw new InvalidOperationException(
                    "Indique títulos com até 24 caracteres e larguras relativas entre 1 e 100 para as colunas.");
        }
        // Runs after the per-column loop, so hidden columns still have to be well formed.
        if (!columns.Any(column => column.Visible))
            throw new InvalidOperationException(
                "Deixe pelo menos uma coluna visível na tabela de itens.");
    }

    /// <summary>
    /// Width must be at least 0.025 and height at least MinimumElementHeight. The 1.0000001 limit
    /// lets floating-point rounding of a full-width or full-height element pass. For example, X 0
    /// with Width 1 gives Right 1.
    /// </summary>
    private static bool ValidBounds(PrintBounds rect) =>
        double.IsFinite(rect.X) && double.IsFinite(rect.Y) &&
        double.IsFinite(rect.Width) && double.IsFinite(rect.Height) &&
        rect.X >= 0 && rect.Y >= 0 && rect.Width >= 0.025 &&
        rect.Height >= MinimumElementHeight &&
        rect.Right <= 1.0000001 && rect.Bottom <= 1.0000001;

    private static bool ValidAlignment(TextAlignment alignment) =>
        alignment is TextAlignment.Left or TextAlignment.Center or TextAlignment.Right;

    /// <summary>
    /// Each of the four colours may be null; Padding is limited to 0..36 and Radius to 0..24, and
    /// NaN or infinity fails both.
    /// </summary>
    private static bool ValidStyle(PrintElementStyle? style) => style is null ||
        ValidColor(style.Fill) && ValidColor(style.Border) &&
        ValidColor(style.HeaderFill) && ValidColor(style.HeaderText) &&
        double.IsFinite(style.Padding) && style.Padding is >= 0 and <= 36 &&
        double.IsFinite(style.Radius) && style.Radius is >= 0 and <= 24;

    private static bool ValidColor(string? color) =>
        color == null || HexColor().IsMatch(color);

    /// <summary>
    /// \A and \z anchor the whole string, so "#1C2638" followed by a newline is rejected, where $
    /// would accept it.
    /// </summary>
    [GeneratedRegex(@"\A#[0-9a-fA-F]{6}\z", RegexOptions.CultureInvariant)]
    private static partial Regex HexColor();

    /// <summary>
    /// Shortcut for Text-kind elements; unless overridden, they appear on the first page,
    /// left-aligned, in #1C2638.
    /// </summary>
    internal static PrintElement Text(
        string name, PrintBounds position, string value, double font,
        bool bold = false, TextAlignment align = TextAlignment.Left,
        PrintElementPages pages = PrintElementPages.First, string color = "#1C2638") =>
        new(Guid.NewGuid(), PrintElementKind.Text, name, position)
        { Text = value, FontPoints = font, Bold = bold, Color = color,
            Alignment = align, Pages = pages };
}
