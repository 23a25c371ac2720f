/*
 * Versioned request for an offset and limit slice of records, and a generic reply carrying
 * records, diagnostics and an optional continuation token.
 */
using System.Collections.Generic;

namespace Zenvitor.Shared.Contracts.Migration;

public static class LegacyReaderProtocol
{
    public const int CurrentVersion = 1;
}

public sealed record LegacyReadRequest(
    int ProtocolVersion,
    string Operation,
    string SourceCopyPath,
    int Offset,
    int Limit);

public sealed record LegacyReadResponse<T>(
    int ProtocolVersion,
    bool Succeeded,
    IReadOnlyList<T> Records,
    IReadOnlyList<LegacyDiagnostic> Diagnostics,
    string? ContinuationToken);
