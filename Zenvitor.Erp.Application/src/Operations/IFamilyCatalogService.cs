namespace Zenvitor.Erp.Application.Operations;

public interface IFamilyCatalogService
{
    Task<FamilyCatalogPermissions> GetFamilyPermissionsAsync(CancellationToken cancellationToken = default);
    Task<FamilyCatalogDetails> GetFamilyDetailsAsync(FamilyCatalogKey key, int page, CancellationToken cancellationToken = default);
    /// <summary>
    /// original is the entry being edited (null creates one), and parentId may be null; returns
    /// the saved family's key.
    /// </summary>
    Task<FamilyCatalogKey> SaveFamilyAsync(FamilyCatalogEntry? original, int? parentId, string name, string description, CancellationToken cancellationToken = default);
    Task DeleteFamilyAsync(FamilyCatalogEntry original, CancellationToken cancellationToken = default);
}
