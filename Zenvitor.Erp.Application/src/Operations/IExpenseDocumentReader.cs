/*
 * Produces an ExpenseDocumentRecognition asynchronously from the document at a given path.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IExpenseDocumentReader { Task<ExpenseDocumentRecognition> ReadAsync(string path, CancellationToken cancellationToken = default); }
