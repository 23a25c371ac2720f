
/*
 * Bundles all data that one payroll calculation reads for a single employee and month; the
 * constructor arguments are required, while the init-only properties are optional and fall back to
 * null, empty collections or a zero carry.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Input for the payroll calculation of one employee and payslip month.
/// </summary>
public sealed record HrPayrollInput(
    DateOnly Month,
    HrEmployee Employee,
    IReadOnlyList<HrContract> Contracts,
    IReadOnlyList<HrAttendance> Attendance,
    IReadOnlyList<HrVacation> Vacations,
    IReadOnlyList<HrDependent> Dependents,
    IReadOnlyList<HrAdjustment> Adjustments,
    IReadOnlySet<DateOnly> Holidays,
    IReadOnlyList<HrRubric> Rubrics,
    HrFiscalPolicy Policy,
    IReadOnlyList<HrCommission> Commissions)
{
    public HrRun? Run { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<HrPriorRun> Prior { get; init; } = Array.Empty<HrPriorRun>();
    public IReadOnlyList<HrSalaryHistory> History { get; init; } = Array.Empty<HrSalaryHistory>();
    public DateOnly? FirstEmployment { get; init; }
    public IReadOnlyDictionary<int, decimal> LegacyExternalValues { get; init; } = new Dictionary<int, decimal>();
    public IReadOnlyDictionary<HrRunKind, int> LegacyBenefitDaysUsed { get; init; } = new Dictionary<HrRunKind, int>();
    public DateOnly? ReferenceDate { get; init; }
    /// <summary>
    /// Unless set, every one of the five carried amounts starts at zero.
    /// </summary>
    public HrTaxCarry TaxCarry { get; init; } = new HrTaxCarry(0m, 0m, 0m, 0m, 0m);
}
