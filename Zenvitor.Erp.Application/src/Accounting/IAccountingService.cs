/*
 * Reads an accounting workspace for a year, pages history by a filter, and runs commands under a
 * caller-supplied request Guid, returning an optional int.
 */
using Zenvitor.Erp.Application.Context;
namespace Zenvitor.Erp.Application.Accounting;
public interface IAccountingService
{
    Task<AccountingWorkspace> ReadAsync(int year, CancellationToken token = default);
    Task<AccountingHistoryPage> ReadHistoryAsync(AccountingHistoryFilter filter, CancellationToken token = default);
    Task<int?> ExecuteAsync(Guid requestId, AccountingCommand command, CancellationToken token = default);
}
