namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Lists history entries for an entity id and adds a new entry from a draft; CanAddHistory reports
/// whether adding is permitted.
/// </summary>
public interface IEntityHistoryService
{
    bool CanAddHistory { get; }
    Task<IReadOnlyList<EntityHistoryEntry>> GetHistoryAsync(
        int entityId,
        CancellationToken cancellationToken = default);
    Task<EntityHistorySaveResult> AddHistoryAsync(
        int entityId,
        EntityHistoryDraft draft,
        CancellationToken cancellationToken = default);
}
