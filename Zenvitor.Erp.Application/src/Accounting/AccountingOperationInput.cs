namespace Zenvitor.Erp.Application.Accounting;

/// <summary>Dados da operação a reflectir no livro-razão: tipo, datas, referência, terceiro, montante base, IVA e meio de liquidação.</summary>
public sealed record AccountingOperationInput(
    AccountingOperation Operation,
    DateOnly Date,
    string Journal,
    string Reference,
    string Description,
    string? Party,
    string? CostCenter,
    decimal Amount,
    decimal Tax = 0m,
    decimal DeductibleTax = 0m,
    bool PaidNow = false,
    bool FromCash = true);
