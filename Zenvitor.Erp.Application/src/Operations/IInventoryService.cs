/*
 * Declares the inventory enums and the service that lists, reads, prepares, counts and closes
 * inventories and previews their adjustments. Every call except CanEdit is async and takes an
 * optional cancellation token.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum InventoryResultStatus
{
    Saved,
    Conflict,
    ValidationFailed,
    NotAuthorized,
    Unavailable
}

public enum InventoryState
{
    Counting,
    ClosedPendingAdjustments,
    ClosedNoDifferences
}

public enum InventoryStockFilter
{
    All,
    NonZero,
    Positive,
    Negative,
    BelowMinimum,
    BelowIdeal
}

public enum InventoryValuation
{
    AverageCost,
    LastCost,
    SellingPrice
}

public enum InventoryCountingUnit
{
    /// <summary>
    /// Counting units number from 1, so the default value 0 matches no member.
    /// </summary>
    Stock = 1,
    Wholesale = 2,
    Retail = 3
}

public interface IInventoryService
{
    /// <summary>
    /// Exposed as a plain property, so callers can read it without awaiting anything.
    /// </summary>
    bool CanEdit { get; }
    Task<InventoryCatalog> GetCatalogAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InventoryListEntry>> ListAsync(string search = "", CancellationToken cancellationToken = default);
    Task<InventoryDetail> GetAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Preparing, saving counts and closing all return the same InventoryResult, whose status is
    /// one of the InventoryResultStatus values above.
    /// </summary>
    Task<InventoryResult> PrepareAsync(InventoryPreparation preparation, CancellationToken cancellationToken = default);
    Task<InventoryResult> SaveCountsAsync(InventoryCountsCommand command, CancellationToken cancellationToken = default);
    Task<InventoryResult> CloseAsync(InventoryCloseCommand command, CancellationToken cancellationToken = default);
    Task<InventoryAdjustmentPreview> GetAdjustmentPreviewAsync(long id, CancellationToken cancellationToken = default);
}
