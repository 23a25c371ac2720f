/*
 * Immutable analysis record holding the go/no-go flag, table and row counts, per-table details,
 * diagnostics and totals.
 */
namespace Zenvitor.Migration.Core;

public sealed record MigrationAnalysis(string RunId, bool CanMigrate, string SourceSha256, int TableCount, long RowCount, IReadOnlyList<MigrationTableAnalysis> Tables, IReadOnlyList<MigrationDiagnostic> Diagnostics, string ReportPath, IReadOnlyList<MigrationFinancialTotal> FinancialTotals);
