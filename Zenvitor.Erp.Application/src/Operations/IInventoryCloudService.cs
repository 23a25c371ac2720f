/*
 * Declares the cloud side of inventory: a status check, export, two ways to preview an import, and
 * a merge. MergeAsync takes an InventoryCloudPreview, the type both preview methods return, which
 * ties the previews to the merge.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IInventoryCloudService
{
    Task<InventoryCloudStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<InventoryResult> ExportAsync(long inventoryId, long originalVersion, Guid operationId, CancellationToken cancellationToken = default);
    Task<InventoryCloudPreview> PreviewImportAsync(long inventoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike PreviewImportAsync, this preview also takes a code string.
    /// </summary>
    Task<InventoryCloudPreview> PreviewLegacyAsync(long inventoryId, string code, CancellationToken cancellationToken = default);
    Task<InventoryResult> MergeAsync(InventoryCloudPreview preview, Guid operationId, CancellationToken cancellationToken = default);
}
