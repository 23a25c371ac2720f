namespace Zenvitor.Erp.Application.Accounting;

/// <summary>Operações financeiras que geram lançamento.</summary>
public enum AccountingOperation
{
    /// <summary>
    /// Sale is zero, so an unset AccountingOperation reads as Sale.
    /// </summary>
    Sale,
    Purchase,
    CustomerReceipt,
    SupplierPayment,
    StockRegularisation
}
