namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Records and reverses deliveries of a document identified by a DocumentKey; the caller can also
/// read the summary and catalogs and search recipients. CanEdit reports whether writes are
/// permitted.
/// </summary>
public interface IDocumentDeliveryService
{
    bool CanEdit { get; }
    Task<DocumentDeliverySummary> GetSummaryAsync(DocumentKey document, CancellationToken cancellationToken = default);
    Task<DocumentDeliveryCatalogs> GetCatalogsAsync(DocumentKey document, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DocumentDeliveryRecipient>> SearchRecipientsAsync(string search, CancellationToken cancellationToken = default);
    Task<DocumentDeliveryResult> RecordDeliveryAsync(DocumentDeliveryCommand command, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reversal takes its own command type but returns the same DocumentDeliveryResult as recording
    /// a delivery.
    /// </summary>
    Task<DocumentDeliveryResult> ReverseDeliveryAsync(DocumentDeliveryReverseCommand command, CancellationToken cancellationToken = default);
}
