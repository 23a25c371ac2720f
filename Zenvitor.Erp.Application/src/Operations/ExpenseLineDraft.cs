/*
 * Holds one line of an expense draft: its rubric, description, optional cost allocations and tax
 * definition, and its net, tax and total amounts.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record ExpenseLineDraft
{
    /// <summary>
    /// Each line gets its own fresh identifier when created.
    /// </summary>
    public Guid Key { get; init; } = Guid.NewGuid();
    public string RubricCode { get; init; } = "";
    public string Description { get; init; } = "";
    public int? CostCentreId { get; init; }
    public int? ProjectId { get; init; }
    public int? WarehouseId { get; init; }
    public int? TaxDefinitionId { get; init; }
    public decimal NetAmount { get; init; }
    public decimal TaxAmount { get; init; }
    public decimal TotalAmount { get; init; }
    public bool IsLegacySnapshot { get; init; }
    /// <summary>
    /// Unlike the three amounts above, these are nullable and stay null unless set.
    /// </summary>
    public decimal? RecordedNetAmount { get; init; }
    public decimal? RecordedTaxAmount { get; init; }
    public decimal? RecordedTotalAmount { get; init; }
}
