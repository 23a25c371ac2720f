
namespace Zenvitor.Erp.Application.Operations;

/// <summary>A folha de um mês: processada (avisos), pagos os funcionários (a contabilidade fez-se) ou reaberta/anulada.</summary>
public sealed record HrPayrollPeriod(long Id, DateOnly Month, HrPeriodStatus Status, IReadOnlyList<HrPayslip> Slips, IReadOnlyList<HrPayment> Payments, string Operator, string Reason)
{
    /// <summary>
    /// These are not constructor parameters: a with-expression copies them, and an unset Kind is
    /// the enum's zero value.
    /// </summary>
    public HrRunKind Kind { get; init; }
    public DateOnly? RunDate { get; init; }
}
