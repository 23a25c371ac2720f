/*
 * Immutable records for a legacy source file's identity and detected schema version, and for
 * diagnostics.
 */
namespace Zenvitor.Shared.Contracts.Migration;

public sealed record LegacySourceDescriptor(
    string FileName,
    long Length,
    DateTime LastWriteTimeUtc,
    string Sha256,
    string DetectedSchemaVersion);

/// <summary>
/// ObjectName may be null.
/// </summary>
public sealed record LegacyDiagnostic(
    string Code,
    string Severity,
    string Message,
    string? ObjectName);
