namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Series summary of the catalogue: one row per document type and currency. Currencies are never
/// added together; voided documents are counted but left out of the total.
/// </summary>
public sealed record DocumentCatalogSummary(IReadOnlyList<DocumentCatalogSummaryRow> Rows, long Documents);

/// <summary>
/// Total is null when a counted, non-voided document has no stored total.
/// </summary>
public sealed record DocumentCatalogSummaryRow(
    string TypeCode,
    string TypeName,
    string CurrencyCode,
    long Documents,
    long Drafts,
    long Voided,
    decimal? Total);
