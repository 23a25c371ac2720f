
/*
 * Immutable records for recording a delivery against a document: a command with the document key,
 * expected version, snapshot hash, recipient details and per-line quantities, and a summary of a
 * document's delivery state, lines, history, recipients and warnings.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Quantities are keyed by line; OccurredAt stays null unless given, while Note and SerialNumbers
/// default to empty strings despite being nullable.
/// </summary>
public sealed record DocumentDeliveryQuantity(string LineKey, decimal Quantity, DateTime? OccurredAt = null, string? Note = "", string? SerialNumbers = "");

public sealed record DocumentDeliveryCommand
{
    public DocumentKey Document { get; init; }
    public long OriginalVersion { get; init; }
    public string SourceSnapshotSha256 { get; init; } = "";
    public DateTime OccurredAt { get; init; }
    public int? WarehouseId { get; init; }
    /// <summary>
    /// Without an explicit role, the recipient is treated as a commercial entity.
    /// </summary>
    public DeliveryRecipientRole RecipientRole { get; init; } = DeliveryRecipientRole.CommercialEntity;
    public int? RecipientEntityId { get; init; }
    public string? RecipientName { get; init; } = "";
    public string? ReceivedBy { get; init; } = "";
    public string? Address { get; init; } = "";
    public string? Note { get; init; } = "";
    public IReadOnlyList<DocumentDeliveryQuantity> Lines { get; init; } = [];
    /// <summary>
    /// Each new instance gets a fresh Guid, but a `with` copy keeps the source's OperationId
    /// because initializers do not rerun.
    /// </summary>
    public Guid OperationId { get; init; } = Guid.NewGuid();
}

public sealed record DocumentDeliverySummary
{
    public DocumentKey Document { get; init; }
    public string DocumentLabel { get; init; } = "";
    public long RowVersion { get; init; }
    public string SourceSnapshotSha256 { get; init; } = "";
    public bool CanRecord { get; init; }
    public bool IsDraft { get; init; }
    public bool IsVoided { get; init; }
    public bool IsComplete { get; init; }
    public IReadOnlyList<DocumentDeliveryLine> Lines { get; init; } = [];
    public IReadOnlyList<DocumentDeliveryHistory> History { get; init; } = [];
    public IReadOnlyList<DocumentDeliveryRecipient> Recipients { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    /// <summary>
    /// Default Portuguese text stating this is an operational delivery record that issues no fiscal
    /// documents and changes neither stock nor current accounts.
    /// </summary>
    public string Notice { get; init; } = "Registo operacional de entrega. Não emite documentos fiscais nem altera stock ou contas correntes.";
}
