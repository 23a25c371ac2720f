/*
 * Immutable records describing a document's delivery history: each entry carries legacy and
 * reversal flags, warehouse and recipient details, timestamps, and its delivered lines.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentDeliveryHistory
{
    public long Id { get; init; }

    public bool IsLegacy { get; init; }

    public int? LegacyGroupId { get; init; }

    public bool IsReversal { get; init; }

    /// <summary>
    /// Nullable, so an entry that reverses nothing can leave it unset.
    /// </summary>
    public long? ReversalOfId { get; init; }

    public bool IsReversed { get; init; }

    public bool CanReverse { get; init; }

    public DateTime? OccurredAt { get; init; }

    public DateTime? RecordedAtUtc { get; init; }

    public int? WarehouseId { get; init; }

    public string WarehouseName { get; init; } = "";

    /// <summary>
    /// An initializer that omits the role gets BillingEntity.
    /// </summary>
    public DeliveryRecipientRole RecipientRole { get; init; } = DeliveryRecipientRole.BillingEntity;

    public int? RecipientEntityId { get; init; }

    public string RecipientName { get; init; } = "";

    public string ReceivedBy { get; init; } = "";

    public string Address { get; init; } = "";

    public string Note { get; init; } = "";

    public string OperatorName { get; init; } = "";

    /// <summary>
    /// Defaults to an empty array, so an initializer that omits Lines yields an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<DocumentDeliveryHistoryLine> Lines { get; init; } = Array.Empty<DocumentDeliveryHistoryLine>();
}

/// <summary>
/// Positional record: equality compares all seven values.
/// </summary>
public sealed record DocumentDeliveryHistoryLine(
    string LineKey,
    string Code,
    string Description,
    decimal? Quantity,
    DateTime? OccurredAt,
    string Note,
    string SerialNumbers);
