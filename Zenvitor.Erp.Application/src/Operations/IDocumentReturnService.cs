namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Handles return proposals for a source document: it checks availability, lists and loads
/// proposals, prepares a new one, and then turns a proposal into a draft or cancels it.
/// </summary>
public interface IDocumentReturnService
{
    bool CanPrepareReturns { get; }
    Task<DocumentReturnAvailability> GetAvailabilityAsync(DocumentKey source, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DocumentReturnProposal>> GetProposalsAsync(DocumentKey source, CancellationToken cancellationToken = default);
    Task<DocumentReturnProposal> GetProposalAsync(long id, CancellationToken cancellationToken = default);
    Task<DocumentReturnResult> PrepareAsync(DocumentReturnPrepareCommand command, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creating a draft and cancelling both take the proposal id, an original version and an
    /// operation Guid that the caller supplies.
    /// </summary>
    Task<DocumentReturnResult> CreateDraftAsync(long proposalId, long originalVersion, Guid operationId, CancellationToken cancellationToken = default);
    Task<DocumentReturnResult> CancelAsync(long proposalId, long originalVersion, string reason, Guid operationId, CancellationToken cancellationToken = default);
}
