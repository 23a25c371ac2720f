/*
 * Defines the asset data shapes: an AssetRecord as read, an editable AssetDraft built from it by
 * ToDraft, and an AssetMeterDraft for one meter reading. All three are records with init-only
 * properties, so a change means building a new instance, for example with a 'with' expression.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum AssetKind
{
    Vehicle = 0,
    Generator = 1,
    Equipment = 2
}

public sealed record AssetRecord
{
    public int Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public AssetKind Kind { get; init; } = AssetKind.Vehicle;
    public string Registration { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public int? OwnerEntityId { get; init; }
    public string OwnerName { get; init; } = "";
    public string Location { get; init; } = "";
    public bool IsActive { get; init; } = true;
    public long RowVersion { get; init; }
    public decimal? CurrentHours { get; init; }
    public decimal? CurrentKilometres { get; init; }
    public DateTime? NextDueDate { get; init; }
    public decimal? NextDueHours { get; init; }
    public decimal? NextDueKilometres { get; init; }
    public int? LegacyVehicleId { get; init; }
    /// <summary>
    /// Any kind other than Vehicle or Generator, including Equipment or an undefined numeric value,
    /// falls through to the Equipment label.
    /// </summary>
    public string KindText => Kind switch
    {
        AssetKind.Vehicle => "Veículo",
        AssetKind.Generator => "Gerador",
        _ => "Equipamento"
    };
    /// <summary>
    /// When Code is empty or whitespace only, just the Name is shown; otherwise code A12 and name
    /// Hilux give "A12 — Hilux".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} — {Name}";
    /// <summary>
    /// Copies only the editable fields; OwnerName, RowVersion, the current and next-due meter
    /// values and LegacyVehicleId are not carried into the draft.
    /// </summary>
    public AssetDraft ToDraft() => new()
    {
        Id = Id,
        Code = Code,
        Name = Name,
        Kind = Kind,
        Registration = Registration,
        Manufacturer = Manufacturer,
        Model = Model,
        SerialNumber = SerialNumber,
        OwnerEntityId = OwnerEntityId,
        Location = Location,
        IsActive = IsActive
    };
}

public sealed record AssetDraft
{
    public int Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public AssetKind Kind { get; init; } = AssetKind.Vehicle;
    public string Registration { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public int? OwnerEntityId { get; init; }
    public string Location { get; init; } = "";
    public bool IsActive { get; init; } = true;
}

public sealed record AssetMeterDraft
{
    public AssetMeterKind Kind { get; init; }
    /// <summary>
    /// Defaults to the local clock time when the draft is constructed, not to UTC.
    /// </summary>
    public DateTime OccurredAt { get; init; } = DateTime.Now;
    public decimal Value { get; init; }
    /// <summary>
    /// Each new draft gets its own Guid unless one is set explicitly, while a copy made with 'with'
    /// keeps the same value.
    /// </summary>
    public Guid OperationId { get; init; } = Guid.NewGuid();
}
