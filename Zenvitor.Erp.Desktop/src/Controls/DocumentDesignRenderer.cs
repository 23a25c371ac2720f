/*
 * Renders a commercial document onto WPF fixed pages by placing each print-template element inside
 * a body area that sits below a status strip. Each element's bounds are fractions of that body
 * area. CreatePages validates the template, sizes the item columns, and formats line cells and tax
 * figures, taking amounts from the draft preview or from stored totals. Paginate then splits the
 * item rows into one table panel per page. For each page, a dictionary of token values fills the
 * `{{token}}` placeholders in element text, and elements limited to the first or last page are
 * filtered out. Render collects every page into a FixedDocument, while FirstPage builds the
 * editing view and keeps only the first page.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>Renders a document through the design of its print template onto fixed pages.</summary>
internal static partial class DocumentDesignRenderer
{
    /// <summary>
    /// 96 DIPs per inch divided by 25.4 mm per inch gives about 3.78 DIPs per millimetre, so a 10
    /// mm margin becomes about 37.8 DIPs.
    /// </summary>
    internal const double DipsPerMillimetre = 96.0 / 25.4;
    /// <summary>
    /// Height of the strip reserved above the body area, where CreatePages draws the status text.
    /// </summary>
    private const double StatusHeight = 22;
    /// <summary>
    /// Cell padding applied on every side. PrefixThatFits subtracts it twice from the width and
    /// adds it twice to the height, so its measurements match GridRow cells.
    /// </summary>
    private const double CellPadding = 3;

    /// <summary>
    /// A template placeholder: Token is the key looked up in the per-page values dictionary in
    /// CreatePages, and Label is its display text.
    /// </summary>
    internal sealed record Variable(string Label, string Token)
    {
        /// <summary>
        /// Wraps the token in the double braces that TokenPattern matches, so "total" becomes
        /// "{{total}}".
        /// </summary>
        public string Placeholder => "{{" + Token + "}}";
    }

    /// <summary>
    /// Placeholders offered for templates. CreatePages also fills keys not listed here, such as
    /// empresa.contacto, entidade.titulo and the .moeda variants, and these still expand when typed
    /// by hand.
    /// </summary>
    internal static IReadOnlyList<Variable> Variables { get; } =
    [
        new("Nome da empresa", "empresa.nome"),
        new("Morada da empresa", "empresa.morada"),
        new("NIF da empresa", "empresa.nif"),
        new("Telefone da empresa", "empresa.telefone"),
        new("E-mail da empresa", "empresa.email"),
        new("Tipo de documento", "documento.tipo"),
        new("Código do tipo", "documento.codigo"),
        new("Número", "documento.numero"),
        new("Data", "documento.data"),
        new("Vencimento", "documento.vencimento"),
        new("Moeda", "documento.moeda"),
        new("Referência externa", "documento.referencia"),
        new("Observações", "documento.observacoes"),
        new("Entidade", "entidade.nome"),
        new("NIF da entidade", "entidade.nif"),
        new("Morada", "entidade.morada"),
        new("Telefone", "entidade.telefone"),
        new("E-mail", "entidade.email"),
        new("Morada de origem", "entrega.origem"),
        new("Morada de destino", "entrega.destino"),
        new("Data de entrega", "entrega.data"),
        new("Subtotal do rascunho", "subtotal"),
        new("Imposto", "imposto"),
        new("Desconto", "desconto"),
        new("Valor por extenso", "total.extenso"),
        new("Total", "total"),
        new("Texto do rodapé do modelo", "modelo.rodape"),
        new("Página", "pagina"),
        new("Número de páginas", "paginas")
    ];

    /// <summary>
    /// The body is the page minus its margins, minus the status strip at the top. The margins come
    /// from devicePadding when it is given; otherwise MarginMm is converted to DIPs and applied on
    /// all four sides. For example, on A4 (793.7 DIPs wide) with a 10 mm margin, left is 37.8,
    /// width is 718.1 and top is 37.8 + 22 = 59.8.
    /// </summary>
    public static Rect BodyArea(DocumentPrintTemplate model, Size page, Thickness? devicePadding = null)
    {
        Thickness margin = devicePadding ?? new(model.MarginMm * DipsPerMillimetre);
        return new(
            margin.Left,
            margin.Top + StatusHeight,
            page.Width - margin.Left - margin.Right,
            page.Height - margin.Top - margin.Bottom - StatusHeight);
    }

    /// <summary>
    /// Maps fractional bounds to an absolute rectangle. For example, with an area at (40,60) of
    /// size 700×1000, a position of X .5, Y .1, W .25, H .05 gives (390,160) with size 175×50.
    /// </summary>
    public static Rect Place(Rect area, PrintBounds position) => new(
        area.X + position.X * area.Width,
        area.Y + position.Y * area.Height,
        position.Width * area.Width,
        position.Height * area.Height);

    /// <summary>
    /// Exceptions from template validation, column sizing, pagination and logo decoding all
    /// propagate to the caller.
    /// </summary>
    public static FixedDocument Render(
        CommercialDocument document,
        DocumentPrintTemplate model,
        string company,
        int moneyDecimals,
        Thickness? devicePadding,
        Size? printedPage,
        DocumentPrintDetails details)
    {
        // The printer's printed page size wins over the size derived from the template.
        Size size = printedPage ?? DocumentPrinting.SizeFor(model);
        FixedDocument output = new() { DocumentPaginator = { PageSize = size } };
        // Pages are produced lazily by the iterator and added in page order.
        foreach (FixedPage page in CreatePages(document, model, company, moneyDecimals, devicePadding, size, details))
        {
            output.Pages.Add(new PageContent { Child = page });
        }
        return output;
    }

    /// <summary>
    /// Editing mode draws every visible element whatever its page restriction, and uses example
    /// details with no device padding. First stops after one page, but all rows have already been
    /// paginated, so pagination errors still surface.
    /// </summary>
    public static FixedPage FirstPage(CommercialDocument document, DocumentPrintTemplate model, string company, int moneyDecimals)
        => CreatePages(document, model, company, moneyDecimals, null, DocumentPrinting.SizeFor(model), DocumentPrintDetails.Example, true).First();

    /// <summary>
    /// Both null and DateTime.MinValue give an empty string, so unset dates leave their
    /// placeholders blank.
    /// </summary>
    internal static string Date(DateTime? value) =>
        value is { } date && date != DateTime.MinValue
            ? date.ToString("dd/MM/yyyy", OperationsUi.Culture)
            : "";

    /// <summary>
    /// Shows up to two decimals with trailing zeros dropped, so 23 becomes "23%" and 14.5 keeps one
    /// decimal. A null rate gives an em dash.
    /// </summary>
    internal static string Percent(decimal? rate) =>
        rate.HasValue ? rate.Value.ToString("0.##", OperationsUi.Culture) + "%" : "—";

    /// <summary>
    /// Provides the label for a tax group, with separate text when the rate is unknown.
    /// </summary>
    internal static string TaxRate(decimal? rate) =>
        rate.HasValue ? "IVA " + Percent(rate) : "Taxa não indicada";

    /// <summary>
    /// Iterator: none of this body runs until the caller starts enumerating.
    /// </summary>
    private static IEnumerable<FixedPage> CreatePages(
        CommercialDocument document,
        DocumentPrintTemplate model,
        string company,
        int moneyDecimals,
        Thickness? padding,
        Size size,
        DocumentPrintDetails details,
        bool editing = false)
    {
        model.Validate();
        DocumentPrintDesign design = model.Design;
        Rect body = BodyArea(model, size, padding);
        // Single requires the design to hold exactly one Items element; otherwise it throws.
        PrintElement items = design.Elements.Single(element => element.Kind == PrintElementKind.Items);
        Rect itemArea = Place(body, items.Bounds);
        // A unit-price column that still has its default name is relabelled when prices include
        // tax. The `with` expression leaves the template's own column unchanged.
        PrintDesignColumn[] visibleColumns = design.Columns.Where(column => column.Visible).Select(column =>
            document.Header.PricesIncludeTax && column.Field == PrintLineField.UnitPrice && column.Name == "Preço s/ IVA"
                ? column with { Name = "Preço c/ IVA" }
                : column).ToArray();
        double weight = visibleColumns.Sum(column => column.Weight);
        // Widths are proportional to column weight: weights 1 and 3 across 400 DIPs give 100 and
        // 300.
        double[] widths = visibleColumns.Select(column => column.Weight / weight * itemArea.Width).ToArray();
        // A column narrower than 16 DIPs stops the render with a message to the user.
        if (widths.Any(width => width < 16))
        {
            throw new InvalidOperationException("Aumente a largura da tabela ou distribua melhor a largura das colunas.");
        }

        // Removed lines are excluded from both the table and the tax groups.
        DocumentLine[] lines = document.Lines.Where(line => !line.IsRemoved).ToArray();
        bool draft = document.Key.Storage == DocumentStorageKind.Draft;
        // The lookup is keyed by line Key and is null for stored documents or when no preview
        // exists. In that case the preview-based amounts are null and print as a dash.
        ILookup<Guid, DocumentLinePreview>? previewLines = draft ? document.Preview?.Lines.ToLookup(line => line.Key) : null;
        DocumentHeader header = document.Header;
        // AOA and AKZ are printed as Kz; any other code prints as it stands.
        string currency = header.CurrencyCode is "AOA" or "AKZ" ? "Kz" : header.CurrencyCode;

        DocumentLinePreview? PreviewLine(DocumentLine line) => previewLines?[line.Key].FirstOrDefault();
        decimal? LineTax(DocumentLine line) => draft ? PreviewLine(line)?.Tax : line.StoredTaxAmount;
        // The base amount exists only in the preview, so for stored documents the base column of
        // the tax rows shows a dash.
        decimal? LineBase(DocumentLine line) => PreviewLine(line)?.Base;
        decimal? LineTotal(DocumentLine line) => draft ? PreviewLine(line)?.Total : line.StoredLineTotal;
        // Uses N format with the decimal count clamped into 0–28; with moneyDecimals 2, 1234.5
        // prints grouped with two decimals.
        string Format(decimal? amount) => amount.HasValue
            ? amount.Value.ToString($"N{Math.Clamp(moneyDecimals, 0, 28)}", OperationsUi.Culture)
            : "—";
        // TrimEnd removes the trailing space left when the currency text is empty.
        string Money(decimal? amount) => amount.HasValue ? (Format(amount) + " " + currency).TrimEnd() : Format(amount);
        // Table cells carry the currency only when the Items element's style asks for it.
        string TableMoney(decimal? amount) => items.Style?.CurrencySuffix == true ? Money(amount) : Format(amount);
        // Only drafts have a net amount, so for stored documents the subtotal placeholders print a
        // dash.
        decimal? net = draft ? document.Preview?.Net : null;
        decimal? tax = draft ? document.Preview?.Tax : document.StoredTotals?.Tax;
        decimal? total = draft ? document.Preview?.Total : document.StoredTotals?.Total;
        // Only item lines with a known tax amount enter the tax groups.
        bool Taxed(DocumentLine line) => LineTax(line).HasValue && line.Kind == DocumentLineKind.Item;
        string TaxGroup(IGrouping<decimal?, DocumentLine> group) =>
            $"{DocumentDesignRenderer.TaxRate(group.Key)}: {Format(group.Sum(LineTax))}";
        // The base and total columns are summed only when every line in the group has a value;
        // otherwise they print a dash.
        string[] TaxRow(IGrouping<decimal?, DocumentLine> group)
        {
            decimal?[] bases = group.Select(line => LineBase(line)).ToArray();
            decimal?[] totals = group.Select(line => LineTotal(line)).ToArray();
            return
            [
                DocumentDesignRenderer.TaxRate(group.Key),
                Money(bases.All(amount => amount.HasValue) ? bases.Sum() : null),
                Money(group.Sum(LineTax)),
                Money(totals.All(amount => amount.HasValue) ? totals.Sum() : null)
            ];
        }

        // Each visible column's field selects the cell text, and an unrecognised field gives an
        // empty cell.
        string Cell(DocumentLine line, PrintDesignColumn column) => column.Field switch
        {
            PrintLineField.Code => line.Code,
            PrintLineField.Description => line.Description,
            PrintLineField.Quantity => line.Quantity.ToString("N3", OperationsUi.Culture),
            PrintLineField.Unit => line.Unit,
            PrintLineField.UnitPrice => TableMoney(line.UnitPrice),
            PrintLineField.Lot => line.Lot,
            PrintLineField.Discount => Format(draft ? previewLines?[line.Key].FirstOrDefault()?.LineDiscount : line.StoredDiscountAmount),
            PrintLineField.DiscountRate => DocumentDesignRenderer.Percent(line.DiscountPercent),
            PrintLineField.TaxRate => DocumentDesignRenderer.Percent(line.PreviewTaxRate),
            PrintLineField.Tax => Format(LineTax(line)),
            PrintLineField.Total => TableMoney(LineTotal(line)),
            _ => ""
        };

        // Groups are ordered by ascending rate, and a null rate sorts first.
        IGrouping<decimal?, DocumentLine>[] taxGroups = lines.Where(Taxed).GroupBy(line => line.PreviewTaxRate).OrderBy(group => group.Key).ToArray();
        // Produces one line per rate, then a closing line with the document's total tax.
        string taxText = string.Join("\n", taxGroups.Select(TaxGroup).Append(string.Concat("Total imposto: ", Format(tax))));
        string[][] taxRows = taxGroups.Select(TaxRow).ToArray();
        // With no groups, a single fallback row still shows the total tax, with a dash for base
        // and total.
        if (taxRows.Length == 0)
        {
            taxRows = [["IVA", Format(null), Money(tax), Format(null)]];
        }
        // All rows are paginated before any page is built, so the page count is known for the
        // "paginas" token and for last-page elements.
        var pages = Paginate(lines.Select(line => visibleColumns.Select(column => Cell(line, column)).ToArray()), visibleColumns, widths, items, itemArea, model.Monochrome);
        // The logo is decoded once and shared by all pages.
        ImageSource? logo = ReadLogo(design.LogoPng);

        for (int index = 0; index < pages.Count; index++)
        {
            FixedPage page = new() { Width = size.Width, Height = size.Height, Background = Brushes.White };
            string status = draft ? "RASCUNHO — SEM VALOR FISCAL" : "CONSULTA DO REGISTO HISTÓRICO";
            if (header.IsVoided)
            {
                status += " · ANULADO";
            }
            Add(page, new TextBlock { Text = status, FontWeight = FontWeights.SemiBold, FontSize = 10, Foreground = Brushes.Black },
                new Rect(body.X, body.Y - StatusHeight, body.Width, StatusHeight));
            // Trim keeps a missing type code or number from leaving stray spaces.
            string reference = string.Concat(header.TypeCode, " ", header.Number).Trim();
            // For purchases that name a commercial entity, the entity fields switch to the
            // commercial name, tax id, address, phone and email.
            bool thirdPartyIssuer = details is { IsPurchase: true } && !string.IsNullOrWhiteSpace(header.CommercialEntityName);
            string entityLabel = details is { IsPurchase: true } ? "Fornecedor" : "Cliente";
            // Only the non-empty parts are joined with a middle dot, so a missing phone leaves
            // just the tax id.
            string sellerContact = string.Join(" · ", new[]
            {
                string.IsNullOrWhiteSpace(details?.Issuer?.TaxId) ? "" : "NIF: " + details.Issuer.TaxId,
                string.IsNullOrWhiteSpace(details?.Issuer?.Telephone) ? "" : "Tel: " + details.Issuer.Telephone
            }.Where(value => value.Length > 0));
            // The values are rebuilt for each page because the page number changes. Ordinal
            // comparison makes tokens case-sensitive. For empresa.nome the template heading comes
            // first, then the company argument, then a fixed fallback.
            Dictionary<string, string> values = new(StringComparer.Ordinal)
            {
                ["empresa.nome"] = string.IsNullOrWhiteSpace(model.Heading)
                    ? (string.IsNullOrWhiteSpace(company) ? "Zenvitor ERP" : company)
                    : model.Heading,
                ["empresa.morada"] = details?.Issuer?.Address ?? "",
                ["empresa.nif"] = details?.Issuer?.TaxId ?? "",
                ["empresa.telefone"] = details?.Issuer?.Telephone ?? "",
                ["empresa.email"] = details?.Issuer?.Email ?? "",
                ["empresa.contacto"] = sellerContact,
                ["documento.tipo"] = header.TypeName,
                ["documento.codigo"] = header.TypeCode,
                ["documento.numero"] = header.Number,
                ["documento.data"] = Date(header.Date),
                ["documento.vencimento"] = Date(header.DueDate),
                ["documento.moeda"] = header.CurrencyCode,
                ["documento.referencia"] = header.ExternalReference,
                ["documento.observacoes"] = header.Notes,
                ["documento.rodape"] = (draft ? "Rascunho · " : "Consulta do documento · ") + reference,
                ["entidade.titulo"] = "DADOS DO " + entityLabel.ToUpperInvariant(),
                ["entidade.rotulo"] = entityLabel,
                ["entidade.nome"] = thirdPartyIssuer ? header.CommercialEntityName : header.EntityName,
                ["entidade.nif"] = thirdPartyIssuer ? header.CommercialEntityTaxId : header.EntityTaxId,
                ["entidade.morada"] = thirdPartyIssuer ? header.CommercialAddress : header.Address,
                ["entidade.telefone"] = thirdPartyIssuer ? header.CommercialPhone : header.Phone,
                ["entidade.email"] = thirdPartyIssuer ? header.CommercialEmail : header.Email,
                ["entrega.origem"] = header.OriginAddress,
                ["entrega.destino"] = header.DeliveryAddress,
                ["entrega.data"] = Date(header.DeliveryDate),
                ["subtotal"] = Format(net),
                ["imposto"] = Format(tax),
                ["desconto"] = Format(draft ? document.Preview?.Discount : document.StoredTotals?.Discount),
                ["total"] = Format(total),
                ["modelo.rodape"] = model.Footer,
                ["subtotal.moeda"] = Money(net),
                ["imposto.moeda"] = Money(tax),
                ["total.moeda"] = Money(total),
                ["total.extenso"] = DocumentPrintAmountWords.Format(total, header.CurrencyCode),
                ["pagina"] = (index + 1).ToString(OperationsUi.Culture),
                ["paginas"] = pages.Count.ToString(OperationsUi.Culture)
            };

            // An element is drawn when it is visible and either editing is on, it applies to every
            // page, or it matches the first or last page.
            foreach (PrintElement element in design.Elements.Where(element =>
                element.Visible &&
                (editing || element.Pages == PrintElementPages.Every ||
                 (element.Pages == PrintElementPages.First && index == 0) ||
                 (element.Pages == PrintElementPages.Last && index == pages.Count - 1))))
            {
                Rect rect = Place(body, element.Bounds);
                string value = ExpandText(element, values);
                // The Items element takes this page's table. A logo shows the decoded image, or
                // else its text when that is non-empty. The tax summary is a table or plain text
                // depending on its style. Empty text is skipped when the style omits empty fields.
                FrameworkElement? child = element.Kind switch
                {
                    PrintElementKind.Items => pages[index],
                    PrintElementKind.Logo when logo is not null => new Image { Source = logo, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left },
                    PrintElementKind.Logo => string.IsNullOrWhiteSpace(value) ? null : CreateText(value, element, rect, model.Monochrome),
                    PrintElementKind.TaxSummary when element.Style?.TaxTable == true => CreateTaxTable(element, taxRows, rect, model.Monochrome),
                    PrintElementKind.TaxSummary => TextBlockFor(taxText, element, model.Monochrome),
                    _ when element.Style?.OmitEmptyFields == true && value.Length == 0 => null,
                    _ => CreateText(value, element, rect, model.Monochrome)
                };
                // A null child means nothing is drawn for this element on this page.
                if (child is not null)
                {
                    Add(page, child, rect);
                }
            }
            yield return page;
        }
    }

    /// <summary>
    /// An unknown token keeps its own placeholder text. With OmitEmptyFields, a line is dropped
    /// only when it contains tokens and every one of them resolves to blank. For example, "NIF:
    /// {{entidade.nif}}" disappears when the tax id is empty, while lines without tokens stay.
    /// </summary>
    private static string ExpandText(PrintElement element, IReadOnlyDictionary<string, string> values)
    {
        Regex tokens = TokenPattern();
        if (element.Style?.OmitEmptyFields != true)
        {
            return expand(element.Text);
        }

        return string.Join("\n", element.Text.Split('\n')
            .Where(line => tokens.Matches(line).Count == 0 ||
                tokens.Matches(line).Any(field => !string.IsNullOrWhiteSpace(values.GetValueOrDefault(field.Groups[1].Value, field.Value))))
            .Select(expand)).Trim();

        string expand(string line) => tokens.Replace(
            line,
            match => values.GetValueOrDefault(match.Groups[1].Value, match.Value));
    }

    /// <summary>
    /// With FitText, the text width is fixed to the area minus padding and border. The DownOnly
    /// Viewbox then shrinks text that is too tall uniformly rather than letting it clip, and
    /// smaller text keeps its size.
    /// </summary>
    private static FrameworkElement CreateText(string value, PrintElement element, Rect area, bool monochrome)
    {
        TextBlock text = TextBlockFor(value, element, monochrome);
        PrintElementStyle? style = element.Style;
        if (style?.FitText != true)
        {
            return Decorate(text, style, monochrome);
        }

        // Matches the borders set in Decorate: 5 for a left rule, or 1 on each side (2 in total)
        // for a full border.
        int borderWidth = style.LeftRule ? 5 : style.Border is null ? 0 : 2;
        text.Width = Math.Max(1, area.Width - 2 * style.Padding - borderWidth);
        Viewbox scale = new() { Child = text, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        scale.HorizontalAlignment = element.Alignment switch
        {
            TextAlignment.Center => HorizontalAlignment.Center,
            TextAlignment.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Left
        };
        scale.VerticalAlignment = VerticalAlignment.Top;
        return Decorate(scale, style, monochrome);
    }

    /// <summary>
    /// A null style returns the content unchanged. Otherwise the content is wrapped in a Border
    /// carrying fill, border colour, radius and padding.
    /// </summary>
    private static FrameworkElement Decorate(FrameworkElement content, PrintElementStyle? style, bool monochrome)
    {
        if (style is null)
        {
            return content;
        }

        if (style.CenterVertically)
        {
            content.VerticalAlignment = VerticalAlignment.Center;
        }

        Border border = new()
        {
            Background = Ink(style.Fill, monochrome),
            BorderBrush = Ink(style.Border, monochrome),
            BorderThickness = style.LeftRule ? new(5, 0, 0, 0) : new(style.Border is not null ? 1 : 0),
            CornerRadius = new(style.Radius),
            Padding = new(style.Padding),
            Child = content
        };
        return border;
    }

    /// <summary>
    /// Uses four fixed columns whose weights sum to 1, applied to the width minus 2 for the border.
    /// An area 302 wide gives 87, 72, 75 and 66. The table is then held to the area width and
    /// shrunk if it is too tall.
    /// </summary>
    private static FrameworkElement CreateTaxTable(PrintElement element, string?[][] rows, Rect area, bool monochrome)
    {
        string[] headings = ["Taxa / Motivo", "Base de incidência", "Valor imposto", "Total"];
        double[] widths = new[] { .29, .24, .25, .22 }.Select(weight => (area.Width - 2) * weight).ToArray();
        TextAlignment[] alignments = [TextAlignment.Left, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right];
        StackPanel stack = new();
        stack.Children.Add(GridRow(headings, widths, alignments, element, monochrome, true));
        foreach (string?[] cells in rows)
        {
            stack.Children.Add(GridRow(cells, widths, alignments, element, monochrome, false));
        }
        FrameworkElement table = Decorate(stack, element.Style, monochrome);
        table.Width = area.Width;
        return new Viewbox { Child = table, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, VerticalAlignment = VerticalAlignment.Top };
    }

    /// <summary>
    /// Each page is a StackPanel that begins with the heading row. Rows are added while they fit
    /// the remaining height. A row that does not fit on a page already holding rows starts a new
    /// page. A row too tall even for an empty page is split cell by cell, and its remainder
    /// continues on the following pages.
    /// </summary>
    private static List<StackPanel> Paginate(IEnumerable<string?[]> values, PrintDesignColumn[] columns, double[] widths, PrintElement element, Rect area, bool monochrome)
    {
        string?[] heading = [.. columns.Select(column => (string?)column.Name)];
        TextAlignment[] alignments = [.. columns.Select(column => column.Alignment)];
        List<StackPanel> pages = [];
        TextBlock sample = TextBlockFor("", element, monochrome);
        double headerHeight = Measure(GridRow(heading, widths, alignments, element, monochrome, true));
        double bodyHeight = area.Height - headerHeight;
        // The body must hold the heading plus at least one single-line row, with 1 DIP to spare.
        if (bodyHeight < Measure(GridRow([.. columns.Select(_ => (string?)"0")], widths, alignments, element, monochrome, false)) + 1)
        {
            throw new InvalidOperationException("Aumente a altura da tabela para caber o cabeçalho e pelo menos uma linha de itens.");
        }
        StackPanel? stack = null;
        double remaining = 0;

        void StartPage()
        {
            stack = new StackPanel();
            stack.Children.Add(GridRow(heading, widths, alignments, element, monochrome, true));
            pages.Add(stack);
            remaining = bodyHeight;
        }
        // The first page always exists, so a document with no lines still prints one page with an
        // empty table.
        StartPage();

        double Measure(FrameworkElement row)
        {
            // Measures at the area width with unlimited height, so the height returned is the
            // wrapped height.
            row.Measure(new(area.Width, double.PositiveInfinity));
            return row.DesiredSize.Height;
        }
        // Prefixes are sized against the full body height, which is what an empty page offers.
        string Prefix(string value, int column) => PrefixThatFits(value, widths[column], sample.FontSize, sample.FontWeight, bodyHeight);

        foreach (string?[] row in values)
        {
            string?[] pending = row;
            do
            {
                FrameworkElement full = GridRow(pending, widths, alignments, element, monochrome, false);
                double height = Measure(full);
                // The .001 tolerance absorbs rounding. A child count above 1 means the page holds
                // rows beyond its heading.
                if (height > remaining + .001 && stack!.Children.Count > 1)
                {
                    StartPage();
                }
                if (height <= remaining + .001)
                {
                    stack!.Children.Add(full);
                    remaining -= height;
                    break;
                }

                // Reached only on a fresh page, where even a full body height cannot take the row.
                string?[] part = [.. pending.Select(Prefix)];
                // If no cell can contribute a single text element, the loop could not make
                // progress, so the render stops.
                if (part.All(string.IsNullOrEmpty))
                {
                    throw new InvalidOperationException("Aumente a área da tabela para apresentar todos os itens.");
                }
                FrameworkElement chunk = GridRow(part, widths, alignments, element, monochrome, false);
                stack!.Children.Add(chunk);
                remaining -= Measure(chunk);
                // Each cell keeps what follows its printed prefix, and cells that were printed in
                // full become empty.
                pending = [.. pending.Select((value, column) => value[part[column].Length..])];
                if (pending.Any(value => value.Length > 0))
                {
                    StartPage();
                }
            } while (pending.Any(value => value.Length > 0));
        }

        return pages;
    }

    /// <summary>
    /// Builds one fixed-width column per cell. Heading rows get the style's header fill (or a light
    /// default) and semi-bold header text. Each cell has a bottom rule, grey for headings and
    /// lighter for body rows.
    /// </summary>
    private static Grid GridRow(string?[] cells, double[] widths, TextAlignment[] alignments, PrintElement element, bool monochrome, bool heading)
    {
        Grid grid = new();
        if (heading)
        {
            grid.Background = Ink(element.Style?.HeaderFill, monochrome) ?? (monochrome ? Brushes.WhiteSmoke : OperationsUi.Brush("#EEF3F8"));
        }

        for (int column = 0; column < cells.Length; column++)
        {
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(widths[column]) });
            TextBlock text = TextBlockFor(cells[column], element, monochrome);
            text.TextAlignment = alignments[column];
            if (heading)
            {
                text.FontWeight = FontWeights.SemiBold;
                text.Foreground = Ink(element.Style?.HeaderText, monochrome) ?? text.Foreground;
            }
            Border cell = new()
            {
                Padding = new Thickness(CellPadding),
                BorderBrush = heading ? Brushes.Gray : Brushes.Gainsboro,
                BorderThickness = new(0, 0, 0, 1),
                Child = text
            };
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// A null input returns null so callers can fall back with ??. In monochrome the colour becomes
    /// grey using Rec. 709 luminance weights; pure red gives round(.2126 × 255) = 54, so
    /// (54,54,54).
    /// </summary>
    private static Brush? Ink(string? hex, bool monochrome)
    {
        if (hex is null)
        {
            return null;
        }
        if (!monochrome)
        {
            return OperationsUi.Brush(hex);
        }
        Color color = (Color)ColorConverter.ConvertFromString(hex);
        byte gray = (byte)Math.Round(.2126 * color.R + .7152 * color.G + .0722 * color.B);
        return new SolidColorBrush(Color.FromRgb(gray, gray, gray));
    }

    /// <summary>
    /// Binary search over text-element start indices, so combining sequences are never split. It
    /// finds the largest number of elements whose wrapped height, plus padding and the 1 DIP cell
    /// rule, fits the height. It returns an empty string when not even one element fits.
    /// </summary>
    private static string PrefixThatFits(string value, double width, double fontSize, FontWeight weight, double height)
    {
        int[] starts = StringInfo.ParseCombiningCharacters(value);
        TextBlock text = new() { FontSize = fontSize, FontFamily = new("Segoe UI"), FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        int lower = 0;
        int upper = starts.Length;
        while (lower < upper)
        {
            // Rounding up guarantees progress when lower is upper − 1. With 10 elements, the first
            // probe tests 5.
            int middle = (lower + upper + 1) / 2;
            text.Text = value[..(middle == starts.Length ? value.Length : starts[middle])];
            text.Measure(new(width - 2 * CellPadding, double.PositiveInfinity));
            if (text.DesiredSize.Height + 2 * CellPadding + 1 <= height)
            {
                lower = middle;
            }
            else
            {
                upper = middle - 1;
            }
        }
        // When every element fits, the whole value is returned.
        return lower == starts.Length ? value : value[..starts[lower]];
    }

    /// <summary>
    /// Converts points to DIPs by ×96/72, so 9 pt becomes 12 DIPs. In monochrome an unfilled
    /// element is black; otherwise the element colour is used (grey in monochrome), falling back to
    /// black.
    /// </summary>
    private static TextBlock TextBlockFor(string? value, PrintElement style, bool monochrome) => new()
    {
        Text = value,
        FontSize = style.FontPoints * 96.0 / 72.0,
        FontFamily = new("Segoe UI"),
        Foreground = monochrome && style.Style?.Fill is null ? Brushes.Black : Ink(style.Color, monochrome) ?? Brushes.Black,
        FontWeight = style.Bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = style.Alignment
    };

    /// <summary>
    /// Gives the child the element's exact size and places it absolutely on the fixed page.
    /// </summary>
    private static void Add(FixedPage page, FrameworkElement child, Rect rect)
    {
        child.Width = rect.Width;
        child.Height = rect.Height;
        child.ClipToBounds = true; // Text must not occupy a neighbouring print template element.
        FixedPage.SetLeft(child, rect.Left);
        FixedPage.SetTop(child, rect.Top);
        page.Children.Add(child);
    }

    /// <summary>
    /// Null or empty data returns null, and the Logo element then falls back to its text. OnLoad
    /// reads all pixels before the stream is disposed. The listed decoding errors are rethrown with
    /// a message asking for the image to be imported again.
    /// </summary>
    private static BitmapSource? ReadLogo(byte[]? png)
    {
        if (png is not { Length: > 0 })
        {
            return null;
        }
        using MemoryStream stream = new(png, writable: false);
        try
        {
            return BitmapFrame.Create(
                stream,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
        }
        catch (Exception ex) when (ex is FileFormatException or NotSupportedException or ArgumentException or IOException)
        {
            throw new InvalidOperationException("O logótipo do modelo está inválido. Importe novamente a imagem.", ex);
        }
    }

    /// <summary>
    /// Matches lowercase ASCII letters and dots inside double braces, with group 1 as the key.
    /// Tokens containing capitals or digits stay as literal text.
    /// </summary>
    [GeneratedRegex(@"\{\{([a-z.]+)\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();
}
