/*
 * Carries the inputs for one foundation setup to BootstrapAsync: company, branch, fiscal year with
 * its date range, terminal, and the administrator's login and password.
 */
namespace Zenvitor.Erp.Modules.Administration.Bootstrap;

public sealed record FoundationBootstrapRequest(
    string CompanyCode,
    string CompanyLegalName,
    string TaxNumber,
    string CurrencyCode,
    string TimeZoneId,
    string BranchCode,
    string BranchName,
    int FiscalYear,
    DateOnly FiscalYearStartsOn,
    DateOnly FiscalYearEndsOn,
    string TerminalCode,
    string TerminalName,
    string AdministratorLogin,
    string AdministratorDisplayName,
    string AdministratorPassword);
