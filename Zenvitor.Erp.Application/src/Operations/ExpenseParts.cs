/*
 * Enums for expense document fields, line amount fields, save outcomes and storage kinds; each
 * enum defaults to its first member.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum ExpenseDocumentField { SupplierName, TaxId, DocumentNumber, DocumentDate, DueDate, Address, Email, Phone, Iban, Currency, NetAmount, TaxAmount, WithholdingAmount, TotalAmount }
public enum ExpenseLineAmountField { Net, Tax, Total }
public enum ExpenseSaveStatus { Saved, Conflict, ValidationFailed, NotAuthorized, Unavailable }
public enum ExpenseStorageKind { Internal, Legacy }
