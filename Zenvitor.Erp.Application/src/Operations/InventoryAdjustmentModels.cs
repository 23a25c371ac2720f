/*
 * Immutable records that describe an inventory adjustment preview, its lines, a cloud
 * configuration status and links to adjustment documents.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record InventoryAdjustmentLine(
    long InventoryLineId,
    int ArticleId,
    string ArticleCode,
    string Description,
    string Lot,
    string Color,
    string Unit,
    decimal Quantity,
    decimal UnitPrice,
    decimal Value);

/// <summary>
/// Lines are kept in two lists, Positive and Negative, each with its own optional document type id;
/// Notice defaults to a Portuguese text saying the preview issues no documents and leaves stock
/// unchanged.
/// </summary>
public sealed record InventoryAdjustmentPreview(
    long InventoryId,
    string InventoryCode,
    int WarehouseId,
    string Warehouse,
    string Currency,
    long RowVersion,
    IReadOnlyList<InventoryAdjustmentLine> Positive,
    IReadOnlyList<InventoryAdjustmentLine> Negative,
    int? PositiveDocumentTypeId,
    int? NegativeDocumentTypeId,
    string SnapshotSha256,
    string Notice = "Pré-visualização de acertos. Não emite documentos nem altera stock.");

public sealed record InventoryCloudStatus(
    bool Configured,
    string Message);

public sealed record InventoryAdjustmentLink(
    long Id,
    bool Positive,
    string State,
    long? DraftDocumentId,
    int? LegacyDocumentId,
    string Label)
{
    /// <summary>
    /// The parameterless constructor gives a default instance with zero, false, empty strings and
    /// nulls.
    /// </summary>
    public InventoryAdjustmentLink() : this(0L, false, "", null, null, "")
    {
    }
}
