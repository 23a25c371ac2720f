/*
 * An asynchronous destination that accepts AuditRecord entries one at a time, with cancellation.
 */
namespace Zenvitor.Erp.Application.Abstractions;

public interface IAuditSink
{
    ValueTask WriteAsync(AuditRecord record, CancellationToken cancellationToken = default);
}
