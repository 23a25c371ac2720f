/*
 * Serves the hotel module's read operations (the room board, entity search, stay history and
 * reception billing preview) from MySQL through Dapper, and holds the helpers that the write
 * operations use too. ReadAsync and WriteAsync each resolve the operator, open a connection and
 * transaction, and turn the operator's permission keys into a HotelAccess before running a
 * callback on that same connection and transaction. Every query then runs through Rows, Execute or
 * Scalar so that it joins that transaction. Database errors are rethrown as
 * HotelOperationException with a user-facing message, and failed permission checks throw the same
 * exception through Require.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHotelService : IHotelOperationsService
{
    /// <summary>
    /// Loads everything the board needs in one read transaction. The day count uses dates only, so
    /// 1 January to 8 January gives 7 days, inside the allowed 1 to 366. Permission flags decide
    /// which stay and transfer lists are queried; lists left unqueried come back empty.
    /// </summary>
    public async Task<HotelBoard> GetBoardAsync(DateTime start, DateTime end, CancellationToken token = default)
    {
        var days = (end.Date - start.Date).Days;
        Require(days is >= 1 and <= 366 && start.Year >= 1900, "Seleccione um período de 1 a 366 dias.");
        return await ReadAsync(async (connection, tx, access) =>
        {
            // A room needs cleaning if it was never cleaned, or if the latest cleaning audit entry
            // since the last cleaning is the pending one. It also needs cleaning if a stay with
            // effective status 3 or 4 checked out after the last cleaning date and on or before
            // today. A nonzero room-level status or date overrides the reservation's. Beds and
            // guest counts fall back from room to type to a default, and a room with no state row
            // can be reserved and hosted.
            var rooms = await Rows<HotelRoom>(connection, tx, """
SELECT q.ID AS Id,COALESCE(q.Numero,'') AS Number,COALESCE(q.Nome,'') AS GroupName,
  COALESCE(q.TipoID,0) AS TypeId,COALESCE(t.Descricao,'') AS TypeName,
  COALESCE(q.EstadoID,0) AS StateId,COALESCE(s.Descricao,'') AS StateName,
  (s.ID IS NULL OR COALESCE(s.PermiteReserva,0)<>0) AS CanReserve,
  (s.ID IS NULL OR COALESCE(s.PermiteAlojar,0)<>0) AS CanHost,
  COALESCE(q.NumCamas,t.NumCamas,1) AS Beds,COALESCE(q.NumAdultos,t.NumAdultos,1) AS Adults,
  COALESCE(q.NumCriancas,t.NumCriancas,0) AS Children,COALESCE(q.TelefoneNum,'') AS Phone,
  COALESCE(q.Rubrica,'') AS Rubric,COALESCE(q.Obs,'') AS Notes,
  CAST(COALESCE(q.PVP1,0) AS DECIMAL(18,6)) AS Price1,CAST(COALESCE(q.PVP2,0) AS DECIMAL(18,6)) AS Price2,
  CAST(COALESCE(q.PVP3,0) AS DECIMAL(18,6)) AS Price3,q.UltimaLimpezaData AS LastCleaned,
  (q.UltimaLimpezaData IS NULL OR
    COALESCE((SELECT a.action='Limpeza pendente' FROM zenvitor_hotel_audit a
        WHERE a.room_id=q.ID AND a.action IN ('Limpeza registada','Limpeza pendente')
          AND a.occurred_at>=q.UltimaLimpezaData ORDER BY a.id DESC LIMIT 1),0)
    OR EXISTS(SELECT 1 FROM htreservasquartos f JOIN htreservas r ON r.ID=f.ReservaID
        WHERE f.QuartoID=q.ID AND r.Deleted=0 AND COALESCE(NULLIF(f.EstadoID,0),r.EstadoID) IN (3,4)
          AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))>DATE(q.UltimaLimpezaData)
          AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))<=@today)) AS NeedsCleaning
FROM htquartos q LEFT JOIN htquartostipo t ON t.ID=q.TipoID LEFT JOIN htquartosestado s ON s.ID=q.EstadoID
WHERE q.Deleted=0 ORDER BY q.Nome,q.Numero,q.ID
""", new { today = HotelCalendar.Today }, token);

            // The end date is exclusive. With start 1 January and end 8 January, a stay from 7 to
            // 9 January matches because 7 < 8 and 9 > 1. The last clause drops stays whose
            // check-in is not before their check-out.
            const string overlap = " WHERE r.Deleted=0 AND DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn))<@end AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))>@start AND DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn))<DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))";
            var stays = access.Map || access.List || access.ViewStays || access.ViewAccounts ?
                await Rows<HotelStay>(connection, tx, StaySelect + overlap + " ORDER BY CheckIn,RoomNumber,Id", new { start=start.Date,end=end.Date }, token) : [];
            var today = HotelCalendar.Today;
            // Holds stays with effective status 2 whatever their dates, plus stays whose dates
            // include today at both ends. Same-day stays pass the check-in <= check-out test here,
            // unlike the board range above.
            var todayStays = access.Map ? await Rows<HotelStay>(connection, tx, StaySelect + " WHERE r.Deleted=0 AND DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn))<=DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut)) AND (COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0)=2 OR (DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn))<=@today AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))>=@today))", new { today }, token) : [];
            var types = await Rows<HotelRoomType>(connection, tx, "SELECT ID AS Id,COALESCE(Descricao,'') AS Name,COALESCE(Abreviatura,'') AS Abbreviation,COALESCE(CodigoCor,0) AS Color,COALESCE(NumAdultos,0) AS Adults,COALESCE(NumCriancas,0) AS Children,COALESCE(NumCamas,0) AS Beds FROM htquartostipo ORDER BY Name,Id", null, token);
            var states = await Rows<HotelRoomState>(connection, tx, "SELECT ID AS Id,COALESCE(Descricao,'') AS Name,COALESCE(PermiteReserva,0)<>0 AS CanReserve,COALESCE(PermiteAlojar,0)<>0 AS CanHost,COALESCE(PermiteFacturar,0)<>0 AS CanInvoice FROM htquartosestado ORDER BY Name,Id", null, token);
            var tariffs = await Rows<HotelTariff>(connection, tx, "SELECT ID AS Id,COALESCE(Nome,'') AS Name,COALESCE(Descricao,'') AS Description FROM htepocas ORDER BY Name,Id", null, token);
            // A price row with type 0 applies to every room type and is labelled as such.
            var prices = await Rows<HotelPrice>(connection, tx, """
SELECT p.QuartoTipoID AS TypeId,p.EpocaID AS TariffId,CASE WHEN p.QuartoTipoID=0 THEN 'Todas as tipologias' ELSE COALESCE(t.Descricao,'') END AS TypeName,
  COALESCE(e.Nome,'') AS TariffName,CAST(COALESCE(p.PVP1,0) AS DECIMAL(18,6)) AS Price1,
  CAST(COALESCE(p.PVP2,0) AS DECIMAL(18,6)) AS Price2,CAST(COALESCE(p.PVP3,0) AS DECIMAL(18,6)) AS Price3
FROM htquartostiposprecos p LEFT JOIN htquartostipo t ON t.ID=p.QuartoTipoID LEFT JOIN htepocas e ON e.ID=p.EpocaID ORDER BY TypeName,TariffName,TypeId,TariffId
""", null, token);
            // Transfers are taken from the same half-open date range as the stays, start included
            // and end excluded.
            var transfers = access.Transfers ? await Rows<HotelTransfer>(connection, tx, "SELECT v.id AS Id,f.ID AS StayId,COALESCE(q.Numero,'') AS Room,COALESCE(NULLIF(f.HospedeNome,''),h.NOME,r.ClienteNome,'') AS Guest,DATE(v.data) AS Date,v.hora AS Time,COALESCE(v.origem,'') AS Origin,COALESCE(v.destino,'') AS Destination,COALESCE(v.paxs,0) AS Passengers,COALESCE(v.bagagem_quant,0) AS Bags,CAST(COALESCE(v.bagagem_kg,0) AS DECIMAL(18,6)) AS Weight,v.concluida<>0 AS Completed FROM htviagenspaxs v JOIN htreservasquartos f ON f.ID=v.reserva_quarto_id JOIN htreservas r ON r.ID=f.ReservaID LEFT JOIN htquartos q ON q.ID=f.QuartoID LEFT JOIN clientes h ON h.ID=f.HospedeID WHERE r.Deleted=0 AND v.data>=@start AND v.data<@end ORDER BY v.data,v.hora,v.id", new { start=start.Date,end=end.Date }, token) : [];
            return new HotelBoard(access, rooms, stays, types, states, tariffs, prices, transfers, todayStays);
        }, token);
    }

    /// <summary>
    /// Searches active clients by name, code, tax number, email or phone, returning at most 100
    /// rows. Exact code or tax-number matches sort first.
    /// </summary>
    public Task<IReadOnlyList<EntityCatalogOption>> FindEntitiesAsync(string search, CancellationToken token = default) => ReadAsync(async (connection, tx, access) =>
    {
        Require(access.AddStay || access.EditStay || access.CloseAccounts, "Sem permissão para seleccionar entidades.");
        // The trimmed term is cut to 120 characters before it is used for patterns or exact
        // comparison.
        var bounded = search.Trim()[..Math.Min(search.Trim().Length, 120)];
        var digits = new string(bounded.Where(char.IsAsciiDigit).ToArray());
        // A term counts as a phone number when it has at least 3 digits and nothing but digits and
        // phone punctuation. For example "(21) 555-01" gives digits "2155501" and matches stored
        // phones after their non-digits are removed.
        var isPhone = digits.Length >= 3 && bounded.All(c => char.IsAsciiDigit(c) || "+ -()./".Contains(c));
        return await Rows<EntityCatalogOption>(connection, tx, """
SELECT ID AS Id,COALESCE(CODIGO,'') AS Code,TRIM(NOME) AS Name,NULL AS ParentId FROM clientes
WHERE ID>0 AND COALESCE(ClienteAnulado,0)=0 AND TRIM(COALESCE(NOME,''))<>''
  AND (NOME LIKE @pattern ESCAPE '!' OR CODIGO LIKE @pattern ESCAPE '!' OR NIF LIKE @pattern ESCAPE '!'
    OR M_Email LIKE @pattern ESCAPE '!' OR M_Telefone LIKE @pattern ESCAPE '!'
    OR (@isPhone AND REGEXP_REPLACE(M_Telefone,'[^0-9]','') LIKE @phone))
ORDER BY (CODIGO=@term OR NIF=@term) DESC,NOME,ID LIMIT 100
""", new { term = bounded, pattern = MySqlOperationsReader.SearchPattern(bounded), isPhone, phone = $"%{digits}%" }, token);
    }, token);

    /// <summary>
    /// Starts from the chosen stay and widens to every stay of the same reservation, so history of
    /// sibling rooms appears too. The reservation must not be deleted. Accounting actions are
    /// hidden unless the operator may view accounts, and only the newest 250 entries are returned.
    /// </summary>
    public Task<IReadOnlyList<HotelAudit>> GetHistoryAsync(int stayId, CancellationToken token = default) => ReadAsync(async (connection, tx, access) =>
    {
        Require(access.ViewStays, "Sem permissão para consultar a reserva.");
        return await Rows<HotelAudit>(connection, tx, """
SELECT a.occurred_at AS Occurred,a.actor AS Actor,a.action AS Action,a.detail AS Detail,a.stay_id AS StayId
FROM htreservasquartos selected JOIN htreservas r ON r.ID=selected.ReservaID AND r.Deleted=0
JOIN htreservasquartos related ON related.ReservaID=r.ID
JOIN zenvitor_hotel_audit a ON a.stay_id=related.ID WHERE selected.ID=@stayId
  AND (@accounts OR a.action NOT IN ('Contribuição de turismo lançada','Crédito de hospedagem registado',
      'Débito de hospedagem registado','Movimento de hospedagem anulado','Rascunho de recepção preparado'))
ORDER BY a.id DESC LIMIT 250
""", new { stayId, accounts=access.ViewAccounts }, token);
    }, token);

    /// <summary>
    /// Repeatable read gives every query in the callback the same snapshot. Permissions are read
    /// without locks, and the operator must hold at least one hotel view permission before the
    /// callback runs. Only DbException is translated; HotelOperationException from Require passes
    /// through unchanged.
    /// </summary>
    private async Task<T> ReadAsync<T>(Func<DbConnection,DbTransaction,HotelAccess,Task<T>> read, CancellationToken token)
    {
        try
        {
            var actor = await GetActorAsync(token);
            await using var connection = await factory.OpenConnectionAsync(token);
            await using var tx = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, token);
            var access = await ReadAccessAsync(connection, tx, actor, false, token);
            Require(access.Map || access.List || access.ViewStays || access.ViewRooms || access.Catalogs || access.Transfers || access.ViewAccounts,
                "O perfil do operador não tem acesso à Hotelaria.");
            var value = await read(connection, tx, access);
            await tx.CommitAsync(token);
            return value;
        }
        catch (DbException) { throw new HotelOperationException("Não foi possível consultar a Hotelaria. Confirme a ligação, a migração e os acessos MySQL."); }
    }

    /// <summary>
    /// Refuses at once on a read-only connection, before the actor is resolved or a connection is
    /// opened. Permissions are read with shared locks, so those rows cannot change until commit.
    /// The actor is fetched again after the write. If the id or login changed meanwhile, the
    /// exception is thrown before CommitAsync and nothing is committed.
    /// </summary>
    private async Task WriteAsync(Func<DbConnection,DbTransaction,OperatorProfile,HotelAccess,Task> write, CancellationToken token)
    {
        Require(persistenceIsWritable, "A ligação a esta empresa está em modo de leitura.");
        try
        {
            var actor = await GetActorAsync(token);
            await using var connection = await factory.OpenConnectionAsync(token);
            await using var tx = await connection.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, token);
            var access = await ReadAccessAsync(connection, tx, actor, true, token);
            await write(connection, tx, actor, access);
            var current = await GetActorAsync(token);
            Require(current.Id==actor.Id && current.Login.Equals(actor.Login,StringComparison.OrdinalIgnoreCase), "A sessão foi alterada. Volte a autenticar-se.");
            await tx.CommitAsync(token);
        }
        catch (MySqlException exception) when (exception.Number==1062) { throw new HotelOperationException("Já existe um registo com este código ou combinação."); }
        catch (MySqlException exception) when (exception.Number is 1205 or 1213) { throw new HotelOperationException("Outro posto alterou estes dados. Actualize o mapa e tente novamente."); }
        catch (DbException) { throw new HotelOperationException("Não foi possível confirmar a operação. Actualize a Hotelaria e verifique o resultado antes de repetir."); }
    }

    /// <summary>
    /// A null profile from the provider means no authenticated operator.
    /// </summary>
    private async Task<OperatorProfile> GetActorAsync(CancellationToken token) =>
        await actorProvider(token) ?? throw new HotelOperationException("Autentique o operador para aceder à Hotelaria.");

    /// <summary>
    /// Collects the hotel permission keys granted to the operator's primary profile and any
    /// additional profiles. The user row must still match the id and trimmed login, with the
    /// accepted login type and access option. When locked is true the query adds FOR SHARE.
    /// </summary>
    private async Task<HotelAccess> ReadAccessAsync(DbConnection connection, DbTransaction tx, OperatorProfile actor, bool locked, CancellationToken token)
    {
        var suffix = locked ? " FOR SHARE" : "";
        var additionalProfiles = await LegacyProfileAssignments.ReadAdditionalAsync(
            connection, tx, actor.Id, locked, token);
        var keys = (await Rows<string>(connection, tx, "SELECT n.CHAVE FROM utilizador u JOIN utilizador_perfil primary_profile ON primary_profile.ID=u.PERFIL\nJOIN utilizador_perfil p ON (p.ID=primary_profile.ID OR p.ID IN @additionalProfiles)\nJOIN navegador_permissoes np ON np.UTILIZADOR_PERFIL=p.ID JOIN navegador n ON n.CHAVE=np.CHAVE\nWHERE u.ID=@Id AND TRIM(u.LOGIN_NOME)=@Login AND u.LOGIN_TIPO=0 AND u.OPTACESSO IN (0,1,2)\n  AND primary_profile.ID<>0 AND n.MODULO='Hotel'" + suffix, new { actor.Id, Login=actor.Login.Trim(), additionalProfiles }, token))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Has grants viewing rights. Can also needs a writable connection, so on a read-only
        // connection every Can flag is false.
        bool Has(string name) => keys.Contains(name);
        bool Can(string name) => persistenceIsWritable && keys.Contains(name);
        // Board adjustments and blocking need this module key as well as their own key. The
        // arguments below are positional and must stay in the HotelAccess constructor's order.
        bool hasModule = Has("Hotel") || Has("HotelMapaReservas");
        return new(
            hasModule,
            Has("HotelMapaLista"),
            Has("ReservasVisualizar"),
            Can("ReservasNovo"),
            Can("ReservasAlterar"),
            Can("ReservasAlterarEstado"),
            hasModule && Can("HotelMapaAjustes"),
            Can("ReservasQuartosTrocar"),
            hasModule && Can("HotelMapaBloquear"),
            Has("QuartosVisualizar"),
            Can("QuartosNovo"),
            Can("QuartosAlterar"),
            Has("HotelMapaFerramentasAdmin"),
            Has("ContasFecharContas") || Has("ReservasDebitos") || Has("ReservasCreditos"),
            Has("ReservasImprimir") || Has("HotelMapaImpressao"),
            hasModule || Has("HotelMapaTransfer"),
            Can("HotelMapaFerramentasAdmin"),
            Can("ReservasDebitos"),Can("ReservasCreditos"),Can("ContasFecharContas"));
    }

    /// <summary>
    /// Results are buffered into a list, so the reader is closed before the next command runs on
    /// the shared connection.
    /// </summary>
    private static async Task<IReadOnlyList<T>> Rows<T>(DbConnection connection, DbTransaction tx, string sql, object? args, CancellationToken token) =>
        (await connection.QueryAsync<T>(new CommandDefinition(sql, args, tx, cancellationToken: token, flags: CommandFlags.Buffered))).AsList();
    private static Task<int> Execute(DbConnection connection, DbTransaction tx, string sql, object? args, CancellationToken token) =>
        connection.ExecuteAsync(new CommandDefinition(sql, args, tx, cancellationToken: token, flags: CommandFlags.Buffered));
    private static Task<T?> Scalar<T>(DbConnection connection, DbTransaction tx, string sql, object? args, CancellationToken token) =>
        connection.ExecuteScalarAsync<T?>(new CommandDefinition(sql, args, tx, cancellationToken: token, flags: CommandFlags.Buffered));

    /// <summary>
    /// Used both for input validation and for permission checks; the reason text is shown to the
    /// operator.
    /// </summary>
    private static void Require(bool condition, string reason) { if (!condition) throw new HotelOperationException(reason); }

    /// <summary>
    /// occurred_at is set by the database as UTC plus one hour, not from the application clock.
    /// </summary>
    private static Task Audit(DbConnection connection, DbTransaction tx, OperatorProfile actor, string action, int? roomId, int? stayId, string detail, CancellationToken token) =>
        Execute(connection, tx, """
INSERT INTO zenvitor_hotel_audit(room_id,stay_id,actor_id,actor,action,detail,occurred_at)
VALUES (@roomId,@stayId,@Id,@Login,@action,@detail,DATE_ADD(UTC_TIMESTAMP(6), INTERVAL 1 HOUR))
""", new { roomId, stayId, actor.Id, actor.Login, action, detail }, token);

    /// <summary>
    /// Preparing reception billing needs a checked-out stay whose check-out is not in
    /// the future and that is neither billed nor locked.
    /// </summary>
    private static bool CanPrepareReception(HotelStay stay, HotelAccess access) =>
        access.CloseAccounts && stay.Status == HotelStayStatus.CheckedOut && stay.CheckOut <= HotelCalendar.Today && !stay.Billed && !stay.Locked;

    /// <summary>
    /// Requires permission to close accounts and reads the stay's account data and reception
    /// details inside one read transaction. Only the Preview part of the result is returned.
    /// billingEntityId is passed on to ReadReceptionAsync unchanged.
    /// </summary>
    public Task<HotelReceptionPreview> GetReceptionPreviewAsync(int stayId, int? billingEntityId = null, CancellationToken token = default) => ReadAsync(async (connection, tx, access) =>
    {
        Require(access.CloseAccounts, "Sem permissão para fechar contas de hospedagem.");
        var stay = await ReadAccountStay(connection, tx, stayId, token);
        return (await ReadReceptionAsync(connection, tx, stay, access, billingEntityId, token)).Preview;
    }, token);
}
