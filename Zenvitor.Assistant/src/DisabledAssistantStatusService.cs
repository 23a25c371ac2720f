/*
 * Reports a fixed disabled status with no further details, reusing one shared instance for every
 * call.
 */
namespace Zenvitor.Assistant;

/// <summary>Status service used until an administrator enables provider-backed assistance.</summary>
public sealed class DisabledAssistantStatusService : IAssistantStatusService
{
    static readonly AssistantStatus DisabledStatus = new(
        AssistantAvailability.Disabled,
        "Assistente Zenvitor desactivado",
        null,
        null);

    public ValueTask<AssistantStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // Throws if cancellation was already requested instead of returning the status.
        cancellationToken.ThrowIfCancellationRequested();

        return ValueTask.FromResult(DisabledStatus);
    }
}
