namespace Zenvitor.Assistant;

/// <summary>
/// A strict assistant action. Implementations must not mutate durable state and must produce
/// only an <see cref="AssistantPreparedAction"/> for governance, preview, approval and execution.
/// </summary>
public interface IAssistantTool
{
    /// <summary>
    /// Supplies the permission, risk class and record limit that governance checks before
    /// preparation.
    /// </summary>
    AssistantToolDescriptor Descriptor { get; }

    ValueTask<AssistantPreparedAction> PrepareAsync(
        AssistantRequestContext context,
        string validatedInputJson,
        CancellationToken cancellationToken = default);
}
