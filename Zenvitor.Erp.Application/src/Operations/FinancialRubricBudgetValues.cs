
/*
 * Budget input that defaults to the current UTC year and twelve null months.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record FinancialRubricBudgetValues
{
    public int Year { get; init; } = DateTime.UtcNow.Year;
    public IReadOnlyList<decimal?> Months { get; init; } = new decimal?[12];
}
