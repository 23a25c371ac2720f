/*
 * Immutable settings for one document: company, rule-set identity, fiscal date, and rounding
 * defaults of two decimals, midpoint away from zero.
 */
namespace Zenvitor.Fiscal.Core;

public sealed record FiscalContext(
    string CompanyKey,
    string RuleSetId,
    string RuleSetVersion,
    DateOnly FiscalDate,
    int CurrencyDecimals = 2,
    MidpointRounding Rounding = MidpointRounding.AwayFromZero);
