/*
 * Implements the workflow by passing each call, with its arguments unchanged, to a single service
 * instance that the workflow creates and owns.
 */
using Zenvitor.Migration.Core;

namespace Zenvitor.MigrationAssistant;

internal sealed class MigrationWorkflow : IMigrationWorkflow
{
    /// <summary>
    /// Created once per workflow and used by all three methods, so any state it keeps carries over
    /// from testing through migration.
    /// </summary>
    private readonly AccessMySqlMigrationService _service = new();

    public Task<MigrationConnectionTest> TestConnectionAsync(
        MigrationTarget target,
        CancellationToken token)
        => _service.TestConnectionAsync(target, token);

    public Task<MigrationAnalysis> AnalyzeAsync(
        MigrationRequest request,
        IProgress<MigrationProgress>? progress,
        CancellationToken token)
        => _service.AnalyzeAsync(request, progress, token);

    /// <summary>
    /// Returns the service's task without awaiting it, so results, exceptions and cancellation come
    /// straight from that task.
    /// </summary>
    public Task<MigrationResult> MigrateAsync(
        MigrationRequest request,
        MigrationAnalysis analysis,
        IProgress<MigrationProgress>? progress,
        CancellationToken token)
        => _service.MigrateAsync(request, analysis, progress, token);
}
