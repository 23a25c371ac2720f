/*
 * Holds the ulong identifiers BootstrapAsync returns for the company, branch, fiscal year,
 * terminal, administrator user and administrator role.
 */
namespace Zenvitor.Erp.Modules.Administration.Bootstrap;

public sealed record FoundationBootstrapResult(
    ulong CompanyId,
    ulong BranchId,
    ulong FiscalYearId,
    ulong TerminalId,
    ulong AdministratorUserId,
    ulong AdministratorRoleId);
