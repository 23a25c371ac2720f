
/*
 * Immutable records carry HR data: a recurring rubric with quantity, value and optional tax
 * overrides, plus dependents, holidays, attendance entries and vacations, the last four sharing
 * the HrRecord base.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>Uma rubrica recorrente como o RHU a guardava: a quantidade, o valor e o operando
/// legado (<c>MOV.OPE</c>).</summary>
public sealed record HrRecurringRubric(
    long RubricId,
    decimal Quantity,
    decimal Value,
    int Month = 0)
{
    public bool ContractAllowance { get; init; }
    public bool ProRateByAttendance { get; init; }
    public int? LegacyOperand { get; init; }
    /// <summary>
    /// Nullable, so a null here stays distinct from an explicit true or false, as with AppliesInss.
    /// </summary>
    public bool? AppliesIrt { get; init; }
    public bool? AppliesInss { get; init; }
    public decimal? IrtExemption { get; init; }
}

public sealed record HrDependent(long EmployeeId, string Name, string Relationship,
    DateOnly BirthDate, bool Eligible) : HrRecord;

public sealed record HrHoliday(DateOnly Date, string Name) : HrRecord;

/// <summary>
/// Entry and Exit are optional times, and Cancelled is false unless given.
/// </summary>
public sealed record HrAttendance(
    long EmployeeId,
    DateOnly Date,
    HrAttendanceKind Status,
    TimeOnly? Entry,
    TimeOnly? Exit,
    int BreakMinutes,
    string Notes,
    bool Cancelled = false)
    : HrRecord
{
    public bool IsUnjustified { get; init; }
}

public sealed record HrVacation(long EmployeeId, DateOnly Start, DateOnly End,
    HrVacationStatus Status, string Notes) : HrRecord;
