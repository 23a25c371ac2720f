
/*
 * Form values for a financial rubric, where each new instance gets a fresh random operation id.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record FinancialRubricValues
{
    public Guid OperationId { get; init; } = Guid.NewGuid();
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public int? TypeId { get; init; }
    public int? FamilyId { get; init; }
    public int? SubfamilyId { get; init; }
    /// <summary>
    /// Nullable, yet it starts as false.
    /// </summary>
    public bool? IsDiscontinued { get; init; } = false;
}
