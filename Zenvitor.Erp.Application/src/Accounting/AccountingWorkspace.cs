
/*
 * Groups an AccountingAccess and an AccountingBook as one value with record equality.
 */
namespace Zenvitor.Erp.Application.Accounting;

public sealed record AccountingWorkspace(
    AccountingAccess Access,
    AccountingBook Book);
