
/*
 * Record bundling a document key, delivery id, version, snapshot hash, reason and operation id.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentDeliveryReverseCommand(DocumentKey Document, long DeliveryId, long OriginalVersion,
    string SourceSnapshotSha256, string Reason, Guid OperationId);
