namespace Zenvitor.Erp.Application.Operations;
/// <summary>
/// Saved is the zero member, so an uninitialised status reads as success. OutcomeUnknown: the
/// commit may or may not have applied; the caller repeats the same operation to settle it.
/// </summary>
public enum ArticleSaveStatus { Saved, Conflict, ValidationFailed, NotAuthorized, Unavailable, OutcomeUnknown }
