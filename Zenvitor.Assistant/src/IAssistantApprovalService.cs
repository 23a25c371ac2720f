namespace Zenvitor.Assistant;

/// <summary>
/// Persists an independent approval for one prepared assistant action.
/// The implementation must verify the approver has a permission distinct from its requester.
/// </summary>
public interface IAssistantApprovalService
{
    /// <summary>
    /// The returned decision may be a rejection, so callers must check Approved before executing
    /// the action.
    /// </summary>
    ValueTask<AssistantApprovalDecision> RequestApprovalAsync(
        AssistantPreparedAction action,
        AssistantRequestContext context,
        CancellationToken cancellationToken = default);
}
