/*
 * Searches and loads assets and their owners, saves asset drafts, and lists and adds meter
 * readings and maintenance records for an asset id. Each write returns an AssetSaveResult, and
 * CanEditAssets reports whether editing is permitted.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IAssetOperationsService
{
    bool CanEditAssets { get; }
    Task<IReadOnlyList<AssetRecord>> GetAssetsAsync(string search, CancellationToken cancellationToken = default);
    Task<AssetRecord> GetAssetAsync(int assetId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<EntityCatalogOption>> GetOwnersAsync(string search, CancellationToken cancellationToken = default);
    /// <summary>
    /// originalVersion is nullable, so a draft can be saved with or without a prior version.
    /// </summary>
    Task<AssetSaveResult> SaveAssetAsync(AssetDraft draft, long? originalVersion, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AssetMeterReading>> GetMeterReadingsAsync(int assetId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Meter readings and maintenance records are added by asset id plus a draft, with no version
    /// argument, unlike SaveAssetAsync.
    /// </summary>
    Task<AssetSaveResult> AddMeterReadingAsync(int assetId, AssetMeterDraft draft, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AssetMaintenanceRecord>> GetMaintenanceAsync(int assetId, CancellationToken cancellationToken = default);
    Task<AssetSaveResult> AddMaintenanceAsync(int assetId, AssetMaintenanceDraft draft, CancellationToken cancellationToken = default);
}
