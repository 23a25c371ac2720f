/*
 * Document AGT states; Queued is the zero member, so an unset state reads as Queued.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum DocumentAgtState { Queued, NotSynchronized, UpdatePending, Validated, Invalid, Pending, Synchronized, Unavailable }
