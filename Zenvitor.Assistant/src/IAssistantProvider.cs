namespace Zenvitor.Assistant;

/// <summary>Stateless AI provider adapter. It never owns credentials or tenant state.</summary>
public interface IAssistantProvider
{
    string ProviderCode { get; }

    /// <summary>
    /// Each call must be self-contained, since the adapter keeps no state between requests.
    /// </summary>
    ValueTask<AssistantProviderResponse> PrepareAsync(
        AssistantProviderRequest request,
        CancellationToken cancellationToken = default);
}
