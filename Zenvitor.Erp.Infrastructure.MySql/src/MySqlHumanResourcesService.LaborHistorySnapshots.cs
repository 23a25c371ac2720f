/*
 * Private record shapes nested in the human resources service: contract and absence snapshots, a
 * plan that pairs those lists with issues and counts, the counts actually applied, and raw archive
 * and absence rows that carry a string Data payload.
 */
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    private sealed partial record LaborContractSnapshot
    {
        /// <summary>
        /// Defaults to 1 unless an object initializer sets another value.
        /// </summary>
        public int SchemaVersion { get; init; } = 1;
    }
    /// <summary>
    /// Keeps the raw date text alongside the nullable parsed Date, with HasInvalidDate as a
    /// separate flag.
    /// </summary>
    private sealed record LaborAbsenceSnapshot(
        int SourceId,
        int LegacyEmployeeId,
        long EmployeeId,
        string RawDate,
        DateOnly? Date,
        decimal Quantity,
        string Unit,
        bool IsUnjustified,
        bool HasInvalidDate,
        string Review)
    {
        public int SchemaVersion { get; init; } = 1;
    }
    private sealed record LaborHistoryPlan(
        IReadOnlyList<LaborContractSnapshot> Contracts,
        IReadOnlyList<LaborAbsenceSnapshot> Absences,
        IReadOnlyList<HrLegacyMigrationIssue> Issues,
        int ContractsToCreate,
        int AbsencesToCreate,
        int AbsencesToUpdate);
    private sealed record LaborHistoryApplied(
        int ContractsCreated,
        int AbsencesCreated,
        int AbsencesUpdated);
    /// <summary>
    /// LegacyEmployeeId is nullable here, unlike in the absence snapshot.
    /// </summary>
    private sealed record LaborArchiveRow(
        int SourceId,
        int? LegacyEmployeeId,
        string Data);
    private sealed partial record LaborAbsenceRow(
        long Id,
        long? EmployeeId,
        string Key,
        string Data);
}
