/*
 * Totals a twelve-month budget, returning null rather than a partial or invalid figure.
 */
namespace Zenvitor.Erp.Application.Operations;

public static class FinancialRubricBudgetMath
{
    public static decimal? Total(IReadOnlyList<decimal?> months)
    {
        if (months.Count != 12 || months.Any(value => value is null))
        {
            return null;
        }

        try
        {
            return months.Sum(value => value!.Value);
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}
