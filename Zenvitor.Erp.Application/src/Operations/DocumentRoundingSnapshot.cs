/*
 * Immutable record comparing by value, holding a document's rounding policy, currency and totals.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentRoundingSnapshot(
    string PolicyVersion,
    string CurrencyCode,
    int CurrencyDecimals,
    decimal BaseTotal,
    decimal TargetTotal,
    decimal Adjustment);
