/*
 * Named account roles; Customers is the zero member, so default(AccountingAccountRole) reads as
 * Customers.
 */
namespace Zenvitor.Erp.Application.Accounting;

public enum AccountingAccountRole { Customers, Suppliers, Bank, Cash, Sales, Expenses, InputVat, OutputVat }
