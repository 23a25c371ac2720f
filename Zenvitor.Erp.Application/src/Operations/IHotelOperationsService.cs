/*
 * Hotel operations built around a board for a date range: maintenance of rooms, stays,
 * reservations, tariffs, prices and transfers; status changes and moves; stay accounts with posted
 * and voided entries; reception billing drafts; and per-stay history. Most save methods take the
 * new value together with the original one.
 */
namespace Zenvitor.Erp.Application.Operations;
public interface IHotelOperationsService
{
    Task<HotelBoard> GetBoardAsync(DateTime start, DateTime end, CancellationToken token = default);
    Task<IReadOnlyList<EntityCatalogOption>> FindEntitiesAsync(string search, CancellationToken token = default);
    Task SaveRoomAsync(HotelRoom room, HotelRoom original, CancellationToken token = default);
    Task SetCleaningAsync(HotelRoom room, bool cleaned, CancellationToken token = default);
    Task SaveStayAsync(HotelStay stay, HotelStay original, CancellationToken token = default);
    Task UpdateReservationDetailsAsync(HotelStay stay, HotelReservationDetails details, CancellationToken token = default);
    Task<HotelVoucher> GetVoucherAsync(int reservationId, CancellationToken token = default);
    Task SetStatusAsync(HotelStay stay, HotelStayStatus status, CancellationToken token = default);
    /// <summary>
    /// second is optional, so a move involves either one placement or two.
    /// </summary>
    Task MoveAsync(HotelPlacement first, HotelPlacement second = null, CancellationToken token = default);
    Task SaveRoomTypeAsync(HotelRoomType value, HotelRoomType original, CancellationToken token = default);
    Task SaveRoomStateAsync(HotelRoomState value, HotelRoomState original, CancellationToken token = default);
    Task SaveTariffAsync(HotelTariff value, HotelTariff original, CancellationToken token = default);
    Task SavePriceAsync(HotelPrice value, HotelPrice original, CancellationToken token = default);
    Task SaveTransferAsync(HotelTransfer value, HotelTransfer original, CancellationToken token = default);
    Task<HotelAccount> GetAccountAsync(int stayId, CancellationToken token = default);
    Task<HotelReceptionPreview> GetReceptionPreviewAsync(int stayId, int? billingEntityId = null, CancellationToken token = default);
    /// <summary>
    /// Takes the stay id, a reviewed snapshot as a string and an optional billing entity, which
    /// matches the optional parameter on GetReceptionPreviewAsync, and returns a long.
    /// </summary>
    Task<long> PrepareReceptionDraftAsync(int stayId, string reviewedSnapshot, int? billingEntityId = null, CancellationToken token = default);
    /// <summary>
    /// Looks up a settlement from the whole reviewed preview object rather than from a stay id.
    /// </summary>
    Task<HotelReceptionSettlement> FindReceptionSettlementAsync(HotelReceptionPreview reviewed, CancellationToken token = default);
    Task PostAccountEntryAsync(HotelAccountEntry entry, CancellationToken token = default);
    /// <summary>
    /// Voiding needs the stay, the charge id and a reason string.
    /// </summary>
    Task VoidAccountEntryAsync(HotelStay stay, int chargeId, string reason, CancellationToken token = default);
    Task<IReadOnlyList<HotelAudit>> GetHistoryAsync(int stayId, CancellationToken token = default);
}
