/*
 * Groups document type options by their trimmed source-documents value, ignoring case, into
 * captioned groups in a fixed SAF-T order, with types sorted by name, code, then id.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentCreationGroup(string SourceDocuments, string Title, IReadOnlyList<DocumentTypeOption> Types);

public static class DocumentCreationGroups
{
    /// <summary>
    /// Options with Id zero or below are dropped, and a null source becomes empty, so
    /// "SalesInvoices " and "salesinvoices" fall into one group.
    /// </summary>
    public static IReadOnlyList<DocumentCreationGroup> Create(IEnumerable<DocumentTypeOption> types) => types
        .Where(static type => type.Id > 0)
        .GroupBy(static type => type.SourceDocuments?.Trim() ?? "", StringComparer.OrdinalIgnoreCase)
        .Select(group => new DocumentCreationGroup(group.Key, Caption(group.Key), group
            .OrderBy(static type => type.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(static type => type.Code).ThenBy(static type => type.Id).ToArray()))
        .OrderBy(static group => Order(group.SourceDocuments))
        .ThenBy(static group => group.Title, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    /// <summary>
    /// Known sources get a bilingual caption and the empty source an unclassified label; any other
    /// source is shown as it stands.
    /// </summary>
    private static string Caption(string source) => source.ToUpperInvariant() switch
    {
        "SALESINVOICES" => "Faturas de venda · SalesInvoices",
        "WORKINGDOCUMENTS" => "Documentos de trabalho · WorkingDocuments",
        "MOVEMENTOFGOODS" => "Movimentos de mercadorias · MovementOfGoods",
        "PAYMENTS" => "Pagamentos · Payments",
        "PURCHASEINVOICES" => "Faturas de compra · PurchaseInvoices",
        "" => "Sem classificação SAF-T",
        _ => source
    };

    /// <summary>
    /// Known sources sort 0 to 4, any other source at 5 and the empty source last at 6; ties fall
    /// back to title.
    /// </summary>
    private static int Order(string source) => source.ToUpperInvariant() switch
    {
        "SALESINVOICES" => 0,
        "WORKINGDOCUMENTS" => 1,
        "MOVEMENTOFGOODS" => 2,
        "PAYMENTS" => 3,
        "PURCHASEINVOICES" => 4,
        "" => 6,
        _ => 5
    };
}
