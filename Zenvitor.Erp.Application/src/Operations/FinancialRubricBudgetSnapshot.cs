
/*
 * Carries one year's monthly budget, edit state and warnings, and derives ambiguity and the annual
 * total.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record FinancialRubricBudgetSnapshot(
    int Year,
    IReadOnlyList<decimal?> Months,
    bool Exists,
    int LegacyRowCount,
    string ConcurrencyToken)
{
    public bool CanEdit { get; init; }
    /// <summary>
    /// Two or more legacy rows for the year make the snapshot ambiguous.
    /// </summary>
    public bool IsAmbiguous => LegacyRowCount > 1;
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public decimal? AnnualTotal => FinancialRubricBudgetMath.Total(Months);
}
