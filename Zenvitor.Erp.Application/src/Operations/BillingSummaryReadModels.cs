/*
 * Immutable records for a billing summary: a filter selecting which documents to summarize,
 * catalog lists offering filter choices, and an aggregate row with counts and amounts per source,
 * currency and period. The aggregate turns its raw values into display text.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record BillingSummaryFilter
{
    /// <summary>
    /// The From and To defaults are computed each time an instance is created, so the default range
    /// is January 1 of the current year through today.
    /// </summary>
    public DateTime? From { get; init; } =
        new DateTime(DateTime.Today.Year, 1, 1);

    public DateTime? To { get; init; } =
        DateTime.Today;

    public int? FiscalYear { get; init; }

    public int? EntityId { get; init; }

    public int? DocumentTypeId { get; init; }

    /// <summary>
    /// There is no initializer, so this stays null unless it is set.
    /// </summary>
    public string CurrencyCode { get; init; }

    public string Search { get; init; } =
        string.Empty;

    public bool IncludeVoided { get; init; }

    public bool OnlyOutstanding { get; init; }

    public BillingSource Source { get; init; }

    public BillingModule Module { get; init; }
}

public sealed record BillingSummaryCatalogs(
    IReadOnlyList<EntityCatalogOption> DocumentTypes,
    IReadOnlyList<string> Currencies,
    IReadOnlyList<int> Years);

public sealed record BillingAggregate
{
    public BillingSource Source { get; init; }

    /// <summary>
    /// Every Source other than Drafts is shown as "Históricos".
    /// </summary>
    public string SourceName =>
        Source == BillingSource.Drafts
            ? "Rascunhos"
            : "Históricos";

    public string Currency { get; init; } =
        string.Empty;

    /// <summary>
    /// A null, empty or whitespace currency is shown as "Sem moeda".
    /// </summary>
    public string CurrencyName =>
        string.IsNullOrWhiteSpace(Currency)
            ? "Sem moeda"
            : Currency;

    public long Documents { get; init; }

    public long Voided { get; init; }

    public long OutstandingDocuments { get; init; }

    public long SettledDocuments { get; init; }

    public long IncompleteDocuments { get; init; }

    public decimal? Total { get; init; }

    public decimal? Paid { get; init; }

    public decimal? Outstanding { get; init; }

    public decimal? Tax { get; init; }

    public decimal? Discount { get; init; }

    public int? Year { get; init; }

    public int? Month { get; init; }

    public int? DocumentTypeId { get; init; }

    public string TypeCode { get; init; } =
        string.Empty;

    /// <summary>
    /// Both Year and Month are needed; for example, Month 3 and Year 2024 give "03/2024", and if
    /// either is missing the text is "Sem data".
    /// </summary>
    public string Period =>
        Year.HasValue && Month.HasValue
            ? $"{Month:00}/{Year:0000}"
            : "Sem data";
}
