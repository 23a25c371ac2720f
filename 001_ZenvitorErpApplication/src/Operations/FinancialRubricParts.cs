namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// NotFound is the zero member, so an unset kind reads as not found.
/// </summary>
public enum FinancialRubricKind { NotFound, Article, FinancialRubric }
public enum FinancialRubricSaveStatus { Saved, Conflict, ValidationFailed, NotAuthorized, Unavailable }
