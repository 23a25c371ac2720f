/*
 * Declares the treasury enums and the service for accounts, balances, banks, currencies,
 * movements, operations, party statements, dimensions and budgets. Saving a bank, an account or a
 * dimension takes the edited value together with its original and returns an int. Posting and
 * reversal return a long.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// All five enums in this file number from 1, so 0, the default of an unset field, matches none of
/// their members.
/// </summary>
public enum TreasuryAccountKind
{
    Cash = 1,
    Bank = 2,
    CashAndBank = 3
}

public enum TreasuryOperationKind
{
    Transfer = 1,
    Exchange = 2,
    Deposit = 3,
    TerminalClose = 4,
    Receipt = 5,
    Payment = 6,
    Income = 7,
    Expense = 8,
    Reversal = 9
}

public enum TreasuryPartyRole
{
    Customer = 1,
    Supplier = 2
}

public enum TreasuryDimensionKind
{
    Rubric = 1,
    CostCenter = 2
}

public enum TreasuryFlow
{
    Inflow = 1,
    Outflow = 2
}

public interface ITreasuryService
{
    Task<TreasuryAccess> GetAccessAsync(CancellationToken token = default);
    Task<IReadOnlyList<TreasuryAccount>> GetAccountsAsync(CancellationToken token = default);
    Task<IReadOnlyList<TreasuryAccountBalance>> GetBalancesAsync(CancellationToken token = default);
    Task<IReadOnlyList<TreasuryBank>> GetBanksAsync(CancellationToken token = default);
    Task<int> SaveBankAsync(TreasuryBank bank, TreasuryBank original, CancellationToken token = default);
    Task<IReadOnlyList<string>> GetCurrenciesAsync(CancellationToken token = default);
    Task<int> SaveAccountAsync(TreasuryAccount account, TreasuryAccount original, CancellationToken token = default);
    /// <summary>
    /// Movements are read for one account over a date span, while operations are read over a span
    /// without an account.
    /// </summary>
    Task<IReadOnlyList<TreasuryMovement>> GetMovementsAsync(int accountId, DateOnly from, DateOnly through, CancellationToken token = default);
    Task<IReadOnlyList<TreasuryOperation>> GetOperationsAsync(DateOnly from, DateOnly through, CancellationToken token = default);
    Task<long> PostAsync(TreasuryPosting posting, CancellationToken token = default);
    /// <summary>
    /// Besides the operation to reverse, a reversal takes a request id, its own date and a reason.
    /// </summary>
    Task<long> ReverseAsync(long operationId, Guid requestId, DateOnly date, string reason, CancellationToken token = default);
    Task<IReadOnlyList<TreasuryEntity>> FindEntitiesAsync(TreasuryPartyRole role, string search, CancellationToken token = default);
    /// <summary>
    /// The statement is requested by entity id together with a role, so one id is read once per
    /// role.
    /// </summary>
    Task<TreasuryStatement> GetStatementAsync(int entityId, TreasuryPartyRole role, CancellationToken token = default);
    Task<IReadOnlyList<TreasuryDimension>> GetDimensionsAsync(CancellationToken token = default);
    Task<int> SaveDimensionAsync(TreasuryDimension dimension, TreasuryDimension original, CancellationToken token = default);
    /// <summary>
    /// Budget indicators are read for one year and one dimension kind; saving a budget returns
    /// nothing.
    /// </summary>
    Task<IReadOnlyList<TreasuryBudgetIndicator>> GetBudgetAsync(int year, TreasuryDimensionKind dimension, CancellationToken token = default);
    Task SaveBudgetAsync(TreasuryBudget budget, CancellationToken token = default);
}
