/*
 * Holds a commercial document with its key, header, lines, stored totals and version data;
 * properties marked JsonIgnore are left out of JSON serialization. DisplayState combines the state
 * text with the synchronization state and the electronic-invoice and credit-note flags through
 * DocumentStatePresentation. ToDraft turns the document into an editable DocumentDraft, but only
 * when its key's storage kind is not Legacy.
 */
using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Application.Operations;

public sealed record CommercialDocument
{
    public DocumentKey Key { get; init; }

    [JsonIgnore]
    public IReadOnlyList<DocumentOrigin> Origins { get; init; } = Array.Empty<DocumentOrigin>();

    [JsonIgnore]
    public DocumentAgtState? SynchronizationState { get; init; }

    [JsonIgnore]
    public string? SynchronizationMessage { get; init; }

    [JsonIgnore]
    public bool IsElectronicInvoice { get; init; }

    [JsonIgnore]
    public bool IsCancelledByCreditNote { get; init; }

    [JsonIgnore]
    public string DisplayState =>
        DocumentStatePresentation.Format(
            State,
            SynchronizationState,
            IsElectronicInvoice,
            IsCancelledByCreditNote);

    public DocumentHeader Header { get; init; } = new();
    public IReadOnlyList<DocumentLine> Lines { get; init; } = Array.Empty<DocumentLine>();
    public DocumentStoredTotals StoredTotals { get; init; }
    public DocumentPreview Preview { get; init; }
    public long RowVersion { get; init; }
    public string SnapshotSha256 { get; init; } = "";
    public IReadOnlyDictionary<string, string> LegacyStoredNumbers { get; init; } =
        new Dictionary<string, string>();
    public string State { get; init; } = "";

    public bool IsReadOnly => Key.Storage == DocumentStorageKind.Legacy;

    public DocumentDraft ToDraft()
    {
        if (IsReadOnly)
        {
            throw new InvalidOperationException(
                "O documento legado é de consulta; utilize a transformação para criar um novo rascunho.");
        }

        // The draft keeps Id, Header and Lines, while its OperationId comes from DocumentDraft's
        // initializer, so each call yields a new random one.
        return new DocumentDraft
        {
            Id = Key.Id,
            Header = Header,
            Lines = Lines
        };
    }
}
