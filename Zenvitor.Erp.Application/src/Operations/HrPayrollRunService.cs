/*
 * Compares legacy and current payroll values per employee and metric, bundled with the run and its
 * issues.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrReconciliationLine(string EmployeeCode, string EmployeeName, string Metric, decimal? Legacy, decimal? Current, string Status)
{
    /// <summary>
    /// Null if either side is missing; current 1200 against legacy 1000 gives 200.
    /// </summary>
    public decimal? Difference => Current is null || Legacy is null ? null : Current.Value - Legacy.Value;
}

public sealed record HrReconciliation(HrRun Run, int LegacyRecords, int CalculatedEmployees, IReadOnlyList<HrReconciliationLine> Lines, IReadOnlyList<HrPayrollIssue> Issues);
