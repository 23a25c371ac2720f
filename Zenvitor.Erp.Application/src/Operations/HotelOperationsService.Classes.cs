/*
 * Holds hotel front-desk data and helpers. A reception preview totals a stay's billing and decides
 * whether it can be prepared. A calendar helper gives the Luanda business date, checks date-range
 * overlaps and returns Portuguese status labels. Reservation details carry booking-channel names,
 * and a voucher groups folios under a reservation.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Fiscal.Core;

namespace Zenvitor.Erp.Application.Operations;

public sealed record HotelReceptionPreview(
    HotelStay Stay,
    string DocumentType,
    string Entity,
    string Currency,
    IReadOnlyList<HotelReceptionEntry> Entries,
    decimal InvoiceTotal,
    decimal Advances,
    decimal OtherCredits,
    IReadOnlyList<string> BlockingIssues,
    IReadOnlyList<string> Warnings,
    string Snapshot,
    long? DraftId)
{
    /// <summary>
    /// Only Advances is subtracted and OtherCredits is not, so an invoice of 1000 with 300 in
    /// advances and 50 in other credits gives 700.
    /// </summary>
    public decimal ToReceive => InvoiceTotal - Advances;
    /// <summary>
    /// Warnings never block preparation; it needs an empty issue list and a non-empty snapshot.
    /// </summary>
    public bool CanPrepare => BlockingIssues.Count == 0 && Snapshot.Length > 0;
    public int DocumentTypeId { get; init; }
    public int BillingEntityId { get; init; }
}
public static class HotelCalendar
{
    public static DateTime Today => IndicatorPeriod.LuandaToday;

    /// <summary>
    /// Ranges are half-open, so a stay ending on day 5 and one starting on day 5 do not overlap,
    /// because 5 &lt; 5 is false.
    /// </summary>
    public static bool Overlaps(DateTime start, DateTime end, DateTime otherStart, DateTime otherEnd)
        => start < otherEnd && otherStart < end;

    /// <summary>
    /// Any unlisted status value falls back to a generic label instead of throwing.
    /// </summary>
    public static string Label(HotelStayStatus status) => status switch
    {
        HotelStayStatus.Reserved => "Reservado",
        HotelStayStatus.Confirmed => "Confirmado",
        HotelStayStatus.CheckedIn => "Check-in",
        HotelStayStatus.CheckedOut => "Check-out",
        HotelStayStatus.Invoiced => "Facturado",
        HotelStayStatus.Cancelled => "Anulado",
        HotelStayStatus.Blocked => "Bloqueado",
        _ => "Estado por definir"
    };
}
public sealed record HotelReservationDetails(
    HotelBookingChannel Channel,
    string OriginReference,
    int AgencyId,
    string Agency,
    string VoucherNumber,
    decimal VoucherValue)
{
    /// <summary>
    /// Gives an unspecified channel with empty texts and zero agency id and voucher value.
    /// </summary>
    public HotelReservationDetails()
        : this(HotelBookingChannel.Unspecified, "", 0, "", "", 0m)
    {
    }

    public static string ChannelName(HotelBookingChannel channel) => channel switch
    {
        HotelBookingChannel.Reception => "Recepção",
        HotelBookingChannel.Phone => "Telefone",
        HotelBookingChannel.Email => "Correio electrónico",
        HotelBookingChannel.Website => "Site do hotel",
        HotelBookingChannel.Agency => "Agência de viagens",
        HotelBookingChannel.OnlinePlatform => "Plataforma de reservas",
        HotelBookingChannel.Company => "Empresa",
        HotelBookingChannel.Other => "Outra origem",
        _ => "Não indicada"
    };
}
public sealed record HotelVoucher(
    int ReservationId,
    HotelReservationDetails Details,
    DateTime? Confirmation,
    IReadOnlyList<HotelStay> Folios);
