namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Edits an entity by id: the caller passes the values it originally read together with the new
/// values, and the editing catalogs are fetched through a separate call.
/// </summary>
public interface IEntityEditor
{
    bool CanEditEntities { get; }
    Task<EntityEditCatalogs> GetEntityEditCatalogsAsync(
        CancellationToken cancellationToken = default);
    Task<EntitySaveResult> SaveEntityAsync(
        int entityId,
        EntityEditValues original,
        EntityEditValues values,
        CancellationToken cancellationToken = default);
}
