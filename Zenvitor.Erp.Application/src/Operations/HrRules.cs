/*
 * Enums for HR records, formulas, payroll runs and imports; most of them default to their first
 * member.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum HrAttendanceKind { Presence, PaidAbsence, UnpaidAbsence }
public enum HrCalendarKind { Vacation, Adjustment }
public enum HrFiscalPolicyImportStatus { New, Existing, Conflict }
public enum HrFormulaOperandKind { Constant, Variable, Rubric }
public enum HrFormulaOperation { Add, Subtract, Multiply, Divide, PercentOf, AddPercent, SubtractPercent }
public enum HrHourlyMethod { Annual52, MonthlySchedule, Fixed }
public enum HrLegacyEmployeeImportStatus { Imported, AlreadyImported, Failed }
public enum HrLegacySellerPolicy { RequireValid, IgnoreAssociationErrors, CreateIfMissing }
/// <summary>
/// Closed is 1 and Voided is 2, so a default value of 0 matches no named status.
/// </summary>
public enum HrPeriodStatus { Closed = 1, Voided }
/// <summary>
/// The members run from Employee at 1 to IrpsDraft at 11 in declaration order, so inserting a
/// member shifts the numbers of every member after it.
/// </summary>
public enum HrRecordKind
{
    Employee = 1,
    Contract,
    Dependent,
    Attendance,
    Vacation,
    Adjustment,
    Rubric,
    FiscalPolicy,
    Holiday,
    ContractType,
    IrpsDraft
}
public enum HrRubricKind { Earning, Deduction, Exemption, Information }
public enum HrRunKind { Monthly, Supplements, VacationPay, Thirteenth, Fourteenth, Termination, Weekly }
public enum HrVacationStatus { Planned, Approved, Cancelled }
