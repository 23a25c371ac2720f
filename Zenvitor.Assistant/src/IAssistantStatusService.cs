namespace Zenvitor.Assistant;

/// <summary>Returns a redacted user-visible assistant status.</summary>
public interface IAssistantStatusService
{
    /// <summary>
    /// Implementations return a status even when the assistant is switched off.
    /// </summary>
    ValueTask<AssistantStatus> GetStatusAsync(CancellationToken cancellationToken = default);
}
