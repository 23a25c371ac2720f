/*
 * Builds the account (folio) for one room stay from a MySQL hotel schema. GetAccountAsync runs its
 * work through ReadAsync, which supplies the connection, an optional transaction and the caller's
 * access flags. It checks the view permission, loads the stay and hands it to ReadAccountAsync.
 * That method merges posted expense lines with separately stored credits and adds a computed
 * lodging line when no live lodging line exists. It then orders the lines, computes a running
 * balance and attaches expense types, a tourism article suggestion, a tourism estimate and edit
 * flags.
 */
using System.Data.Common;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHotelService : IHotelOperationsService
{
    private const string TourismDescription = "Contribuição Especial para o Turismo";

    /// <summary>
    /// SQL predicate for tourism expense types; the LIKE wildcards match any description containing
    /// "taxa" then "turis", or "contribui" then "turis", so spelling variants of the tax name are
    /// caught.
    /// </summary>
    private const string TourismExpenseType =
        "(dt.descricao LIKE '%taxa%turis%' OR dt.descricao LIKE '%contribui%turis%')";
    /// <summary>
    /// An account line counts as tourism when its posting metadata has entry_kind 3 or its
    /// description matches the same tourism patterns; this is the IsTourism column in the account
    /// query.
    /// </summary>
    private const string TourismLine = "(m.entry_kind=3 OR d.Descricao LIKE '%taxa%turis%' OR d.Descricao LIKE '%contribui%turis%')";
    /// <summary>
    /// Debit expense types with origin 0 or 1 and no stock control, excluding tourism types;
    /// ReadAccountAsync inlines the same text with an ORDER BY.
    /// </summary>
    private const string Expenses =
        "SELECT dt.id AS Id,COALESCE(dt.descricao,'') AS Name,COALESCE(dt.rubrica,'') AS Article,\n" +
        "    CAST(COALESCE(dt.pvp_un,0) AS DECIMAL(18,6)) AS UnitPrice\n" +
        "FROM htdespesastipo dt WHERE dt.id>0 AND dt.cd='D' AND COALESCE(dt.origem,0) IN (0,1)\n" +
        "  AND COALESCE(dt.stk_controlar,0)=0 AND NOT (dt.descricao LIKE '%taxa%turis%' OR dt.descricao LIKE '%contribui%turis%')";
    /// <summary>
    /// For the date and state fragments, the per-room value wins and the reservation value is the
    /// fallback. For the state, a room status of 0 is treated as absent through NULLIF.
    /// </summary>
    private const string InDate = "DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn))";
    private const string OutDate = "DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))";
    private const string State = "COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0)";
    private const string StayFrom = " FROM htreservasquartos f JOIN htreservas r ON r.ID=f.ReservaID ";
    /// <summary>
    /// InvoiceId prefers the invoice of the newest live invoice line whose EncargosDocID equals
    /// this stay id (compared as DOUBLE), ordered by financial type then id, descending. It falls
    /// back to a nonzero f.Factura_ID, else 0. PriceTier maps pvp_used 1 to 2 and 2 to 3; any other
    /// value gives 1.
    /// </summary>
    private const string StaySelect =
        "SELECT f.ID AS Id,r.ID AS ReservationId,COALESCE(f.QuartoID,0) AS RoomId,\n" +
        "  COALESCE(q.Numero,'') AS RoomNumber,\n" +
        "  DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn)) AS CheckIn,DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut)) AS CheckOut,\n" +
        "  DATE(r.DataConfirmacao) AS Confirmation,COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0) AS Status,\n" +
        "  COALESCE(f.HospedeID,0) AS GuestId,COALESCE(NULLIF(f.HospedeNome,''),h.NOME,'') AS Guest,\n" +
        "  COALESCE(r.ClienteID,0) AS CompanyId,COALESCE(NULLIF(r.ClienteNome,''),c.NOME,'') AS Company,\n" +
        "  COALESCE(r.EpocaID,0) AS TariffId,COALESCE(e.Nome,'') AS Tariff,\n" +
        "  CASE WHEN f.pvp_used IN (1,2) THEN f.pvp_used+1 ELSE 1 END AS PriceTier,\n" +
        "  CAST(COALESCE(f.PVP,0) AS DECIMAL(18,6)) AS NightlyRate,\n" +
        "  COALESCE(f.NumAdultos,r.NumAdultos,0) AS Adults,COALESCE(f.NumCriancas,r.NumCriancas,0) AS Children,\n" +
        "  COALESCE(f.rReferencia,'') AS Reference,COALESCE(f.Obs,'') AS Notes,f.trancado<>0 AS Locked,\n" +
        "  r.Facturado<>0 AS ReservationBilled,\n" +
        "  COALESCE((SELECT fi.FACTURA_ID FROM facturas_itens fi FORCE INDEX (EncargosDocID)\n" +
        "      WHERE fi.EncargosDocID=CAST(f.ID AS DOUBLE) AND fi.DocAnulado=0\n" +
        "      AND COALESCE(fi.linhaRemovida,0)=0 AND fi.FACTURA_ID>0 ORDER BY fi.FINANCEIRO_TIPO_ID DESC,fi.ID DESC LIMIT 1),\n" +
        "      NULLIF(f.Factura_ID,0),0) AS InvoiceId,\n" +
        "  f.transfer<>0 AS Transfer,COALESCE(f.camaExtra,0)<>0 AS ExtraBed,\n" +
        "  COALESCE(o.channel,0) AS BookingChannel,COALESCE(o.external_reference,'') AS OriginReference,\n" +
        "  COALESCE(r.AgenciaID,0) AS AgencyId,COALESCE(a.NOME,'') AS Agency,COALESCE(r.VoucherNum,'') AS VoucherNumber,\n" +
        "  CAST(COALESCE(r.VoucherValor,0) AS DECIMAL(18,6)) AS VoucherValue" +
        " FROM htreservasquartos f JOIN htreservas r ON r.ID=f.ReservaID LEFT JOIN htquartos q ON q.ID=f.QuartoID LEFT JOIN htepocas e ON e.ID=r.EpocaID\n" +
        "LEFT JOIN clientes h ON h.ID=f.HospedeID LEFT JOIN clientes c ON c.ID=r.ClienteID\n" +
        "LEFT JOIN clientes a ON a.ID=r.AgenciaID LEFT JOIN zenvitor_hotel_reservation_origin o ON o.reservation_id=r.ID";
    private const string RoomSelect =
        "SELECT q.ID AS Id,COALESCE(q.Numero,'') AS Number,COALESCE(q.Nome,'') AS GroupName,\n" +
        "  COALESCE(q.TipoID,0) AS TypeId,COALESCE(t.Descricao,'') AS TypeName,\n" +
        "  COALESCE(q.EstadoID,0) AS StateId,COALESCE(s.Descricao,'') AS StateName,\n" +
        "  (s.ID IS NULL OR COALESCE(s.PermiteReserva,0)<>0) AS CanReserve,\n" +
        "  (s.ID IS NULL OR COALESCE(s.PermiteAlojar,0)<>0) AS CanHost,\n" +
        "  COALESCE(q.NumCamas,t.NumCamas,1) AS Beds,COALESCE(q.NumAdultos,t.NumAdultos,1) AS Adults,\n" +
        "  COALESCE(q.NumCriancas,t.NumCriancas,0) AS Children,COALESCE(q.TelefoneNum,'') AS Phone,\n" +
        "  COALESCE(q.Rubrica,'') AS Rubric,COALESCE(q.Obs,'') AS Notes,\n" +
        "  CAST(COALESCE(q.PVP1,0) AS DECIMAL(18,6)) AS Price1,CAST(COALESCE(q.PVP2,0) AS DECIMAL(18,6)) AS Price2,\n" +
        "  CAST(COALESCE(q.PVP3,0) AS DECIMAL(18,6)) AS Price3,q.UltimaLimpezaData AS LastCleaned,\n" +
        "  (q.UltimaLimpezaData IS NULL OR\n" +
        "    COALESCE((SELECT a.action='Limpeza pendente' FROM zenvitor_hotel_audit a\n" +
        "        WHERE a.room_id=q.ID AND a.action IN ('Limpeza registada','Limpeza pendente')\n" +
        "          AND a.occurred_at>=q.UltimaLimpezaData ORDER BY a.id DESC LIMIT 1),0)\n" +
        "    OR EXISTS(SELECT 1 FROM htreservasquartos f JOIN htreservas r ON r.ID=f.ReservaID\n" +
        "        WHERE f.QuartoID=q.ID AND r.Deleted=0 AND COALESCE(NULLIF(f.EstadoID,0),r.EstadoID) IN (3,4)\n" +
        "          AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))>DATE(q.UltimaLimpezaData)\n" +
        "          AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))<=@today)) AS NeedsCleaning\n" +
        "FROM htquartos q LEFT JOIN htquartostipo t ON t.ID=q.TipoID LEFT JOIN htquartosestado s ON s.ID=q.EstadoID\n" +
        "WHERE q.Deleted=0";
    private const string TypeSelect = "SELECT ID AS Id,COALESCE(Descricao,'') AS Name,COALESCE(Abreviatura,'') AS Abbreviation,\n  COALESCE(CodigoCor,0) AS Color,COALESCE(NumAdultos,0) AS Adults,COALESCE(NumCriancas,0) AS Children,\n  COALESCE(NumCamas,0) AS Beds FROM htquartostipo";
    private const string TariffSelect = "SELECT ID AS Id,COALESCE(Nome,'') AS Name,COALESCE(Descricao,'') AS Description FROM htepocas";
    private const string RoomStateSelect = "SELECT ID AS Id,COALESCE(Descricao,'') AS Name,COALESCE(PermiteReserva,0)<>0 AS CanReserve,\n  COALESCE(PermiteAlojar,0)<>0 AS CanHost,COALESCE(PermiteFacturar,0)<>0 AS CanInvoice FROM htquartosestado";
    private const string PriceSelect = "SELECT p.QuartoTipoID AS TypeId,p.EpocaID AS TariffId,COALESCE(t.Descricao,'') AS TypeName,\n  COALESCE(e.Nome,'') AS TariffName,CAST(COALESCE(p.PVP1,0) AS DECIMAL(18,6)) AS Price1,\n  CAST(COALESCE(p.PVP2,0) AS DECIMAL(18,6)) AS Price2,CAST(COALESCE(p.PVP3,0) AS DECIMAL(18,6)) AS Price3\nFROM htquartostiposprecos p LEFT JOIN htquartostipo t ON t.ID=p.QuartoTipoID LEFT JOIN htepocas e ON e.ID=p.EpocaID";
    private const string TransferSelect = "SELECT v.id AS Id,f.ID AS StayId,COALESCE(q.Numero,'') AS Room,\n  COALESCE(NULLIF(f.HospedeNome,''),h.NOME,r.ClienteNome,'') AS Guest,\n  DATE(v.data) AS Date,v.hora AS Time,COALESCE(v.origem,'') AS Origin,COALESCE(v.destino,'') AS Destination,\n  COALESCE(v.paxs,0) AS Passengers,COALESCE(v.bagagem_quant,0) AS Bags,\n  CAST(COALESCE(v.bagagem_kg,0) AS DECIMAL(18,6)) AS Weight,v.concluida<>0 AS Completed\nFROM htviagenspaxs v JOIN htreservasquartos f ON f.ID=v.reserva_quarto_id JOIN htreservas r ON r.ID=f.ReservaID\nLEFT JOIN htquartos q ON q.ID=f.QuartoID LEFT JOIN clientes h ON h.ID=f.HospedeID WHERE r.Deleted=0";
    private IDbConnectionFactory factory;
    private bool persistenceIsWritable;
    private Func<CancellationToken, Task<OperatorProfile>> actorProvider;
    public Task<HotelAccount> GetAccountAsync(
        int stayId,
        CancellationToken token = default)
    {
        return ReadAsync(async (connection, tx, access) =>
        {
            // The view permission is checked before any stay data is read.
            Require(access.ViewAccounts,
                "Sem permissão para consultar contas de hospedagem.");
            var stay = await ReadAccountStay(
                connection,
                tx,
                stayId,
                token);

            return await ReadAccountAsync(
                connection,
                tx,
                stay,
                access,
                token);
        }, token);
    }

    private static async Task<HotelAccount> ReadAccountAsync(
        DbConnection connection,
        DbTransaction? tx,
        HotelStay stay,
        HotelAccess access,
        CancellationToken token)
    {
        int stayId = stay.Id;
        // The room's rubric identifies lodging lines and selects the VAT article; an empty rubric
        // is replaced by "APA" before the article lookup.
        string rubric = await ReadRoomRubric(
            connection,
            tx,
            stay.RoomId,
            token);
        if (rubric.Length == 0)
        {
            rubric = "APA";
        }
        HotelArticleTax? article = rubric.Length == 0
            ? null
            : await ReadArticleTax(
                connection,
                tx,
                rubric,
                false,
                token);

        // A rubrica pode ter sido substituída manualmente, logo não basta filtrar
        // pela rubrica atual da unidade para reconhecer o alojamento.
        IReadOnlyList<HotelAccountLine> postedLines = await Rows<HotelAccountLine>(
            connection,
            tx,
            "SELECT d.id AS Id,DATE(d.DataReserva) AS Date," +
                "COALESCE(d.Descricao,'') AS Description,COALESCE(d.Artigo,'') AS Article," +
                "CAST(COALESCE(d.Quant,0) AS DECIMAL(18,6)) AS Quantity," +
                "CAST(COALESCE(d.Preco,0) AS DECIMAL(18,6)) AS UnitPrice," +
                "CAST(COALESCE(d.IPC,0) AS DECIMAL(10,4)) AS VatRate,"+
                "CAST(COALESCE(d.Desconto,0) AS DECIMAL(12,6)) AS DiscountPercent,"+
                "CAST(COALESCE(d.Valor,ROUND(COALESCE(d.Quant,0)*COALESCE(d.Preco,0)*(1-COALESCE(d.Desconto,0)/100)*(1+COALESCE(d.IPC,0)/100),2))\n       AS DECIMAL(18,6)) AS Amount," +
                "COALESCE(NULLIF(UPPER(TRIM(d.CD)),''),CASE WHEN d.Adiantamento<>0 THEN 'C' ELSE '' END) AS Direction," +
                "COALESCE(fi.FACTURA_ID,0) AS InvoiceId,COALESCE(d.idFacturaItem,0) AS InvoiceLineId," +
                "COALESCE(d.idAdiantamento,0) AS AdvanceId,d.Adiantamento<>0 AS IsAdvance," +
                "d.Anulado<>0 AS Voided,m.entry_kind AS PostedKind,"+
                "COALESCE(m.tourism_nights,0) AS TourismNights,m.tourism_base AS TourismBase,"+TourismLine+" AS IsTourism,\n  (d.CD='D' AND ((@rubric<>'' AND d.Artigo=@rubric) OR dt.descricao='Alojamento')) AS IsLodging\n" +
                "FROM htreservasquartosdespesas d LEFT JOIN zenvitor_hotel_account_postings m ON m.expense_id=d.id\n" +
                "LEFT JOIN facturas_itens fi ON fi.ID=d.idFacturaItem AND fi.DocAnulado=0\n"+"LEFT JOIN htdespesastipo dt ON dt.id=d.idTipoDespesa\n" +
                "WHERE d.idReservaQuarto=@stayId\n" +
                "ORDER BY COALESCE(d.DataReserva,d.DataRegisto),d.id",
            new { stayId, rubric },
            token);
        // The posted query takes Amount from the stored Valor, or else computes quantity × price ×
        // (1 − discount/100) × (1 + VAT/100), rounded to 2 places. For example, 2 × 50 with 10%
        // discount and 23% VAT gives 110.70. Direction is the trimmed upper-case CD, or 'C' for
        // advances, or empty. The result is copied to a list so credits and a computed lodging
        // line can be appended.
        var lines = postedLines.ToList();
        // Credits live in their own table; their ids are negated so they cannot collide with
        // expense ids. Each becomes a 'C' line of quantity 1 and kind 2, with the amount as both
        // unit price and total.
        lines.AddRange(await Rows<HotelAccountLine>(
            connection,
            tx,
            "SELECT -id AS Id,entry_date AS Date,description AS Description,1 AS Quantity,amount AS UnitPrice,\n" +
                "   amount AS Amount,'C' AS Direction,2 AS PostedKind,voided<>0 AS Voided\n" +
                "FROM zenvitor_hotel_account_credits WHERE stay_id=@stayId",
            new { stayId },
            token));
        // A null article leaves vat null; the computed lodging line then uses a 0% rate.
        var vat = article?.Rate;
        // Only non-voided lodging counts, so a stay whose lodging line was voided gets a computed
        // replacement below.
        bool hasPostedLodging = lines.Any(line => line.IsLodging &&
            !line.Voided);

        if (!hasPostedLodging)
        {
            // The computed line keeps the default Id 0 and is not stored. Its amount is
            // stay.Accommodation grossed up by VAT and rounded through Money; for example, 200 at
            // 6% gives 212.00.
            lines.Add(new HotelAccountLine
            {
                Description = "Diárias de alojamento",
                IsLodging = true,
                Date = stay.CheckIn,
                Direction = "D",
                Quantity = stay.Nights,
                UnitPrice = stay.NightlyRate,
                VatRate = vat ?? 0m,
                Article = rubric,
                Amount = HotelTourismPolicy.Money(
                    stay.Accommodation * (1 + (vat ?? 0m) / 100m)),
                InvoiceId = stay.InvoiceId
            });
        }

        decimal balance = 0;
        // Lines sort by date, then the Id 0 computed line before others on the same date, then by
        // absolute Id so credits interleave with expenses. For example, ids 12, -7, 0 and 5 on one
        // date sort as 0, 5, -7, 12.
        var ledger = lines.OrderBy(line => line.Date)
            .ThenBy(line => line.Id == 0 ? 0 : 1)
            .ThenBy(line => Math.Abs((long)line.Id))
            .Select(line =>
            {
                // balance is captured and mutated inside Select, so ToArray must run the sequence
                // exactly once. Re-enumerating a lazy query would keep adding to the same total.
                balance += line.Debit - line.Credit;
                return line with { RunningBalance = balance };
            })
            .ToArray();
        // Expense types for posting are loaded only when the caller may post debits; otherwise an
        // empty list is passed. The filter matches the Expenses constant, sorted by name then id.
        IReadOnlyList<HotelExpenseType> types = access.PostDebits
            ? await Rows<HotelExpenseType>(connection, tx,
                "SELECT dt.id AS Id,COALESCE(dt.descricao,'') AS Name,COALESCE(dt.rubrica,'') AS Article,\n    CAST(COALESCE(dt.pvp_un,0) AS DECIMAL(18,6)) AS UnitPrice\n" +
                "FROM htdespesastipo dt WHERE dt.id>0 AND dt.cd='D' AND COALESCE(dt.origem,0) IN (0,1)\n  AND COALESCE(dt.stk_controlar,0)=0 AND NOT (dt.descricao LIKE '%taxa%turis%' OR dt.descricao LIKE '%contribui%turis%') ORDER BY Name,Id",
                null, token)
            : [];
        // Suggests the rubric of the lowest-id tourism expense type that has a non-blank rubric;
        // with none found, the suggestion becomes an empty string.
        string? rubrica = await Scalar<string?>(connection, tx,
            "SELECT dt.rubrica FROM htdespesastipo dt WHERE dt.cd='D' AND TRIM(COALESCE(dt.rubrica,''))<>'' AND (dt.descricao LIKE '%taxa%turis%' OR dt.descricao LIKE '%contribui%turis%') ORDER BY dt.id LIMIT 1",
            null, token);
        string suggestedArticle = rubrica ?? "";
        HotelTourismEstimate estimate = await EstimateTourism(
            connection, tx, stay, token);
        // Posting debits requires an editable stay, the PostDebits flag and a stay that is not
        // pending. Posting credits requires only editability and PostCredits. The next flag is
        // true when a live lodging line exists or a VAT article was found. The flag after the
        // estimate is true when any non-voided tourism line is present.
        bool editable = CanEditAccount(stay);
        return new HotelAccount(
            stay,
            ledger,
            types,
            editable && access.PostDebits && !stay.IsPending,
            editable && access.PostCredits,
            hasPostedLodging || vat is not null,
            estimate,
            ledger.Any(line => !line.Voided && line.IsTourism),
            suggestedArticle)
        {
            CanPrepareReception=CanPrepareReception(stay, access)
        };
    }
}
