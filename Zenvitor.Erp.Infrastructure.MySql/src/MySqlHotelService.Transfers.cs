/*
 * Saves one transfer for a stay inside the caller's connection and transaction, inserting when
 * original is null and updating otherwise. Permission and field checks run first. The stay is then
 * loaded and must still be active. Its room is locked and the stays are confirmed before any
 * transfer row is touched. An edit also locks the transfer row and compares it with original. Only
 * then is the normalized row written, the stay flagged as having a transfer, and an audit entry
 * added.
 */
using System.Data.Common;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHotelService : IHotelOperationsService
{
    private static async Task SaveTransferAsync(
        DbConnection connection,
        DbTransaction tx,
        HotelAccess access,
        OperatorProfile actor,
        HotelTransfer? original,
        HotelTransfer value,
        CancellationToken token)
    {
        // Both the transfer and stay-editing access flags must be set before anything is read.
        Require(access.Transfers && access.EditStay, "Sem permissão para gerir transfers.");
        // A new transfer must carry Id 0, and an edit must keep original's Id and StayId, so a
        // transfer cannot move to another stay. Origin and destination are measured after
        // trimming: a value of only spaces has length 0 and fails, and 256 characters fails.
        Require(
            value.Id == (original?.Id ?? 0)
            && (original is null || original.StayId == value.StayId)
            && value.StayId > 0
            && value.Date.Year >= 1900
            && value.Origin.Trim().Length is > 0 and <= 255
            && value.Destination.Trim().Length is > 0 and <= 255
            && value.Passengers is >= 1 and <= 999
            && value.Bags is >= 0 and <= 999
            && PriceValid(value.Weight),
            "Verifique os dados do transfer.");

        // The stay is looked up by value's StayId, and only while its reservation has Deleted=0.
        var stayRows = await Rows<HotelStay>(connection, tx, """
SELECT f.ID AS Id,r.ID AS ReservationId,COALESCE(f.QuartoID,0) AS RoomId,
  COALESCE(q.Numero,'') AS RoomNumber,
  DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn)) AS CheckIn,DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut)) AS CheckOut,
  DATE(r.DataConfirmacao) AS Confirmation,COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0) AS Status,
  COALESCE(f.HospedeID,0) AS GuestId,COALESCE(NULLIF(f.HospedeNome,''),h.NOME,'') AS Guest,
  COALESCE(r.ClienteID,0) AS CompanyId,COALESCE(NULLIF(r.ClienteNome,''),c.NOME,'') AS Company,
  COALESCE(r.EpocaID,0) AS TariffId,COALESCE(e.Nome,'') AS Tariff,
  CASE WHEN f.pvp_used IN (1,2) THEN f.pvp_used+1 ELSE 1 END AS PriceTier,
  CAST(COALESCE(f.PVP,0) AS DECIMAL(18,6)) AS NightlyRate,
  COALESCE(f.NumAdultos,r.NumAdultos,0) AS Adults,COALESCE(f.NumCriancas,r.NumCriancas,0) AS Children,
  COALESCE(f.rReferencia,'') AS Reference,COALESCE(f.Obs,'') AS Notes,f.trancado<>0 AS Locked,
  r.Facturado<>0 AS ReservationBilled,
  COALESCE((SELECT fi.FACTURA_ID FROM facturas_itens fi FORCE INDEX (EncargosDocID)
      WHERE fi.EncargosDocID=CAST(f.ID AS DOUBLE) AND fi.DocAnulado=0
      AND COALESCE(fi.linhaRemovida,0)=0 AND fi.FACTURA_ID>0 ORDER BY fi.FINANCEIRO_TIPO_ID DESC,fi.ID DESC LIMIT 1),
      NULLIF(f.Factura_ID,0),0) AS InvoiceId,
  f.transfer<>0 AS Transfer,COALESCE(f.camaExtra,0)<>0 AS ExtraBed,
  COALESCE(o.channel,0) AS BookingChannel,COALESCE(o.external_reference,'') AS OriginReference,
  COALESCE(r.AgenciaID,0) AS AgencyId,COALESCE(a.NOME,'') AS Agency,COALESCE(r.VoucherNum,'') AS VoucherNumber,
  CAST(COALESCE(r.VoucherValor,0) AS DECIMAL(18,6)) AS VoucherValue FROM htreservasquartos f JOIN htreservas r ON r.ID=f.ReservaID LEFT JOIN htquartos q ON q.ID=f.QuartoID LEFT JOIN htepocas e ON e.ID=r.EpocaID
LEFT JOIN clientes h ON h.ID=f.HospedeID LEFT JOIN clientes c ON c.ID=r.ClienteID
LEFT JOIN clientes a ON a.ID=r.AgenciaID LEFT JOIN zenvitor_hotel_reservation_origin o ON o.reservation_id=r.ID WHERE f.ID=@StayId AND r.Deleted=0
""", value, token);
        // No row yields null, which the next check rejects.
        var stay = stayRows.SingleOrDefault();
        // A missing stay, a deleted reservation, or a cancelled or blocked stay all end here.
        Require(stay is not null && stay.Status is not (HotelStayStatus.Cancelled or HotelStayStatus.Blocked),
            "O fólio do transfer já não está disponível.");

        // The room is locked before the transfer row below, so edits and inserts take locks in the
        // same order.
        await LockRooms(connection, tx, token, [stay.RoomId]);
        await ConfirmStays(connection, tx, [stay], token);
        if (original is not null)
        {
            // FOR UPDATE holds the transfer row until commit, so the comparison below and the
            // UPDATE see the same data; the returned ids are not used.
            await Rows<int>(connection, tx,
                "SELECT id FROM htviagenspaxs WHERE id=@Id FOR UPDATE", value, token);
            // Record equality compares every field, so any concurrent change fails here, including
            // a changed time or completion flag. A deleted row or reservation also fails, because
            // null never equals original.
            Require((await Rows<HotelTransfer>(connection, tx, """
SELECT v.id AS Id,f.ID AS StayId,COALESCE(q.Numero,'') AS Room,
  COALESCE(NULLIF(f.HospedeNome,''),h.NOME,r.ClienteNome,'') AS Guest,
  DATE(v.data) AS Date,v.hora AS Time,COALESCE(v.origem,'') AS Origin,COALESCE(v.destino,'') AS Destination,
  COALESCE(v.paxs,0) AS Passengers,COALESCE(v.bagagem_quant,0) AS Bags,
  CAST(COALESCE(v.bagagem_kg,0) AS DECIMAL(18,6)) AS Weight,v.concluida<>0 AS Completed
FROM htviagenspaxs v JOIN htreservasquartos f ON f.ID=v.reserva_quarto_id JOIN htreservas r ON r.ID=f.ReservaID
LEFT JOIN htquartos q ON q.ID=f.QuartoID LEFT JOIN clientes h ON h.ID=f.HospedeID WHERE r.Deleted=0 AND v.id=@Id
""", value, token)).SingleOrDefault() == original,
                "O transfer foi alterado. Actualize os dados.");
        }

        // Date is cut to midnight, and a time keeps only its clock part on that day: a Time of
        // 14:30 taken from any date is stored at 14:30 on value's date. A null Time stays null.
        var normalized = value with
        {
            Date = value.Date.Date,
            Time = value.Time is { } time ? value.Date.Date + time.TimeOfDay : null,
            Origin = value.Origin.Trim(),
            Destination = value.Destination.Trim()
        };
        // The insert takes Id and updated_at from nowhere. The update is keyed by Id and never
        // rewrites reserva_quarto_id, which is why StayId was checked unchanged.
        await Execute(connection, tx, original is null
            ? """
INSERT INTO htviagenspaxs(reserva_quarto_id,data,hora,origem,destino,paxs,bagagem_quant,bagagem_kg,concluida)
VALUES (@StayId,@Date,@Time,@Origin,@Destination,@Passengers,@Bags,@Weight,@Completed)
"""
            : """
UPDATE htviagenspaxs SET data=@Date,hora=@Time,origem=@Origin,destino=@Destination,paxs=@Passengers,bagagem_quant=@Bags,
  bagagem_kg=@Weight,concluida=@Completed,updated_at=DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 HOUR) WHERE id=@Id
""", normalized, token);
        // The stay's transfer flag is set on every save, and nothing here clears it.
        await Execute(connection, tx,
            "UPDATE htreservasquartos SET transfer=1 WHERE ID=@StayId", normalized, token);
        // The audit text depends on Completed, and the transfer date is written as day/month/year.
        await Audit(connection, tx, actor,
            normalized.Completed ? "Transfer concluído" : "Transfer guardado",
            stay.RoomId, stay.Id, value.Date.ToString("dd/MM/yyyy"), token);
    }
}
