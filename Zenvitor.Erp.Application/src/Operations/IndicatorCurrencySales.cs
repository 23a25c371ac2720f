/*
 * Per-currency sales total and document counts for an indicator view.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record IndicatorCurrencySales(
    string? Currency,
    decimal? Total,
    long Documents,
    long CreditNotes,
    long VoidedDocuments,
    long IncompleteDocuments)
{
    /// <summary>
    /// A null, empty or whitespace currency shows a fixed fallback label.
    /// </summary>
    public string CurrencyName => string.IsNullOrWhiteSpace(Currency) ? "Sem moeda identificada" : Currency!;
}
