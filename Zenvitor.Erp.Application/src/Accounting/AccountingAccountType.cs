/*
 * Account classifications; Asset is the zero member and therefore the default value.
 */
namespace Zenvitor.Erp.Application.Accounting;

public enum AccountingAccountType { Asset, Liability, Equity, Income, Expense, InputVat, OutputVat }
