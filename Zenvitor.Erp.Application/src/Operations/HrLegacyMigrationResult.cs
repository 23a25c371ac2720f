/*
 * Carries the outcome of an HR legacy migration: constructor totals and issues per entity kind,
 * plus init-only counters for created, archived, excluded and ignored items, set by object
 * initializer or with-expression.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrLegacyMigrationResult(int Employees, int ContractTypes, int Contracts, int Rubrics, int Formulas, int FiscalPolicies, IReadOnlyList<HrLegacyMigrationIssue> Issues)
{
    public int ArchivedContracts { get; init; }
    /// <summary>
    /// Computed rather than init-only, so it always reads 0 and cannot be set by an initializer.
    /// </summary>
    public int EmployeesCreated => 0;
    public int ContractsCreated { get; init; }
    public int ExistingContracts { get; init; }
    public int ContractTypesCreated { get; init; }
    public int RubricsCreated { get; init; }
    public int FiscalPoliciesCreated { get; init; }
    public int HistoricalContractsExcluded { get; init; }
    public int UnselectedEmployeesIgnored { get; init; }
    public int EmploymentHistoryRecords { get; init; }
    public int EmploymentHistoryCreated { get; init; }
    public int UnjustifiedAbsenceEvidenceRecords { get; init; }
    public int UnjustifiedAbsenceEvidenceCreated { get; init; }
    public int UnjustifiedAbsenceEvidenceUpdated { get; init; }
    public string PlanFingerprint { get; init; } = "";
    /// <summary>
    /// Both flags are fixed to false and cannot be overridden.
    /// </summary>
    public bool FinancialHistoryCopied => false;
    public bool HistoricalDataCopied => false;
}
