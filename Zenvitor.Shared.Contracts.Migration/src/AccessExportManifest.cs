/*
 * Immutable records describing an export: tables with their columns, row counts, rows file and its
 * SHA-256, plus skipped object names.
 */
namespace Zenvitor.Shared.Contracts.Migration;

public sealed record AccessColumn(
    string Name,
    int DataType,
    int DefinedSize,
    int Precision,
    int Scale);

public sealed record AccessTableExport(
    string Name,
    long RowCount,
    IReadOnlyList<AccessColumn> Columns,
    string RowsFile,
    string RowsSha256);

/// <summary>
/// The top-level manifest pairs a protocol version with the source's SHA-256.
/// </summary>
public sealed record AccessExportManifest(
    int ProtocolVersion,
    string SourceSha256,
    IReadOnlyList<AccessTableExport> Tables,
    IReadOnlyList<string> SkippedObjects);
