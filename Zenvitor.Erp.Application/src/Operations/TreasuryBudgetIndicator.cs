/*
 * Holds planned and actual treasury amounts for one budget dimension and year, and derives
 * deviation and execution percentage from them.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record TreasuryBudgetIndicator(int Year, TreasuryDimensionKind Dimension, int DimensionId, string Name, TreasuryFlow Flow, string Currency, decimal? Planned, decimal Actual, int Version)
{
    public TreasuryBudgetIndicator() : this(0, default, 0, "", default, "", null, 0m, 0) { }
    /// <summary>
    /// Positive means favourable: an inflow of 120 against 100 planned gives 20, while an outflow
    /// of 120 against 100 planned gives -20; it is null when nothing is planned.
    /// </summary>
    public decimal? Deviation => Planned is { } p ? Flow == TreasuryFlow.Inflow ? Actual - p : p - Actual : null;
    /// <summary>
    /// Actual as a percentage of Planned, rounded to one decimal, so 50 of 150 gives 33.3; it is
    /// null when Planned is null, zero or negative, which avoids dividing by zero.
    /// </summary>
    public decimal? Execution => Planned is > 0 ? Math.Round(Actual / Planned.Value * 100, 1) : null;
}
public sealed class TreasuryException(string message, Exception? inner = null) : Exception(message, inner);
