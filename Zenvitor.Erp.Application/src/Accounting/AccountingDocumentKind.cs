/*
 * Accounting document kinds; Sales is the zero member and so the default.
 */
namespace Zenvitor.Erp.Application.Accounting;

public enum AccountingDocumentKind { Sales, Purchases, CustomerReceipts, SupplierPayments, SalesCredits, PurchaseCredits }
