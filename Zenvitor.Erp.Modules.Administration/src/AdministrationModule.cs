/*
 * Defines the module code and six permission keys as string constants, each key built as module
 * code, area and action joined by dots.
 */
namespace Zenvitor.Erp.Modules.Administration;

public static class AdministrationModule
{
    public const string ModuleCode = "administration";

    public const string ViewCompanies = "administration.companies.view";
    public const string ManageCompanies = "administration.companies.manage";
    public const string ManageBranches = "administration.branches.manage";
    /// <summary>
    /// Multi-word areas are hyphenated rather than dotted.
    /// </summary>
    public const string ManageFiscalYears = "administration.fiscal-years.manage";
    public const string ManageTerminals = "administration.terminals.manage";
    public const string ManageConfiguration = "administration.configuration.manage";
}
