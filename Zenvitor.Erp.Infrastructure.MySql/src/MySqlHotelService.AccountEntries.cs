/*
 * Posts and voids entries on a hotel stay's account. Each write runs inside the connection,
 * transaction, actor and access rights that WriteAsync supplies. Debits and tourism contributions
 * go to htreservasquartosdespesas and credits go to zenvitor_hotel_account_credits. Every posting
 * also gets a row in zenvitor_hotel_account_postings, keyed by expense id, with credit ids stored
 * negated so that one column covers both tables. Voiding uses that sign to find the right table.
 * Posting relies on ReadArticleTax for VAT rates and on EstimateTourism, which walks back through
 * the guest's earlier back-to-back stays to price the contribution.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHotelService : IHotelOperationsService
{
    /// <summary>
    /// Steps run in a fixed order: permission, input checks, room lock, idempotency lookup, stay
    /// confirmation, editability, rules for the entry kind, amount, inserts, posting row and audit.
    /// </summary>
    public Task PostAccountEntryAsync(HotelAccountEntry entry, CancellationToken token = default) =>
        WriteAsync(async (connection, tx, actor, access) =>
        {
            // Debit and Tourism entries need PostDebits and Credit needs PostCredits; any other
            // kind fails.
            Require(entry.Kind is HotelAccountEntryKind.Debit or HotelAccountEntryKind.Tourism
                ? access.PostDebits : entry.Kind == HotelAccountEntryKind.Credit && access.PostCredits,
                "Sem permissão para registar este movimento.");
            // The date must have no time part, must fall in 1900 or later and must not be after
            // HotelCalendar.Today.
            Require(entry.OperationId != Guid.Empty && entry.Stay.Id > 0 && entry.ExpenseTypeId >= 0
                && entry.Date.Date == entry.Date && entry.Date.Year >= 1900
                && entry.Date <= HotelCalendar.Today && entry.Article.Trim().Length <= 28
                && entry.Notes.Length <= 1_000 && entry.Description.Length <= 255,
                "Verifique a data e os campos do movimento.");
            HotelStay stay = entry.Stay;
            string key = entry.OperationId.ToString("D");
            // The hash covers the whole serialized entry, so resending the same operation id with
            // an identical payload is accepted once, while any changed field is detected.
            string hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(entry)));
            // The room lock is taken before the idempotency lookup, so the lookup and the inserts
            // below happen under it.
            await LockRooms(connection, tx, token, stay.RoomId);
            string? existing = await Scalar<string?>(connection, tx,
                "SELECT request_hash FROM zenvitor_hotel_account_postings WHERE issue_key=@key AND stay_id=@stayId",
                new { key, stayId = stay.Id }, token);
            // A matching hash means the entry was already posted, and the call returns without
            // writing again; a different hash with the same key is rejected.
            if (existing is not null) { Require(existing == hash, "Este movimento já foi utilizado. Reabra a conta."); return; }
            // A replayed request returns above, before the stay is confirmed or its editability is
            // checked.
            await ConfirmStays(connection, tx, [stay], token);
            Require(CanEditAccount(stay), "A conta está encerrada, trancada ou facturada.");
            bool tourism = entry.Kind == HotelAccountEntryKind.Tourism;
            bool credit = entry.Kind == HotelAccountEntryKind.Credit;
            string articleCode = entry.Article.Trim();
            string description = entry.Description.Trim();
            int expenseTypeId = entry.ExpenseTypeId;
            decimal units = entry.Quantity, price = entry.UnitPrice, discount = entry.DiscountPercent;
            // Only the tourism branch fills basis and liableNights, and only an article lookup on
            // a debit sets taxRate, so credits always carry a zero rate.
            decimal taxRate = 0; decimal? basis = null; int? liableNights = null;
            if (tourism)
            {
                // The contribution may be posted only on the check-out date of a stay that is
                // already checked out.
                Require(stay.Status == HotelStayStatus.CheckedOut && entry.Date == stay.CheckOut
                    && stay.CheckOut <= HotelCalendar.Today, "Registe a contribuição na data de um check-out concluído.");
                decimal percent = entry.EligibleLodgingPercent;
                // The percentage must lie in (0, 100] with at most two decimals: 62.5 passes and
                // 62.555 fails.
                Require(percent > 0 && percent <= 100 && decimal.Round(entry.EligibleLodgingPercent, 2) == entry.EligibleLodgingPercent,
                    "Confirme a parte da diária atribuída aos hóspedes elegíveis.");
                HotelArticleTax? taxArticle = await ReadArticleTax(connection, tx, articleCode, true, token);
                // A missing or ambiguous article gives null, and null == 0 is false, so the check
                // fails.
                Require(taxArticle?.Rate == 0, "Seleccione um artigo da contribuição com categoria de IVA configurada a zero.");
                // The contribution is treated as present when any non-voided line of this stay is
                // recorded as kind 3 in the postings table, has a description matching the tourism
                // patterns, or uses the same article.
                Require(await Scalar<int>(connection, tx, @"SELECT EXISTS(SELECT 1 FROM htreservasquartosdespesas d
    LEFT JOIN zenvitor_hotel_account_postings m ON m.expense_id=d.id
    WHERE d.idReservaQuarto=@id AND d.Anulado=0 AND ((m.entry_kind=3 OR d.Descricao LIKE '%taxa%turis%' OR d.Descricao LIKE '%contribui%turis%')
     OR d.Artigo=@articleCode))", new { id = stay.Id, articleCode }, token) == 0, "A contribuição já consta da conta deste fólio.");
                HotelTourismEstimate estimate = await EstimateTourism(connection, tx, stay, token);
                // Rejects an estimate with no nights or no positive amount, including the (0,
                // rate) estimate EstimateTourism returns for an ambiguous chain.
                Require(estimate.Nights > 0 && estimate.Amount(entry.EligibleLodgingPercent) > 0,
                    "Este fólio não tem noites tributáveis com valor de alojamento.");
                liableNights = estimate.Nights;
                basis = estimate.Basis(entry.EligibleLodgingPercent);
                // The submitted description, type, quantity, price and discount are replaced, so
                // the stored line is always one unit at the estimated amount.
                description = TourismDescription; expenseTypeId = 0; units = 1;
                price = estimate.Amount(entry.EligibleLodgingPercent); discount = 0;
            }
            else
            {
                // Quantity must be in (0, 99 999] with at most six decimals, and discount in [0,
                // 100) with at most two.
                Require(description.Length > 0 && units > 0 && units <= 99_999 && decimal.Round(units, 6) == units
                    && price > 0 && PriceValid(price) && discount >= 0 && discount < 100 && decimal.Round(discount, 2) == discount,
                    "Indique descrição, quantidade, preço e desconto válidos.");
                // Credits carry no article or expense type, so their amount works out to the unit
                // price.
                Require(!credit || articleCode.Length == 0 && expenseTypeId == 0 && units == 1 && discount == 0,
                    "O crédito interno é registado pelo seu montante.");
                // Debits must be dated between check-in and check-out inclusive, on a stay that is
                // checked in or checked out.
                Require(credit || entry.Date >= stay.CheckIn && entry.Date <= stay.CheckOut
                    && stay.Status is HotelStayStatus.CheckedIn or HotelStayStatus.CheckedOut, "A despesa deve pertencer a uma estadia iniciada.");
                if (expenseTypeId > 0)
                {
                    // Accepts only types with cd='D', origin 0 or 1, no stock control and a
                    // description that does not match the tourism patterns. FOR SHARE holds the
                    // row until the transaction ends.
                    HotelExpenseType? type = (await Rows<HotelExpenseType>(connection, tx, @"SELECT dt.id AS Id,COALESCE(dt.descricao,'') AS Name,COALESCE(dt.rubrica,'') AS Article,
    CAST(COALESCE(dt.pvp_un,0) AS DECIMAL(18,6)) AS UnitPrice
FROM htdespesastipo dt WHERE dt.id>0 AND dt.cd='D' AND COALESCE(dt.origem,0) IN (0,1)
  AND COALESCE(dt.stk_controlar,0)=0 AND NOT (dt.descricao LIKE '%taxa%turis%' OR dt.descricao LIKE '%contribui%turis%') AND dt.id=@expenseTypeId FOR SHARE",
                        new { expenseTypeId }, token)).SingleOrDefault();
                    Require(type is not null, "O tipo de despesa deixou de estar disponível.");
                    // An explicit article takes precedence; otherwise the type's trimmed rubric is
                    // used.
                    if (articleCode.Length == 0) articleCode = type!.Article.Trim();
                }
                if (articleCode.Length > 0)
                {
                    // Rejects any article that also belongs to a tourism-described expense type,
                    // so it can't be posted as a plain debit.
                    Require(await Scalar<int>(connection, tx,
                        "SELECT COUNT(*) FROM htdespesastipo dt WHERE dt.rubrica=@articleCode AND (dt.descricao LIKE '%taxa%turis%' OR dt.descricao LIKE '%contribui%turis%')",
                        new { articleCode }, token) == 0, "Use a acção Contribuição turística para lançar este artigo.");
                    HotelArticleTax? tax = await ReadArticleTax(connection, tx, articleCode, true, token);
                    // A missing or ambiguous article, or a rate outside 0–100, fails here, which
                    // makes the non-null access on the next line hold.
                    Require(tax?.Rate is >= 0 and <= 100, "O artigo da despesa precisa de uma taxa de IVA configurada.");
                    taxRate = tax!.Rate!.Value;
                }
            }
            // Net and tax are each passed through HotelTourismPolicy.Money before being added. For
            // example, 2 units at 10 with a 10% discount give a net of 18; at a 23% rate the tax
            // is 4.14 and the amount 22.14.
            decimal net = HotelTourismPolicy.Money(units * price * (1 - discount / 100));
            decimal amount = net + HotelTourismPolicy.Money(net * taxRate / 100);
            Require(amount > 0 && amount < 1_000_000_000_000m,
                "O montante do movimento está fora do intervalo permitido.");
            if (credit)
                await Execute(connection, tx, @"INSERT INTO zenvitor_hotel_account_credits(stay_id,entry_date,description,amount,notes)
VALUES(@Id,@Date,@description,@amount,@Notes)", new { stay.Id, entry.Date, description, amount, entry.Notes }, token);
            else
                await Execute(connection, tx, @"INSERT INTO htreservasquartosdespesas(idReserva,idReservaQuarto,DataReserva,Artigo,Descricao,CD,Quant,Preco,Desconto,IPC,
    Valor,Obs,idOperador,idTipoDespesa,Anulado,Adiantamento)
VALUES(@ReservationId,@Id,@Date,@articleCode,@description,'D',@units,@price,@discount,@taxRate,
    @amount,@Notes,@actorId,@expenseTypeId,0,0)", new { stay.ReservationId, stay.Id, entry.Date, articleCode, description,
                        units, price, discount, taxRate, amount, entry.Notes, actorId = actor.Id, expenseTypeId }, token);
            // LAST_INSERT_ID returns the auto-increment id of the row just inserted on this
            // connection, whichever table received it.
            int sequence = await Scalar<int>(connection, tx, "SELECT LAST_INSERT_ID()", null, token);
            // Negating credit ids keeps them from colliding with expense ids in
            // postings.expense_id, and VoidAccountEntryAsync relies on this sign to choose its
            // table.
            int expenseId = sequence * (credit ? -1 : 1);
            // The posting row ties the line to its idempotency key and hash; tourism nights and
            // basis are null for other kinds.
            await Execute(connection, tx, @"INSERT INTO zenvitor_hotel_account_postings(expense_id,stay_id,issue_key,request_hash,entry_kind,tourism_nights,tourism_base)
VALUES(@expenseId,@Id,@key,@hash,@Kind,@liableNights,@basis)", new { expenseId, stay.Id, key, hash, entry.Kind, liableNights, basis }, token);
            // Only the tourism audit text includes nights and basis.
            await Audit(connection, tx, actor, tourism ? "Contribuição de turismo lançada" : credit ? "Crédito de hospedagem registado" : "Débito de hospedagem registado", stay.RoomId, stay.Id,
                $"Movimento #{expenseId} · {amount:0.00}" + (tourism ? $" · {liableNights} noite(s) · base {basis:0.00}" : ""), token);
        }, token);

    /// <summary>
    /// Marks one line from this module as voided. A positive chargeId means an expense line and a
    /// negative one means a credit.
    /// </summary>
    public Task VoidAccountEntryAsync(HotelStay stay, int chargeId, string reason, CancellationToken token = default) =>
        WriteAsync(async (connection, tx, actor, access) =>
        {
            Require(access.PostDebits || access.PostCredits, "Sem permissão para anular movimentos.");
            // Zero is rejected, and so is int.MinValue, whose negation does not fit in an int. The
            // trimmed reason must be 1 to 160 characters.
            Require(chargeId is not int.MinValue and not 0 && reason.Trim().Length is > 0 and <= 160, "Indique o motivo da anulação.");
            await LockRooms(connection, tx, token, stay.RoomId);
            await ConfirmStays(connection, tx, [stay], token);
            Require(CanEditAccount(stay), "A conta está encerrada, trancada ou facturada.");
            bool credit = chargeId < 0;
            // Both queries join the postings table, so only lines created by PostAccountEntryAsync
            // are found. FOR UPDATE OF locks the line row for the rest of the transaction.
            HotelAccountLine? current = (await Rows<HotelAccountLine>(connection, tx, credit
                ? "SELECT -c.id AS Id,m.entry_kind AS PostedKind,c.voided<>0 AS Voided\nFROM zenvitor_hotel_account_credits c JOIN zenvitor_hotel_account_postings m ON m.expense_id=-c.id\nWHERE c.id=-@chargeId AND c.stay_id=@Id FOR UPDATE OF c"
                : @"SELECT d.id AS Id,m.entry_kind AS PostedKind,d.Anulado<>0 AS Voided,
  COALESCE(d.idFacturaItem,0) AS InvoiceLineId,COALESCE(d.idAdiantamento,0) AS AdvanceId
FROM htreservasquartosdespesas d JOIN zenvitor_hotel_account_postings m ON m.expense_id=d.id
WHERE d.id=@chargeId AND d.idReservaQuarto=@Id FOR UPDATE OF d", new { chargeId, stay.Id }, token)).SingleOrDefault();
            // Permission follows the kind recorded at posting time: credits need PostCredits and
            // every other kind, tourism included, needs PostDebits.
            Require(current is not null && (current.PostedKind == HotelAccountEntryKind.Credit ? access.PostCredits : access.PostDebits)
                && current.InvoiceLineId <= 0 && current.AdvanceId == 0, "Só é possível anular movimentos deste módulo sem documento associado.");
            // Voiding an already voided line does nothing and writes no audit. A repeated debit
            // void gets this far because idFacturaItem=-1 still passes the InvoiceLineId <= 0
            // check.
            if (current!.Voided) return;
            // The voided = 0 and Anulado = 0 conditions keep the update from touching a line that
            // is already voided.
            await Execute(connection, tx, credit ? "UPDATE zenvitor_hotel_account_credits SET voided=1 WHERE id=-@chargeId AND voided=0"
                : "UPDATE htreservasquartosdespesas SET Anulado=-1,idFacturaItem=-1 WHERE id=@chargeId AND Anulado=0", new { chargeId }, token);
            await Audit(connection, tx, actor, "Movimento de hospedagem anulado", stay.RoomId, stay.Id, $"Movimento #{chargeId} · {reason.Trim()}", token);
        }, token);
    /// <summary>
    /// Loads one stay. Stay-level columns override reservation columns through COALESCE, and a zero
    /// stay status falls back to the reservation's. Deleted reservations, stays with check-in not
    /// before check-out, and statuses 5 and 6 are excluded; if no row is left,
    /// HotelOperationException is thrown.
    /// </summary>
    private static async Task<HotelStay> ReadAccountStay(DbConnection connection, DbTransaction tx, int id, CancellationToken token) =>
        (await Rows<HotelStay>(connection, tx, @"SELECT f.ID AS Id,r.ID AS ReservationId,COALESCE(f.QuartoID,0) AS RoomId,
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
LEFT JOIN clientes a ON a.ID=r.AgenciaID LEFT JOIN zenvitor_hotel_reservation_origin o ON o.reservation_id=r.ID WHERE f.ID=@id AND r.Deleted=0 AND DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn))<DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut)) AND COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0) NOT IN (5,6)",
            new { id }, token)).SingleOrDefault() ?? throw new HotelOperationException("O fólio não tem uma conta de hospedagem disponível.");

    /// <summary>
    /// Returns the room's trimmed rubric, or an empty string when the column is null.
    /// </summary>
    private static Task<string> ReadRoomRubric(DbConnection connection, DbTransaction tx, int id, CancellationToken token) =>
        Scalar<string>(connection, tx, "SELECT COALESCE(TRIM(Rubrica),'') FROM htquartos WHERE ID=@id", new { id }, token);
    private static async Task<HotelArticleTax?> ReadArticleTax(DbConnection connection, DbTransaction tx, string code, bool locked, CancellationToken token)
    {
        // A blank code returns null without querying.
        if (string.IsNullOrWhiteSpace(code)) return null;
        // LIMIT 2 is just enough to tell a unique match from an ambiguous one; locked adds FOR
        // SHARE so the product rows stay unchanged until commit.
        IReadOnlyList<HotelArticleTax> matches = await Rows<HotelArticleTax>(connection, tx, @"SELECT p.CODIGO AS Code,CAST(i.Taxa AS DECIMAL(10,4)) AS Rate
FROM produtos p JOIN produtos_tipo t ON t.ID=p.TIPO_ID
JOIN facturas_iva_isencao i ON i.ID=t.IVA_ID
WHERE p.CODIGO=@code AND COALESCE(p.DESCONTINUADO,0)=0 LIMIT 2" + (locked ? " FOR SHARE" : ""), new { code }, token);
        // Zero or several matches both return null, which callers treat as having no configured
        // rate.
        return matches.Count == 1 ? matches[0] : null;
    }
    /// <summary>
    /// An account is editable only when it is neither locked nor billed, and the stay is pending,
    /// checked in or checked out.
    /// </summary>
    private static bool CanEditAccount(HotelStay stay) => !stay.Locked && !stay.Billed &&
        (stay.IsPending || stay.Status is HotelStayStatus.CheckedIn or HotelStayStatus.CheckedOut);

    private static async Task<HotelTourismEstimate> EstimateTourism(DbConnection connection,
        DbTransaction tx, HotelStay stay, CancellationToken token)
    {
        // Selects other stays of the same reservation with status 2, 3 or 4, with check-in before
        // check-out, that check out on or before this stay's check-in.
        const string sql = @"SELECT f.ID AS Id,r.ID AS ReservationId,COALESCE(f.QuartoID,0) AS RoomId,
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
LEFT JOIN clientes a ON a.ID=r.AgenciaID LEFT JOIN zenvitor_hotel_reservation_origin o ON o.reservation_id=r.ID WHERE r.ID=@ReservationId AND r.Deleted=0 AND f.ID<>@Id AND COALESCE(NULLIF(f.EstadoID,0),r.EstadoID,0) IN (2,3,4)
  AND DATE(COALESCE(f.rDataCheckIn,r.DataCheckIn))<DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))
  AND DATE(COALESCE(f.rDataCheckOut,r.DataCheckOut))<=@CheckIn";
        // Matches the same guest by id, or by trimmed case-insensitive name when there is no id.
        // With neither, no rows match and the stay's own check-in is used. Grouping by check-out
        // date lets the walk below find, for any date, the stays ending on it.
        var rows = (await Rows<HotelStay>(connection, tx, sql,
            new { stay.Id, stay.ReservationId, stay.CheckIn }, token))
            .Where(item => stay.GuestId > 0 ? item.GuestId == stay.GuestId
                : stay.Guest.Length > 0 && string.Equals(item.Guest.Trim(), stay.Guest.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToLookup(item => item.CheckOut);
        DateTime firstArrival = stay.CheckIn;
        // Each step moves firstArrival to an earlier check-in, because every row starts before it
        // ends, so the loop ends. For example, a stay arriving on day 5 after stays of days 3–5
        // and 1–3 ends with firstArrival on day 1.
        while (true)
        {
            HotelStay[] previous = rows[firstArrival].Take(2).ToArray();
            if (previous.Length == 0) break;
            // Two stays ending on the same day make the chain ambiguous, and the zero-night
            // estimate then fails the caller's nights check.
            if (previous.Length > 1) return new(0, stay.NightlyRate);
            firstArrival = previous[0].CheckIn;
        }
        // The first arrival of the chain, not this stay's check-in, is passed so that the policy
        // can account for nights already spent.
        return HotelTourismPolicy.Estimate(firstArrival, stay.CheckIn, stay.CheckOut, stay.NightlyRate);
    }
}
