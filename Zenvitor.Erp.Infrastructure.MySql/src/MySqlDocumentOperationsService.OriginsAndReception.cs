/*
 * Reads documents for printing and for the document origin tab from MySQL: the issuer block for a
 * print, the origin links of legacy and draft documents, and the set of documents already targeted
 * by a credit note. The same service checks the origins a draft declares and stores hotel
 * reception drafts. Every query takes a caller's connection and, where given, its transaction, so
 * reads and writes share that transaction's view. Origin links are gathered into one dictionary
 * keyed by destination and origin. A link is kept only if its origin's descriptor row is then
 * found.
 */
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlDocumentOperationsService : IDocumentOperationsService
{
    public async Task<DocumentPrintIssuer?> GetPrintIssuerAsync(
        int? warehouseId,
        CancellationToken cancellationToken = default)
    {
        // The issuer is built from a single unit (row in unidades) and its tax and contact
        // columns; each M_ column wins over its older counterpart unless it is empty.
        await using var connection = await _factory.OpenConnectionAsync(cancellationToken);
        // Only unambiguous active data is legally inferrable. Multiple entities or
        // a single entity with several warehouses leave the required fields blank
        // for explicit human completion; fake generic issuer data is forbidden.
        var units = (await connection.QueryAsync<DefaultAddressRow>(new CommandDefinition("""
            SELECT u.ID Id,
                   COALESCE(NULLIF(TRIM(CONVERT(u.M_Morada USING utf8mb4)),''),CONVERT(u.MORADA USING utf8mb4),'') Address,
                   COALESCE(CONVERT(u.M_Bairro USING utf8mb4),'') District,
                   COALESCE(NULLIF(CONVERT(u.M_CP USING utf8mb4),''),CONVERT(u.CP USING utf8mb4),'') PostalCode
            FROM unidades u
            WHERE u.ID>0 AND EXISTS (
                SELECT 1 FROM sub_unidades s WHERE s.ID>0 AND s.UNIDADE_ID=u.ID AND (@warehouseId IS NULL OR s.ID=@warehouseId)
            )
            ORDER BY u.ID LIMIT 2;
            """, new { warehouseId }, cancellationToken: cancellationToken))).AsList();
        // LIMIT 2 is enough to tell "exactly one" from "several": no unit or two units both give
        // null rather than a guessed issuer.
        if (units.Count != 1) return null;
        // Tax id and contacts are read in separate queries against the same unit id; a missing row
        // falls back to empty strings when the issuer is built.
        var tax = await connection.QuerySingleOrDefaultAsync<PrintIssuerFields>(new CommandDefinition(
            "SELECT COALESCE(CONVERT(NIF USING utf8mb4),'') TaxId FROM unidades WHERE ID=@id;",
            new { id = units[0].Id }, cancellationToken: cancellationToken));
        var contacts = await connection.QuerySingleOrDefaultAsync<PrintIssuerFields>(new CommandDefinition("""
            SELECT COALESCE(NULLIF(CONVERT(M_Telefone USING utf8mb4),''),CONVERT(TELF USING utf8mb4),'') Telephone,
                   COALESCE(NULLIF(CONVERT(M_Email USING utf8mb4),''),CONVERT(E_MAIL USING utf8mb4),'') Email
            FROM unidades WHERE ID=@id;
            """, new { id = units[0].Id }, cancellationToken: cancellationToken));
        return new DocumentPrintIssuer(ComposeAddress(units[0]), tax?.TaxId ?? "", contacts?.Telephone ?? "", contacts?.Email ?? "");
    }

    /// <summary>
    /// Blank parts are dropped and the rest trimmed before joining, so " Rua A ", "", "1000-100"
    /// gives "Rua A, 1000-100" with no empty gaps or doubled commas.
    /// </summary>
    private static string ComposeAddress(DefaultAddressRow row) => string.Join(", ", new[] {
        row.Address, row.District, row.PostalCode, row.LocalityName, row.ProvinceName, row.CountryName
    }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));

    /// <summary>
    /// Copies an entity row into an option; the locality, province and country ids pass through
    /// Positive before they are set.
    /// </summary>
    private static DocumentEntityOption EntityOption(DefaultEntityRow row) => new(
        row.Id,row.Code,row.Name,row.TaxId,row.Address,row.Phone,row.Email,row.CurrencyCode,
        row.PaymentTermsId,row.PaymentMethodId,row.DiscountPercent)
    {
        AddressDistrict=row.AddressDistrict,PostalCode=row.PostalCode,
        LocalityId=Positive(row.LocalityId),ProvinceId=Positive(row.ProvinceId),CountryId=Positive(row.CountryId),
        LocalityName=row.LocalityName,ProvinceName=row.ProvinceName,CountryName=row.CountryName
    };

    /// <summary>
    /// Builds a lookup from each destination to its origins. Every origin is keyed by the
    /// storage its link reports. A destination with no origins gives an empty sequence, not an error.
    /// </summary>
    internal static async Task<ILookup<DocumentKey, DocumentOrigin>> ReadOriginsAsync(
        DbConnection connection,
        DbTransaction? transaction,
        IReadOnlyList<DocumentKey> documents,
        CancellationToken cancellationToken,
        int[]? visibleTypeIds = null)
    {
        // Keys are split by storage because legacy documents live in facturas and drafts in
        // zenvitor_document_drafts, and each needs its own link queries.
        var legacyIds = documents.Where(key => key.Storage == DocumentStorageKind.Legacy).Select(key => key.Id).ToArray();
        var draftIds = documents.Where(key => key.Storage == DocumentStorageKind.Draft).Select(key => key.Id).ToArray();
        // The value is true when at least one link source marks the pair automatic; a pair found
        // only through manual draft ids stays false.
        var links = new Dictionary<(DocumentKey Destination, DocumentKey Origin), bool>();
        if (legacyIds.Length > 0)
        {
            // Legacy links come from three places: the header DocOrigem, another document's
            // DocDestino pointing here, and line-level DocOrigem_ITEM joined back to the source
            // line's document. UNION removes duplicates across them.
            foreach (var row in await connection.QueryAsync<OriginLink>(new CommandDefinition("""
                SELECT ID AS DestinationId, DocOrigem AS SourceId FROM facturas WHERE ID IN @ids AND DocOrigem>0
                UNION
                SELECT DocDestino, ID FROM facturas WHERE DocDestino IN @ids AND ID>0
                UNION
                SELECT l.FACTURA_ID, s.FACTURA_ID FROM facturas_itens l
                INNER JOIN facturas_itens s ON s.ID=l.DocOrigem_ITEM
                WHERE l.FACTURA_ID IN @ids AND l.DocOrigem_ITEM>0 AND s.FACTURA_ID>0;
                """, new { ids = legacyIds }, transaction: transaction, cancellationToken: cancellationToken)))
                RecordOriginLink(DocumentStorageKind.Legacy, row, true);
            // Receipt/adjustment trace is ambiguous for invoice-to-invoice rows, where
            // the same table stores payment links and source/adjustment links. Only a
            // proven receipt or explicit debit/credit/liquidation document marks a source.
            var traceRows = await connection.QueryAsync<OriginLink>(new CommandDefinition("""
                SELECT docDestino AS DestinationId, docOrigem AS SourceId
                FROM facturas_rastreio WHERE docDestino IN @ids AND docOrigem>0;
                """, new { ids = legacyIds }, transaction: transaction, cancellationToken: cancellationToken));
            // A receipt row counts as an origin only when the destination is of a liquidation type
            // or of SAF-T type RC, RG or NC, and a document never becomes its own origin.
            foreach (var row in await connection.QueryAsync<OriginLink>(new CommandDefinition("""
                SELECT r.ReciboID AS DestinationId, r.FACTURA_ID AS SourceId FROM recibos r
                INNER JOIN facturas f ON f.ID=r.ReciboID
                INNER JOIN facturas_tipo t ON t.ID=f.TIPO_ID
                WHERE r.ReciboID IN @ids AND r.FACTURA_ID>0 AND r.ReciboID<>r.FACTURA_ID
                  AND (t.DocLiquidacao<>0 OR t.SAFTInvoiceType IN ('RC','RG','NC'));
                """, new { ids = legacyIds }, transaction: transaction, cancellationToken: cancellationToken)))
                RecordOriginLink(DocumentStorageKind.Legacy, row, true);
            // Each trace source is looked up as a possible receipt or credit document, to find
            // trace rows that are really a payment running the other way.
            var receiptAndCreditIds = traceRows.Select(link => link.SourceId).Distinct().ToArray();
            // With no trace rows the query is skipped and an empty set is used; an empty IN list
            // is never sent.
            var receiptOrCreditIds = receiptAndCreditIds.Length == 0 ? [] : (await connection.QueryAsync<OriginLink>(new CommandDefinition("""
                SELECT r.ReciboID AS DestinationId, r.FACTURA_ID AS SourceId FROM recibos r
                INNER JOIN facturas f ON f.ID=r.ReciboID
                INNER JOIN facturas_tipo t ON t.ID=f.TIPO_ID
                WHERE r.ReciboID IN @ids AND r.FACTURA_ID>0 AND r.ReciboID<>r.FACTURA_ID
                  AND (t.DocLiquidacao<>0 OR t.SAFTInvoiceType IN ('RC','RG','NC'));
                """, new { ids = receiptAndCreditIds }, transaction: transaction, cancellationToken: cancellationToken))).ToHashSet();
            // The check builds the link reversed: trace row (destination 10, source 20) is dropped
            // when recibos holds receipt 20 settling document 10, because 20 then pays 10 rather
            // than being its source.
            foreach (var row in traceRows)
                if (!receiptOrCreditIds.Contains(new OriginLink(row.SourceId, row.DestinationId)))
                    RecordOriginLink(DocumentStorageKind.Legacy, row, true);
        }
        if (draftIds.Length > 0)
        {
            // JSON_EXTRACT gives null when ManualOriginIds is absent from the header, which the
            // loop below skips.
            foreach (var draft in await connection.QueryAsync<DraftOriginHeader>(new CommandDefinition("""
                SELECT id, JSON_EXTRACT(header_json,'$.ManualOriginIds') AS OriginIds
                FROM zenvitor_document_drafts WHERE id IN @draftIds;
                """, new { draftIds }, transaction: transaction, cancellationToken: cancellationToken)))
            {
                if (draft.OriginIds is null) continue;
                // Manual ids are recorded as not automatic, so they stay false unless another
                // source also reports the same pair.
                foreach (var origin in JsonSerializer.Deserialize<int[]>(draft.OriginIds, Json) ?? [])
                    RecordOriginLink(DocumentStorageKind.Draft, new OriginLink(draft.Id, origin), false);
            }
            // Transform lines name the source storage of each line, so a draft can have legacy or
            // draft origins; DISTINCT folds many lines from one source into one link.
            foreach (var row in await connection.QueryAsync<OriginLink>(new CommandDefinition("""
                SELECT DISTINCT destination_draft_id AS DestinationId,source_document_id AS SourceId,source_storage AS SourceStorage
                FROM zenvitor_document_transform_lines WHERE destination_draft_id IN @ids;
                """, new { ids = draftIds }, transaction: transaction, cancellationToken: cancellationToken)))
                RecordOriginLink(DocumentStorageKind.Draft, row, true);
            // The return proposal id is read from the draft header JSON; a proposal counts when it
            // is unbound or bound to this same draft.
            foreach (var row in await connection.QueryAsync<OriginLink>(new CommandDefinition("""
                SELECT d.id AS DestinationId,p.source_document_id AS SourceId
                FROM zenvitor_document_drafts d INNER JOIN zenvitor_document_return_proposals p
                  ON p.id=CAST(JSON_UNQUOTE(JSON_EXTRACT(d.header_json,'$.ReturnProposalId')) AS SIGNED)
                WHERE d.id IN @ids AND (p.draft_id=d.id OR p.draft_id IS NULL);
                """, new { ids = draftIds }, transaction: transaction, cancellationToken: cancellationToken)))
                RecordOriginLink(DocumentStorageKind.Draft, row, true);
        }
        // Descriptors are loaded only for origins that links point to; visibleTypeIds, when given,
        // adds a type filter to both descriptor queries.
        var origins = new Dictionary<DocumentKey, DocumentOrigin>();
        await ReadOriginDescriptorsAsync(DocumentStorageKind.Legacy, """
            SELECT f.ID AS Id,t.TIPO AS TypeCode,CAST(f.NUMERO AS CHAR) AS Number,f.DATA AS Date,
                   f.C_Nome AS EntityName,f.MOEDA_CODIGO AS CurrencyCode,CAST(f.TOTAL AS DECIMAL(28,8)) AS Total
            FROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE f.ID IN @ids
            """
            + (visibleTypeIds is null ? ";" : " AND f.TIPO_ID IN @visibleTypeIds;"));
        // Drafts have no number of their own, so one is shown as RASC- plus the draft id, e.g.
        // RASC-42.
        await ReadOriginDescriptorsAsync(DocumentStorageKind.Draft, """
            SELECT d.id AS Id,t.TIPO AS TypeCode,CONCAT('RASC-',d.id) AS Number,d.document_date AS Date,
                   d.entity_name AS EntityName,d.currency_code AS CurrencyCode,d.total AS Total
            FROM zenvitor_document_drafts d LEFT JOIN facturas_tipo t ON t.ID=d.document_type_id WHERE d.id IN @ids
            """
            + (visibleTypeIds is null ? ";" : " AND d.document_type_id IN @visibleTypeIds;"));
        // Links whose origin got no descriptor are dropped here, so a hidden type or a missing row
        // removes the link. Legacy and draft origins are ordered by storage then id, and each
        // carries its link's automatic flag.
        return links.Where(link => origins.ContainsKey(link.Key.Origin))
            .OrderBy(link => link.Key.Origin.Storage).ThenBy(link => link.Key.Origin.Id)
            .ToLookup(link => link.Key.Destination, link => origins[link.Key.Origin] with { IsAutomatic = link.Value });

        // Keys the link by destination storage and id, with the origin storage taken from the
        // row's SourceStorage.
        void RecordOriginLink(DocumentStorageKind destinationStorage, OriginLink row, bool automatic)
        {
            var key = (new DocumentKey(destinationStorage, row.DestinationId), new DocumentKey((DocumentStorageKind)row.SourceStorage, row.SourceId));
            // OR with the stored value means order does not matter: a manual record after an
            // automatic one keeps true.
            links[key] = automatic || links.GetValueOrDefault(key);
        }

        async Task ReadOriginDescriptorsAsync(DocumentStorageKind storage, string sql)
        {
            // Origin ids for one storage are collected across all destinations and queried once;
            // with none, no query is sent.
            var keys = links.Keys.Where(key => key.Origin.Storage == storage).Select(key => key.Origin.Id).Distinct().ToArray();
            if (keys.Length == 0) return;
            foreach (var origin in await connection.QueryAsync<OriginRow>(new CommandDefinition(
                sql, new { ids = keys, visibleTypeIds }, transaction: transaction, cancellationToken: cancellationToken)))
            {
                var key = new DocumentKey(storage, origin.Id);
                // Null type, entity and currency become empty strings and are trimmed; a row found
                // more than once simply overwrites the same key.
                origins[key] = new DocumentOrigin(key, origin.TypeCode?.Trim() ?? "", origin.Number,
                    origin.Date, origin.EntityName?.Trim() ?? "", origin.CurrencyCode?.Trim() ?? "", origin.Total, true);
            }
        }
    }

    /// <summary>
    /// Returns those of the given ids that a credit note cites as its source, counting only credit
    /// notes that are not annulled and excluding self-links. A type counts as a credit note when
    /// its SAF-T type or code, trimmed and uppercased, is NC.
    /// </summary>
    internal static async Task<HashSet<long>> ReadCreditNotedDocumentsAsync(
        DbConnection connection, DbTransaction? transaction, long[] ids, CancellationToken cancellationToken)
    {
        if (ids.Length == 0) return [];
        // Header DocOrigem, header DocDestino and line-level origins are checked in one UNION; the
        // trace and receipt tables are queried separately.
        var headerAndLineLinks = await QueryOptionalDocumentLinks<long>(connection, transaction, """
            SELECT c.DocOrigem FROM facturas c INNER JOIN facturas_tipo t ON t.ID=c.TIPO_ID
               AND (UPPER(TRIM(t.SAFTInvoiceType))='NC' OR UPPER(TRIM(t.TIPO))='NC')
            WHERE c.DocOrigem IN @ids AND c.DocOrigem<>c.ID AND COALESCE(c.ANULADA,0)=0
            UNION
            SELECT f.ID FROM facturas f INNER JOIN facturas c ON c.ID=f.DocDestino INNER JOIN facturas_tipo t ON t.ID=c.TIPO_ID
               AND (UPPER(TRIM(t.SAFTInvoiceType))='NC' OR UPPER(TRIM(t.TIPO))='NC')
            WHERE f.ID IN @ids AND f.ID<>c.ID AND COALESCE(c.ANULADA,0)=0
            UNION
            SELECT s.FACTURA_ID FROM facturas c INNER JOIN facturas_tipo t ON t.ID=c.TIPO_ID
               AND (UPPER(TRIM(t.SAFTInvoiceType))='NC' OR UPPER(TRIM(t.TIPO))='NC')
            INNER JOIN facturas_itens l ON l.FACTURA_ID=c.ID AND l.DocOrigem_ITEM>0
            INNER JOIN facturas_itens s ON s.ID=l.DocOrigem_ITEM
            WHERE s.FACTURA_ID IN @ids AND s.FACTURA_ID<>c.ID AND COALESCE(c.ANULADA,0)=0;
            """, ids, cancellationToken);
        // Each link source goes through the optional wrapper on its own, so one unreadable table
        // leaves the other sources' results intact.
        var traceLinks = await QueryOptionalDocumentLinks<long>(connection, transaction, """
            SELECT r.docOrigem FROM facturas_rastreio r INNER JOIN facturas c ON c.ID=r.docDestino INNER JOIN facturas_tipo t ON t.ID=c.TIPO_ID
               AND (UPPER(TRIM(t.SAFTInvoiceType))='NC' OR UPPER(TRIM(t.TIPO))='NC')
            WHERE r.docOrigem IN @ids AND r.docOrigem<>c.ID AND COALESCE(c.ANULADA,0)=0;
            """, ids, cancellationToken);
        var receiptLinks = await QueryOptionalDocumentLinks<long>(connection, transaction, """
            SELECT r.FACTURA_ID FROM recibos r INNER JOIN facturas c ON c.ID=r.ReciboID INNER JOIN facturas_tipo t ON t.ID=c.TIPO_ID
               AND (UPPER(TRIM(t.SAFTInvoiceType))='NC' OR UPPER(TRIM(t.TIPO))='NC')
            WHERE r.FACTURA_ID IN @ids AND r.FACTURA_ID<>c.ID AND COALESCE(c.ANULADA,0)=0;
            """, ids, cancellationToken);
        // Results from the three queries are merged into one set, so an id found by several of
        // them appears once.
        return headerAndLineLinks.Concat(traceLinks).Concat(receiptLinks).ToHashSet();
    }

    // An unknown column or table, or denied access to it, means the optional links are absent.
    private static async Task<IEnumerable<T>> QueryOptionalDocumentLinks<T>(
        DbConnection connection, DbTransaction? transaction, string sql, long[] ids, CancellationToken cancellationToken)
    {
        try
        {
            // Errors whose Number is outside the caught list still propagate to the caller.
            return await connection.QueryAsync<T>(new CommandDefinition(
                sql, new { ids }, transaction: transaction, cancellationToken: cancellationToken));
        }
        catch (MySqlConnector.MySqlException exception) when (
            exception.Number is 1054 or 1142 or 1143 or 1146)
        {
            // An empty result reads as "no link" to callers, the same as a query that matched
            // nothing.
            return [];
        }
    }

    /// <summary>
    /// Checks the draft's origins before it is saved and returns its header with the manual id list
    /// cleaned; failures are thrown as Invalid with a message for the user.
    /// </summary>
    private static async Task<DocumentHeader> ValidateOriginsAsync(
        DbConnection connection, DbTransaction? transaction, DocumentDraft draft,
        DocumentTypeOption type, bool hasAutomaticOrigin, CancellationToken cancellationToken)
    {
        // Duplicates are removed before counting, so [5, 5, 3] becomes [3, 5] and the database
        // count must then equal 2, not 3.
        var manual = (draft.Header.ManualOriginIds ?? []).Distinct().Order().ToArray();
        // The 200 limit and the positive-id rule are checked before any query, so oversized or
        // malformed lists never reach the database.
        if (manual.Length > 200 || manual.Any(id => id <= 0))
            throw Invalid("Seleccione até 200 documentos de origem válidos.");
        if (manual.Length > 0)
        {
            // Only non-annulled legacy documents count, so one annulled or unknown id leaves the
            // count short and fails the whole list.
            var count = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COUNT(*) FROM facturas WHERE ID IN @manual AND COALESCE(ANULADA,0)=0;",
                new { manual }, transaction: transaction, cancellationToken: cancellationToken));
            if (count != manual.Length) throw Invalid("Uma das origens não existe ou está anulada. Reveja o separador Origem.");
        }
        else if (type.RequiresOrigin && !hasAutomaticOrigin)
        {
            // A create confirmation has already persisted header/lines/settlement when
            // it invokes this validation. The legacy product lookup resolves only
            // legacy-stream links and is therefore deliberately empty for drafts;
            // the draft generalization here prevents that storage distinction from
            // spuriously rejecting a valid, draft-backed source.
            if (draft.Id > 0)
            {
                // A saved draft's automatic links are re-read through ReadOriginsAsync, which also
                // sees transform lines and return proposals.
                var key = DocumentKey.Draft(draft.Id);
                var origins = await ReadOriginsAsync(connection, transaction, [key], cancellationToken);
                // A key with no origins yields an empty sequence from the lookup, so Any is simply
                // false and no error is raised.
                hasAutomaticOrigin = origins[key].Any(origin => origin.IsAvailable && origin.IsAutomatic);
            }
            if (!hasAutomaticOrigin)
                throw Invalid("Os recibos e as notas de crédito exigem pelo menos um documento no separador Origem.");
        }
        // An empty manual list is stored as null, not as an empty array.
        return draft.Header with { ManualOriginIds = manual.Length == 0 ? null : manual };
    }

    // The reception service reuses this AR primitive only as a non-posted header/item
    // aggregation. It intentionally supplies no entity box, payment splits, origin intent
    // or rounding budget. Receipt/commercial calculator behavior is unchanged, and the
    // result still cannot satisfy validation, transition, revenue preview or host posting.
    internal static async Task<(DocumentDraft NormalizedDraft, DocumentPreview Calculated)> CalculateReceptionDraftAsync(
        DbConnection connection, DbTransaction tx, DocumentDraft draft, CancellationToken token)
    {
        // Any DocumentFailure, ArgumentException or overflow during normalization or calculation
        // is rethrown as HotelOperationException, so reception callers catch only that type.
        try
        {
            var catalogs = await Catalogs(connection, tx, token);
            // The draft is normalized locally first and then against the catalogs read in the same
            // transaction; the calculation uses that normalized draft.
            var normalized = await NormalizeDraftAsync(connection, tx, Normalize(draft), catalogs, true, token);
            return (normalized, Calculate(normalized, connection.Database, catalogs));
        }
        catch (DocumentFailure ex) { throw new HotelOperationException(ex.Message); }
        catch (ArgumentException ex) { throw new HotelOperationException(ex.Message); }
        catch (OverflowException) { throw new HotelOperationException("Os valores da recepção excedem a precisão suportada."); }
    }

    /// <summary>
    /// Stores a reception draft and returns its draft id. Access, write rights and series validity
    /// are checked before the write; after it, access and series are read again to catch changes.
    /// </summary>
    internal static async Task<long> StoreReceptionDraftAsync(
        DbConnection connection, DbTransaction tx, DocumentDraft draft,
        DocumentPreview calculation, long? linkedId, int actorId, CancellationToken token)
    {
        try
        {
            CommercialDocument? original = null;
            if (linkedId is { } id)
            {
                // A linked draft must still exist and belong to the same reception stay; otherwise
                // the save stops with a conflict before anything is written.
                original = await FindAsync(DocumentKey.Draft(id), connection, tx, true, token);
                if (original is null || original.Header.HotelReceptionStayId != draft.Header.HotelReceptionStayId)
                    throw Conflict("O vínculo com o rascunho deixou de estar disponível.");
            }
            var actorLogin = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT LOGIN_NOME FROM utilizador WHERE ID=@actorId;", new { actorId }, transaction: tx, cancellationToken: token));
            // The actor profile carries only the id and login read from utilizador; its other
            // fields are left empty.
            var actor = new OperatorProfile(actorId, actorLogin ?? "", "", "", "");
            var access = await LegacyDocumentAccessPolicy.ReadAsync(connection, tx, actor, false, token);
            // Write rights are checked against the original and the access snapshot read just
            // above; the returned proof is used again after the write.
            var proof = await RequireWriteAccess(connection, tx, draft.Header, original, access, DateTime.Today, false, token);
            // Id is the linked draft id, or 0 when none is linked, and the original's row version
            // goes along, null for a new draft.
            var stored = await Store(connection, tx, draft with { Id = linkedId ?? 0 }, calculation, original?.RowVersion, token);
            // The stored draft is read back so the audit records the saved state, not the input.
            var document = await FindAsync(DocumentKey.Draft(stored), connection, tx, false, token) ??
                throw Invalid("O rascunho de recepção não ficou disponível.");
            // The audit event is Created when no draft was linked and Updated otherwise, with the
            // original as the before-image.
            await Audit(connection, tx, stored, draft.OperationId,
                original is null ? "HotelReceptionCreated" : "HotelReceptionUpdated",
                actorId, original, document, null, token);
            // Access is read a second time and its stamp compared with the first, so a permission
            // change during the save throws before the id is returned.
            if ((await LegacyDocumentAccessPolicy.ReadAsync(connection, tx, actor, true, token)).Stamp != access.Stamp)
                throw Denied("As permissões documentais mudaram durante a gravação da recepção.");
            if (proof.RequiresCreation)
            {
                // When the proof says a creation was needed, the series is checked again for the
                // draft's type, warehouse and date, and its stamp must match the one the proof
                // saw.
                var series = await LegacyDocumentAccessPolicy.SeriesAsync(connection, tx, draft.Header.DocumentTypeId,
                    draft.Header.WarehouseId, draft.Header.Date, DateTime.Today, true, token);
                if (!series.Allowed || series.Stamp != proof.SeriesStamp)
                    throw Denied("A vigência da série mudou durante a gravação da recepção.");
            }
            return stored;
        }
        catch (DocumentFailure ex) { throw new HotelOperationException(ex.Message); }
    }
}
