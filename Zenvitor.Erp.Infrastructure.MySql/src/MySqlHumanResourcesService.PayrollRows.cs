/*
 * Declares private, immutable positional records nested in this partial service class, so only its
 * own code can build or read these payroll-related row shapes.
 */
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    /// <summary>
    /// The three bank identifiers are nullable, so a row can carry none of them.
    /// </summary>
    private sealed record PaymentRow(long EmployeeId, DateTime Date, string Reference, string Operator, bool Reversed, int? BankMovementId, int? BankAccountId, int? ReversalMovementId);
    /// <summary>
    /// ReferenceDate, Gross and Net are nullable while the other amounts always hold a value.
    /// </summary>
    private sealed record Vb6Totals(int Employee, long Records, long FirstId, DateTime? ReferenceDate, decimal Salary, decimal? Gross, decimal Irt, decimal WorkerInss, decimal EmployerInss, decimal? Net);
    /// <summary>
    /// Only Type is nullable; every amount is non-nullable.
    /// </summary>
    private sealed record ReplayContract(int Employee, int Id, int? Type, decimal Salary, decimal NetSalary, decimal Food, decimal Transport, decimal RoleAllowance, decimal CashAllowance, decimal Bonus, decimal Retainer);
    private sealed record SalaryHistoryRow(DateTime Date, decimal Salary, long AbsentDays);
    private sealed partial record BenefitHistoryRow(long Vacation, long Thirteenth, long Fourteenth);
}
