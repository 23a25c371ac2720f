/*
 * Lifecycle states of a background job; Pending is the zero member and the default.
 */
namespace Zenvitor.Erp.Application.BackgroundJobs;

public enum BackgroundJobState
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Cancelled
}
