/*
 * Enums for purchase planning: replenishment rule and ABC class, each numbered from 0.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum ReplenishmentRule
{
    Minimum,
    Ideal,
    SalesCoverage
}

public enum PurchaseAbcClass
{
    A,
    B,
    C
}
