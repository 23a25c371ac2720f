/*
 * Accounting operation kinds; Sale is the zero member, so an unset value reads as Sale.
 */
namespace Zenvitor.Erp.Application.Accounting;

public enum AccountingOperation { Sale, Expense, Receipt, Payment, Transfer, Manual }
