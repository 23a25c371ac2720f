
/*
 * Immutable payroll result records: a per-employee payslip holding days, hours, gross, deductions,
 * the Irt and Inss figures, net pay and its lines and commissions, plus a message tied to an
 * employee's text.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrPayslip(long EmployeeId, string EmployeeCode, string EmployeeName, string TaxId, string SocialSecurityNumber, string PaymentMethod, string BankAccount, string Currency, int ScheduledDays, int WorkedDays, int VacationDays, decimal ScheduledHours, decimal WorkedHours, decimal OvertimeHours, decimal UnpaidHours, decimal Gross, decimal OtherDeductions, decimal IrtBase, decimal Irt, decimal InssBase, decimal EmployeeInss, decimal EmployerInss, decimal Net, string FiscalReference, IReadOnlyList<HrPayrollLine> Lines, IReadOnlyList<HrCommission> Commissions)
{
    public decimal AdvanceApplied { get; init; }
    public int? OriginBankAccountId { get; init; }
    public int? LegacyEntityId { get; init; }
    public long? ContractId { get; init; }
    public bool SettlesSalary { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary, so lookups need no null check unless an initializer assigns
    /// null.
    /// </summary>
    public IReadOnlyDictionary<HrRunKind, int> BenefitDays { get; init; } = new Dictionary<HrRunKind, int>();
    /// <summary>
    /// Both lists default to empty collections rather than null.
    /// </summary>
    public IReadOnlyList<long> AdjustmentIds { get; init; } = [];
    public IReadOnlyList<HrFormulaPayrollTrace> FormulaCalculations { get; init; } = [];
}

/// <summary>
/// Employee is plain text, not an id.
/// </summary>
public sealed record HrPayrollIssue(string Employee, string Message);
