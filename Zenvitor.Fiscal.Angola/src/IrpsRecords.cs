namespace Zenvitor.Fiscal.Angola;

/// <summary>
/// One situation of the IRPS preview. Rate is in percentage points and null where the scenario has
/// no rate; BaseShare is the fraction of the amount entered that is taxed.
/// </summary>
public sealed record IrpsScenario(
    IrpsCase Case,
    string Label,
    string AmountLabel,
    string Condition,
    decimal? Rate,
    decimal BaseShare,
    bool Withheld,
    DateOnly? AllowanceDeadline = null,
    decimal TaxExemption = 0m);

/// <summary>A null Tax means the tax could not be determined for the scenario.</summary>
public sealed record IrpsEstimate(decimal Basis, decimal? Tax, string Description);

/// <summary>A null Due means the date depends on a value not given.</summary>
public sealed record IrpsDeadline(string Obligation, DateOnly? Due, string Rule);
