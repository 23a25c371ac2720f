/*
 * Outcome of a save: a status and message, with an optional id and snapshot.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record FinancialRubricSaveResult(
    FinancialRubricSaveStatus Status,
    string Message,
    int? Id = null,
    FinancialRubricSnapshot? Snapshot = null);
