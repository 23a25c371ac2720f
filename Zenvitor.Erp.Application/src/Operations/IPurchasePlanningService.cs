/*
 * Declares purchase planning: one catalog read, and a plan built from a filter.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IPurchasePlanningService
{
    Task<PurchasePlanningCatalog> GetCatalogAsync(CancellationToken cancellationToken = default);
    Task<PurchasePlan> BuildAsync(PurchasePlanningFilter filter, CancellationToken cancellationToken = default);
}
