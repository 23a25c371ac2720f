namespace Zenvitor.Assistant;

/// <summary>Central policy gate for assistant tool preparation and execution.</summary>
public interface IAssistantGovernance
{
    /// <summary>
    /// Decides whether preparation may proceed and whether execution then needs a separate
    /// approval.
    /// </summary>
    ValueTask<AssistantGovernanceDecision> EvaluateAsync(
        AssistantRequestContext context,
        AssistantToolDescriptor tool,
        int requestedRecords,
        decimal? estimatedCost,
        CancellationToken cancellationToken = default);
}
