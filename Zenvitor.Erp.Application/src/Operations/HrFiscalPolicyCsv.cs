/*
 * Parses a semicolon-separated IRT bracket sheet into fiscal policies, one per country, group and
 * effective date. Each row is checked on its own and yields shared policy metadata plus one
 * bracket. The rows are then grouped, their metadata must agree, and the brackets are sorted
 * before each policy validates itself. Errors surface as HrException naming the line.
 */
using System.Globalization;
using System.Linq;
using Microsoft.VisualBasic.FileIO;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>Reads operator-maintained tax brackets without embedding fiscal law in application code.</summary>
public static class HrFiscalPolicyCsv
{
    /// <summary>
    /// Caps the data rows, not counting the header; the check runs before each read, so a 2001st
    /// row is rejected.
    /// </summary>
    public const int MaximumRows = 2000;
    /// <summary>
    /// The header row must match this exact column order, compared case-insensitively; the names
    /// are reused in field error messages.
    /// </summary>
    public static IReadOnlyList<string> Headers { get; } =
        Array.AsReadOnly(
        [
            "País", "Ano", "Grupo", "Vigência", "Referência", "INSS trabalhador (%)", "INSS empresa (%)",
            "Deduz INSS", "Mínimo", "Máximo", "Parcela fixa", "Taxa IRT (%)", "Excesso de",
        ]);

    public static IReadOnlyList<HrFiscalPolicy> Read(TextReader reader)
    {
        using var parser = new TextFieldParser(reader);
        parser.SetDelimiters(";");
        string[]? header = ReadFields(parser); if (header is null || !header.SequenceEqual(Headers, StringComparer.OrdinalIgnoreCase)) throw new HrException("O cabeçalho não corresponde ao modelo CSV de IRT. Guarde o modelo e mantenha as suas colunas.");
        List<(long Line, HrFiscalPolicy Metadata, HrBracket Bracket)> parsed = [];
        while (!parser.EndOfData)
        {
            // Captured before reading because ReadFields moves the parser past the row.
            long line = parser.LineNumber;
            if (parsed.Count == MaximumRows) throw new HrException($"O CSV excede {MaximumRows} escalões.");
            // Thrown outside the try, so the line prefix is written here rather than added by the
            // catch.
            string[]? fields = ReadFields(parser); if (fields is null || fields.Length != Headers.Count) throw new HrException($"Linha {line}: confira as {Headers.Count} colunas do modelo.");
            try
            {
                // The Ano column must repeat the year of the ISO effective date, e.g. 2024 with
                // 2024-01-01; NumberStyles.None rejects signs and spaces.
                if (!int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out int year) || !DateOnly.TryParseExact(fields[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly from) || from.Year != year) throw new HrException("Use a vigência AAAA-MM-DD e indique o mesmo ano na coluna Ano.");
                // Accepts Sim/1 or Não/Nao/0 in any letter case.
                bool deducts = fields[7].ToUpperInvariant() switch { "SIM" or "1" => true, "NÃO" or "NAO" or "0" => false, _ => throw new HrException("Indique Sim ou Não na coluna Deduz INSS.") };
                // Country and group are uppercased, so grouping below ignores case; Brackets stays
                // empty until a table's rows are merged.
                var item = new HrFiscalPolicy(fields[0].ToUpperInvariant(), fields[2].ToUpperInvariant(), from, fields[4], Number(fields[5], Headers[5]), Number(fields[6], Headers[6]), deducts, Array.Empty<HrBracket>());
                // An empty Máximo gives an open upper limit; limits must be plain unsigned digits.
                long lower = Limit(fields[8], Headers[8]); long? upper = fields[9].Length == 0 ? null : Limit(fields[9], Headers[9]);
                var bracket = new HrBracket(lower, upper, Number(fields[10], Headers[10]), Number(fields[11], Headers[11]), Number(fields[12], Headers[12]));
                parsed.Add((line, item, bracket));
            }
            catch (HrException ex) { throw new HrException($"Linha {line}: {ex.Message}", ex); }
        }
        if (parsed.Count == 0) throw new HrException("O CSV deve conter pelo menos um escalão de IRT.");
        var policies = new List<HrFiscalPolicy>();
        // One policy per distinct country, group and effective date; rows of one table need not be
        // adjacent.
        foreach (var group in parsed.GroupBy(row => (row.Metadata.Country, row.Metadata.Group, row.Metadata.EffectiveFrom)))
        {
            var (line, metadata, _) = group.First();
            foreach (var (otherLine, other, _) in group)
            {
                if (other.Reference != metadata.Reference || other.EmployeeInssPercent != metadata.EmployeeInssPercent || other.EmployerInssPercent != metadata.EmployerInssPercent || other.DeductEmployeeInssFromIrt != metadata.DeductEmployeeInssFromIrt) throw new HrException($"Linha {otherLine}: use a mesma referência e configuração de INSS em todos os escalões da tabela.");
            }
            // Brackets are sorted by lower limit before Validate, so their row order in the file
            // is not carried into the policy.
            var candidate = metadata with { Brackets = group.Select(row => row.Bracket).OrderBy(bracket => bracket.Lower).ToArray() };
            try { candidate.Validate(); } catch (HrException ex) { throw new HrException($"Tabela da linha {line} ({candidate.Country}, {candidate.Group}, {candidate.EffectiveFrom:yyyy-MM-dd}): {ex.Message}", ex); }
            policies.Add(candidate);
        }
        return policies;
    }
    private static string[]? ReadFields(TextFieldParser parser)
    {
        // Trims every field, so padded cells compare and parse as unpadded; a malformed line is
        // reported with the parser's error line number.
        try { return parser.ReadFields()?.Select(field => field.Trim()).ToArray(); }
        catch (MalformedLineException ex) { throw new HrException($"Linha {parser.ErrorLineNumber}: formato CSV inválido.", ex); }
    }

    /// <summary>
    /// A comma is read as the decimal point, so 12,5 gives 12.5, while 1.000,5 becomes 1.000.5 and
    /// fails.
    /// </summary>
    private static decimal Number(string value, string name) =>
        decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number) ? number : throw new HrException("Indique um número válido em " + name + ", sem separador de milhares.");
    private static long Limit(string value, string name) =>
        long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long number) ? number : throw new HrException("Indique um limite inteiro em " + name + ".");
}
