/*
 * Covers expenses from end to end: the catalog, a paged listing by filter, single reads by key,
 * draft previews, saves, cancellations, changes to the base configuration, and attachment bytes.
 * Every write returns an ExpenseSaveResult, and the cancel and configuration calls carry an
 * operation Guid that the caller supplies.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IExpenseService
{
    /// <summary>
    /// Two members share this line: the CanEditExpenses flag and the catalog read.
    /// </summary>
    bool CanEditExpenses { get; } Task<ExpenseCatalog> GetExpenseCatalogAsync(CancellationToken cancellationToken = default);
    Task<ExpensePage> GetExpensesAsync(ExpenseFilter filter, CancellationToken cancellationToken = default);
    Task<ExpenseRecord> GetExpenseAsync(ExpenseKey key, CancellationToken cancellationToken = default);
    Task<ExpensePreview> PreviewExpenseAsync(ExpenseDraft draft, CancellationToken cancellationToken = default);
    /// <summary>
    /// id and originalVersion are both nullable here, whereas cancelling and resetting require a
    /// version.
    /// </summary>
    Task<ExpenseSaveResult> SaveExpenseAsync(long? id, long? originalVersion, ExpenseDraft draft, CancellationToken cancellationToken = default);
    Task<ExpenseSaveResult> CancelExpenseAsync(long id, long originalVersion, string reason, Guid operationId, CancellationToken cancellationToken = default);
    Task<ExpenseSaveResult> SaveExpenseConfigurationAsync(ExpenseBaseConfiguration configuration, long? originalVersion, Guid operationId, CancellationToken cancellationToken = default);
    Task<ExpenseSaveResult> ResetExpenseConfigurationAsync(long originalVersion, Guid operationId, CancellationToken cancellationToken = default);
    Task<byte[]> GetExpenseAttachmentAsync(long expenseId, CancellationToken cancellationToken = default);
}
