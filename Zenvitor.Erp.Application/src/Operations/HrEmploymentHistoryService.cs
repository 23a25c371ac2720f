/*
 * Records that carry an employee's contract periods, with parsed dates, raw date text and status
 * flags, plus the day intervals built from them; the result record turns the intervals and absence
 * deductions into effective days and approximate years of service.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.Erp.Application.Operations;

public sealed record HrEmploymentHistoryPeriod(
    int LegacyContractId,
    DateOnly? Start,
    DateOnly? End,
    DateOnly? TerminationDate,
    bool IsCurrent,
    string Source)
{
    public string RawStart { get; init; } = "";
    public string RawHiring { get; init; } = "";
    public string RawEnd { get; init; } = "";
    public string RawTermination { get; init; } = "";
    public bool HasInvalidDates { get; init; }
    public bool IsVoided { get; init; }
    public DateTime? ChangedAt { get; init; }
    public bool IsIncluded { get; init; }
    public string Message { get; init; } = "";
    public long? CSharpContractId { get; init; }
    public decimal? WeekdayHours { get; init; }
    public decimal? SaturdayHours { get; init; }
    public decimal? SundayHours { get; init; }
}

public sealed record HrEmploymentInterval(DateOnly Start, DateOnly End)
{
    /// <summary>
    /// Both ends count, so a one-day interval gives 1 and January 1 to January 31 gives 31.
    /// </summary>
    public int Days => End.DayNumber - Start.DayNumber + 1;
}

public sealed record HrEmploymentHistoryResult(
    long EmployeeId,
    int LegacyEmployeeId,
    DateOnly AsOf,
    IReadOnlyList<HrEmploymentHistoryPeriod> Periods,
    IReadOnlyList<HrEmploymentInterval> Intervals,
    IReadOnlyList<string> Warnings)
{
    public IReadOnlyList<HrEmploymentAbsence> Absences { get; init; } = [];

    public decimal GrossEmploymentDays => Intervals.Sum(period => period.Days);

    public decimal UnjustifiedAbsenceDays => Absences.Sum(absence => absence.DeductedDays);

    /// <summary>
    /// Clamped at zero, so deductions larger than the gross total never yield negative days.
    /// </summary>
    public decimal EffectiveDays => Math.Max(0m, GrossEmploymentDays - UnjustifiedAbsenceDays);

    /// <summary>
    /// Divides by the mean Gregorian year length and keeps four decimals; 730.485 days gives
    /// 2.0000.
    /// </summary>
    public decimal ApproximateYears => decimal.Round(
        EffectiveDays / 365.2425m,
        4,
        MidpointRounding.AwayFromZero);
}
