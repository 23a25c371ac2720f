using System.Globalization;
using System.Text.RegularExpressions;

namespace Zenvitor.Erp.Administrator.Saft;

internal static class Rules
{
    /// <summary>
    /// The SAF-T number: the document's SAF-T type, a space, its series (the type's code without
    /// spaces or symbols, the warehouse and the year), "/" and the number, e.g. "FT FR12026/15".
    /// </summary>
    internal static string Number(string saftType, string code, int warehouseId, DateTime date, string number) =>
        string.Create(CultureInfo.InvariantCulture, $"{saftType.Trim()} {string.Concat(code.Where(char.IsAsciiLetterOrDigit))}{warehouseId}{date.Year}/{number}");

    /// <summary>
    /// The section named by the type's SAFTSourceDocuments (any case); receipts (RC, RG) are
    /// Payments. Types without a SAF-T type, and other sources (FE, internal documents), are excluded.
    /// </summary>
    internal static Section Classify(string sourceDocuments, string invoiceType)
    {
        var type = invoiceType.Trim().ToUpperInvariant();
        if (type.Length == 0) return Section.Excluded;
        if (type is "RC" or "RG") return Section.Payments;
        return Enum.GetValues<Section>().FirstOrDefault(section => section.ToString().Equals(sourceDocuments.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Rounds down to cents: 10.019 gives 10.01.</summary>
    internal static decimal Down(decimal value) => decimal.Round(value, 2, MidpointRounding.ToZero);

    /// <summary>
    /// The company needs a tax number; every number must have the SAF-T form and appear once; sales
    /// invoices must be signed; a document in force needs lines (receipts: settled documents).
    /// </summary>
    internal static void Validate(Snapshot snapshot)
    {
        if (LocalLicense.TaxId(snapshot.Company.TaxId).Length == 0) throw new InvalidOperationException("A empresa não tem NIF configurado.");
        var numbers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var document in snapshot.Documents)
        {
            var problem = !Regex.IsMatch(document.Number, @"\A[^ ]+ [^/ ]+/[0-9]+\z") || !numbers.Add(document.Number) ? "número inválido ou repetido"
                : document.Section == Section.SalesInvoices && document.Hash.Length == 0 ? "sem assinatura (Hash)"
                : !document.Cancelled && (document.Section == Section.Payments ? document.Payments.Count : document.Lines.Count) == 0 ? "sem linhas"
                : null;
            if (problem is not null) throw new InvalidOperationException($"Documento {document.Number} ({document.Id}): {problem}.");
        }
    }
}
