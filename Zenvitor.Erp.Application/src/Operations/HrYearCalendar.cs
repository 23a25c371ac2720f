/*
 * Records describing HR calendar events for a year, payroll runs and benefits; HrRun derives from
 * its Date the payroll month and, for weekly runs, a Monday-based week clipped to that month.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrCalendarEvent(HrCalendarKind Kind, long Id, int Version, long EmployeeId, string EmployeeCode, string EmployeeName, string Department, DateOnly Start, DateOnly End, string Title, string Status, bool IsProcessed, HrRecord Record)
{
 /// <summary>
 /// Empty unless the event is processed.
 /// </summary>
 public string ProcessingReason=>IsProcessed?"O período já foi processado/fechado. O registo está protegido.":"";
}
public sealed record HrYearCalendar(int Year, HrCalendarKind Kind, IReadOnlyList<HrCalendarEvent> Events, bool CanEdit);
public readonly record struct HrRun(HrRunKind Kind, DateOnly Date)
{
 public DateOnly Month=>PayrollCalculation.MonthOf(Date);
 /// <summary>
 /// (DayOfWeek+6)%7 counts days since Monday, so a Sunday steps back six days; the resulting Monday
 /// may fall in the previous month.
 /// </summary>
 public DateOnly Slot=>Kind==HrRunKind.Weekly ? Date.AddDays(-((int)Date.DayOfWeek+6)%7) : Month;
 /// <summary>
 /// A week starting before the month is clamped to the month's first day.
 /// </summary>
 public DateOnly Start=>Kind==HrRunKind.Weekly && Slot>Month ? Slot : Month;
 public DateOnly End=>Kind==HrRunKind.Weekly ? Min(Slot.AddDays(6),PayrollCalculation.MonthEnd(Month)) : PayrollCalculation.MonthEnd(Month);
 /// <summary>
 /// Counts the Mondays in the month, never less than one.
 /// </summary>
 public int Weeks=>Math.Max(1,PayrollCalculation.Days(Month,PayrollCalculation.MonthEnd(Month)).Count(day=>day.DayOfWeek==DayOfWeek.Monday));
 static DateOnly Min(DateOnly first,DateOnly second)=>first<second?first:second;
}
public sealed record HrBenefit(HrRunKind Kind, long RubricId, decimal BasePercent, decimal NetPercent=0, decimal FixedValue=0);
