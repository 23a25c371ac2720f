/*
 * Immutable rule record whose Value is a percent by default; both flags default to false, and
 * dependencies and effective dates default to null.
 */
namespace Zenvitor.Fiscal.Core;

public sealed record FiscalRule(
    string Id,
    string Version,
    decimal Value,
    FiscalValueKind Kind = FiscalValueKind.Percent,
    bool IncludedInPrice = false,
    bool Withholding = false,
    IReadOnlyList<string>? Dependencies = null,
    DateOnly? EffectiveFrom = null,
    DateOnly? EffectiveUntil = null);
