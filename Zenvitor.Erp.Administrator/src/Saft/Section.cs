/*
 * Numbers SAF-T document sections; these values fix the export's section order.
 */
namespace Zenvitor.Erp.Administrator.Saft;

internal enum Section
{
    Excluded = 0,
    SalesInvoices = 1,
    MovementOfGoods = 2,
    WorkingDocuments = 3,
    Payments = 4,
    PurchaseInvoices = 5
}
