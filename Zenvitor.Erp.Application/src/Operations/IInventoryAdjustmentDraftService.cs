/*
 * Creates an inventory adjustment draft from an inventory id and an original version.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IInventoryAdjustmentDraftService
{
    Task<InventoryDraftResult> CreateAsync(long inventoryId, long originalVersion, CancellationToken cancellationToken = default);
}
