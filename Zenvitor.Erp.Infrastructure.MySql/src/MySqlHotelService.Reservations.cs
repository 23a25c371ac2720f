/*
 * Handles the reservation side of the hotel service: changing a reservation's agency, voucher and
 * origin data, building a printable voucher, and creating or editing a single folio along with its
 * reservation header. Every write runs inside WriteAsync, which supplies a connection, a
 * transaction, the acting operator and their access rights. Each write first checks permissions
 * and whether the folio can still be edited. It then locks the affected rooms and uses
 * ConfirmStays to re-read the folio under row locks, so a client copy that has gone stale is
 * rejected before anything is written. After writing, the folio is read back through
 * ReadCurrentStay and compared with the earlier values, so audit entries are written only for
 * fields that actually changed.
 */
using System.Data.Common;
using Zenvitor.Erp.Application;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Security;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;
/// <summary>Serviço do módulo hoteleiro.</summary>
public sealed partial class MySqlHotelService : IHotelOperationsService
{
    /// <summary>
    /// Changes the agency, voucher and origin data that all folios of the stay's reservation share.
    /// Permissions and editable state are checked on the client copy first. The room lock and
    /// ConfirmStays then prove that copy still matches the database, so the later comparison and
    /// the audit's "before" values reflect the stored state.
    /// </summary>
    public Task UpdateReservationDetailsAsync(HotelStay stay, HotelReservationDetails details, CancellationToken token = default) =>
        WriteAsync(async (connection, tx, actor, access) =>
        {
            Require(access.EditStay, "Sem permissão para alterar a origem e o voucher.");
            // Locked, billed, checked-out and blocked folios are refused before the database is
            // touched.
            Require(!stay.Locked && !stay.Billed && stay.Status is not (HotelStayStatus.CheckedOut or HotelStayStatus.Blocked), "A origem e o voucher já não podem ser alterados para este fólio.");
            // Passing the stored voucher value lets an unchanged value with more than two decimals
            // through validation, while any new value must be in whole cents.
            var info = NormaliseReservationDetails(details, stay.VoucherValue);
            await LockRooms(connection, tx, token, stay.RoomId);
            await ConfirmStays(connection, tx, [stay], token);
            // An agency id of 0 skips the lookup. Otherwise EntityName gets the stay's agency id
            // as its last argument only when the agency is unchanged, and null when a different
            // agency is chosen.
            if (info.AgencyId > 0)
                await EntityName(connection, tx, info.AgencyId, "",
                    info.AgencyId == stay.AgencyId ? stay.AgencyId : null, token);
            var before = stay.ReservationDetails;
            // The incoming agency name is swapped for the stored one before the record comparison,
            // so only the ids, channel, reference, number and value decide whether anything
            // changed. When nothing did, no update, origin write or audit happens.
            if (info with { Agency = before.Agency } == before) return;
            // The edit timestamp is UTC_TIMESTAMP shifted by one hour, the same expression the
            // other writes use.
            await Execute(connection, tx, """
UPDATE htreservas SET AgenciaID=@AgencyId,VoucherNum=@VoucherNumber,VoucherValor=@VoucherValue,
    EditedBy=@Login,EditedOn=DATE_ADD(UTC_TIMESTAMP(),INTERVAL 1 HOUR) WHERE ID=@ReservationId
""", new { ReservationId = stay.ReservationId, info.AgencyId, info.VoucherNumber, info.VoucherValue, actor.Login }, token);
            // Channel and external reference are kept in their own table, so they are written
            // apart from the header columns.
            await WriteOrigin(connection, tx, stay.ReservationId, info, token);
            // Reading back gives the saved state, including the agency name from the join. That
            // name is what appears in the audit's "after" value.
            var saved = await ReadCurrentStay(connection, tx, stay.Id, token);
            await AuditReservationDetails(connection, tx, actor, saved, before, saved.ReservationDetails, token);
        }, token);


    /// <summary>
    /// Requires the print right plus at least one viewing right. The query returns every folio of a
    /// non-deleted reservation, except those whose effective status is 5 or 6 or whose check-in is
    /// not before check-out, ordered by check-in, room number and id. For dates, counts and status,
    /// a folio value wins and the reservation value fills in when it is null. A folio status of 0
    /// also counts as missing.
    /// </summary>
    public Task<HotelVoucher> GetVoucherAsync(int reservationId, CancellationToken token = default) =>
        ReadAsync(async (connection, tx, access) =>
        {
            Require(access.Print && (access.ViewStays || access.List || access.Map), "Sem permissão para imprimir vouchers.");
            // InvoiceId comes from the newest non-cancelled, non-removed invoice line linked to
            // the folio, taking the highest FINANCEIRO_TIPO_ID first and then the highest id. It
            // falls back to the folio's own Factura_ID when that is nonzero, and to 0 otherwise.
            // PriceTier maps pvp_used 1 to 2, 2 to 3 and any other value to 1.
            var groups = await Rows<HotelStay>(connection, tx, """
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
LEFT JOIN clientes a ON a.ID=r.AgenciaID LEFT JOIN zenvitor_hotel_reservation_origin o ON o.reservation_id=r.ID WHERE r.ID=@reservationId AND r.Deleted=0 AND COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0) NOT IN (5,6) AND DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn))<DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut)) ORDER BY CheckIn,RoomNumber,Id
""",
                new { reservationId }, token);
            // The reservation-level details and the confirmation date are taken from the first
            // row. Every row joins the same reservation header and origin row, so these values are
            // the same on each row.
            var first = groups.FirstOrDefault() ?? throw new HotelOperationException("A reserva não tem fólios válidos para o voucher.");
            return new HotelVoucher(reservationId, first.ReservationDetails, first.Confirmation, groups);
        }, token);
    /// <summary>
    /// Trims the reference and voucher number and returns the trimmed copy; the input record itself
    /// is not modified. Validation requires a defined channel and a non-negative agency id. The
    /// reference may be at most 100 characters and the voucher number at most 50, and neither may
    /// contain control characters. A nonzero value needs a voucher number. A value must pass
    /// PriceValid and also either equal previousValue or be at most two decimals. For example,
    /// 12.345 is rejected on a new reservation (previousValue is null) but accepted on edit when
    /// 12.345 is already stored.
    /// </summary>
    private static HotelReservationDetails NormaliseReservationDetails(HotelReservationDetails details, decimal? previousValue = null)
    {
        var normalised = details with { OriginReference = details.OriginReference.Trim(), VoucherNumber = details.VoucherNumber.Trim() };
        Require(Enum.IsDefined(normalised.Channel) && normalised.AgencyId >= 0 &&
            normalised.OriginReference.Length <= 100 && normalised.VoucherNumber.Length <= 50 &&
            !normalised.OriginReference.Any(char.IsControl) && !normalised.VoucherNumber.Any(char.IsControl) &&
            PriceValid(normalised.VoucherValue) && (normalised.VoucherValue == previousValue || decimal.Round(normalised.VoucherValue, 2) == normalised.VoucherValue) &&
            (normalised.VoucherValue == 0 || normalised.VoucherNumber.Length > 0), "Verifique a origem, o número e o valor do voucher. Um voucher com valor precisa de um número.");
        return normalised;
    }

    /// <summary>
    /// Wraps the anonymous argument object and adds Agencia, Voucher and Value, which only the
    /// header insert's SQL refers to.
    /// </summary>
    private static DynamicParameters CreateHeaderArgs(object args, HotelReservationDetails info)
    {
        var parameters = new DynamicParameters(args);
        parameters.Add("Agencia", info.AgencyId); parameters.Add("Voucher", info.VoucherNumber); parameters.Add("Value", info.VoucherValue);
        return parameters;
    }

    /// <summary>
    /// Inserts the origin row, or overwrites channel and reference when the insert hits a duplicate
    /// key. This lets the same call serve both new and existing reservations.
    /// </summary>
    private static Task WriteOrigin(DbConnection connection, DbTransaction? tx, int reservationId, HotelReservationDetails info, CancellationToken token) =>
        Execute(connection, tx, """
INSERT INTO zenvitor_hotel_reservation_origin(reservation_id,channel,external_reference)
  VALUES (@reservationId,@Channel,@OriginReference)
ON DUPLICATE KEY UPDATE channel=@Channel,external_reference=@OriginReference
""", new { reservationId, info.Channel, info.OriginReference }, token);


    /// <summary>
    /// Uses the same columns as the voucher query, but selects by folio id with no deleted, status
    /// or date filter. This lets a folio that was just written, including a block, always be read
    /// back. Single throws when the id matches no row. Without an origin row, the channel reads as
    /// 0 and the reference as empty.
    /// </summary>
    private static async Task<HotelStay> ReadCurrentStay(DbConnection connection, DbTransaction? tx, int id, CancellationToken token) =>
        (await Rows<HotelStay>(connection, tx, """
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
LEFT JOIN clientes a ON a.ID=r.AgenciaID LEFT JOIN zenvitor_hotel_reservation_origin o ON o.reservation_id=r.ID WHERE f.ID=@id
""", new { id }, token)).Single();

    /// <summary>
    /// Locks each folio and its reservation, then rereads the folio as the client received it. Any
    /// change made elsewhere since the client's read makes the comparison fail, and nothing is
    /// written.
    /// </summary>
    private static async Task ConfirmStays(DbConnection connection, DbTransaction tx, IReadOnlyList<HotelStay> stays, CancellationToken token)
    {
        // Ordering by id makes concurrent callers lock several folios in the same sequence, which
        // avoids deadlocks between them.
        foreach (var stay in stays.OrderBy(item => item.Id))
        {
            // The locked id is discarded; the point of this query is the FOR UPDATE lock on the
            // folio and reservation rows, held until the transaction ends.
            await Rows<int>(connection, tx, "SELECT f.ID FROM htreservasquartos f JOIN htreservas r ON r.ID=f.ReservaID WHERE f.ID=@Id FOR UPDATE", new { stay.Id }, token);
            // A missing or deleted folio yields null from SingleOrDefault, which fails the record
            // comparison the same way a changed field does.
            Require((await Rows<HotelStay>(connection, tx, StaySelect + " WHERE f.ID=@Id AND r.Deleted=0", new { stay.Id }, token)).SingleOrDefault() == stay,
                "A reserva foi alterada noutro posto. Actualize o mapa e tente novamente.");
        }
    }

    /// <summary>
    /// Compares five reservation-level fields; AuditChange writes an entry only for those whose
    /// text differs. The value is formatted to two decimals, so a change smaller than a cent leaves
    /// no entry.
    /// </summary>
    private static async Task AuditReservationDetails(DbConnection connection, DbTransaction? tx, OperatorProfile actor, HotelStay stay, HotelReservationDetails before, HotelReservationDetails after, CancellationToken token)
    {
        await AuditChange(connection, tx, actor, stay, "Origem", HotelReservationDetails.ChannelName(before.Channel), HotelReservationDetails.ChannelName(after.Channel), token);
        await AuditChange(connection, tx, actor, stay, "Referência da origem", before.OriginReference, after.OriginReference, token);
        await AuditChange(connection, tx, actor, stay, "Agência / intermediário", NamedEntity(before.AgencyId, before.Agency), NamedEntity(after.AgencyId, after.Agency), token);
        await AuditChange(connection, tx, actor, stay, "Número do voucher", before.VoucherNumber, after.VoucherNumber, token);
        await AuditChange(connection, tx, actor, stay, "Valor do voucher", $"{before.VoucherValue:0.00}", $"{after.VoucherValue:0.00}", token);
    }

    /// <summary>
    /// Writes one audit entry per differing field, each attached to the saved folio's room and id.
    /// Dates are compared as day/month/year text, the rate to six decimals and flags as Sim/Não, so
    /// differences hidden by that formatting are not audited. Status is not in the list, which
    /// matches SaveStayAsync requiring it unchanged on edit.
    /// </summary>
    static async Task AuditStayChanges(DbConnection connection, DbTransaction? tx, OperatorProfile actor, HotelStay before, HotelStay after, CancellationToken token)
    {
        foreach (var (field, old, current) in new[]
        {
            ("Quarto", before.RoomNumber, after.RoomNumber),
            ("Check-in", $"{before.CheckIn:dd/MM/yyyy}", $"{after.CheckIn:dd/MM/yyyy}"),
            ("Check-out", $"{before.CheckOut:dd/MM/yyyy}", $"{after.CheckOut:dd/MM/yyyy}"),
            ("Confirmação", $"{before.Confirmation:dd/MM/yyyy}", $"{after.Confirmation:dd/MM/yyyy}"),
            ("Hóspede", NamedEntity(before.GuestId, before.Guest), NamedEntity(after.GuestId, after.Guest)),
            ("Empresa", NamedEntity(before.CompanyId, before.Company), NamedEntity(after.CompanyId, after.Company)),
            ("Adultos", $"{before.Adults}", $"{after.Adults}"),
            ("Crianças", $"{before.Children}", $"{after.Children}"),
            ("Tarifa", before.Tariff, after.Tariff),
            ("Escalão de preço", $"{before.PriceTier}", $"{after.PriceTier}"),
            ("Diária", $"{before.NightlyRate:0.######}", $"{after.NightlyRate:0.######}"),
            ("Observações", before.Notes, after.Notes),
            ("Referência do fólio", before.Reference, after.Reference),
            ("Transfer", before.Transfer ? "Sim" : "Não", after.Transfer ? "Sim" : "Não"),
            ("Cama extra", before.ExtraBed ? "Sim" : "Não", after.ExtraBed ? "Sim" : "Não")
        })
            await AuditChange(connection, tx, actor, after, field, old, current, token);

    }

    /// <summary>
    /// When the two strings are equal, a completed task is returned and nothing is written.
    /// Otherwise a single entry records "old → new".
    /// </summary>
    static Task AuditChange(DbConnection connection, DbTransaction? tx, OperatorProfile actor, HotelStay stay, string field, string before, string after, CancellationToken token)
    {
        static string Summary(string value)
        {
            // Text longer than 115 characters keeps its first 114 plus an ellipsis, giving 115 in
            // total. For example, a 200-character note becomes 114 characters followed by "…".
            // Empty text shows as a dash.
            var clean = value.Length <= 115 ? value : value[..114] + "…";
            return string.IsNullOrEmpty(clean) ? "—" : clean;
        }

        return before == after ? Task.CompletedTask : Audit(
            connection, tx, actor, $"{field} alterado", stay.RoomId, stay.Id, Summary(before) + " → " + Summary(after), token);
    }

    /// <summary>
    /// A positive id gives "#12 Name". With an empty name, TrimEnd drops the trailing space and
    /// leaves "#12". An id of 0 or below returns the name alone.
    /// </summary>
    static string NamedEntity(int id, string name) => id > 0 ? $"#{id} {name}".TrimEnd() : name;

    /// <summary>
    /// Creates a folio and its reservation header when original is null. Otherwise it edits the
    /// folio that original describes, which is the client's copy from before the change. A stay
    /// with Blocked status needs the Block right instead of the add or edit right.
    /// </summary>
    public Task SaveStayAsync(HotelStay stay, HotelStay? original, CancellationToken token = default) =>
        WriteAsync(async (connection, tx, actor, access) =>
        {
            var block = stay.Status == HotelStayStatus.Blocked;
            Require(block ? access.Block : original is null ? access.AddStay : access.EditStay, "Sem permissão para guardar esta reserva.");
            // Because && binds tighter than ||, there are two accepted cases. On edit: same id and
            // status as original, original pending (or a block), and neither locked nor billed. On
            // create: id 0 and either pending or a block.
            Require(original is not null && stay.Id == original.Id && stay.Status == original.Status && (block || original.IsPending) && !original.Locked && !original.Billed || original is null && stay.Id == 0 && (block || stay.IsPending), "Esta ficha já não pode ser alterada.");
            ValidateStay(stay);
            // Both the new room and the previous room are passed, so a move locks the room being
            // left as well as the one being entered.
            await LockRooms(connection, tx, token, stay.RoomId, original?.RoomId ?? stay.RoomId);
            // O stay original pode pertencer a uma label desactualizada: confirma
            // no estado actual da BD antes de escrever no fólio.
            if (original is not null) await ConfirmStays(connection, tx, [original], token);
            if (!block) await RequireUsableRoom(connection, tx, stay.RoomId, false, token);
            // The folio's own id is excluded so its current dates don't collide with themselves. A
            // new folio passes id 0.
            await EnsureFree(connection, tx, stay.RoomId, stay.CheckIn, stay.CheckOut, [stay.Id], token);
            // Blocks store empty guest and company names and skip the entity checks.
            var guest = block ? "" : await EntityName(connection, tx, stay.GuestId, stay.Guest, original?.GuestId, token);
            var company = block ? "" : await EntityName(connection, tx, stay.CompanyId, stay.Company, original?.CompanyId, token);
            // The tariff is checked only when it differs from the stored one. On create it is
            // compared with 0, so a new folio with tariff 0 skips the lookup.
            if (!block && stay.TariffId != (original?.TariffId ?? 0)) await RequireLookup(connection, tx, "htepocas", stay.TariffId, token);
            // PriceIndex reverses the read mapping: tier 1 stores 0, tier 2 stores 1, tier 3
            // stores 2.
            var args = new { stay.RoomId, stay.CheckIn, stay.CheckOut, stay.Confirmation, stay.Status, stay.Nights, stay.Adults, stay.Children, stay.TariffId, stay.CompanyId, stay.GuestId, stay.NightlyRate, stay.Reference, stay.Notes, stay.Transfer, stay.ExtraBed, PriceIndex = stay.PriceTier - 1, guest, company, actor.Login };
            var reservationId = original?.ReservationId ?? 0;
            var id = stay.Id;
            if (original is null)
            {
                // Validated with no previous value, so a new voucher value must be in whole cents.
                var details = NormaliseReservationDetails(stay.ReservationDetails);
                if (!block && details.AgencyId > 0) await EntityName(connection, tx, details.AgencyId, "", null, token);
                // Blocks write an empty details record into the header, and no origin row is
                // written for them.
                await Execute(connection, tx, """
INSERT INTO htreservas(ClienteID,ClienteNome,DataCheckIn,DataCheckOut,DataConfirmacao,DataReserva,EpocaID,EstadoID,
  NumAdultos,NumCriancas,NumNoites,CreatedBy,CreatedOn,AgenciaID,VoucherNum,VoucherValor)
VALUES (@CompanyId,@company,@CheckIn,@CheckOut,@Confirmation,DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 HOUR),
  @TariffId,@Status,@Adults,@Children,@Nights,@Login,DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 HOUR),@Agencia,@Voucher,@Value)
""", CreateHeaderArgs(args, block ? new HotelReservationDetails() : details), token);
                // LAST_INSERT_ID must be read here, because the folio insert that follows would
                // replace it.
                reservationId = await Scalar<int>(connection, tx, "SELECT LAST_INSERT_ID()", null, token);
                if (!block) await WriteOrigin(connection, tx, reservationId, details, token);
                await Execute(connection, tx, """
INSERT INTO htreservasquartos(ReservaID,QuartoID,rDataCheckIn,rDataCheckOut,EstadoID,rNumNoites,NumAdultos,NumCriancas,
  HospedeID,HospedeNome,PVP,pvp_used,rReferencia,Obs,transfer,camaExtra)
VALUES (@reservationId,@RoomId,@CheckIn,@CheckOut,@Status,@Nights,@Adults,@Children,
  @GuestId,@guest,@NightlyRate,@PriceIndex,@Reference,@Notes,@Transfer,@ExtraBed)
""", With(args, "reservationId", reservationId), token);
                id = await Scalar<int>(connection, tx, "SELECT LAST_INSERT_ID()", null, token);
            }
            else
            {
                // On edit, the reservation-level details must be unchanged; only
                // UpdateReservationDetailsAsync may alter them.
                Require(stay.ReservationDetails == original.ReservationDetails, "Abra Origem e voucher para alterar os dados comuns à reserva.");
                // Checks whether other folios share this reservation. If they do, company, company
                // name, tariff and confirmation must stay as they were and the header is left
                // alone. If not, the header takes this folio's dates, counts and tariff.
                var siblings = await Scalar<int>(connection, tx, "SELECT EXISTS(SELECT 1 FROM htreservasquartos WHERE ReservaID=@reservationId AND ID<>@id)", new { reservationId, id }, token) != 0;
                Require(!siblings || stay.CompanyId == original.CompanyId && stay.Company == original.Company && stay.TariffId == original.TariffId &&
                    stay.Confirmation == original.Confirmation, "A empresa, a confirmação e a tarifa são comuns aos vários fólios desta reserva.");
                if (!siblings) await Execute(connection, tx, """
UPDATE htreservas SET ClienteID=@CompanyId,ClienteNome=@company,DataCheckIn=@CheckIn,DataCheckOut=@CheckOut,
  NumNoites=@Nights,DataConfirmacao=@Confirmation,EpocaID=@TariffId,NumAdultos=@Adults,NumCriancas=@Children,
  EditedBy=@Login,EditedOn=DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 HOUR) WHERE ID=@reservationId
""", With(args, "reservationId", reservationId), token);
                await Execute(connection, tx, """
UPDATE htreservasquartos SET QuartoID=@RoomId,rDataCheckIn=@CheckIn,rDataCheckOut=@CheckOut,rNumNoites=@Nights,
  NumAdultos=@Adults,NumCriancas=@Children,HospedeID=@GuestId,HospedeNome=@guest,PVP=@NightlyRate,pvp_used=@PriceIndex,
  rReferencia=@Reference,Obs=@Notes,transfer=@Transfer,camaExtra=@ExtraBed WHERE ID=@id
""", With(args, "id", id), token);
                // Guest room data is updated only when the folio actually moved to another room.
                if (original.RoomId != stay.RoomId)
                    await UpdateGuestRooms(connection, tx, id, stay.RoomId, token);
            }
            var saved = await ReadCurrentStay(connection, tx, id, token);
            // On create, a single summary entry (room · period · status) is written. For
            // non-blocks it is followed by a details audit against an empty record. On edit, each
            // field is compared against the client's original, which ConfirmStays proved matched
            // the database.
            if (original is null) { await Audit(connection, tx, actor, block ? "Bloqueio criado" : "Reserva criada", saved.RoomId, id, $"{saved.RoomNumber} · {Period(saved.CheckIn, saved.CheckOut)} · {saved.StatusName}", token); if (!block) await AuditReservationDetails(connection, tx, actor, saved, new HotelReservationDetails(), saved.ReservationDetails, token); } else await AuditStayChanges(connection, tx, actor, original, saved, token);
        }, token);
}
