namespace Zenvitor.Erp.Application.Operations;
/// <summary>
/// Saved is the zero member, so an uninitialised status reads as success.
/// </summary>
public enum ArticleSaveStatus { Saved, Conflict, ValidationFailed, NotAuthorized, Unavailable }
