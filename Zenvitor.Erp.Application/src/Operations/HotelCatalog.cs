#pragma warning disable IDE1006

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// A room type and what it may be used for in the hotel.
/// </summary>
/// <param name="CanReserve">Can be reserved.</param>
/// <param name="CanHost">Can host a guest.</param>
/// <param name="CanInvoice">Can be put on an invoice line.</param>
public sealed record HotelRoomState(int Id, string Name,
    bool CanReserve = false,
    bool CanHost = false,
    bool CanInvoice = false)
{
    /// <summary>
    /// Every capability starts off.
    /// </summary>
    public HotelRoomState() : this(0, "", false, false, false) { }
}

/// <summary>Fare rule a room is priced by.</summary>
public sealed record HotelTariff(int Id, string Name, string Description)
{
    public HotelTariff() : this(0, "", "") { }

    /// <summary>
    /// Only the name is shown wherever this record is formatted as text, replacing the generated
    /// listing of every member.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>The price of a room type under a tariff, as three tiers.</summary>
public sealed record HotelPrice(int TypeId, int TariffId, string TypeName, string TariffName,
    decimal Price1, decimal Price2, decimal Price3)
{
    /// <summary>
    /// All tiers are zero, so ForTier returns 0 for any tier.
    /// </summary>
    public HotelPrice() : this(0, 0, "", "", 0m, 0m, 0m) { }

    /// <summary>Price for a 1-based tier, falling back to the first tier.</summary>
    public decimal ForTier(int tier) => tier switch { 2 => Price2, 3 => Price3, _ => Price1 };
}

/// <summary>
/// A guest transfer: the room, the guest, the date and time, where the trip goes,
/// and how many passengers and bags travel.
/// </summary>
/// <param name="Completed">Ticked off once the transfer is done.</param>
public sealed record HotelTransfer(int Id, int StayId, string Room, string Guest,
    DateTime Date, DateTime? Time,
    string Origin, string Destination,
    int Passengers, int Bags, decimal Weight,
    bool Completed)
{
    /// <summary>
    /// An empty transfer has Date at DateTime.MinValue, no time and Completed false, so State reads
    /// "Pendente".
    /// </summary>
    public HotelTransfer() : this(0, 0, "", "", default, null, "", "", 0, 0, 0m, false) { }

    /// <summary>Display state derived from the completed flag.</summary>
    public string State => Completed ? "Concluído" : "Pendente";
}

/// <summary>
/// One row of the booking audit, optionally tied to a stay.
/// </summary>
public sealed record HotelAudit(DateTime Occurred, string Actor, string Action,
    string Detail, int StayId = 0)
{
    /// <summary>
    /// StayId 0 means the row is tied to no stay, and Occurred is DateTime.MinValue.
    /// </summary>
    public HotelAudit() : this(default, "", "", "", 0) { }
}
