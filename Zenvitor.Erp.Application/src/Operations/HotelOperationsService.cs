using Zenvitor.Fiscal.Core;
using System.Text.Json;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>A hotel room, as far as Operations is concerned.</summary>
/// <remarks>
/// The four numbers are the hotel's own level-setting: how many guests a room is meant to hold.
/// </remarks>
public sealed record HotelRoomType(
    int Id,
    string Name,
    string Abbreviation,
    int Color,
    int Adults,
    int Children,
    int Beds)
{
    /// <summary>
    /// Strings start empty rather than null, and every number starts at zero.
    /// </summary>
    public HotelRoomType() : this(0, "", "", 0, 0, 0, 0) { }
}

/// <summary>
/// One booking on the grid — a reservation portion against one room for one stretch of dates (the
/// <c>checkin_room</c> shape).
/// </summary>
/// <remarks>
/// Only a pending portion that is neither locked nor billed can change room.
/// </remarks>
public sealed record HotelStay
{
    public int Id { get; init; }
    public int ReservationId { get; init; }
    public int RoomId { get; init; }
    public string RoomNumber { get; init; } = "";
    public DateTime CheckIn { get; init; }
    public DateTime CheckOut { get; init; }
    public DateTime? Confirmation { get; init; }
    /// <summary>
    /// A new stay starts as Reserved, so it is pending and can move until it is locked or billed.
    /// </summary>
    public HotelStayStatus Status { get; init; } = HotelStayStatus.Reserved;
    public int GuestId { get; init; }
    public string Guest { get; init; } = "";
    public int CompanyId { get; init; }
    public string Company { get; init; } = "";
    public int TariffId { get; init; }
    public string Tariff { get; init; } = "";
    /// <summary>The portion's <c>price_category</c> — the rate tier it was priced under.</summary>
    public int PriceTier { get; init; } = 1;
    public decimal NightlyRate { get; init; }
    public int Adults { get; init; } = 1;
    public int Children { get; init; }
    public string Reference { get; init; } = "";
    public string Notes { get; init; } = "";
    public bool Locked { get; init; }
    public bool ReservationBilled { get; init; }
    public int InvoiceId { get; init; }
    public bool Transfer { get; init; }
    public bool ExtraBed { get; init; }
    public HotelBookingChannel BookingChannel { get; init; } = HotelBookingChannel.Unspecified;
    public string OriginReference { get; init; } = "";
    public int AgencyId { get; init; }
    public string Agency { get; init; } = "";
    public string VoucherNumber { get; init; } = "";
    public decimal VoucherValue { get; init; }

    public string StatusName => HotelCalendar.Label(Status);
    /// <summary>Nights, from the portion's own dates — a 0 here is a same-day line, not a missing one.</summary>
    public int Nights => (CheckOut.Date - CheckIn.Date).Days;
    /// <summary>
    /// Rate times nights: 80.00 over 3 nights is 240.00, and a same-day line costs nothing.
    /// </summary>
    public decimal Accommodation => NightlyRate * Nights;
    /// <summary>Billed or beyond pending — no move offered.</summary>
    public bool Billed => ReservationBilled || InvoiceId > 0 || Status == HotelStayStatus.Invoiced;
    public bool IsPending => Status is HotelStayStatus.Reserved or HotelStayStatus.Confirmed;
    public bool CanMove => IsPending && !Locked && !Billed;
    /// <summary>What appears on the booking's own block — the guest, or the company for a group block.</summary>
    public string Caption => Status == HotelStayStatus.Blocked ? Notes : (Guest.Length > 0 ? Guest : Company);
    /// <summary>
    /// Dates carry no year, and "/" prints as the current culture's date separator.
    /// </summary>
    public string Display => $"#{Id} · {RoomNumber} · {CheckIn:dd/MM} – {CheckOut:dd/MM} · {Caption}";

    /// <summary>
    /// The reservation's public origin. The operational status remains <see cref="Status"/>: a Booking.com
    /// reservation can be confirmed, checked in and invoiced without ceasing to be a Booking.com reservation.
    /// </summary>
    public string Origin => HotelReservationDetails.ChannelName(BookingChannel);
    public HotelReservationDetails ReservationDetails => new(
        BookingChannel, OriginReference, AgencyId, Agency, VoucherNumber, VoucherValue);
    /// <summary>
    /// Returns a copy with only the six channel and voucher fields replaced; status and billing
    /// stay as they were.
    /// </summary>
    public HotelStay WithReservationDetails(HotelReservationDetails details) => this with
    {
        BookingChannel = details.Channel,
        OriginReference = details.OriginReference,
        AgencyId = details.AgencyId,
        Agency = details.Agency,
        VoucherNumber = details.VoucherNumber,
        VoucherValue = details.VoucherValue
    };
}
