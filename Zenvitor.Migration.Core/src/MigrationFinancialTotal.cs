/*
 * Per-table currency totals as strings; target and difference stay null unless given.
 */
namespace Zenvitor.Migration.Core;

public sealed record MigrationFinancialTotal(string Table, string Currency, string SourceTotal, string? TargetTotal = null, string? Difference = null);
