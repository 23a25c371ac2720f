/*
 * Changes a hotel room stay's status and moves or swaps stays between rooms and dates, each inside
 * one WriteAsync callback that supplies the connection, transaction, operator and permissions.
 * Each operation checks permissions and the stay's state first, then row-locks the rooms involved,
 * then checks room status and overlaps with other stays, and only then writes the stay line, the
 * reservation header when that line is its only one, and audit entries. A checked-in guest moved
 * to another room after the first night is split into two lines: the old one ends today and a new
 * one runs to the original check-out. Private helpers also validate dates, prices and client
 * names.
 */
using System.Data.Common;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHotelService : IHotelOperationsService
{
    /// <summary>WarehouseId is the type's own warehouse (ArmazemOrigem), where its series is checked.</summary>
    private sealed record ReceptionType(int Id, string Name, bool IsReception, bool IsStandard, int? WarehouseId)
    {
        /// <summary>
        /// Parameterless constructor that chains to the positional one with id 0, an empty name,
        /// both flags false and no warehouse.
        /// </summary>
        public ReceptionType() : this(0, "", false, false, null) { }
    }
    /// <summary>
    /// Rate is nullable, and Code starts as an empty string rather than null.
    /// </summary>
    private sealed class HotelArticleTax { public decimal? Rate { get; set; } public string Code { get; set; } = ""; }

    public async Task SetStatusAsync(HotelStay stay, HotelStayStatus status, CancellationToken token = default)
        => await WriteAsync(async (c, tx, actor, access) =>
        {
            // A stay that is currently blocked needs the Block permission to change; any other
            // stay needs ChangeStatus.
            Require(stay.Status == HotelStayStatus.Blocked ? access.Block : access.ChangeStatus, "Sem permissão para alterar o estado.");
            // Locked or billed stays cannot change status, and the target must be a transition
            // that CanTransition allows from the current status.
            Require(!stay.Locked && !stay.Billed && CanTransition(stay.Status, status), "A mudança de estado não está disponível.");
            await LockRooms(c, tx, token, stay.RoomId);
            await ConfirmStays(c, tx, [stay], token);
            // end starts as the booked check-out and is shortened below only for an early
            // check-out.
            var today = HotelCalendar.Today; var end = stay.CheckOut;
            if (status == HotelStayStatus.CheckedIn)
            {
                // The check-in day must fall in [CheckIn, CheckOut): check-in on the check-out day
                // itself is refused.
                Require(stay.CheckIn <= today && today < end, "O check-in deve ocorrer dentro das datas da reserva.");
                Require(stay.Adults + stay.Children > 0 && (stay.GuestId > 0 || !string.IsNullOrWhiteSpace(stay.Guest)), "Indique o hóspede e o número de pessoas antes do check-in.");
                await RequireUsableRoom(c, tx, stay.RoomId, true, token);
                // The target room must not already hold another checked-in line, so two guests are
                // never in house in one room.
                await EnsureNoCheckIn(c, tx, stay.RoomId, stay.Id, token);
            }
            if (status == HotelStayStatus.CheckedOut)
            {
                Require(today >= stay.CheckIn, "O check-out não pode ser anterior à data de entrada.");
                // An early check-out moves end back to today, or to CheckIn plus one day when
                // leaving on the arrival day, so at least one night is kept. Example: stay
                // 10th–15th, today 12th gives end 12th and 2 nights; today 10th gives end 11th and
                // 1 night. A late check-out keeps the booked date.
                if (today < end) end = today > stay.CheckIn ? today : stay.CheckIn.AddDays(1);
            }
            // A cancellation skips the overlap check; any other status rechecks the room over
            // [CheckIn, end) while ignoring this stay itself.
            if (status != HotelStayStatus.Cancelled) await EnsureFree(c, tx, stay.RoomId, stay.CheckIn, end, [stay.Id], token);
            // DataEntrada is filled only when the status value is 2 and it is still null, so an
            // existing entry time is never overwritten; the new value is UTC time plus one hour.
            await Execute(c, tx, """
UPDATE htreservasquartos SET EstadoID=@status,rDataCheckIn=@CheckIn,rDataCheckOut=@end,rNumNoites=@nights,
  DataEntrada=CASE WHEN @status=2 THEN COALESCE(DataEntrada,DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 HOUR)) ELSE DataEntrada END
WHERE ID=@Id
""", new { stay.Id, stay.CheckIn, status, end, nights = (end - stay.CheckIn).Days }, token);
            // The reservation header is updated only when this line is its sole room line; with
            // other lines present the NOT EXISTS fails and the header stays as it was.
            // DataConfirmacao is set to today only when the status value is 7 and it is still
            // empty.
            await Execute(c, tx, """
UPDATE htreservas r SET r.EstadoID=@status,r.DataCheckIn=@CheckIn,r.DataCheckOut=@end,r.NumNoites=@nights,
    r.DataConfirmacao=CASE WHEN @status=7 THEN COALESCE(r.DataConfirmacao,@today) ELSE r.DataConfirmacao END
WHERE r.ID=@ReservationId AND NOT EXISTS(SELECT 1 FROM htreservasquartos f WHERE f.ReservaID=r.ID AND f.ID<>@Id)
""", new { stay.Id, stay.ReservationId, stay.CheckIn, status, today, end, nights = (end - stay.CheckIn).Days }, token);
            await Audit(c, tx, actor, HotelCalendar.Label(status), stay.RoomId, stay.Id, $"Estado: {stay.StatusName} → {HotelCalendar.Label(status)} · {stay.RoomNumber}", token);
            // A separate audit entry records the check-out date only when the early check-out
            // branch shortened it.
            if (stay.CheckOut != end) await AuditChange(c, tx, actor, stay, "Check-out", $"{stay.CheckOut:dd/MM/yyyy}", $"{end:dd/MM/yyyy}", token);
            if (status == HotelStayStatus.Confirmed && stay.Confirmation is null)
            {
                // The stay is re-read because the confirmation date is written by the header
                // UPDATE; when the header was not updated there may be no date, and then nothing
                // is audited.
                var confirmed = (await ReadCurrentStay(c, tx, stay.Id, token)).Confirmation;
                if (confirmed is not null) await AuditChange(c, tx, actor, stay, "Confirmação", "", $"{confirmed:dd/MM/yyyy}", token);
            }
            if (status == HotelStayStatus.CheckedOut) await Audit(c, tx, actor, "Limpeza pendente", stay.RoomId, stay.Id, "Saída de hóspede", token);
        }, token);

    public async Task MoveAsync(HotelPlacement first, HotelPlacement? second = null, CancellationToken token = default)
        => await WriteAsync(async (c, tx, actor, access) =>
        {
            // Without Move, a Swap permission allows only a room change that keeps the first
            // stay's dates.
            Require(access.Move || (access.Swap && first.CheckIn == first.Original.CheckIn && first.CheckOut == first.Original.CheckOut), "Sem permissão para mover a reserva neste destino.");
            // A swap needs both permissions, two different stays and both stays movable.
            if (second is not null) Require(access.Move && access.Swap && first.Original.Id != second.Original.Id && first.Original.CanMove && second.Original.CanMove, "Apenas reservas abertas podem ser trocadas.");
            var changes = second is null ? new[] { first } : new[] { first, second };
            // Every placement must differ from its original in room or dates; a no-op move is
            // refused.
            Require(changes.All(g => g.CheckIn != g.Original.CheckIn || g.CheckOut != g.Original.CheckOut || g.RoomId != g.Original.RoomId), "As reservas já se encontram nessas posições.");
            // inHouse marks a single move of an unlocked, unbilled checked-in stay, which may
            // proceed even when CanMove is false.
            var inHouse = second is null && first.Original.Status == HotelStayStatus.CheckedIn && !first.Original.Locked && !first.Original.Billed;
            Require(inHouse || changes.All(h => h.Original.CanMove), "A reserva está trancada, facturada ou encerrada.");
            // Both target and original rooms are locked, so stays moving in either direction
            // cannot race with other writers.
            await LockRooms(c, tx, token, changes.SelectMany(i => new[] { i.RoomId, i.Original.RoomId }).ToArray());
            await ConfirmStays(c, tx, changes.Select(k => k.Original).ToArray(), token);
            // These ids are ignored by the overlap checks, so stays being moved or swapped do not
            // clash with their own old positions.
            var ids = changes.Select(l => l.Original.Id).ToArray();
            if (inHouse)
            {
                var stay = first.Original;
                var today = HotelCalendar.Today;
                // A checked-in stay keeps its check-in date and must still be in house; in the
                // same room only the check-out may change, and a room change must keep the
                // original check-out.
                Require(first.CheckIn == stay.CheckIn && stay.CheckIn <= today && today < first.CheckOut
                        && (first.RoomId == stay.RoomId || (first.CheckOut == stay.CheckOut && today < stay.CheckOut)),
                    "O check-in existente mantém a data de entrada. Ao mudar de quarto, conserva-se a saída e a mudança começa hoje.");
                await RequireUsableRoom(c, tx, first.RoomId, true, token);
                await EnsureNoCheckIn(c, tx, first.RoomId, stay.Id, token);
                // When the guest has already spent nights in the old room, the stay is split
                // instead of moved; only [today, CheckOut) must be free in the new room. A room
                // change on the arrival day falls through and moves the whole line.
                if (first.RoomId != stay.RoomId && stay.CheckIn < today)
                {
                    await EnsureFree(c, tx, first.RoomId, today, stay.CheckOut, ids, token);
                    await TransferCheckedIn(c, tx, actor, first, today, token);
                    return;
                }
            }
            if (second is not null)
            {
                // Each stay must take the other's original room and check-in date and keep its own
                // night count.
                Require(first.RoomId == second.Original.RoomId && second.RoomId == first.Original.RoomId
                        && first.CheckIn == second.Original.CheckIn && second.CheckIn == first.Original.CheckIn
                        && (first.CheckOut - first.CheckIn).Days == first.Original.Nights
                        && (second.CheckOut - second.CheckIn).Days == second.Original.Nights,
                        "A troca deve conservar as noites e utilizar as posições originais.");
                // Two stays swapped within the same room must not overlap each other.
                Require(first.RoomId != second.RoomId || !HotelCalendar.Overlaps(first.CheckIn, first.CheckOut, second.CheckIn, second.CheckOut),
                    "As duas posições propostas sobrepõem-se.");
            }
            // All placements are validated before any is written, so a failure on the second
            // leaves the first unchanged. The room check uses the lodging flag for an in-house
            // move and the booking flag otherwise.
            foreach (var change in changes)
            {
                ValidateDates(change.CheckIn, change.CheckOut);
                await RequireUsableRoom(c, tx, change.RoomId, inHouse, token);
                await EnsureFree(c, tx, change.RoomId, change.CheckIn, change.CheckOut, ids, token);
            }
            foreach (var change in changes)
            {
                await UpdatePlacement(c, tx, change, token);
                // The stay is re-read so the audit shows the new room's number.
                var updated = await ReadCurrentStay(c, tx, change.Original.Id, token);
                await Audit(c, tx, actor, second is null ? "Reserva movida" : "Reservas trocadas", change.RoomId, change.Original.Id, $"{change.Original.RoomNumber} · {Period(change.Original.CheckIn, change.Original.CheckOut)} → {updated.RoomNumber} · {Period(change.CheckIn, change.CheckOut)}", token);
            }
            // An in-house room change on the arrival day still leaves the old room needing
            // cleaning.
            if (inHouse && first.RoomId != first.Original.RoomId)
                await Audit(c, tx, actor, "Limpeza pendente", first.Original.RoomId, first.Original.Id, "Mudança de quarto", token);
        }, token);

    private static async Task TransferCheckedIn(DbConnection connection, DbTransaction tx, OperatorProfile actor, HotelPlacement change, DateTime today, CancellationToken token)
    {
        var old = change.Original;
        // The old line stays in its room, so UpdatePlacement does not touch its guest rows.
        await UpdatePlacement(connection, tx, new HotelPlacement(old, old.RoomId, old.CheckIn, today), token);
        // The old line gets status value 3, and the copy below gets status value 2.
        await Execute(connection, tx, "UPDATE htreservasquartos SET EstadoID=3 WHERE ID=@Id", new { old.Id }, token);
        // The new line copies the occupancy, guest, price, reference, notes and extras of the old
        // line and gets a fresh entry time.
        await Execute(connection, tx, """
INSERT INTO htreservasquartos(ReservaID,QuartoID,rDataCheckIn,rDataCheckOut,rNumNoites,EstadoID,DataEntrada,NumAdultos,
  NumCriancas,NumBebes,HospedeID,HospedeNome,PVP,pvp_used,rReferencia,Obs,transfer,camaExtra,Oferta)
SELECT ReservaID,@RoomId,@today,@end,@nights,2,DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 HOUR),NumAdultos,
  NumCriancas,NumBebes,HospedeID,HospedeNome,PVP,pvp_used,rReferencia,Obs,transfer,camaExtra,Oferta
FROM htreservasquartos WHERE ID=@Id
""", new { old.Id, change.RoomId, today, end = old.CheckOut, nights = (old.CheckOut - today).Days }, token);
        // LAST_INSERT_ID is per connection, so it returns the id of the line just inserted on this
        // connection.
        var id = await Scalar<int>(connection, tx, "SELECT LAST_INSERT_ID()", null, token);
        // The old line's guest links are copied to the new line and room, and the old links
        // remain.
        await Execute(connection, tx, """
INSERT INTO htreservasquartoshospedes(HospedeID,QuartoID,ReservaID,ReservasQuartosID)
SELECT HospedeID,@RoomId,ReservaID,@id FROM htreservasquartoshospedes WHERE ReservasQuartosID=@oldId
""", new { change.RoomId, id, oldId = old.Id }, token);
        // Only htviagenspaxs rows not concluded and dated today or later follow the new line;
        // earlier ones stay on the old line.
        await Execute(connection, tx, "UPDATE htviagenspaxs SET reserva_quarto_id=@id WHERE reserva_quarto_id=@oldId AND concluida=0 AND data>=@today", new { id, oldId = old.Id, today }, token);
        await Audit(connection, tx, actor, "Limpeza pendente", old.RoomId, old.Id, $"Mudança para o fólio #{id}", token);
        var created = await ReadCurrentStay(connection, tx, id, token);
        await Audit(connection, tx, actor, "Mudança de quarto em check-in", change.RoomId, id, $"{old.RoomNumber} → {created.RoomNumber} de {today:dd/MM/yyyy} a {old.CheckOut:dd/MM/yyyy} · continuação do fólio #{old.Id}", token);
    }

    private static async Task UpdatePlacement(DbConnection connection, DbTransaction tx, HotelPlacement change, CancellationToken token)
    {
        // Nights are recomputed from the new dates, e.g. 3rd to 7th gives 4.
        await Execute(connection, tx, "UPDATE htreservasquartos SET QuartoID=@RoomId,rDataCheckIn=@CheckIn,rDataCheckOut=@CheckOut,rNumNoites=@nights WHERE ID=@Id", new { change.Original.Id, change.RoomId, change.CheckIn, change.CheckOut, nights = (change.CheckOut - change.CheckIn).Days }, token);
        // Guest rows follow the line only when its room changes.
        if (change.RoomId != change.Original.RoomId)
            await UpdateGuestRooms(connection, tx, change.Original.Id, change.RoomId, token);
    }

    private static Task UpdateGuestRooms(DbConnection connection, DbTransaction tx, int id, int roomId, CancellationToken token)
        => Execute(connection, tx, "UPDATE htreservasquartoshospedes SET QuartoID=@roomId WHERE ReservasQuartosID=@id", new { id, roomId }, token);

    private static async Task LockRooms(DbConnection connection, DbTransaction tx, CancellationToken token, params int[] ids)
    {
        // Rooms are deduplicated and locked in ascending id order, so every caller of this method
        // takes the locks in the same order. The lock fails when the room is missing, deleted or
        // has an id of zero or less.
        foreach (var id in ids.Distinct().Order())
            Require(await Scalar<int?>(connection, tx, "SELECT ID FROM htquartos WHERE ID=@id AND Deleted=0 FOR UPDATE", new { id }, token) == id && id > 0, "O quarto seleccionado não está disponível.");
    }

    private static async Task RequireUsableRoom(DbConnection connection, DbTransaction tx, int id, bool checkIn, CancellationToken token)
    {
        // A room with no status row is usable; otherwise check-in needs PermiteAlojar and a
        // booking needs PermiteReserva, with null counted as not allowed.
        var allows = await Scalar<int>(connection, tx, """
SELECT (s.ID IS NULL OR CASE WHEN @checkIn THEN COALESCE(s.PermiteAlojar,0)<>0 ELSE COALESCE(s.PermiteReserva,0)<>0 END)
FROM htquartos q LEFT JOIN htquartosestado s ON s.ID=q.EstadoID WHERE q.ID=@id AND q.Deleted=0 FOR SHARE
""", new { id, checkIn }, token);
        Require(allows != 0, checkIn ? "O estado do quarto não permite alojar hóspedes." : "O estado do quarto não permite reservas.");
    }

    private static async Task EnsureFree(DbConnection connection, DbTransaction tx, int roomId, DateTime start, DateTime end, int[] ignored, CancellationToken token)
    {
        // The effective status is the line's status, falling back to the header's when the line's
        // is 0 or null. Status value 5 never blocks. Ranges are half-open, so a stay leaving on
        // the 12th does not clash with one arriving on the 12th. A line with a missing date blocks
        // only when its status value is 1, 2, 6 or 7. The clashing row is locked.
        var id = await Scalar<int?>(connection, tx, """
SELECT f.ID FROM htreservasquartos f JOIN htreservas r ON r.ID=f.ReservaID
 WHERE f.QuartoID=@roomId AND r.Deleted=0 AND COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0)<>5 AND f.ID NOT IN @ignored
   AND ((DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn))<@end AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))>@start)
     OR ((DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn)) IS NULL OR DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut)) IS NULL)
         AND COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0) IN (1,2,6,7)))
ORDER BY f.ID LIMIT 1 FOR UPDATE
""", new { roomId, start, end, ignored }, token);
        Require(id is null, $"O quarto tem uma reserva ou bloqueio sobreposto (fólio #{id}).");
    }

    private static async Task EnsureNoCheckIn(DbConnection connection, DbTransaction tx, int roomId, int id, CancellationToken token)
    {
        // Uses the same effective status as EnsureFree and looks for any other line with status
        // value 2 in the room, whatever its dates.
        var occupied = await Scalar<int?>(connection, tx, "SELECT f.ID FROM htreservasquartos f JOIN htreservas r ON r.ID=f.ReservaID WHERE f.QuartoID=@roomId AND r.Deleted=0 AND f.ID<>@id AND COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0)=2 LIMIT 1 FOR UPDATE", new { roomId, id }, token);
        Require(occupied is null, $"O quarto ainda está em check-in (fólio #{occupied}).");
    }

    /// <summary>
    /// A checked-in stay can only be checked out, a blocked one only cancelled, and statuses not
    /// listed here allow no change.
    /// </summary>
    private static bool CanTransition(HotelStayStatus current, HotelStayStatus next)
        => current switch
        {
            HotelStayStatus.Reserved => next is HotelStayStatus.CheckedIn or HotelStayStatus.Cancelled or HotelStayStatus.Confirmed,
            HotelStayStatus.Confirmed => next is HotelStayStatus.Reserved or HotelStayStatus.CheckedIn or HotelStayStatus.Cancelled,
            HotelStayStatus.CheckedIn => next is HotelStayStatus.CheckedOut,
            HotelStayStatus.Blocked => next is HotelStayStatus.Cancelled,
            _ => false
        };

    /// <summary>
    /// Id 0 (a name typed without a client) and an unchanged id keep the given name without a
    /// lookup. Otherwise the client must be active and have a trimmed name of 1 to 100 characters.
    /// </summary>
    private static async Task<string> EntityName(DbConnection connection, DbTransaction tx, int id, string name, int? originalId, CancellationToken token)
    {
        // A name typed without a client (id 0) or an unchanged client keeps the given name,
        // trimmed, without a lookup.
        if (id == 0 || id == originalId) return name.Trim();
        var active = await Scalar<string?>(connection, tx, "SELECT TRIM(NOME) FROM clientes WHERE ID=@id AND COALESCE(ClienteAnulado,0)=0 FOR SHARE", new { id }, token);
        Require(active is { Length: > 0 and <= 100 }, "Seleccione uma entidade activa com nome até 100 caracteres.");
        return active;
    }
    /// <summary>
    /// Copies the given argument object into Dapper parameters and adds one more named int.
    /// </summary>
    private static DynamicParameters With(object args, string name, int value) { var p = new DynamicParameters(args); p.Add(name, value); return p; }

    private static void ValidateStay(HotelStay stay)
    {
        ValidateDates(stay.CheckIn, stay.CheckOut);
        // Ids must not be negative, the price tier must be 1 to 3, and adults and children must
        // each be 0 to 99.
        Require(stay.GuestId >= 0 && stay.CompanyId >= 0 && stay.TariffId >= 0 && stay.PriceTier is >= 1 and <= 3
            && stay.Adults is >= 0 and <= 99 && stay.Children is >= 0 and <= 99 && PriceValid(stay.NightlyRate)
            && stay.Guest.Trim().Length <= 100 && stay.Company.Trim().Length <= 100
            && stay.Reference.Length <= 30
            && stay.Notes.Length <= 4000
            && (stay.Confirmation is null || stay.Confirmation.Value.Year >= 1900), "Verifique os dados da ficha.");
        // A block needs notes as its reason; any other stay needs a guest or company, given by id
        // or by name.
        Require(stay.Status == HotelStayStatus.Blocked
            ? !string.IsNullOrWhiteSpace(stay.Notes)
            : stay.GuestId > 0 || !string.IsNullOrWhiteSpace(stay.Guest) || stay.CompanyId > 0 || !string.IsNullOrWhiteSpace(stay.Company),
            "Indique o hóspede, a empresa ou o motivo do bloqueio.");
    }

    /// <summary>
    /// Both dates must be whole days, the start year at least 1900, and the night count 1 to
    /// short.MaxValue (32767).
    /// </summary>
    private static void ValidateDates(DateTime start, DateTime end)
        => Require(start.Year >= 1900 && start == start.Date && end == end.Date && (end - start).Days is >= 1 and <= short.MaxValue,
            "O check-out deve ser posterior ao check-in e o intervalo deve caber no número de noites.");

    /// <summary>
    /// A price must be between zero and 999,999,999,999 with at most six decimal places; 1.1234567
    /// fails because rounding changes it.
    /// </summary>
    private static bool PriceValid(decimal price) => price >= 0 && price <= 999_999_999_999m && decimal.Round(price, 6) == price;
    private static string Period(DateTime start, DateTime end) => $"{start:dd/MM/yyyy} a {end:dd/MM/yyyy}";
}
