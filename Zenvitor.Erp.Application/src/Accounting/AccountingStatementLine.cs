namespace Zenvitor.Erp.Application.Accounting;

/// <summary>Linha do extracto de um terceiro: lançamento, débito, crédito, e saldo acumulado.</summary>
public sealed record AccountingStatementLine(
    AccountingEntry Entry,
    decimal Debit,
    decimal Credit,
    decimal Balance);
