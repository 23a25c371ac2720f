/*
 * Holds one billing document for display, adding computed values to the stored fields: a source
 * label, a combined cancellation flag, a formatted state, origin text and a storage key chosen
 * from the source.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record BillingDocumentRow
{
    public long Id { get; init; }
    public BillingSource Source { get; init; }
    public string SourceName => Source == BillingSource.Drafts ? "Rascunho" : "Histórico";
    public DateTime? Date { get; init; }
    public string TypeCode { get; init; } = "";
    public string Number { get; init; } = "";
    public string EntityName { get; init; } = "";
    public string TaxId { get; init; } = "";
    public string Currency { get; init; } = "";
    public decimal? Total { get; init; }
    public decimal? Paid { get; init; }
    public decimal? Outstanding { get; init; }
    public bool IsVoided { get; init; }
    public string State { get; init; } = "";
    public bool IsCancelledByCreditNote { get; init; }
    /// <summary>
    /// A document counts as cancelled when either it was voided or a credit note cancelled it.
    /// </summary>
    public bool IsCancelled => IsVoided || IsCancelledByCreditNote;
    public DocumentAgtState? AgtState { get; init; }
    public string? AgtMessage { get; init; }
    public bool IsElectronicInvoice { get; init; }
    public string DisplayState => DocumentStatePresentation.Format(
        State, AgtState, IsElectronicInvoice, IsCancelledByCreditNote);
    public IReadOnlyList<DocumentOrigin> Origins { get; init; } = Array.Empty<DocumentOrigin>();
    /// <summary>
    /// With origins "FT 1" and "FT 2" the summary is "FT 1, FT 2" and the tooltip puts each on its
    /// own line; with none, the summary is an em dash and the tooltip is null.
    /// </summary>
    public string OriginSummary => Origins.Count > 0 ? string.Join(", ", Origins.Select(origin => origin.Reference)) : "—";
    public string? OriginTooltip => Origins.Count > 0 ? string.Join("\n", Origins.Select(origin => origin.Reference)) : null;

    /// <summary>
    /// Only Drafts maps to the Draft storage kind and any other source maps to Legacy, so the same
    /// Id can name two different documents.
    /// </summary>
    public DocumentKey Key => new(Source == BillingSource.Drafts ? DocumentStorageKind.Draft : DocumentStorageKind.Legacy, Id);
}
