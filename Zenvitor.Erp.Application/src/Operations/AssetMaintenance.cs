/*
 * Immutable records for the meter and maintenance entries of an asset: drafts carry user input,
 * and stored records add an id, asset, author and UTC recording time. A new maintenance draft
 * defaults to the current local time and a fresh operation id. Readings derive their display unit
 * from their kind.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record AssetMeterReading
{
    public int Id { get; init; }
    public int AssetId { get; init; }
    public AssetMeterKind Kind { get; init; }
    public DateTime OccurredAt { get; init; }
    public decimal Value { get; init; }
    /// <summary>
    /// Only the Hours kind yields "h"; every other kind reports "km".
    /// </summary>
    public string Unit => Kind == AssetMeterKind.Hours ? "h" : "km";
    public string Author { get; init; } = "";
    public DateTime RecordedAtUtc { get; init; }
}

public sealed record AssetMaintenanceDraft
{
    public DateTime OccurredAt { get; init; } = DateTime.Now;
    public string Subject { get; init; } = "";
    public string Note { get; init; } = "";
    public DateTime? NextDueDate { get; init; }
    public decimal? NextDueHours { get; init; }
    public decimal? NextDueKilometres { get; init; }
    /// <summary>
    /// Each new draft gets its own non-empty Guid, which the maintenance validation requires.
    /// </summary>
    public Guid OperationId { get; init; } = Guid.NewGuid();
}

public sealed record AssetMaintenanceRecord
{
    public int Id { get; init; }
    public int AssetId { get; init; }
    public DateTime OccurredAt { get; init; }
    public string Subject { get; init; } = "";
    public string Note { get; init; } = "";
    public DateTime? NextDueDate { get; init; }
    public decimal? NextDueHours { get; init; }
    public decimal? NextDueKilometres { get; init; }
    public string Author { get; init; } = "";
    public DateTime RecordedAtUtc { get; init; }
}
