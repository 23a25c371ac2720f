/*
 * Holds one row of a document list and derives its display text. Origin references are joined into
 * a summary and a tooltip. A cancelled flag is also derived. The state label comes from
 * DocumentStatePresentation.Format, which combines the stored state, the AGT synchronization state
 * and the credit-note flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentListItem(DocumentKey Key, DateTime Date, string TypeCode, string TypeName, string Number, string EntityName, string EntityTaxId, string CurrencyCode, decimal? Total, string State)
{
    public string CommercialEntityName { get; init; } = "";
    public IReadOnlyList<DocumentOrigin> Origins { get; init; } = [];
    /// <summary>
    /// With no origins the summary is a dash; origins with references A and B give "A, B".
    /// </summary>
    public string OriginSummary => Origins.Count == 0 ? "—" : string.Join(", ", Origins.Select(origin => origin.Reference));
    /// <summary>
    /// One origin per line, where unavailable origins add their status after a middle dot; with no
    /// origins the tooltip is null.
    /// </summary>
    public string? OriginTooltip => Origins.Count == 0 ? null : string.Join("\n", Origins.Select(origin => origin.IsAvailable ? origin.Reference : $"{origin.Reference} · {origin.Status}"));
    public bool IsElectronicInvoice { get; init; }
    public bool IsCancelledByCreditNote { get; init; }
    public bool IsCancelled => IsCancelledByCreditNote || State == "Anulado";
    public DocumentAgtState? AgtState { get; init; }
    public string? AgtMessage { get; init; }

    public string DisplayState => DocumentStatePresentation.Format(State, AgtState, IsElectronicInvoice, IsCancelledByCreditNote);
}

internal static class DocumentStatePresentation
{
    public static string Format(string state, DocumentAgtState? synchronizationState, bool isElectronicInvoice, bool creditNoted)
    {
        // A credit-note cancellation overrides the stored state text before it is combined.
        if (creditNoted)
            state = "Anulado por NC";
        var synchronization = synchronizationState switch
        {
            DocumentAgtState.Queued => "Na fila",
            DocumentAgtState.NotSynchronized => "Não sincronizado",
            DocumentAgtState.UpdatePending => "Actualização pendente",
            DocumentAgtState.Validated => "Validado",
            DocumentAgtState.Invalid => "Com erros na FE",
            DocumentAgtState.Pending => "Pendente",
            DocumentAgtState.Synchronized => "Sincronizado",
            DocumentAgtState.Unavailable => "Sincronização indisponível",
            _ => null
        };
        // A null or unmapped synchronization state leaves the label as the state alone.
        if (synchronization is null)
            return state;
        var fiscalState = isElectronicInvoice ? $"AGT: {synchronization}" : synchronization;
        // "Registado" shows only the fiscal part; an electronic invoice in state "X" that is
        // Validated reads "X · AGT: Validado".
        return state == "Registado" ? fiscalState : $"{state} · {fiscalState}";
    }
}
