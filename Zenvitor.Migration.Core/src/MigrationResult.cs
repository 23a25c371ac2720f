/*
 * Immutable migration outcome: success, cancellation and rollback flags, imported counts, report
 * path, diagnostics and financial totals.
 */
namespace Zenvitor.Migration.Core;

public sealed record MigrationResult(bool Success, bool Cancelled, bool RolledBack, int ImportedTables, long ImportedRows, string ReportPath, IReadOnlyList<MigrationDiagnostic> Diagnostics, IReadOnlyList<MigrationFinancialTotal> FinancialTotals);
