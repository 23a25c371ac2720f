namespace Zenvitor.Assistant;

/// <summary>Persistence boundary for redacted assistant telemetry.</summary>
public interface IAssistantTelemetry
{
    /// <summary>
    /// Records must already be redacted before they reach this boundary.
    /// </summary>
    ValueTask RecordAsync(
        AssistantTelemetryRecord record,
        CancellationToken cancellationToken = default);
}
