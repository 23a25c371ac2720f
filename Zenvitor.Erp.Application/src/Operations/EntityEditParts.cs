/*
 * Save outcomes for entity edits and entity history entries; Saved is the zero member in both.
 */
namespace Zenvitor.Erp.Application.Operations;
/// <summary>
/// Unavailable comes before NotAuthorized here, the reverse of the other save-status enums, so
/// those two members carry different numbers in this enum.
/// </summary>
public enum EntitySaveStatus { Saved, Conflict, ValidationFailed, Unavailable, NotAuthorized }
public enum EntityHistorySaveStatus
{
    Saved,
    ValidationFailed,
    NotAuthorized,
    EntityUnavailable,
    Unavailable
}
