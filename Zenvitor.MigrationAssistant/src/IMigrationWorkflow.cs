/*
 * Declares the three asynchronous steps of a migration: test a target connection, analyse a
 * request, then migrate it.
 */
using Zenvitor.Migration.Core;

namespace Zenvitor.MigrationAssistant;

public interface IMigrationWorkflow
{
    Task<MigrationConnectionTest> TestConnectionAsync(MigrationTarget target, CancellationToken token);
    Task<MigrationAnalysis> AnalyzeAsync(MigrationRequest request, IProgress<MigrationProgress>? progress, CancellationToken token);
    /// <summary>
    /// Takes the MigrationAnalysis type that AnalyzeAsync returns, so a full run chains those
    /// calls; progress may be null.
    /// </summary>
    Task<MigrationResult> MigrateAsync(
        MigrationRequest request,
        MigrationAnalysis analysis,
        IProgress<MigrationProgress>? progress,
        CancellationToken token);
}
