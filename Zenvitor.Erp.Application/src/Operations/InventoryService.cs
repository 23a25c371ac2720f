
/*
 * Immutable records for inventory data: a detail snapshot combining a header, settings, counted
 * lines and adjustment links, plus command records that edit line counts or close an inventory.
 * The commands carry only identifiers, version numbers, values and an operation id, with no
 * behaviour of their own.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record InventoryDetail
{
    public InventoryListEntry Header { get; init; } = new();
    public InventoryValuation Valuation { get; init; }
    public InventoryCountingUnit CountingUnit { get; init; }
    public string CompanyTaxId { get; init; } = "";
    public string Currency { get; init; } = "";
    public string SnapshotSha256 { get; init; } = "";
    public int? PhysicalStockWarehouseId { get; init; }
    public int? PriceListId { get; init; }
    public string SourcePolicy { get; init; } = "";
    public string SourceNotice { get; init; } = "";
    public string Note { get; init; } = "";
    public int? PositiveDocumentTypeId { get; init; }
    public int? NegativeDocumentTypeId { get; init; }
    public IReadOnlyList<InventoryLine> Lines { get; init; } = Array.Empty<InventoryLine>();
    public IReadOnlyList<InventoryAdjustmentLink> AdjustmentLinks { get; init; } = Array.Empty<InventoryAdjustmentLink>();

    /// <summary>
    /// Computed on every read, so it follows the current values; for example, tax id "123" and
    /// header code "INV-7" give "123/INV-7".
    /// </summary>
    public string QrPayload => CompanyTaxId + "/" + Header.Code;
}

/// <summary>
/// Each count is nullable, so a single edit can leave any of the three counts without a value.
/// </summary>
public sealed record InventoryCountEdit(long LineId, long OriginalVersion, decimal? StockCount, decimal? WholesaleCount, decimal? RetailCount, string Note = "");
public sealed record InventoryCountsCommand(long InventoryId, long OriginalVersion, IReadOnlyList<InventoryCountEdit> Lines, Guid OperationId);
public sealed record InventoryCloseCommand(long InventoryId, long OriginalVersion, Guid OperationId);
