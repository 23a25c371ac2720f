/*
 * Declares purchase-planning inputs: a filter of date ranges, optional warehouse, replenishment
 * rule and expiry options, and a warehouse id-name pair.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record PurchasePlanningFilter(
    DateOnly From,
    DateOnly To,
    DateOnly PurchasesFrom,
    int? WarehouseId,
    ReplenishmentRule Rule,
    int ExpiryDays,
    bool ExcludeExpiring,
    bool IncludeWithoutSales);

public sealed record PurchaseWarehouse(int Id, string Name);
