/*
 * Records for selectable document types and tax options, each with display text; document types
 * also carry permission flags, creation warehouses and a derived origin-document check.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentTypeOption(
    int Id,
    string Code,
    string Name,
    bool IsPurchase,
    bool AllowsNegativeQuantity,
    int? TransformationTargetId,
    int? TransformationOriginId,
    int? TransformationWarehouseId)
{
    public string SourceDocuments { get; init; } = "";
    public string FiscalInvoiceType { get; init; } = "";
    public bool CanView { get; init; }
    public bool CanCreate { get; init; }
    public bool CanEdit { get; init; }
    public IReadOnlyList<int> CreationWarehouseIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// True when the fiscal invoice type or the code, trimmed and upper-cased, is RC, RG or NC; a
    /// Code of " nc " qualifies even with an empty fiscal type.
    /// </summary>
    public bool RequiresOrigin => RequiresOriginType(FiscalInvoiceType) || RequiresOriginType(Code);
    public string DisplayName => $"{Code} — {Name}";

    private static bool RequiresOriginType(string code) =>
        code.Trim().ToUpperInvariant() is "RC" or "RG" or "NC";
}

public sealed record DocumentTaxOption(
    string Id,
    string Code,
    string Name,
    decimal Rate,
    string Source,
    string Version)
{
    /// <summary>
    /// The format keeps at most four decimals and drops trailing zeros, so a Rate of 16.50 shows as
    /// "16.5 %".
    /// </summary>
    public string DisplayName => $"{Code} — {Name} ({Rate:0.####} %)";
}
