
namespace Zenvitor.Erp.Application.Operations;

/// <summary>One line of the legacy variable-amount evaluator: <c>((amount first first.value) second second.value)</c>, valid during its dates.</summary>
public sealed record HrLegacyFormulaStep(
    int Id,
    string FirstOperation,
    int FirstOperand,
    string SecondOperation,
    int SecondOperand,
    DateOnly? From = null,
    DateOnly? Through = null);

/// <summary>Salary in force for the whole period at or before the given date.</summary>
public sealed record HrSalaryHistory(DateOnly Date, decimal Salary, int AbsentDays = 0);

/// <summary>A run for the same period remembered by the worker dossier, legacy included.</summary>
public sealed record HrPriorRun(HrRunKind Kind, DateOnly Month, HrPayslip Slip);

/// <summary>Tax-table worker data carried from the worker's previous payslip (worker.lastIrt / worker.lastINSS).</summary>
public sealed record HrTaxCarry(
    decimal IrtBase = 0,
    decimal Irt = 0,
    decimal InssBase = 0,
    decimal WorkerInss = 0,
    decimal EmployerInss = 0);

/// <summary>
/// Compared by value, as records are: two instances are equal only when Id, Name, Currency and
/// Account all match, with strings compared ordinally and case-sensitively, so the same account
/// under a different Id or currency casing counts as different.
/// </summary>
public sealed record HrBankAccount(int Id, string Name, string Currency, string Account);

/// <summary>A legacy record the import had to discard, written down rather than ignored.</summary>
public sealed record HrLegacyMigrationIssue(string Area, int LegacyId, string Message);
