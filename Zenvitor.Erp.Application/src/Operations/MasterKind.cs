/*
 * Lists the kinds of master data as an enum numbered from 0.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum MasterKind
{
    Articles,
    Entities,
    Customers,
    Suppliers,
    Warehouses,
    Families,
    Brands,
    Documents,
    ThirdParties
}
