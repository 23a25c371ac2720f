namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// NotFound is the zero member, so an unset kind reads as not found.
/// </summary>
public enum FinancialRubricKind { NotFound, Article, FinancialRubric }
/// <summary>
/// ReconciliationRequired: the commit was sent but its outcome is unknown, so the same operation
/// is to be repeated to learn it.
/// </summary>
public enum FinancialRubricSaveStatus { Saved, Conflict, ValidationFailed, NotAuthorized, Unavailable, ReconciliationRequired }
