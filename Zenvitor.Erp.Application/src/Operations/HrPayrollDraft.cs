
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// O rascunho da folha calculado — uma linha por funcionário activo no mês, vencimentos e descontos,
/// o subsídio de refeição à parte, pessoal da educação/consultores num total à parte (sem montante
/// calculado), e os passos por aplicar que não se calcularam (as ausências). É o resultado de
/// compor o motor puro com o registo vivo.
/// </summary>
public sealed record HrPayrollDraft(DateOnly Month, IReadOnlyList<HrPayslip> Slips,
    IReadOnlyList<HrPayrollIssue> Issues, string Fingerprint)
{
    /// <summary>
    /// Init-only and outside the constructor: if no initializer sets them, Kind holds the enum's
    /// zero value and RunDate stays null; both count in record equality.
    /// </summary>
    public HrRunKind Kind { get; init; }
    public DateOnly? RunDate { get; init; }
}
