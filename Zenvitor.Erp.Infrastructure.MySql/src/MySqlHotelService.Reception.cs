/*
 * Turns a hotel stay's folio into a reception invoice/receipt draft, and checks whether an issued
 * document has settled it. ReadReceptionAsync rebuilds the preview from the database on every
 * call. It picks the document type, currency and billing entity, classifies each active folio
 * line, checks advances through IsPaidAdvanceAsync and PaidAdvanceEvidenceAsync, and hashes the
 * calculated draft into a snapshot. PrepareReceptionDraftAsync recomputes that preview inside a
 * write transaction and stores the draft only while the caller's reviewed snapshot still matches.
 * It records the draft in the stay's zenvitor_hotel_reception_drafts row.
 * FindReceptionSettlementAsync then looks for the finalised document that carries the reviewed
 * values.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHotelService : IHotelOperationsService
{
    /// <summary>
    /// Looks up the finalised invoice/receipt issued for a reviewed preview and reports how much
    /// was paid and whether it is settled. Returns null when no matching document exists yet.
    /// </summary>
    public Task<HotelReceptionSettlement?> FindReceptionSettlementAsync(
        HotelReceptionPreview reviewed,
        CancellationToken token = default)
    {
        return ReadAsync<HotelReceptionSettlement?>(async (connection, tx, access) =>
        {
            // Settlement validation is gated by the same CloseAccounts permission used to prepare
            // the draft.
            Require(access.CloseAccounts, "Sem permissão para validar o fecho de hospedagem.");
            var stayId = reviewed.Stay.Id;
            // Candidates must be FR documents that are not voided, locked, numbered, hashed, and
            // match the preview's type, entity, currency and rounded total. They must also hold at
            // least one live item whose EncargosDocID is the stay id. Settled is true only when
            // both TOTAL_PAGO and the sum of non-voided receipts in that currency, each rounded to
            // 2 places, reach the invoice total.
            var candidates = await Rows<HotelReceptionSettlement>(connection, tx,
                """
                SELECT f.ID AS DocumentId,
                   CAST(COALESCE(f.TOTAL_PAGO,0) AS DECIMAL(24,2)) AS Paid,
                   (ROUND(COALESCE(f.TOTAL_PAGO,0),2)>=@InvoiceTotal AND
                       (SELECT ROUND(COALESCE(SUM(CAST(rc.VALOR AS DECIMAL(24,8))),0),2)
                        FROM recibos rc WHERE rc.FACTURA_ID=f.ID AND COALESCE(rc.ANULADO,0)=0 AND rc.MOEDA_CODIGO=@Currency)
                       >=@InvoiceTotal) AS Settled
                FROM facturas f JOIN facturas_tipo t ON t.ID=f.TIPO_ID
                WHERE f.TIPO_ID=@DocumentTypeId AND f.CLIENTE_ID=@BillingEntityId AND f.MOEDA_CODIGO=@Currency
                   AND f.ANULADA=0 AND f.bloqueada<>0 AND f.NUMERO>0 AND f.NUMERADOR_ID>0 AND CHAR_LENGTH(f.HASH)>=128
                   AND t.SAFTInvoiceType='FR' AND ROUND(f.TOTAL,2)=@InvoiceTotal
                   AND f.ID IN (SELECT fi.FACTURA_ID FROM facturas_itens fi FORCE INDEX (EncargosDocID)
                                WHERE fi.EncargosDocID=@id AND COALESCE(fi.linhaRemovida,0)=0 AND fi.DocAnulado=0)
                LIMIT 2
                """,
                new
                {
                    id = stayId,
                    reviewed.DocumentTypeId,
                    reviewed.BillingEntityId,
                    reviewed.Currency,
                    reviewed.InvoiceTotal,
                }, token);
            // LIMIT 2 in the query is enough to detect ambiguity: a second row means several
            // documents claim this folio, so the lookup is refused instead of picking one.
            Require(candidates.Count <= 1, "Foram encontrados vários documentos de recepção para este fólio.");
            return candidates.SingleOrDefault();
        }, token);
    }

    /// <summary>
    /// Stores or refreshes the reception draft for a stay and returns its id. The caller must pass
    /// the snapshot from a preview it has reviewed.
    /// </summary>
    public async Task<long> PrepareReceptionDraftAsync(
        int stayId,
        string reviewedSnapshot,
        int? billingEntityId = null,
        CancellationToken token = default)
    {
        // A snapshot is the uppercase hex of a SHA-256 hash (32 bytes, so 64 characters), so any
        // other length cannot be a reviewed preview.
        Require(reviewedSnapshot.Length == 64, "Reveja os valores do fecho antes de preparar o documento.");
        var draftId = 0L;
        await WriteAsync(async (connection, tx, actor, access) =>
        {
            Require(access.CloseAccounts, "Sem permissão para fechar contas de hospedagem.");
            // The room is locked and the stay confirmed before the preview is recomputed, so the
            // values compared below come from the state inside this transaction.
            var stay = await ReadAccountStay(connection, tx, stayId, token);
            await LockRooms(connection, tx, token, stay.RoomId);
            await ConfirmStays(connection, tx, [stay], token);
            var reception = await ReadReceptionAsync(connection, tx, stay, access, billingEntityId, token);
            // The preview is rebuilt here rather than trusted from the caller. Any change to folio
            // lines, configuration or entity since the review changes the hash and stops
            // preparation.
            Require(reception.Preview.CanPrepare && reception.Preview.Snapshot == reviewedSnapshot,
                "A conta ou a configuração mudou. Actualize a prévia e reveja os valores.");
            // The link snapshot comes from HEX() and is uppercase, like Convert.ToHexString, so
            // plain string equality works. An unchanged review reuses the existing draft and
            // writes nothing, not even an audit entry.
            if (reception.Link is { Snapshot: var linkedSnapshot } && linkedSnapshot == reviewedSnapshot)
            {
                draftId = reception.Link.DraftId;
                return;
            }

            // Passing the linked draft id lets the existing draft be replaced instead of creating
            // a second one for the same stay.
            draftId = await MySqlDocumentOperationsService.StoreReceptionDraftAsync(
                connection, tx, reception.Draft!, reception.Calculation!, reception.Link?.DraftId, actor.Id, token);
            // Without a link the stay gets its first link row. Otherwise the row for the same
            // draft gets the new reviewed hash.
            if (reception.Link is null)
            {
                await Execute(connection, tx,
                    """
                    INSERT INTO zenvitor_hotel_reception_drafts(stay_id,draft_id,review_sha256)
                    VALUES(@stayId,@draftId,UNHEX(@reviewedSnapshot))
                    """, new { stayId, draftId, reviewedSnapshot }, token);
            }
            else
            {
                await Execute(connection, tx,
                    """
                    UPDATE zenvitor_hotel_reception_drafts SET review_sha256=UNHEX(@reviewedSnapshot)
                    WHERE stay_id=@stayId AND draft_id=@draftId
                    """, new { stayId, draftId, reviewedSnapshot }, token);
            }
            // The audit entry records the draft number with the previewed total and currency.
            await Audit(connection, tx, actor, "Rascunho de recepção preparado",
                stay.RoomId, stay.Id, $"Rascunho #{draftId} · {reception.Preview.InvoiceTotal:0.00} {reception.Preview.Currency}", token);
        }, token);
        return draftId;
    }

    /// <summary>
    /// Builds the reception preview, the calculated draft and the existing link for a stay. Every
    /// problem found is added to blocking or warnings instead of failing early, so the preview
    /// lists all problems at once. A draft and snapshot are produced only when nothing blocks.
    /// </summary>
    private static async Task<ReceptionDraft> ReadReceptionAsync(
        DbConnection connection,
        DbTransaction? tx,
        HotelStay stay,
        HotelAccess access,
        int? billingEntityId,
        CancellationToken token)
    {
        var stayId = stay.Id;
        var blocking = new List<string>();
        var warnings = new List<string>();
        var entries = new List<HotelReceptionEntry>();
        var lines = new List<DocumentLine>();
        if (!CanPrepareReception(stay, access))
            blocking.Add("O fecho requer check-out concluído e um fólio por facturar e destrancado.");

        var account = await ReadAccountAsync(connection, tx, stay, access, token);
        var links = await Rows<ReceptionLink>(connection, tx,
            """
            SELECT r.draft_id AS DraftId, HEX(r.review_sha256) AS Snapshot, d.entity_id AS EntityId
            FROM zenvitor_hotel_reception_drafts r JOIN zenvitor_document_drafts d ON d.id=r.draft_id WHERE r.stay_id=@stayId
            """, new { stayId }, token);
        // At most one link per stay is expected; SingleOrDefault gives null when none exists.
        var link = links.SingleOrDefault();
        var receptionTypes = await Rows<ReceptionType>(connection, tx,
            """
            SELECT ID AS Id, COALESCE(DESCRICAO,TIPO,'') AS Name, COALESCE(DESCRICAO,'') LIKE '%recep%' AS IsReception,
              TRIM(TIPO)='FR' AS IsStandard, NULLIF(ArmazemOrigem,0) AS WarehouseId
            FROM facturas_tipo WHERE ID<>0 AND SAFTInvoiceType='FR' AND COALESCE(LiquidacaoObrigatoria,0)<>0
              AND COALESCE(IVA,0)<>0 AND COALESCE(ModuloCompras,0)=0 AND COALESCE(TIPO_FORNECEDOR,0)=0
            """, null, token);
        var named = receptionTypes.Where(row => row.IsReception).ToArray();
        var standard = receptionTypes.Where(row => row.IsStandard).ToArray();
        // A single type whose description contains "recep" wins. Only when there is none does a
        // single plain FR type apply. For example, two "recep" types, or zero "recep" and two FR
        // types, leave type null and block.
        var type = named.Length == 1 ? named[0] : named.Length == 0 && standard.Length == 1 ? standard[0] : null;
        if (type is null) blocking.Add("Configure um tipo único de Factura/Recibo de Recepção com liquidação obrigatória.");
        var currencies = await Rows<string>(connection, tx,
            "SELECT DISTINCT TRIM(MOEDA_CODIGO) FROM unidades WHERE ID>0 AND TRIM(COALESCE(MOEDA_CODIGO,''))<>''", null, token);
        // Exactly one distinct currency across units is accepted; zero or several leave it empty,
        // which blocks.
        var currency = currencies.Count == 1 ? currencies[0] : "";
        if (currency.Length == 0) blocking.Add("Configure uma moeda base única para a facturação da hospedagem.");
        // Entity precedence: explicit argument, then the entity of the linked draft, then the
        // stay's company when positive, otherwise the guest.
        var entityId = billingEntityId ?? link?.EntityId ?? (stay.CompanyId > 0 ? stay.CompanyId : stay.GuestId);
        // The name is empty when the entity id is not positive or the client is missing or
        // cancelled, which blocks further down.
        var entity = entityId > 0 ? await Scalar<string>(connection, tx,
            "SELECT TRIM(NOME) FROM clientes WHERE ID=@entityId AND COALESCE(ClienteAnulado,0)=0", new { entityId }, token: token) ?? "" : "";

        var active = account.Lines.Where(line => !line.Voided).ToArray();
        if (active.Any(line => line.InvoiceLineId > 0))
            blocking.Add("A conta tem movimentos já vinculados a documento. Reveja o histórico antes de novo fecho.");
        if (active.Any(line => line.Direction is not ("D" or "C") || line.InvoiceLineId < 0))
            blocking.Add("Há movimentos activos com classificação ou vínculo por regularizar.");
        var advances = 0m;
        var otherCredits = 0m;
        var hasUnverifiedAdvances = false;
        // Voided lines were filtered out above. Credits and advances reduce the account, and
        // debits become invoice lines. A line in neither direction produces nothing here but
        // already blocked above.
        foreach (var entry in active)
        {
            if (entry.IsAdvance || entry.Direction == "C")
            {
                // An advance counts as paid only if it is a credit with a positive amount and a
                // linked document that passes the database check. Its amount is shown negated.
                if (entry.IsAdvance && entry.Direction == "C" && entry.AdvanceId > 0 && entry.Amount > 0 &&
                    await IsPaidAdvanceAsync(connection, tx, entry, entityId, currency, token))
                {
                    advances += HotelTourismPolicy.Money(entry.Amount);
                    entries.Add(new("Adiantamento pago", entry.Description, $"#{entry.AdvanceId}", -entry.Amount));
                }
                else
                {
                    // Any other credit, including an advance that fails the check, goes into
                    // otherCredits using its Credit value and stays out of the invoice/receipt
                    // settlement.
                    hasUnverifiedAdvances |= entry.IsAdvance;
                    otherCredits += HotelTourismPolicy.Money(entry.Credit);
                    entries.Add(new(entry.IsAdvance ? "Adiantamento por validar" : "Crédito interno",
                        entry.Description, entry.AdvanceId > 0 ? $"#{entry.AdvanceId}" : "", -entry.Credit));
                }
            }
            else if (entry.Direction == "D")
            {
                var category = entry.IsLodging ? "Diárias" : entry.IsTourism ? "Taxa de turismo" : "Consumo";
                // A lodging line with Id 0 has no stored row, so it gets a generated description
                // naming the room.
                var description = entry.IsLodging && entry.Id == 0 ? $"Alojamento · Quarto {stay.RoomNumber}" : entry.Description;
                entries.Add(new(category, description, "", HotelTourismPolicy.Money(entry.Amount)));
                // The entry is still listed, but a bad quantity, a negative price or a discount
                // outside 0–100 skips the article lookup and blocks.
                if (entry.Quantity <= 0 || entry.UnitPrice < 0 || entry.DiscountPercent is < 0 or > 100)
                {
                    blocking.Add($"{category}: reveja a quantidade, o preço e o desconto de «{description}».");
                    continue;
                }
                var products = await Rows<ReceptionArticle>(connection, tx,
                    """
                    SELECT p.ID AS Id,p.CODIGO AS Code,i.ID AS VatId,CAST(i.Taxa AS DECIMAL(12,6)) AS Rate
                    FROM produtos p JOIN produtos_tipo t ON t.ID=p.TIPO_ID
                    JOIN facturas_iva_isencao i ON i.ID=t.IVA_ID
                    WHERE p.CODIGO=@Article AND COALESCE(p.DESCONTINUADO,0)=0
                    LIMIT 2
                    """, new { entry.Article }, token);
                // LIMIT 2 plus the Count check requires exactly one active article with this code;
                // duplicates are treated as unconfigured.
                var product = products.Count == 1 ? products[0] : null;
                if (product is null || product.Rate is null or < 0 or > 100 || product.Code.Length is 0 or > 20)
                {
                    var article = string.IsNullOrWhiteSpace(entry.Article) ? "em falta" : entry.Article;
                    blocking.Add($"{category}: configure um artigo activo com IVA para «{description}» (rubrica {article}).");
                    continue;
                }
                // Evaluated as (tourism and rate not 0) or (stored line and rate differs). Tourism
                // contributions must carry 0% VAT, and stored lines must keep the VAT rate they
                // were posted with.
                if (entry.IsTourism && product.Rate != 0 || entry.Id != 0 && entry.VatRate != product.Rate)
                {
                    blocking.Add($"{category}: a taxa de IVA lançada diverge da configuração do artigo {product.Code}.");
                    continue;
                }
                lines.Add(new()
                {
                    ArticleId = product.Id, Code = product.Code, Description = description,
                    Quantity = entry.Quantity, UnitPrice = entry.UnitPrice, DiscountPercent = entry.DiscountPercent,
                    TaxDefinitionId = $"iva:{product.VatId}", PreviewTaxRate = product.Rate, DeliveryDate = entry.Date,
                });
            }
        }
        if (entity.Length == 0) blocking.Add("Seleccione uma entidade de facturação activa.");
        if (hasUnverifiedAdvances)
            warnings.Add("Há adiantamentos por validar. Confira a entidade, a moeda, a associação ao fólio e o pagamento do documento de origem.");
        if (otherCredits != 0) warnings.Add("Os créditos por validar ou internos aparecem na conta e ficam fora da liquidação da factura/recibo.");
        if (!account.TourismPosted && account.Tourism.Nights > 0)
            warnings.Add("Confirme a elegibilidade para a contribuição turística. Quando aplicável, lance-a na conta antes do fecho.");
        if (active.Count(entry => entry.IsTourism) > 1)
            blocking.Add("Há mais de um lançamento de contribuição turística. Reveja a conta.");
        if (lines.Count == 0) blocking.Add("A conta precisa de pelo menos um débito em condições de facturar.");
        // The total is the sum of the rounded debit amounts; advances and other credits are kept
        // separate. For example, 200.00 of lodging plus 5.00 tourism with 80.00 paid advance gives
        // total 205.00 and 125.00 still to receive.
        var total = entries.Where(entry => entry.Category is "Diárias" or "Consumo" or "Taxa de turismo").Sum(entry => entry.Amount);
        if (advances > total) blocking.Add("Os adiantamentos excedem o valor da conta. Regularize o excedente antes do fecho.");
        var snapshot = "";
        DocumentDraft? draft = null;
        DocumentPreview? calculation = null;
        // When nothing blocks, every debit entry produced exactly one line, so entries and lines
        // correspond one-to-one in the same order.
        if (blocking.Count == 0 && type is not null)
        {
            // The notes record the stay period, paid advances, the expected balance and any
            // warnings on the document itself. Amounts use invariant formatting.
            var header = new DocumentHeader
            {
                DocumentTypeId = type.Id, WarehouseId = type.WarehouseId, Date = HotelCalendar.Today, EntityId = entityId,
                CurrencyCode = currency, HotelReceptionStayId = stay.Id, ExternalReference = $"Fólio {stayId}",
                Notes = $"Recepção · Quarto {stay.RoomNumber} · {stay.CheckIn:dd/MM/yyyy} a {stay.CheckOut:dd/MM/yyyy}\n" +
                        FormattableString.Invariant($"Adiantamentos pagos: {advances:0.00} {currency}\nSaldo previsto a receber: {total - advances:0.00} {currency}\n") +
                        string.Join("\n", entries.Where(entry => entry.Category == "Adiantamento pago")
                            .Select(entry => FormattableString.Invariant($"Adiantamento {entry.Document}: {-entry.Amount:0.00} {currency}"))) +
                        (warnings.Count == 0 ? "" : "\n" + string.Join("\n", warnings)),
            };
            try
            {
                (draft, calculation) = await MySqlDocumentOperationsService.CalculateReceptionDraftAsync(connection, tx, new()
                {
                    Header = header,
                    Lines = lines,
                }, token);
                // Each calculated line total must equal its folio amount in the same position. For
                // example, folio 120.00 and 5.50 against calculated 120.00 and 5.49 blocks.
                if (!calculation.Lines.Select(line => line.Total).SequenceEqual(entries.Where(
                    entry => entry.Category is "Diárias" or "Consumo" or "Taxa de turismo").Select(entry => entry.Amount)))
                    blocking.Add("Um valor do fólio diverge do cálculo da factura/recibo. Reveja os movimentos antes de preparar o documento.");
                else
                    snapshot = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                        new { draft!.Header, Lines = draft.Lines.Select(line => line with { Key = Guid.Empty }),
                            Source = active.Select(line => new { line.Id, line.Amount, line.AdvanceId }), entries, warnings })));
                // The displayed entity name is taken from the calculated draft header.
                entity = draft.Header.EntityName;
            }
            catch (HotelOperationException exception) { blocking.Add(exception.Message); }
        }
        // Without a configured type, the preview shows a default name and DocumentTypeId 0.
        // BillingEntityId keeps the resolved id so the settlement lookup can use it.
        return new ReceptionDraft(new HotelReceptionPreview(stay, type?.Name ?? "Factura/Recibo de Recepção", entity,
            currency, entries, total, advances, otherCredits, blocking, warnings, snapshot, link?.DraftId)
        { DocumentTypeId = type?.Id ?? 0, BillingEntityId = entityId }, draft, calculation, link);
    }

    /// <summary>
    /// Returns 1 when the advance document exists, is not voided and is numbered, belongs to the
    /// entity and currency, and has a live line with article code SCX. Its non-voided receipts,
    /// rounded to 2 places, must equal this line's rounded amount. No other active expense row may
    /// reference the same advance, so one advance cannot be counted on two folios.
    /// </summary>
    private static Task<int> PaidAdvanceEvidenceAsync(
        DbConnection connection,
        DbTransaction? tx,
        HotelAccountLine entry,
        int entityId,
        string currency,
        CancellationToken token) => Scalar<int>(connection, tx,
        """
        SELECT EXISTS(
            SELECT 1 FROM facturas f
            WHERE f.ID=@AdvanceId AND f.ANULADA=0 AND COALESCE(f.DocNovo,1)=0
              AND COALESCE(f.DocDestino,0)=0 AND f.NUMERO>0
              AND f.CLIENTE_ID=@entityId AND f.MOEDA_CODIGO=@currency
              AND EXISTS(SELECT 1 FROM facturas_itens fi WHERE fi.FACTURA_ID=f.ID AND fi.P_CODIGO='SCX'
                         AND fi.DocAnulado=0 AND COALESCE(fi.linhaRemovida,0)=0)
              AND @amount=(SELECT ROUND(SUM(CAST(rc.VALOR AS DECIMAL(24,8))),2) FROM recibos rc
                           WHERE rc.FACTURA_ID=f.ID AND COALESCE(rc.ANULADO,0)=0 AND rc.MOEDA_CODIGO=@currency)
              AND NOT EXISTS(SELECT 1 FROM htreservasquartosdespesas other
                             WHERE other.idAdiantamento=f.ID AND other.Anulado=0 AND other.id<>@Id)
        )
        """, new
        {
            entry.Id,
            AdvanceId = entry.AdvanceId,
            entityId,
            currency,
            amount = HotelTourismPolicy.Money(entry.Amount),
        }, token: token);

    /// <summary>
    /// Skips the query when the entity or currency is unresolved or the line is already linked to
    /// an invoice line; any of these means the advance is not counted as paid.
    /// </summary>
    private static async Task<bool> IsPaidAdvanceAsync(
        DbConnection connection,
        DbTransaction? tx,
        HotelAccountLine entry,
        int entityId,
        string currency,
        CancellationToken token) => entityId > 0 && currency.Length > 0 && entry.InvoiceLineId == 0 &&
        await PaidAdvanceEvidenceAsync(connection, tx, entry, entityId, currency, token) != 0;
}
