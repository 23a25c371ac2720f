/*
 * Saves, duplicates and transforms commercial document drafts in MySQL, each public operation
 * inside one connection and one transaction. Each one confirms the five draft tables exist, starts
 * the transaction, checks read or write access, normalizes and validates the draft, computes a
 * preview, stores the header and lines, writes operation and audit rows, rereads the stored draft
 * and commits only after write access is verified again. Expected failures inside the try blocks
 * come back as a status and message rather than an exception. Rounding adjustment lines are
 * removed or derived again wherever the total may have changed. Transformations record quantities
 * per source line in a link table, which later transformations read to find what remains.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;
namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed partial class MySqlDocumentOperationsService : IDocumentOperationsService
{
    /// <summary>
    /// Used by duplication and transformation after lines are copied. The currency's decimal count
    /// comes from the catalog, and 2 is used when the currency is not listed there. On success the
    /// draft carries a rounding line fitted to its new total. On failure the rounding line is
    /// removed and the service's reason is appended. Each message starts with a space because
    /// callers append it directly after their own result sentence.
    /// </summary>
    private static (DocumentDraft Draft, string Message) ReconcileCopiedRounding(DocumentDraft draft, bool requested, string company, DocumentCatalogs catalogs)
    {
        // Without a request the draft is returned unchanged and the message is empty, so appending
        // it to a result adds nothing.
        if (!requested) return (draft, "");
        DocumentRoundingService rounding = new();
        DocumentRoundingResult reconciled = rounding.Apply(draft, company, "new-draft-rounding", catalogs.CurrencyDecimals.GetValueOrDefault(draft.Header.CurrencyCode, 2));
        return reconciled.Succeeded ? (reconciled.Draft, " O acerto técnico foi recalculado para o total do novo rascunho.") : (rounding.Remove(draft), " O acerto anterior não é aplicável ao novo total e foi retirado: " + reconciled.Message);
    }
    /// <summary>
    /// A rounding adjustment may only carry an amount and a description. It must have quantity 1,
    /// the fixed code, and no article, warehouse, tax definition, discount, withholding, unit, lot,
    /// colour, serial number, catalog price, return link, legacy id, stored totals or delivered
    /// quantity. PreviewTaxRate may be null or zero. Normalize calls this for every line of
    /// rounding kind, removed lines included.
    /// </summary>
    private static void ValidateRoundingLineStructure(DocumentLine line)
    {
        if (!(line.Quantity == 1m && line.ArticleId is null && line.Code == "ARREDONDAMENTO" && line.WarehouseId is null && line.DiscountPercent == 0m
            && line.DiscountAmount is null && line.TaxDefinitionId is null && line.PreviewTaxRate is null or 0m && line.WithholdingPercent == 0m
            && line.UnitId is null && line.UnitFactor is null && line.Lot.Length == 0 && line.Color.Length == 0 && line.SerialNumber.Length == 0
            && line.CatalogPriceListId is null && line.CatalogPriceTier is null && line.CatalogNetUnitPrice is null
            && line.ReturnSourceDocumentId is null && line.ReturnSourceLineId is null && line.ReturnSourceQuantityFactor is null
            && line.LegacyLineId is null && line.StoredLineTotal is null && line.StoredTaxAmount is null && line.StoredDiscountAmount is null
            && line.DeliveredQuantity is null)) throw Invalid("O acerto de cêntimo deve ser uma única linha sem artigo, stock, impostos, descontos, retenção ou ligação a uma devolução, com quantidade 1.");
    }
    /// <summary>
    /// The draft is stored with Id 0 as an insert, and otherwise as an update guarded by
    /// originalVersion. The draft is normalized first. Any rounding line is then stripped, the
    /// draft is validated and priced, and it is stored with operation and audit rows. The stored
    /// copy is reread and the transaction is committed. The returned RowVersion is the one read
    /// back inside the transaction, so the caller can pass it as originalVersion on the next save.
    /// </summary>
    public async Task<DocumentSaveResult> SaveDraftAsync(DocumentDraft draft, long? originalVersion, CancellationToken cancellationToken = default)
    {
        // Normalize runs before the try, so its failures reach the caller as exceptions, not as a
        // DocumentSaveResult.
        DocumentDraft normalized = Normalize(draft);
        try
        {
            // The table check runs on the connection before the transaction begins.
            await using DbConnection cn = await _factory.OpenConnectionAsync(cancellationToken);
            await RequireOwnTables(cn, cancellationToken);
            await using DbTransaction tx = await cn.BeginTransactionAsync(cancellationToken);
            // Catalogs are read inside the transaction, so validation, pricing and currency
            // decimals all use the same catalog state.
            DocumentCatalogs catalogs = await Catalogs(cn, tx, cancellationToken);
            // A stored draft is read under lock; its type, day and warehouse decide whether the save
            // needs the creation right again.
            CommercialDocument? original = normalized.Id == 0 ? null : await FindAsync(DocumentKey.Draft(normalized.Id), cn, tx, true, cancellationToken) ?? throw Conflict("O rascunho mudou durante a gravação.");
            // The returned proof is checked again by VerifyWriteAccess just before commit, so
            // access lost during the writes stops the commit.
            WriteAccess proof = await RequireWriteAccess(cn, tx, normalized.Header, original, cancellationToken);
            await RequireOriginAccess(cn, tx, normalized.Header, original?.Header, proof.Access, cancellationToken);
            // The actor id recorded on the operation and audit rows is the one that access was
            // granted to.
            int? actor = proof.Access.Actor.Id;
            // Any active rounding line is removed before validation.
            bool hadRounding = normalized.Lines.Any(l => !l.IsRemoved && l.Kind == DocumentLineKind.RoundingAdjustment);
            if (hadRounding) normalized = new DocumentRoundingService().Remove(normalized);
            // A draft linked to a return proposal keeps the proposal's lines, and the proposal is
            // its automatic origin.
            await MySqlDocumentReturnService.ValidateLinkedDraftAsync(cn, tx, normalized, cancellationToken, actor);
            // The automatic-origin flag is true only when the header links to a return proposal,
            // matching the check made just above.
            DocumentDraft validated = await NormalizeDraftAsync(cn, tx, normalized, catalogs, normalized.Header.ReturnProposalId is not null, cancellationToken);
            // The database name is passed as the company identifier for the calculation.
            DocumentPreview preview = Calculate(validated, cn.Database, catalogs);
            // For an existing draft, Store updates only if the row still holds originalVersion and
            // is still in Draft state; otherwise it raises a conflict.
            long storedId = await Store(cn, tx, validated, preview, originalVersion, cancellationToken);
            // The save is recorded with revision 1 and the caller's operation id; INSERT IGNORE
            // lets a row that MySQL ignores pass without error.
            const string insert = """
INSERT IGNORE INTO zenvitor_document_operations(operation_id,operation,draft_id,revision,actor_operator_id,committed_at_utc)
VALUES(@op,'Save',@id,@revision,@actor,UTC_TIMESTAMP(6));
""";
            // The validated draft no longer has a rounding line, so Apply is only a trial here and
            // its draft is discarded. If a rounding could still be derived for the new total, the
            // message asks the operator to derive it again; otherwise it says the old one no
            // longer fits. With no rounding line before, the message is empty.
            string resultRoundingMessage = hadRounding ? new DocumentRoundingService().Apply(validated, cn.Database, "legacy-preview", catalogs.CurrencyDecimals.GetValueOrDefault(validated.Header.CurrencyCode, 2)).Succeeded ? " O acerto de cêntimo anterior foi retirado porque o total mudou; seleccione Fim para o derivar de novo de forma determinística." : " O acerto de cêntimo anterior não é aplicável ao documento reconciliado e foi retirado." : "";
            // The operation id is written in the 36-character hyphenated "D" format.
            await cn.ExecuteAsync(new CommandDefinition(insert, new { op = normalized.OperationId.ToString("D"), id = storedId, revision = 1, actor }, tx, cancellationToken: cancellationToken));
            const string audit = """
INSERT INTO zenvitor_document_audit(draft_id,actor_operator_id,action_code,reason,details,before_json,after_json,created_at_utc)
VALUES(@id,@actor,'SaveDocumentDraft','Gravação segura do rascunho',@details,JSON_OBJECT('found',@hadBefore),JSON_OBJECT('lines',@lines,'total',@total),UTC_TIMESTAMP(6));
""";
            // The 'found' flag reflects whether the caller supplied a version, not whether a row
            // was read. The line count covers active lines, which after Normalize are all the
            // stored lines.
            await cn.ExecuteAsync(new CommandDefinition(audit, new { id = storedId, actor, details = "Acerto de cêntimo: " + (hadRounding ? "retirado" : "nenhum") + ".", hadBefore = originalVersion.HasValue ? 1 : 0, lines = validated.Lines.Count(line => !line.IsRemoved), total = preview.Total }, tx, cancellationToken: cancellationToken));
            // If this check throws, the transaction is disposed without CommitAsync, so none of
            // the writes above are kept.
            await VerifyWriteAccess(cn, tx, proof, cancellationToken);
            // The reload runs before the commit, so the result carries what this transaction
            // stored.
            CommercialDocument document = await FindAsync(DocumentKey.Draft(storedId), cn, tx, false, cancellationToken) ?? throw new DocumentFailure(DocumentSaveStatus.Unavailable, "Gravado, mas sem prova da releitura.");
            // The commit comes last, after the reload has proved the stored row is readable.
            await tx.CommitAsync(cancellationToken);
            return new(DocumentSaveStatus.Saved, "Rascunho guardado com segurança." + resultRoundingMessage, storedId, document.RowVersion) { Document = document };
        }
        catch (DocumentFailure failure) { return new(failure.Status, failure.Message); }
        catch (DbException) { return new(DocumentSaveStatus.Unavailable, "O preenchimento do banco de dados falhou. O Rascunho não foi guardado."); }
        catch (OperationCanceledException) { return new(DocumentSaveStatus.Unavailable, "A gravação foi interrompida; recarregue o Rascunho para confirmar o resultado."); }
        catch (TimeoutException) { return new(DocumentSaveStatus.Unavailable, "A gravação excedeu o tempo permitido; recarregue o Rascunho para confirmar o resultado."); }
        catch (DataException ex) { return new(DocumentSaveStatus.Unavailable, ex.Message); }
        catch (ArgumentException ex) { return new(DocumentSaveStatus.ValidationFailed, ex.Message); }
        catch (InvalidOperationException) { return new(DocumentSaveStatus.Unavailable, "A ligação ao MySQL não está disponível."); }
    }
    /// <summary>
    /// Creates an independent new draft from any readable document, draft or not, with a
    /// caller-chosen operation id. The source must still match the hash, and for drafts the
    /// version, that the operator saw. The copy gets today's dates, a fresh number, fresh line keys
    /// and a rederived rounding line. It is validated as a new document of the same type and stored
    /// as a new row. A reused operation id aborts the whole transaction.
    /// </summary>
    public async Task<DocumentSaveResult> DuplicateAsync(DocumentKey source, long? expectedVersion, string? expectedSnapshotSha256, Guid operationId, CancellationToken cancellationToken = default)
    {
        // This check is outside the try, so a missing operation id or hash reaches the caller
        // through the exception from Invalid rather than as a result. expectedVersion may be null;
        // CheckSource only compares it for draft sources.
        if (operationId == Guid.Empty || string.IsNullOrWhiteSpace(expectedSnapshotSha256)) throw Invalid("Indique a operação, a versão e o hash esperados.");
        try
        {
            await using DbConnection cn = await _factory.OpenConnectionAsync(cancellationToken);
            await RequireOwnTables(cn, cancellationToken);
            await using DbTransaction tx = await cn.BeginTransactionAsync(cancellationToken);
            LegacyDocumentAccessPolicy.Snapshot access = await ReadAccess(cn, tx, false, cancellationToken);
            // View permission is checked before the source is read, so an unpermitted document is
            // never loaded.
            await RequireView(cn, tx, source, access, cancellationToken);
            // The source is read without the lock that SaveDraftAsync takes on its draft.
            CommercialDocument original = await FindAsync(source, cn, tx, false, cancellationToken) ?? throw Conflict("A origem mudou.");
            CheckSource(original, expectedVersion, expectedSnapshotSha256);
            // Catalogs are loaded after the source check, so a stale source fails without reading
            // them.
            DocumentCatalogs catalogs = await Catalogs(cn, tx, cancellationToken);
            // The copy gets Id 0, so Store inserts it. Dates move to today, and DueDate stays null
            // when it was null. The number is cleared, and price tier 0 becomes 1, as Normalize
            // requires for new drafts. Removed lines are dropped, and each line gets a fresh key.
            DocumentDraft copy = new() { Id = 0, OperationId = operationId, Header = original.Header with { Date = AccessToday, DueDate = original.Header.DueDate is null ? null : AccessToday, Number = "", PriceTier = original.Header.PriceTier == 0 ? 1 : original.Header.PriceTier, IsVoided = false, LegacyDestinationId = null }, Lines = original.Lines.Where(line => !line.IsRemoved).Select(CopyLine).ToList() };
            // A rounding line is derived again for the copy's total; the reconciliation message is
            // added to the result.
            (copy, string roundingMessage) = ReconcileCopiedRounding(copy, copy.Lines.Any(l => l.Kind == DocumentLineKind.RoundingAdjustment), cn.Database, catalogs);
            // No original is passed, so write access is checked as for a new document dated
            // AccessToday.
            WriteAccess proof = await RequireWriteAccess(cn, tx, copy.Header, null, access, AccessToday, false, cancellationToken);
            int? actor = access.Actor.Id;
            // No automatic-origin flag is passed, so a type that requires an origin is rejected for
            // a duplicate.
            DocumentDraft validated = await NormalizeDraftAsync(cn, tx, Normalize(copy), catalogs, false, cancellationToken);
            DocumentPreview preview = Calculate(validated, cn.Database, catalogs);
            // With a null version and Id 0, Store takes its insert path and returns the new row
            // id.
            long id = await Store(cn, tx, validated, preview, null, cancellationToken);
            const string operation = "INSERT IGNORE INTO zenvitor_document_operations(operation_id,operation,draft_id,revision,actor_operator_id,committed_at_utc) VALUES(@op,'Duplicar',@id,1,@actor,UTC_TIMESTAMP(6));";
            // A repeated operation id makes n equal 0 when MySQL ignores the row. The conflict
            // then abandons the transaction, so the copy stored just above is never committed.
            int n = await cn.ExecuteAsync(new CommandDefinition(operation, new { op = operationId.ToString("D"), id, actor }, tx, cancellationToken: cancellationToken));
            if (n != 1) throw Conflict("A operação já foi registada.");
            const string audit = "INSERT INTO zenvitor_document_audit(draft_id,actor_operator_id,action_code,reason,details,created_at_utc) VALUES(@id,@actor,'DuplicateDocumentDraft','Duplicação sob demanda',@details,UTC_TIMESTAMP(6));";
            // The audit details name the source key, its snapshot hash and the operation id, which
            // ties the copy to the exact source state that was checked.
            await cn.ExecuteAsync(new CommandDefinition(audit, new { id, actor, details = "Origem: " + source + ", SHA-256: " + original.SnapshotSha256 + ", operação " + operationId.ToString("D") + "." }, tx, cancellationToken: cancellationToken));
            await VerifyWriteAccess(cn, tx, proof, cancellationToken);
            // The reload runs before the commit, as in SaveDraftAsync, so the returned RowVersion
            // is the one this transaction stored.
            CommercialDocument document = await FindAsync(DocumentKey.Draft(id), cn, tx, false, cancellationToken) ?? throw new DocumentFailure(DocumentSaveStatus.Unavailable, "Criado, mas sem prova da releitura.");
            await tx.CommitAsync(cancellationToken);
            return new(DocumentSaveStatus.Saved, "Cópia independente criada." + roundingMessage, id, document.RowVersion) { Document = document };
        }
        catch (DocumentFailure failure) { return new(failure.Status, failure.Message); }
        catch (DbException) { return new(DocumentSaveStatus.Unavailable, "O preenchimento do banco de dados falhou. Não foi criada uma cópia."); }
        catch (OperationCanceledException) { return new(DocumentSaveStatus.Unavailable, "A criação foi interrompida; verifique o resultado no banco de dados."); }
        catch (TimeoutException) { return new(DocumentSaveStatus.Unavailable, "A criação excedeu o tempo permitido; verifique o resultado no banco de dados."); }
        catch (DataException ex) { return new(DocumentSaveStatus.Unavailable, ex.Message); }
        catch (ArgumentException ex) { return new(DocumentSaveStatus.ValidationFailed, ex.Message); }
        catch (InvalidOperationException) { return new(DocumentSaveStatus.Unavailable, "A ligação ao MySQL não está disponível."); }
    }
    /// <summary>
    /// Turns up to 100 source documents into drafts of one target type. Each source is checked for
    /// view rights, its snapshot hash and version, and whether the target type is allowed. Lines
    /// are copied with optional remaining quantities and current prices, grouped into one draft per
    /// group key and stored with a link row for every copied line. The operation id and request
    /// hash are recorded, so a repeat returns the first result.
    /// </summary>
    public async Task<DocumentTransformationResult> TransformAsync(DocumentTransformationRequest request, CancellationToken cancellationToken = default)
    {
        // Sources must be distinct and each carry the snapshot hash the operator saw.
        if (request.OperationId == Guid.Empty || request.TargetTypeId <= 0 || request.Sources.Count is 0 or > 100 || request.Sources.Any(s => string.IsNullOrWhiteSpace(s.ExpectedSnapshotSha256)) || request.Sources.Select(s => s.Key).Distinct().Count() != request.Sources.Count) throw Invalid("Indique origens distintas com hashes válidos.");
        try
        {
            await using DbConnection cn = await _factory.OpenConnectionAsync(cancellationToken);
            await RequireOwnTables(cn, cancellationToken);
            await using DbTransaction tx = await cn.BeginTransactionAsync(cancellationToken);
            LegacyDocumentAccessPolicy.Snapshot access = await ReadAccess(cn, tx, false, cancellationToken);
            // A repeated operation id returns the drafts it created, to the operator who created
            // them, and creates nothing more.
            string hash = HashText(JsonSerializer.Serialize(request, Json));
            if (await Replay(cn, tx, request.OperationId, hash, cancellationToken) is { } replay)
            {
                // The replay is only returned to the operator who owns the operation, checked by
                // actor id.
                await RequireReplayOwner(cn, tx, request.OperationId, access.Actor?.Id, cancellationToken);
                // The replay path writes nothing; the commit just ends the transaction that was
                // used for the reads.
                await tx.CommitAsync(cancellationToken);
                return new(DocumentSaveStatus.Saved, "Transformação já aplicada anteriormente para este identificador de operação; não foi criada uma segunda cópia.", replay.Ids);
            }
            DocumentCatalogs catalogs = await Catalogs(cn, tx, cancellationToken);
            // The target type is read from the same catalog snapshot, and an id that is no longer
            // present is reported as a changed destination.
            DocumentTypeOption target = catalogs.Types.SingleOrDefault(t => t.Id == request.TargetTypeId) ?? throw Conflict("O destino mudou.");
            var sources = new List<(CommercialDocument Document, DocumentTransformSource Request)>();
            // Sources are checked one by one, and the first failure aborts the whole request
            // before anything is written.
            foreach (DocumentTransformSource requested in request.Sources)
            {
                await RequireView(cn, tx, requested.Key, access, cancellationToken);
                // Unlike DuplicateAsync, each source is read with the lock flag set, so concurrent
                // changes to it wait while this transaction runs.
                CommercialDocument source = await FindAsync(requested.Key, cn, tx, true, cancellationToken) ?? throw Conflict("A origem mudou.");
                // The null-forgiving operator relies on the entry check, which already rejected
                // blank hashes.
                CheckSource(source, requested.ExpectedVersion, requested.ExpectedSnapshotSha256!);
                if (!AllowsTarget(source, target, catalogs.Types)) throw Invalid("O destino seleccionado não é admitido para uma das origens.");
                sources.Add((source, requested));
            }
            // Quantities already carried into other drafts, per source line.
            var transformed = (await cn.QueryAsync<TransformedRow>(new CommandDefinition("SELECT source_storage AS Storage,source_document_id AS DocumentId,source_line_key AS LineKey,SUM(quantity) AS Quantity FROM zenvitor_document_transform_lines WHERE source_document_id IN @ids GROUP BY source_storage,source_document_id,source_line_key", new { ids = sources.Select(s => s.Document.Key.Id).ToArray() }, tx, cancellationToken: cancellationToken)))
                .ToDictionary(row => (new DocumentKey((DocumentStorageKind)row.Storage, row.DocumentId), row.LineKey), row => row.Quantity);
            var lines = new List<TransformLine>();
            foreach (var (source, requested) in sources)
            {
                // The header is the source's under the target type and the request's date,
                // warehouse, project and entity when given.
                DocumentHeader header = source.Header with { DocumentTypeId = target.Id, TypeCode = target.Code, TypeName = target.Name, Number = "", Date = request.Date, DueDate = request.DueDate, ValidUntil = null, WarehouseId = request.WarehouseId ?? source.Header.WarehouseId, ProjectId = request.ProjectId ?? source.Header.ProjectId, EntityId = request.EntityId ?? source.Header.EntityId, PriceTier = request.PriceTier ?? source.Header.PriceTier, PriceListId = request.PriceListId ?? source.Header.PriceListId, ManualOriginIds = null, IsVoided = false, LegacyDestinationId = null, ReturnProposalId = null };
                // Documents are merged only for the same entity, commercial data and currency;
                // each Separate option keeps its own field apart as well.
                string group = JsonSerializer.Serialize(new { Document = request.SeparateDocuments ? source.Key.ToString() : null, header.EntityId, Commercial = CommercialGrouping(header), header.CurrencyCode, Project = request.SeparateProjects ? header.ProjectId : null, Salesperson = request.SeparateSalespeople ? header.SalespersonId : null });
                // Rounding lines are never copied directly; this flag only asks for a new rounding
                // line to be derived for the destination draft.
                bool rounding = source.Lines.Any(l => !l.IsRemoved && l.Kind == DocumentLineKind.RoundingAdjustment);
                // Removed lines, rounding lines and lines the operator excluded by key are
                // skipped.
                foreach (DocumentLine line in source.Lines.Where(l => !l.IsRemoved && l.Kind != DocumentLineKind.RoundingAdjustment && !requested.ExcludedLineKeys.Contains(l.Key)))
                {
                    // The lookup uses the "D" format because the link rows store source line keys
                    // in that format.
                    decimal? done = transformed.TryGetValue((source.Key, line.Key.ToString("D")), out decimal value) ? value : null;
                    if (request.ExcludePreviouslyTransformed && done is not null) continue;
                    // With RemainingQuantitiesOnly, a source line of 10 with 4 already carried
                    // gives 6, and one with 10 carried gives 0 and is skipped. Without it, the
                    // full 10 is copied whatever was carried before. ExcludePreviouslyTransformed
                    // skips any line with a link row at all, even a partial one.
                    decimal quantity = request.RemainingQuantitiesOnly ? line.Quantity - (done ?? 0m) : line.Quantity;
                    if (quantity <= 0m && request.RemainingQuantitiesOnly) continue;
                    // CopyLine gives a fresh key, and the delivered quantity is cleared because
                    // nothing of the new draft has been delivered.
                    DocumentLine copy = CopyLine(line) with { Quantity = quantity, DeliveredQuantity = null };
                    // Current prices come from the header's price list, as the article search
                    // gives them; an article the list does not price keeps the source price.
                    if (request.UseCurrentPrices && line.ArticleId is int article && (header.PriceListId ?? (await ResolvePriceContext(cn, tx, header.WarehouseId, cancellationToken)).PriceListId) is int list
                        && (await Articles(cn, tx, line.Code, header.WarehouseId, header.PriceTier, cancellationToken, priceList: list, pricesIncludeTax: header.PricesIncludeTax)).FirstOrDefault(option => option.Id == article) is { Price: decimal price } current)
                        copy = copy with { UnitPrice = price, CatalogPriceListId = list, CatalogPriceTier = current.PriceTier, CatalogNetUnitPrice = current.NetPrice };
                    // The original line is kept alongside the copy so its key can be written to
                    // the link row.
                    lines.Add(new(source, line, copy, header, group, rounding));
                }
            }
            // This happens when every line was excluded, already carried or left with no remaining
            // quantity.
            if (lines.Count == 0) throw Invalid("Não restam linhas por transformar nas origens seleccionadas.");
            var ids = new List<long>(); var versions = new List<long>(); var proofs = new List<WriteAccess>();
            // Lines with equal group keys become one draft, in order of first appearance. The
            // header comes from the group's first line, so fields outside the key, such as notes,
            // follow the first source.
            foreach (var group in lines.GroupBy(line => line.GroupKey))
            {
                DocumentDraft draft = new() { Header = group.First().Header, Lines = group.Select(line => line.Copy).ToArray(), OperationId = request.OperationId };
                // If any source in the group had a rounding line, one is derived for the merged
                // total. The message is dropped because the result reports a fixed text.
                if (group.Any(line => line.ReapplyRounding)) (draft, _) = ReconcileCopiedRounding(draft, true, cn.Database, catalogs);
                // Proofs are collected per draft and checked together after all writes, just
                // before commit.
                proofs.Add(await RequireWriteAccess(cn, tx, draft.Header, null, access, AccessToday, false, cancellationToken));
                // The transformation itself is the draft's automatic origin.
                DocumentDraft validated = await NormalizeDraftAsync(cn, tx, Normalize(draft), catalogs, true, cancellationToken);
                DocumentPreview preview = Calculate(validated, cn.Database, catalogs);
                long id = await Store(cn, tx, validated, preview, null, cancellationToken);
                // Each copied line gets a link row to its source line with the quantity taken.
                // Later transformations sum these rows for remaining quantities. A rounding line
                // added by reconciliation has no source line and gets no link row.
                foreach (TransformLine line in group)
                    await cn.ExecuteAsync(new CommandDefinition("INSERT INTO zenvitor_document_transform_lines(destination_draft_id,line_key,source_storage,source_document_id,source_line_key,quantity,operation_id) VALUES(@id,@key,@storage,@source,@sourceLine,@quantity,@operation)", new { id, key = line.Copy.Key.ToString("D"), storage = (int)line.Source.Key.Storage, source = line.Source.Key.Id, sourceLine = line.Original.Key.ToString("D"), quantity = line.Copy.Quantity, operation = request.OperationId.ToString("D") }, tx, cancellationToken: cancellationToken));
                // The reread draft supplies the row version recorded for replay and the state
                // written to the audit.
                CommercialDocument stored = await FindAsync(DocumentKey.Draft(id), cn, tx, false, cancellationToken) ?? throw new DocumentFailure(DocumentSaveStatus.Unavailable, "A cópia não pôde ser confirmada com releitura.");
                // Each source is listed once in the audit, even when several of its lines went
                // into this draft.
                await Audit(cn, tx, id, request.OperationId, "DocumentTransformed", access.Actor.Id, null, stored, group.Select(line => line.Source).Distinct().ToArray(), cancellationToken);
                ids.Add(id); versions.Add(stored.RowVersion);
            }
            // The ids and versions are stored under the operation id and hash, which is what
            // Replay returns on a repeat.
            await RecordOperation(cn, tx, request.OperationId, "Transform", hash, new OperationResult(ids, versions), cancellationToken);
            foreach (WriteAccess proof in proofs) await VerifyWriteAccess(cn, tx, proof, cancellationToken);
            await tx.CommitAsync(cancellationToken);
            // Only the ids are returned; the versions are kept in the operation record.
            return new(DocumentSaveStatus.Saved, "Rascunho criado sob demanda e associado aos originais.", ids);
        }
        catch (DocumentFailure f) { return new(f.Status, f.Message, []); }
        catch (DbException) { return new(DocumentSaveStatus.Unavailable, "O preenchimento do banco de dados falhou. Não foi criada uma cópia.", []); }
        catch (OperationCanceledException) { return new(DocumentSaveStatus.Unavailable, "A criação foi interrompida; confirme o resultado na origem.", []); }
        catch (TimeoutException) { return new(DocumentSaveStatus.Unavailable, "A criação excedeu o tempo permitido; confirme o resultado na origem.", []); }
        catch (DataException ex) { return new(DocumentSaveStatus.Unavailable, ex.Message, []); }
        catch (ArgumentException ex) { return new(DocumentSaveStatus.ValidationFailed, ex.Message, []); }
        catch (InvalidOperationException) { return new(DocumentSaveStatus.Unavailable, "A ligação ao MySQL não está disponível.", []); }
    }
    /// <summary>
    /// Storage holds the integer value of DocumentStorageKind, and LineKey holds the "D" format
    /// string, matching the link-row insert.
    /// </summary>
    private sealed class TransformedRow { public int Storage { get; init; } public long DocumentId { get; init; } public string LineKey { get; init; } = ""; public decimal Quantity { get; init; } }
    /// <summary>
    /// Both sides must agree. The source's type may name a single allowed target, and the target
    /// may name a single allowed origin; a null on either side places no limit. A source type
    /// missing from the catalog allows nothing. For example, a source type with target 5 permits
    /// only type 5, and only if type 5 names no origin or names that source type.
    /// </summary>
    private static bool AllowsTarget(CommercialDocument source, DocumentTypeOption target, IReadOnlyList<DocumentTypeOption> types)
    {
        DocumentTypeOption? type = types.SingleOrDefault(type => type.Id == source.Header.DocumentTypeId);
        return type is not null && (type.TransformationTargetId is null || type.TransformationTargetId == target.Id) && (target.TransformationOriginId is null || target.TransformationOriginId == type.Id);
    }
    /// <summary>
    /// Stored totals and the legacy id are cleared so the copy is priced again. The fresh key keeps
    /// line keys unique, and IsRemoved is cleared.
    /// </summary>
    private static DocumentLine CopyLine(DocumentLine line) => line with { Key = Guid.NewGuid(), LegacyLineId = null, StoredLineTotal = null, StoredTaxAmount = null, StoredDiscountAmount = null, IsRemoved = false };
    private static void CheckSource(CommercialDocument source, long? version, string sha)
    {
        // The hash comparison is ordinal, so case differences count as a change.
        if (string.IsNullOrWhiteSpace(sha) || !source.SnapshotSha256.Equals(sha, StringComparison.Ordinal)) throw Conflict("O documento de origem mudou. Releia antes de continuar.");
        // Only draft sources carry a comparable version. A draft source with a null expected
        // version fails this check, because RowVersion is compared directly with the nullable
        // value.
        if (source.Key.Storage == DocumentStorageKind.Draft && source.RowVersion != version) throw Conflict("A versão do rascunho de origem mudou.");
    }
    /// <summary>
    /// Reads the operator from the provider and turns a missing provider, or a profile without a
    /// positive id or a login, into NotAuthorized.
    /// </summary>
    private async Task<int?> Actor(CancellationToken ct)
    {
        if (_operatorProvider is null) throw new DocumentFailure(DocumentSaveStatus.NotAuthorized, "É necessária uma sessão de operador verificada para guardar rascunhos.");
        OperatorProfile? actor = await _operatorProvider(ct);
        if (actor is null || actor.Id <= 0 || string.IsNullOrWhiteSpace(actor.Login)) throw new DocumentFailure(DocumentSaveStatus.NotAuthorized, "A sessão do operador expirou. Entre novamente antes de guardar.");
        return actor.Id;
    }
    /// <summary>
    /// The second read must give the same actor id, and when no provider is set no check is made.
    /// </summary>
    private async Task VerifyActor(int? actor, CancellationToken ct) { if (_operatorProvider is not null && await Actor(ct) != actor) throw new DocumentFailure(DocumentSaveStatus.NotAuthorized, "O operador mudou durante a gravação. Não foi confirmada a operação."); }
    /// <summary>
    /// The count covers only InnoDB tables in the current schema among the five named. A missing
    /// table, or one on another engine, gives a count below 5 and makes the service report itself
    /// unavailable.
    /// </summary>
    private static async Task RequireOwnTables(DbConnection cn, CancellationToken ct)
    {
        const string sql = """
SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE() AND ENGINE='InnoDB'
  AND TABLE_NAME IN ('zenvitor_document_drafts','zenvitor_document_draft_lines','zenvitor_document_operations','zenvitor_document_audit','zenvitor_document_transform_lines');
""";
        if (await cn.ExecuteScalarAsync<int>(new CommandDefinition(sql, cancellationToken: ct)) != 5) throw new DocumentFailure(DocumentSaveStatus.Unavailable, "O Administrador deve preparar as tabelas transaccionais de rascunhos antes de guardar.");
    }
    /// <summary>
    /// Checks and cleans a draft before saving. It drops removed lines, resets the number, voided
    /// flag and legacy link, and trims the currency code. It throws on any rule that fails, using
    /// the exception that Invalid returns.
    /// </summary>
    private static DocumentDraft Normalize(DocumentDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The 1 to 5,000 limit counts removed lines too, since they are still present at this
        // point.
        if (draft.OperationId == Guid.Empty || draft.Id < 0 || draft.Lines.Count is 0 or > 5000) throw Invalid("Indique uma operação válida e entre 1 e 5.000 linhas.");
        // Keys must be unique across all lines, removed ones included.
        if (draft.Lines.Any(line => line.Key == Guid.Empty) || draft.Lines.Select(line => line.Key).Distinct().Count() != draft.Lines.Count) throw Invalid("As linhas devem ter identificadores únicos.");
        if (draft.Lines.Count(line => !line.IsRemoved && line.Kind == DocumentLineKind.RoundingAdjustment) > 1) throw Invalid("Só é permitido um acerto de arredondamento por documento.");
        DocumentHeader h = NormalizeCommercial(draft.Header);
        // Tier 0 is accepted for a new draft and turned into 1. Tiers 4 to 6 are rejected only for
        // new drafts, so stored drafts may keep them.
        if (draft.Id == 0 && h.PriceTier == 0) h = h with { PriceTier = 1 };
        if (draft.Id == 0 && h.PriceTier is >= 4 and <= 6) throw Invalid("Seleccione o Preço 1, 2 ou 3 para um novo documento; os preços 4 a 6 são referências legadas.");
        // A null price list is allowed; only a present id of zero or less is rejected.
        if (h.PriceListId is <= 0) throw Invalid("Seleccione uma lista de preços com identificador válido.");
        // A null DueDate or ValidUntil makes its comparison false, so missing dates pass. Dates
        // from year 1900 to 9998, up to 10,000 installments and a discount of 0 to 100 percent are
        // accepted.
        if (h.Date.Year is < 1900 or > 9998 || h.DueDate < h.Date.Date || h.ValidUntil < h.Date.Date || h.Installments is < 0 or > 10000 || h.GlobalDiscountPercent is < 0 or > 100 || h.ExchangeRate <= 0 || h.Freight < 0 || h.OtherCharges < 0 || h.PriceTier is < 0 or > 6) throw Invalid("Reveja as datas, validade, parcelas, câmbio, tabela de preços, desconto e encargos do documento.");
        Text(h.EntityName, 150, "entidade"); Text(h.EntityTaxId, 25, "NIF"); Text(h.Address, 1000, "morada"); Text(h.OriginAddress, 1000, "morada de origem"); Text(h.Notes, 50000, "observações"); Text(h.ExternalReference, 100, "referência");
        foreach (DocumentLine line in draft.Lines)
        {
            Text(line.Code, 20, "código do artigo"); Text(line.Description, 255, "descrição"); Text(line.Unit, 25, "unidade"); Text(line.Notes, 1000, "observação da linha"); Text(line.Lot, 150, "lote"); Text(line.Color, 150, "cor"); Text(line.SerialNumber, 255, "número de série");
            // The kind must be a defined enum value, and an item line may not carry rounding
            // metadata.
            if (!Enum.IsDefined(line.Kind) || line.Kind == DocumentLineKind.Item && line.RoundingSnapshot is not null) throw Invalid("O tipo de linha ou os metadados do acerto são inválidos.");
            if (line.Kind == DocumentLineKind.RoundingAdjustment) ValidateRoundingLineStructure(line);
            // A negative unit price is allowed only on a rounding line, which is how an adjustment
            // can lower a total.
            if (string.IsNullOrWhiteSpace(line.Description) || (line.UnitPrice < 0 && line.Kind != DocumentLineKind.RoundingAdjustment) || line.DiscountPercent is < 0 or > 100 || line.DiscountAmount < 0 || line.WithholdingPercent is < 0 or > 100) throw Invalid("Reveja a descrição, preço, desconto e retenção das linhas.");
            // A null unit factor counts as 1. A factor of 0.123456789 fails because rounding it to
            // 8 decimals changes it.
            if (line.UnitFactor <= 0 || decimal.Round(line.UnitFactor ?? 1m, 8) != (line.UnitFactor ?? 1m) || line.CatalogPriceListId is <= 0 || line.CatalogPriceTier is < 0 or > 6 || line.CatalogNetUnitPrice < 0) throw Invalid("Reveja a unidade, factor e origem do preço da linha.");
            // For example, 2.5 passes, while 0.000000001 or any value at or above 10^20 in
            // magnitude fails.
            foreach (decimal value in new[] { line.Quantity, line.UnitPrice }) if (decimal.Round(value, 8) != value || Math.Abs(value) >= 100000000000000000000m) throw Invalid("Quantidade ou preço excede oito casas decimais ou a precisão suportada.");
        }
        // Removed lines are dropped here, so Store never writes them and a deleted line is gone
        // from the draft after saving.
        return draft with { Header = h with { Number = "", IsVoided = false, LegacyDestinationId = null, CurrencyCode = h.CurrencyCode.Trim() }, Lines = draft.Lines.Where(line => !line.IsRemoved).Select(line => line with { LegacyLineId = null, StoredLineTotal = null, StoredTaxAmount = null, StoredDiscountAmount = null }).ToArray() };
    }
    /// <summary>
    /// The calculation is tied to the tax catalog by passing a hash of it, ordered ordinally by tax
    /// id, in the context string. Currency decimals default to 2, and any total at or above 10^20
    /// in magnitude is rejected.
    /// </summary>
    private static DocumentPreview Calculate(DocumentDraft draft, string company, DocumentCatalogs catalogs)
    {
        int decimals = catalogs.CurrencyDecimals.GetValueOrDefault(draft.Header.CurrencyCode, 2);
        string taxes = HashText(JsonSerializer.Serialize(catalogs.Taxes.OrderBy(tax => tax.Id, StringComparer.Ordinal), Json));
        DocumentPreview value = new DocumentCalculationService().Calculate(draft, company, "legacy-preview:" + taxes, decimals);
        foreach (decimal amount in new[] { value.Total, value.Net, value.Tax, value.Discount, value.Withholding, value.Charges }) if (Math.Abs(amount) >= 100000000000000000000m) throw Invalid("O total excede a precisão suportada.");
        return value;
    }
    /// <summary>
    /// Id 0 inserts a new draft and returns LAST_INSERT_ID. Any other Id updates the row only when
    /// it still has the given version and is in Draft state, incrementing row_version; for example,
    /// version 7 becomes 8. If the update does not change exactly one row, it raises a conflict.
    /// After a successful update the old lines are deleted and all lines are written again.
    /// </summary>
    private static async Task<long> Store(DbConnection cn, DbTransaction tx, DocumentDraft draft, DocumentPreview preview, long? version, CancellationToken ct)
    {
        string headerJson = JsonSerializer.Serialize(draft.Header, Json), previewJson = JsonSerializer.Serialize(preview, Json); var p = new { type = draft.Header.DocumentTypeId, date = draft.Header.Date, entity = draft.Header.EntityId, name = draft.Header.EntityName, currency = draft.Header.CurrencyCode, total = preview.Total, net = preview.Net, tax = preview.Tax, discount = preview.Discount, withheld = preview.Withholding, charges = preview.Charges, headerJson, previewJson, id = draft.Id, version };
        long id = draft.Id;
        if (id == 0) id = await cn.ExecuteScalarAsync<long>(new CommandDefinition("""
INSERT INTO zenvitor_document_drafts(document_type_id,document_date,entity_id,entity_name,currency_code,total,net_amount,tax_amount,discount_amount,withholding_amount,charges_amount,header_json,preview_json,created_at_utc,updated_at_utc)
VALUES(@type,@date,@entity,@name,@currency,@total,@net,@tax,@discount,@withheld,@charges,@headerJson,@previewJson,UTC_TIMESTAMP(6),UTC_TIMESTAMP(6));SELECT LAST_INSERT_ID();
""", p, tx, cancellationToken: ct));
        else if (await cn.ExecuteAsync(new CommandDefinition("""
UPDATE zenvitor_document_drafts SET document_type_id=@type,document_date=@date,entity_id=@entity,entity_name=@name,currency_code=@currency,
    total=@total,net_amount=@net,tax_amount=@tax,discount_amount=@discount,withholding_amount=@withheld,charges_amount=@charges,
    header_json=@headerJson,preview_json=@previewJson,row_version=row_version+1,updated_at_utc=UTC_TIMESTAMP(6)
WHERE id=@id AND row_version=@version AND state='Draft';
""", p, tx, cancellationToken: ct)) != 1) throw Conflict("O rascunho mudou durante a gravação.");
        else await cn.ExecuteAsync(new CommandDefinition("DELETE FROM zenvitor_document_draft_lines WHERE draft_id=@id", new { id }, tx, cancellationToken: ct));
        const string insertLine = """
INSERT INTO zenvitor_document_draft_lines(draft_id,line_key,position_no,article_id,code,description,quantity,unit_price,discount_percent,tax_definition_id,preview_tax_rate,warehouse_id,line_json)
VALUES(@id,@key,@position,@article,@code,@description,@quantity,@price,@discount,@taxId,@rate,@warehouse,@json);
""";
        // position_no is the zero-based index in the draft's line order, so the order is stored
        // explicitly.
        for (int lineIndex = 0; lineIndex < draft.Lines.Count; lineIndex++)
        {
            DocumentLine line = draft.Lines[lineIndex];
            // Each line is stored both as searchable columns and as full JSON, which keeps fields
            // that have no column of their own.
            await cn.ExecuteAsync(new CommandDefinition(insertLine, new { id, key = line.Key.ToString("D"), position = lineIndex, article = line.ArticleId, code = line.Code, description = line.Description, quantity = line.Quantity, price = line.UnitPrice, discount = line.DiscountPercent, taxId = line.TaxDefinitionId, rate = line.PreviewTaxRate, warehouse = line.WarehouseId, json = JsonSerializer.Serialize(line, Json) }, tx, cancellationToken: ct));
        }
        return id;
    }
}
