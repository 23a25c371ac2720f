namespace Zenvitor.Erp.Application.Operations;

/// <summary>Chave opaca mínima para a lista unificada; o tipo evita colisão entre Legacy e Draft.</summary>
public readonly record struct DocumentKey(DocumentStorageKind Storage, long Id)
{
    /// <summary>
    /// The int id is widened to long. The Storage kind keeps equal ids from different stores
    /// distinct.
    /// </summary>
    public static DocumentKey Legacy(int id) => new(DocumentStorageKind.Legacy, id);

    public static DocumentKey Draft(long id) => new(DocumentStorageKind.Draft, id);

    /// <summary>
    /// Formats as, for example, "Legacy:42".
    /// </summary>
    public override string ToString() => $"{Storage}:{Id}";
}

/// <summary>Resultado da gravação. Draft guarda identidade e concorrência; ISSUED guarda documento.</summary>
public sealed record DocumentSaveResult(
    DocumentSaveStatus Status,
    string Message,
    long? DraftId = null,
    long? RowVersion = null)
{
    /// <summary>
    /// Document is set by init, outside the positional parameters, so it does not appear in the
    /// constructor.
    /// </summary>
    public CommercialDocument? Document { get; init; }
}
