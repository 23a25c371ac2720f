/*
 * Declares one cancellable asynchronous call that turns a bootstrap request into the identifiers
 * of the resulting foundation records.
 */
namespace Zenvitor.Erp.Modules.Administration.Bootstrap;

public interface IFoundationBootstrapService
{
    ValueTask<FoundationBootstrapResult> BootstrapAsync(
        FoundationBootstrapRequest request,
        CancellationToken cancellationToken = default);
}
