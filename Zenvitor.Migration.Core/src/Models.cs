/*
 * Immutable records that carry a migration's settings, connection-test results, diagnostics,
 * progress and per-table analysis. Passwords stay out of JSON through JsonIgnore and out of text
 * through custom ToString overrides.
 */
using System.Text.Json.Serialization;

namespace Zenvitor.Migration.Core;

public sealed record MigrationTarget(
    string Host,
    uint Port,
    string Database,
    string User,
    [property: JsonIgnore] string Password)
{
    public bool VerifyServerIdentity { get; init; }

    public string? CertificateAuthorityFile { get; init; }

    /// <summary>
    /// Replaces the record's default ToString, which would list Password. VerifyServerIdentity and
    /// CertificateAuthorityFile are left out as well.
    /// </summary>
    public override string ToString() =>
        $"MigrationTarget {{ Host = {Host}, Port = {Port}, Database = {Database}, " +
        $"User = {User}, Password = [redacted] }}";
}

public sealed record MigrationRequest(
    string SourcePath,
    [property: JsonIgnore] string? SourcePassword,
    MigrationTarget Target,
    string WorkspaceDirectory,
    string AccessReaderExecutable)
{
    public bool CreateTargetIfMissing { get; init; }

    /// <summary>
    /// Target is printed through its own redacting ToString. WorkspaceDirectory,
    /// AccessReaderExecutable and CreateTargetIfMissing are omitted.
    /// </summary>
    public override string ToString() =>
        $"MigrationRequest {{ SourcePath = {SourcePath}, SourcePassword = [redacted], Target = {Target} }}";
}

public sealed record MigrationConnectionTest(
    string ServerVersion,
    IReadOnlyList<string> Databases,
    MigrationDiagnostic? Error = null);

public sealed record MigrationDiagnostic(
    string Code,
    MigrationSeverity Severity,
    string Message,
    string? Table = null);

/// <summary>
/// The counters default to zero, so a progress report can carry only a stage and a message.
/// </summary>
public sealed record MigrationProgress(
    string Stage,
    string Message,
    int CompletedTables = 0,
    int TotalTables = 0,
    long CompletedRows = 0,
    long TotalRows = 0);

public sealed record MigrationTableAnalysis(
    string Name,
    long Rows,
    string TargetTable,
    string Status);
