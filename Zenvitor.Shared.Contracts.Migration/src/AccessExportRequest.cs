/*
 * Immutable record carrying the protocol version, source copy path, database password and output
 * directory.
 */
namespace Zenvitor.Shared.Contracts.Migration;

public sealed record AccessExportRequest(
    int ProtocolVersion,
    string SourceCopyPath,
    string DatabasePassword,
    string OutputDirectory)
{
    /// <summary>
    /// Replaces the generated record output, which would print every property, including the
    /// password.
    /// </summary>
    public override string ToString() =>
        $"AccessExportRequest {{ ProtocolVersion = {ProtocolVersion}, DatabasePassword = [redacted] }}";
}
