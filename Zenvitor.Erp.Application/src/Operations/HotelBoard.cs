
/*
 * Declares plain data types for hotel operations: a placement pairing an existing stay with a
 * target room and dates, a board carrying every list read for one view, and an operation-specific
 * exception.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HotelPlacement(HotelStay Original, int RoomId, DateTime CheckIn, DateTime CheckOut);

public sealed record HotelBoard(
    HotelAccess Access,
    IReadOnlyList<HotelRoom> Rooms,
    IReadOnlyList<HotelStay> Stays,
    IReadOnlyList<HotelRoomType> RoomTypes,
    IReadOnlyList<HotelRoomState> RoomStates,
    IReadOnlyList<HotelTariff> Tariffs,
    IReadOnlyList<HotelPrice> Prices,
    IReadOnlyList<HotelTransfer> Transfers,
    IReadOnlyList<HotelStay> TodayStays);

public sealed class HotelOperationException(string message) : InvalidOperationException(message);
