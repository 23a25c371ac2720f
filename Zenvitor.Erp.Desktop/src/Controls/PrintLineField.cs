/*
 * Eleven line fields with fixed values, Code being zero and the default.
 */
namespace Zenvitor.Erp.Desktop.Controls;

internal enum PrintLineField
{
    Code = 0,
    Description = 1,
    Quantity = 2,
    Unit = 3,
    UnitPrice = 4,
    Discount = 5,
    Tax = 6,
    Total = 7,
    Lot = 8,
    DiscountRate = 9,
    TaxRate = 10,
}
