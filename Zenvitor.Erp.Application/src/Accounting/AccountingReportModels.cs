/*
 * Immutable report shapes for account statements, trial-balance rows and period summaries, with
 * derived result and VAT figures, plus an exception for accounting failures.
 */
namespace Zenvitor.Erp.Application.Accounting;

public sealed record AccountingStatement(decimal Opening, decimal Closing, IReadOnlyList<AccountingStatementLine> Lines);
public sealed record AccountingTrialBalance(AccountingAccount Account, decimal Opening, decimal Debit, decimal Credit, decimal Closing);
public sealed record AccountingPeriodSummary(decimal Income, decimal Expenses, decimal OutputVat, decimal InputVat, int Pending, bool Closed)
{
    public decimal Result => Income - Expenses;
    /// <summary>
    /// Computed on each read, so it always matches the stored VAT amounts; for example, 190 output
    /// and 70 input give 120.
    /// </summary>
    public decimal VatDifference => OutputVat - InputVat;
}

public sealed class AccountingException : Exception
{
    public AccountingException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
