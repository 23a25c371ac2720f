/*
 * Defines immutable records for inventory preparation: one carries the lookup options and positive
 * and negative document types a caller can choose from, the other carries the settings for
 * preparing a count. Defaults mean only Name must be supplied.
 */
using System.Text.Json;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// SupportsAbcFilter defaults to false, and AbcNotice defaults to a message saying ABC
/// classification is unavailable for this source.
/// </summary>
public sealed record InventoryCatalog(
    IReadOnlyList<InventoryOption> Warehouses,
    IReadOnlyList<InventoryOption> Families,
    IReadOnlyList<InventoryOption> Subfamilies,
    IReadOnlyList<InventoryOption> Categories,
    IReadOnlyList<InventoryOption> ArticleTypes,
    IReadOnlyList<InventoryDocumentType> PositiveDocumentTypes,
    IReadOnlyList<InventoryDocumentType> NegativeDocumentTypes,
    bool SupportsAbcFilter = false,
    string AbcNotice = "A classificação ABC não está disponível nesta origem.");

public sealed record InventoryPreparation
{
    public required string Name { get; init; } = "";
    public int WarehouseId { get; init; }
    /// <summary>
    /// DateTime.Now gives local time, taken when each instance is created.
    /// </summary>
    public DateTime SnapshotAt { get; init; } = DateTime.Now;
    public InventoryValuation Valuation { get; init; }
    public InventoryCountingUnit CountingUnit { get; init; } = InventoryCountingUnit.Stock;
    public int? FamilyId { get; init; }
    public int? SubfamilyId { get; init; }
    public int? CategoryId { get; init; }
    public int? ArticleTypeId { get; init; }
    public InventoryStockFilter StockFilter { get; init; } = InventoryStockFilter.All;
    public bool StockArticlesOnly { get; init; } = true;
    public bool IncludeDiscontinued { get; init; }
    public IReadOnlyList<int> ArticleIds { get; init; } = [];
    public int? SourceDocumentId { get; init; }
    public int? PositiveDocumentTypeId { get; init; }
    public int? NegativeDocumentTypeId { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// Each new instance gets a fresh id, but a with-expression copy keeps the original's id.
    /// </summary>
    public Guid OperationId { get; init; } = Guid.NewGuid();
}
