/*
 * Immutable records carry inventory data between local storage and a remote side: rows read back
 * with an optional count, a preview that bundles those rows with versions, a content hash, a merge
 * flag and warnings, and an upload snapshot of local lines with its own hash.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record InventoryCloudRow(
    long RemoteLineId,
    string ArticleCode,
    string Barcode,
    string Description,
    string Unit,
    decimal Stock,
    decimal? Count,
    bool Counted,
    string Group)
{
    /// <summary>
    /// This constructor takes no arguments and builds a row with zero ids and stock, empty strings,
    /// a null Count and Counted false.
    /// </summary>
    public InventoryCloudRow()
        : this(0L, "", "", "", "", 0m, null, false, "")
    {
    }
}

public sealed record InventoryCloudPreview(
    long InventoryId,
    long LocalVersion,
    long RemoteInventoryId,
    string Code,
    string CompanyTaxId,
    string ContentSha256,
    bool CanMerge,
    IReadOnlyList<InventoryCloudRow> Rows,
    IReadOnlyList<string> Warnings);

public sealed record InventoryCloudUploadLine(
    long LocalLineId,
    long LocalVersion,
    string ArticleCode,
    string Barcode,
    string Description,
    string Unit,
    decimal Stock,
    string Group);

public sealed record InventoryCloudUpload(
    long InventoryId,
    string Code,
    string CompanyTaxId,
    int WarehouseId,
    DateTime SnapshotAt,
    string SnapshotSha256,
    IReadOnlyList<InventoryCloudUploadLine> Lines);
