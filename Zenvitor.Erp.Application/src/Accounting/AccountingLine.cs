namespace Zenvitor.Erp.Application.Accounting;

/// <summary>Uma linha do lançamento: conta, débito e crédito.</summary>
public sealed record AccountingLine(string Account, decimal Debit, decimal Credit);
