/*
 * Queues a background job request and returns its Guid, then cancels by that Guid and reports the
 * result as a bool.
 */
namespace Zenvitor.Erp.Application.BackgroundJobs;

public interface IBackgroundJobQueue
{
    ValueTask<Guid> EnqueueAsync(BackgroundJobRequest request, CancellationToken cancellationToken = default);
    ValueTask<bool> CancelAsync(Guid jobId, CancellationToken cancellationToken = default);
}
