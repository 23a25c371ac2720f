using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Recognition;

/// <summary>
/// Reads an expense's source document on this workstation: the text of a PDF, page by page, with
/// PdfPig, and from it the fields the recognition panel offers, each with its page and the line it
/// was read from. Nothing leaves the machine. There is no character recognition here, so a photo
/// is refused and a scanned PDF gives no text.
/// </summary>
public sealed class WindowsExpenseDocumentReader : IExpenseDocumentReader
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private const string Date = @"(?<v>\d{1,2}[/.-]\d{1,2}[/.-]\d{4}|\d{4}-\d{2}-\d{2})";
    /// <summary>
    /// Thousands grouped by a dot or a (narrow) space and a decimal comma, or grouped by a comma and
    /// a decimal point: 1.234,56, 1 234,56, 1,234.56, 1234.56 or 1234.
    /// </summary>
    private static readonly Regex Amount = new(@"(?<![\d/.,])(?:\d{1,3}(?:[., \u00A0\u202F]\d{3})+|\d+)(?:[.,]\d{1,2})?(?![\d/%])", Options, RegexTimeout);

    /// <summary>
    /// Fields read from a labelled line, the value in group v. A field may match several lines
    /// (the supplier's and the customer's NIF); the panel then preselects none of them.
    /// </summary>
    private static readonly (ExpenseDocumentField Field, Regex Pattern)[] Labelled =
    [
        (ExpenseDocumentField.TaxId, new(@"\b(?:NIF|Contribuinte)\b\W{0,6}(?<v>[A-Z]{0,2}\d{9,14}[A-Z0-9]{0,5})\b", Options, RegexTimeout)),
        (ExpenseDocumentField.DocumentNumber, new(@"\b(?<v>(?:FT|FR|FS|FA|NC|ND|VD|RC|RG|GR|GT|PP)\s+[A-Z0-9]+(?:\s*/\s*[A-Z0-9]+)+)\b", Options, RegexTimeout)),
        (ExpenseDocumentField.DocumentNumber, new(@"\b(?:Factura|Fatura|Recibo|Documento)(?:[- ]recibo)?\s+n\.?\s*[ºo°]?\s*[:.]?\s*(?<v>[A-Z0-9][A-Z0-9/.-]{0,40})", Options, RegexTimeout)),
        (ExpenseDocumentField.DueDate, new(@"\bVenc\w*\.?\W{0,12}" + Date, Options, RegexTimeout)),
        (ExpenseDocumentField.DocumentDate, new(@"\bData(?!\s+de\s+venc)(?:\s+(?:de\s+)?(?:emiss[ãa]o|do\s+documento))?\W{0,6}" + Date, Options, RegexTimeout)),
        (ExpenseDocumentField.Address, new(@"\b(?:Morada|Endere[çc]o)\s*:\s*(?<v>\S.{2,})", Options, RegexTimeout)),
        (ExpenseDocumentField.Email, new(@"(?<v>[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,})", Options, RegexTimeout)),
        (ExpenseDocumentField.Phone, new(@"\b(?:Tel(?:efone|em[óo]vel)?|Telm|Tlm)\.?\s*:?\s*(?<v>\+?\d[\d ]{7,16}\d)", Options, RegexTimeout)),
        (ExpenseDocumentField.Iban, new(@"\bIBAN\W{0,3}(?<v>[A-Z]{2}\d{2}(?:\s?[A-Z0-9]){11,30})", Options, RegexTimeout)),
        (ExpenseDocumentField.Currency, new(@"\bMoeda\W{0,3}(?<v>[A-Z]{3})\b", Options, RegexTimeout)),
        (ExpenseDocumentField.Currency, new(@"\b(?<v>AOA|Kz|Kwanzas?|USD|EUR)\b", Options, RegexTimeout))
    ];

    /// <summary>
    /// Amount lines, tried in this order so that "Total IVA" is tax and "Total ilíquido" is net;
    /// the last amount on the line is the value.
    /// </summary>
    private static readonly (ExpenseDocumentField Field, Regex Label)[] Amounts =
    [
        (ExpenseDocumentField.WithholdingAmount, new(@"\bReten[çc][ãa]o\b", Options, RegexTimeout)),
        (ExpenseDocumentField.NetAmount, new(@"\b(?:Total\s+(?:il[íi]quido|sem\s+IVA|mercadoria)|Valor\s+l[íi]quido|Sub-?total|Base\s+(?:tribut[áa]vel|de\s+incid[êe]ncia)|Incid[êe]ncia)\b", Options, RegexTimeout)),
        (ExpenseDocumentField.TaxAmount, new(@"\b(?:IVA|Imposto)\b", Options, RegexTimeout)),
        (ExpenseDocumentField.TotalAmount, new(@"\bTotal\b", Options, RegexTimeout))
    ];

    /// <summary>Lines that open a document without naming its issuer.</summary>
    private static readonly Regex NotAName = new(@"^(?:Factura|Fatura|Recibo|Nota|Original|Duplicado|Triplicado|C[óo]pia|P[áa]gina|Documento|Exmo|Cliente)\b", Options, RegexTimeout);

    public async Task<ExpenseDocumentRecognition> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        byte[] content;
        try
        {
            if (new FileInfo(path).Length > ExpenseAttachment.MaximumContentBytes)
                throw new ExpenseDocumentReadException("O documento excede 20 MiB e não pode ser lido nem anexado.");
            content = await File.ReadAllBytesAsync(path, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new ExpenseDocumentReadException("Não foi possível abrir o ficheiro seleccionado.");
        }
        if (!content.AsSpan().StartsWith("%PDF-"u8))
            throw new ExpenseDocumentReadException("Só o texto de um PDF pode ser lido neste posto. Anexe a foto como original e preencha os campos a partir dela.");
        var (pages, lines) = await Task.Run(() => ReadPdf(content, cancellationToken), cancellationToken);
        return new ExpenseDocumentRecognition
        {
            FileName = Path.GetFileName(path),
            MediaType = "application/pdf",
            Sha256 = Convert.ToHexString(SHA256.HashData(content)),
            PageCount = pages,
            Lines = lines,
            Suggestions = Recognize(lines),
            Warnings = lines.Count == 0
                ? ["O PDF não contém texto seleccionável (digitalização). Preencha os campos a partir do original."]
                : []
        };
    }

    private static (int Pages, IReadOnlyList<ExpenseRecognizedLine> Lines) ReadPdf(byte[] content, CancellationToken token)
    {
        try
        {
            using var document = PdfDocument.Open(content);
            var lines = new List<ExpenseRecognizedLine>();
            for (var index = 1; index <= document.NumberOfPages; index++)
            {
                token.ThrowIfCancellationRequested();
                foreach (var line in ContentOrderTextExtractor.GetText(document.GetPage(index)).Split('\n'))
                {
                    if (line.Trim() is { Length: > 0 } text) lines.Add(new(index, text));
                }
            }
            return (document.NumberOfPages, lines);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            throw new ExpenseDocumentReadException("O PDF não pôde ser lido. Confirme que o ficheiro não está protegido nem danificado.");
        }
    }

    /// <summary>
    /// Values are given as the form takes them: dates as dd/MM/yyyy and amounts in pt-AO
    /// notation. The same value for the same field is offered once, from its first line.
    /// </summary>
    internal static IReadOnlyList<ExpenseDocumentSuggestion> Recognize(IReadOnlyList<ExpenseRecognizedLine> lines)
    {
        var suggestions = new List<ExpenseDocumentSuggestion>();
        void Add(ExpenseDocumentField field, string? value, ExpenseRecognizedLine line)
        {
            if (!string.IsNullOrWhiteSpace(value) && !suggestions.Any(row => row.Field == field && row.Value == value))
                suggestions.Add(new(field, value, line.Page, line.Text));
        }
        foreach (var line in lines)
        {
            var matched = false;
            foreach (var (field, pattern) in Labelled)
            {
                foreach (Match match in pattern.Matches(line.Text))
                {
                    matched = true;
                    Add(field, Normalize(field, match.Groups["v"].Value), line);
                }
            }
            var amount = Amounts.FirstOrDefault(rule => rule.Label.IsMatch(line.Text));
            if (amount.Label is not null && Amount.Matches(line.Text).LastOrDefault() is { } value)
            {
                matched = true;
                Add(amount.Field, ParseAmount(value.Value)?.ToString("0.00######", Culture), line);
            }
            // The issuer's name is usually the first plain line of the first page.
            if (!matched && line.Page == 1 && !suggestions.Any(row => row.Field == ExpenseDocumentField.SupplierName)
                && line.Text.Count(char.IsLetter) >= 3 && !NotAName.IsMatch(line.Text))
                Add(ExpenseDocumentField.SupplierName, line.Text, line);
        }
        return suggestions;
    }

    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-AO");

    private static string? Normalize(ExpenseDocumentField field, string value) => field switch
    {
        ExpenseDocumentField.DocumentDate or ExpenseDocumentField.DueDate =>
            DateTime.TryParseExact(value, ["d/M/yyyy", "d.M.yyyy", "d-M-yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date) ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : null,
        ExpenseDocumentField.Iban => string.Concat(value.Where(char.IsLetterOrDigit)).ToUpperInvariant(),
        ExpenseDocumentField.Currency => value.ToUpperInvariant() is "KZ" or "KWANZA" or "KWANZAS" ? "AOA" : value.ToUpperInvariant(),
        _ => value.Trim()
    };

    /// <summary>
    /// The last separator is the decimal one when one or two digits follow it; every other
    /// separator groups thousands: 1.234,56 and 1,234.56 are 1234.56, 1.234 is 1234.
    /// </summary>
    private static decimal? ParseAmount(string text)
    {
        var digits = new string(text.Where(c => char.IsAsciiDigit(c) || c is '.' or ',').ToArray());
        var separator = digits.LastIndexOfAny(['.', ',']);
        var decimals = separator >= 0 && digits.Length - separator - 1 is 1 or 2;
        var whole = string.Concat((decimals ? digits[..separator] : digits).Where(char.IsAsciiDigit));
        var number = decimals ? whole + "." + digits[(separator + 1)..] : whole;
        return decimal.TryParse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) ? amount : null;
    }
}
