using System.Data;
using System.Data.Common;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;
namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed partial class MySqlDocumentOperationsService : IDocumentOperationsService
{
    /// <summary>
    /// Messages start with a space because they are appended to other messages. The default is 2
    /// decimals when the currency is unknown.
    /// </summary>
    private static (DocumentDraft Draft, string Message) ReconcileCopiedRounding(DocumentDraft draft, bool requested, string company, DocumentCatalogs catalogs)
    {
        if (!requested) return (draft, "");
        DocumentRoundingService rounding = new();
        DocumentRoundingResult reconciled = rounding.Apply(draft, company, "new-draft-rounding", catalogs.CurrencyDecimals.GetValueOrDefault(draft.Header.CurrencyCode, 2));
        // If reconciliation fails, the rounding line is removed and the message carries the
        // reason.
        return reconciled.Succeeded ? (reconciled.Draft, " O acerto técnico foi recalculado para o total do novo rascunho.") : (rounding.Remove(draft), " O acerto anterior não é aplicável ao novo total e foi retirado: " + reconciled.Message);
    }
    private static void ValidateRoundingLineStructure(DocumentLine line)
    {
        // A rounding line must be exactly quantity 1 with code ARREDONDAMENTO. It may have no
        // article, stock, unit, tax other than a null or zero preview rate, discount, withholding,
        // price-list origin, return link, legacy id or stored amounts.
        if (!(line.Quantity == 1m && line.ArticleId is null && line.Code == "ARREDONDAMENTO" && line.WarehouseId is null && line.DiscountPercent == 0m
            && line.DiscountAmount is null && line.TaxDefinitionId is null && line.PreviewTaxRate is null or 0m && line.WithholdingPercent == 0m
            && line.UnitId is null && line.UnitFactor is null && line.Lot.Length == 0 && line.Color.Length == 0 && line.SerialNumber.Length == 0
            && line.CatalogPriceListId is null && line.CatalogPriceTier is null && line.CatalogNetUnitPrice is null
            && line.ReturnSourceDocumentId is null && line.ReturnSourceLineId is null && line.ReturnSourceQuantityFactor is null
            && line.LegacyLineId is null && line.StoredLineTotal is null && line.StoredTaxAmount is null && line.StoredDiscountAmount is null
            && line.DeliveredQuantity is null)) throw Invalid("O acerto de cêntimo deve ser uma única linha sem artigo, stock, impostos, descontos, retenção ou ligação a uma devolução, com quantidade 1.");
    }
    public async Task<DocumentSaveResult> SaveDraftAsync(DocumentDraft draft, long? originalVersion, CancellationToken cancellationToken = default)
    {
        // Normalize and Actor run before the try, so their failures reach the caller as
        // exceptions, not as a DocumentSaveResult.
        DocumentDraft normalized = Normalize(draft);
        int? actor = await Actor(cancellationToken);
        try
        {
            await using DbConnection cn = await DatabaseService.OpenConnectionAsync(cancellationToken);
            await RequireOwnTables(cn, cancellationToken);
            DocumentCatalogs catalogs = await new MySqlDocumentCatalogSource().LoadAsync(normalized.Header.DocumentTypeId, normalized.Header.Date, normalized.Header.CurrencyCode, normalized.Header.PriceListId, normalized.Header.PriceTier, cancellationToken);
            await VerifyActor(actor, cancellationToken);
            DocumentWarehouseAssigner assigner = new();
            int automaticWarehouses = assigner.CountMissingWarehouses(normalized);
            // Rounding is rebuilt only for a new draft whose lines need no automatic warehouse and
            // all come from one legacy source. That source must be the catalog's rounding target,
            // its recorded snapshot must match the catalog snapshot, and its commercial integrity
            // must verify. Take(2) stops as soon as a second distinct source appears. If every
            // line has a null source, the count is 1, but the DocumentKey pattern then fails.
            bool makeRoundingForCopy = normalized.Id == 0 && automaticWarehouses == 0 && normalized.Lines.Select(line => line.SourceDocumentId).Distinct().Take(2).Count() == 1 && normalized.Lines.First().SourceDocumentId is DocumentKey origin && origin.Storage == DocumentStorageKind.LegacyDocument && origin.LegacyDestinationId == catalogs.RoundingTarget?.Id && normalized.Lines.First().Attributes.TryGetValue(DocumentRoundingService.SourceAttribute, out string? sourceSha) && sourceSha is not null && sourceSha == catalogs.RoundingTargetIntegritySnapshot && new DocumentRoundingService().TryVerifyCommercialIntegrity(normalized, normalized.Company);
            if (makeRoundingForCopy)
            {
                (normalized, string copyRoundingMessage) = ReconcileCopiedRounding(normalized, true, normalized.Company, catalogs);
                // Reconciliation can add or drop the rounding line, so the count of lines needing
                // a warehouse is taken again.
                automaticWarehouses = assigner.CountMissingWarehouses(normalized);
            }
            // This check runs before the transaction opens, so a missing default warehouse costs
            // no database writes.
            if (automaticWarehouses > 0 && catalogs.DefaultWarehouse is null) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "Indique o armazém em cada linha ou defina um armazém principal activo para atribuição automática.");
            await using DbTransaction tx = await cn.BeginTransactionAsync(cancellationToken);
            // Any active rounding line still present at this point is removed before validation.
            // The target and snapshot are cleared from the catalogs so validation cannot match the
            // old rounding again.
            bool hadRounding = normalized.Lines.Any(l => !l.IsRemoved && l.Kind == DocumentLineKind.RoundingAdjustment);
            if (hadRounding)
            {
                normalized = new DocumentRoundingService().Remove(normalized);
                catalogs = catalogs with { RoundingTarget = null, RoundingTargetIntegritySnapshot = "" };
            }
            DocumentValidationResult automaticWarehouse = assigner.Apply(normalized, catalogs.DefaultWarehouse);
            // A Conflict from warehouse assignment is reported as ReferenceChanged, keeping
            // Conflict for version mismatches.
            if (!automaticWarehouse.Succeeded) throw new DocumentFailure(automaticWarehouse.Status == DocumentSaveStatus.Conflict ? DocumentSaveStatus.ReferenceChanged : automaticWarehouse.Status, automaticWarehouse.Message);
            // The automatic-origin flag is required by restricted sales types in ValidateDraft.
            DocumentDraft validated = await ValidateDraft(cn, tx, automaticWarehouse.Draft!, catalogs, cancellationToken, normalized.HasAutomaticOrigin);
            DocumentPreview preview = Calculate(validated, normalized.Company, catalogs);
            long storedId = await Store(cn, tx, validated, preview, originalVersion, cancellationToken);
            const string insert = """
INSERT IGNORE INTO zenvitor_document_operations(operation_id,operation,draft_id,revision,actor_operator_id,committed_at_utc)
VALUES(@op,'Save',@id,@revision,@actor,UTC_TIMESTAMP(6));
""";
            // When the cleared rounding could still be applied to the validated draft, the
            // operator is told to derive it again. Otherwise the message only says it was removed.
            string resultRoundingMessage = hadRounding ? new DocumentRoundingService().CanApply(validated, normalized.Company) ? " O acerto de cêntimo anterior foi retirado porque o total mudou; seleccione Fim para o derivar de novo de forma determinística." : " O acerto de cêntimo anterior não é aplicável ao documento reconciliado e foi retirado." : "";
            string resultWarehouseMessage = automaticWarehouses > 0 ? $" O {DatabaseService.AdministrativeMainWarehouse} foi atribuído automaticamente a {automaticWarehouses} linha(s) em falta." : "";
            // The affected row count is ignored here. Re-sending an operation id that is already
            // recorded neither fails the save nor changes the existing row. DuplicateAsync checks
            // the count instead.
            await cn.ExecuteAsync(new CommandDefinition(insert, new { op = normalized.OperationId.ToString("D"), id = storedId, revision = 1, actor }, tx, cancellationToken: cancellationToken));
            const string audit = """
INSERT INTO zenvitor_document_audit(draft_id,actor_operator_id,action_code,reason,details,before_json,after_json,created_at_utc)
VALUES(@id,@actor,'SaveDocumentDraft','Gravação segura do rascunho',@details,JSON_OBJECT('found',@hadBefore),JSON_OBJECT('lines',@lines,'total',@total),UTC_TIMESTAMP(6));
""";
            await cn.ExecuteAsync(new CommandDefinition(audit, new { id = storedId, actor, details = "Armazéns automáticos: " + automaticWarehouses + (resultWarehouseMessage.Length > 0 ? "" : "; acerto de cêntimo: " + (hadRounding ? "retirado" : "nenhum")) + ".", hadBefore = originalVersion.HasValue ? 1 : 0, lines = validated.Lines.Count(line => !line.IsRemoved), total = preview.Total }, tx, cancellationToken: cancellationToken));
            DocumentLoadResult loaded = await new MySqlDocumentReader().TryLoadAsync(new DocumentKey(storedId, DocumentStorageKind.Draft, null, normalized.Company), cancellationToken);
            // The reload runs before the commit. Cancellation or a timeout from here on may leave
            // the commit applied, which is why those handlers report OutcomeUnknown.
            await tx.CommitAsync(cancellationToken);
            // The draft is already committed when this throws, so Corrupt here means saved but not
            // confirmed by reading it back.
            if (!loaded.TryGetDocument(out DocumentRecord? document)) throw new DocumentFailure(DocumentSaveStatus.Corrupt, "Gravado, mas sem prova da releitura.");
            return new(DocumentSaveStatus.Saved, "Rascunho guardado com segurança." + resultWarehouseMessage + resultRoundingMessage, document, preview);
        }
        catch (DocumentFailure failure) { return new(failure.Status, failure.Message, null, null); }
        catch (DbException) { return new(DocumentSaveStatus.CommitFailed, "O preenchimento do banco de dados falhou. O Rascunho não foi guardado.", null, null); }
        catch (OperationCanceledException) { return new(DocumentSaveStatus.OutcomeUnknown, "A gravação foi interrompida; recarregue o Rascunho para confirmar o resultado.", null, null); }
        catch (TimeoutException) { return new(DocumentSaveStatus.OutcomeUnknown, "A gravação excedeu o tempo permitido; recarregue o Rascunho para confirmar o resultado.", null, null); }
        catch (DataException ex) { return new(DocumentSaveStatus.OutcomeUnknown, ex.Message, null, null); }
        catch (ArgumentException ex) { return new(DocumentSaveStatus.Invalid, ex.Message, null, null); }
        catch (InvalidOperationException) { return new(DocumentSaveStatus.Unavailable, "A ligação ao MySQL não está disponível.", null, null); }
    }
    public async Task<DocumentSaveResult> DuplicateAsync(DocumentKey source, long? expectedVersion, string expectedSnapshotSha256, Guid operationId, CancellationToken cancellationToken = default)
    {
        // These checks run outside the try, so they throw to the caller.
        if (operationId == Guid.Empty || string.IsNullOrWhiteSpace(expectedSnapshotSha256)) throw Invalid("Indique a operação, a versão e o hash esperados.");
        int? actor = await Actor(cancellationToken);
        try
        {
            await using DbConnection cn = await DatabaseService.OpenConnectionAsync(cancellationToken);
            await RequireOwnTables(cn, cancellationToken);
            DocumentLoadResult source0 = await new MySqlDocumentReader().TryLoadAsync(source, cancellationToken);
            if (!source0.TryGetDocument(out DocumentRecord? original)) throw new DocumentFailure(DocumentSaveStatus.Corrupt, source0.Error ?? "A origem mudou.");
            CheckSource(original, expectedVersion, expectedSnapshotSha256);
            // The copy gets Id 0, so Store inserts it. Dates move to today, and ExpectedDate and
            // DueDate stay null when they were null. The number is cleared, and price tier 0
            // becomes 1, as Normalize requires for new drafts. Removed lines are dropped, and each
            // line gets a fresh key and the origin attributes. If a line already holds one of
            // those attribute keys, ToDictionary throws ArgumentException, which is returned as
            // Invalid.
            DocumentDraft copy = original.Draft with { Id = 0, OperationId = operationId, Header = original.Draft.Header with { Date = DateTime.Now.Date, ExpectedDate = original.Draft.Header.ExpectedDate is null ? null : DateTime.Now.Date, DueDate = original.Draft.Header.DueDate is null ? null : DateTime.Now.Date, Number = "", PriceTier = original.Draft.Header.PriceTier == 0 ? 1 : original.Draft.Header.PriceTier, PriceListId = original.Draft.Header.PriceListId, IsVoided = false, LegacyDestinationId = null }, Lines = original.Draft.Lines.Where(line => !line.IsRemoved).Select(line => line with { Key = Guid.NewGuid(), SourceDocumentId = source, Attributes = line.Attributes.Concat([new(DocumentOriginMapping.SourceDocumentKey, source.ToString()), new(DocumentOriginMapping.SourceDocumentSha256Key, original.SnapshotSha256), new(DocumentOriginMapping.OriginModeKey, DocumentOriginMode.ManualDuplication.ToString()), new(DocumentOriginMapping.OriginConfirmationKey, DocumentOriginMapping.DuplicationConfirmation)]).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal) }).ToList() };
            DocumentCatalogs catalogs = await new MySqlDocumentCatalogSource().LoadAsync(copy.Header.DocumentTypeId, copy.Header.Date, copy.Header.CurrencyCode, copy.Header.PriceListId, copy.Header.PriceTier, cancellationToken);
            await VerifyActor(actor, cancellationToken);
            // Integrity is checked with the copy's header but the original active lines, rounding
            // line included.
            bool duplicateRounding = original.Draft.Lines.Any(l => !l.IsRemoved && l.Kind == DocumentLineKind.RoundingAdjustment) && new DocumentRoundingService().TryVerifyCommercialIntegrity(copy with { Lines = original.Draft.Lines.Where(l => !l.IsRemoved).ToList() }, copy.Company);
            if (duplicateRounding)
            {
                // Only regular lines are carried over, marked as a legacy copy, and rounding is
                // derived again for the new total. The reconciliation message is discarded.
                copy = copy with { Lines = original.Draft.Lines.Where(l => !l.IsRemoved && l.Kind == DocumentLineKind.Regular).Select(line => line with { Key = Guid.NewGuid(), SourceDocumentId = source, Attributes = line.Attributes.Concat([new(DocumentOriginMapping.SourceDocumentKey, source.ToString()), new(DocumentOriginMapping.SourceDocumentSha256Key, original.SnapshotSha256), new(DocumentOriginMapping.OriginModeKey, DocumentOriginMode.LegacyCopy.ToString()), new(DocumentOriginMapping.OriginConfirmationKey, DocumentOriginMapping.DuplicationConfirmation)]).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal) }).ToList() };
                (copy, _) = ReconcileCopiedRounding(copy, true, copy.Company, catalogs);
            }
            await using DbTransaction tx = await cn.BeginTransactionAsync(cancellationToken);
            DocumentValidationResult automatic = new DocumentWarehouseAssigner().Apply(copy, catalogs.DefaultWarehouse);
            if (!automatic.Succeeded) throw new DocumentFailure(automatic.Status == DocumentSaveStatus.Conflict ? DocumentSaveStatus.ReferenceChanged : automatic.Status, automatic.Message);
            // No automatic-origin flag is passed, so a restricted sales type is rejected for a
            // duplicate.
            DocumentDraft validated = await ValidateDraft(cn, tx, automatic.Draft!, catalogs, cancellationToken);
            DocumentPreview preview = Calculate(validated, copy.Company, catalogs);
            long id = await Store(cn, tx, validated, preview, null, cancellationToken);
            const string operation = "INSERT IGNORE INTO zenvitor_document_operations(operation_id,operation,draft_id,revision,actor_operator_id,committed_at_utc) VALUES(@op,'Duplicar',@id,1,@actor,UTC_TIMESTAMP(6));";
            int n = await cn.ExecuteAsync(new CommandDefinition(operation, new { op = operationId.ToString("D"), id, actor }, tx, cancellationToken: cancellationToken));
            // A reused operation id inserts nothing. The transaction is then left uncommitted, so
            // the copy inserted above is rolled back when it is disposed.
            if (n != 1) throw Conflict("A operação já foi registada.");
            const string audit = "INSERT INTO zenvitor_document_audit(draft_id,actor_operator_id,action_code,reason,details,created_at_utc) VALUES(@id,@actor,'DuplicateDocumentDraft','Duplicação sob demanda',@details,UTC_TIMESTAMP(6));";
            await cn.ExecuteAsync(new CommandDefinition(audit, new { id, actor, details = "Origem: " + source + ", SHA-256: " + original.SnapshotSha256 + ", operação " + operationId.ToString("D") + "." }, tx, cancellationToken: cancellationToken));
            DocumentLoadResult loaded = await new MySqlDocumentReader().TryLoadAsync(new DocumentKey(id, DocumentStorageKind.Draft, null, copy.Company), cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return loaded.TryGetDocument(out DocumentRecord? document) ? new(DocumentSaveStatus.Saved, $"Cópia independente criada.{automatic.Message}", document, preview) : throw new DocumentFailure(DocumentSaveStatus.Corrupt, "Criado, mas sem prova da releitura.");
        }
        catch (DocumentFailure failure) { return new(failure.Status, failure.Message, null, null); }
        catch (DbException) { return new(DocumentSaveStatus.CommitFailed, "O preenchimento do banco de dados falhou. Não foi criada uma cópia.", null, null); }
        catch (OperationCanceledException) { return new(DocumentSaveStatus.OutcomeUnknown, "A criação foi interrompida; verifique o resultado no banco de dados.", null, null); }
        catch (TimeoutException) { return new(DocumentSaveStatus.OutcomeUnknown, "A criação excedeu o tempo permitido; verifique o resultado no banco de dados.", null, null); }
        catch (DataException ex) { return new(DocumentSaveStatus.OutcomeUnknown, ex.Message, null, null); }
        catch (ArgumentException ex) { return new(DocumentSaveStatus.Invalid, ex.Message, null, null); }
        catch (InvalidOperationException) { return new(DocumentSaveStatus.Unavailable, "A ligação ao MySQL não está disponível.", null, null); }
    }
    public async Task<IReadOnlyList<DocumentTypeOption>> GetTransformationTargetsAsync(IReadOnlyList<DocumentKey> sources, CancellationToken cancellationToken = default)
    {
        // Takes 1 to 100 sources, loaded one at a time. This method has no result mapping, so
        // every failure throws.
        if (sources.Count is 0 or > 100) throw Invalid("Indique entre 1 e 100 origens.");
        DocumentRecord[] records = new DocumentRecord[sources.Count];
        for (int i = 0; i < sources.Count; i++) { DocumentLoadResult loaded = await new MySqlDocumentReader().TryLoadAsync(sources[i], cancellationToken); if (!loaded.TryGetDocument(out DocumentRecord? record)) throw new DocumentFailure(DocumentSaveStatus.Corrupt, loaded.Error ?? "Origem inválida."); records[i] = record; }
        // Distinct().Skip(1).Any() is true when the sources span more than one storage, company or
        // legacy destination.
        if (records.Select(r => (r.Key.Storage, r.Key.Company, r.Key.LegacyDestinationId)).Distinct().Skip(1).Any()) throw Invalid("Todas as origens devem partilhar empresa e tipo operacional.");
        var catalogs = await new MySqlDocumentCatalogSource().LoadAsync(records[0].Draft.Header.DocumentTypeId, records[0].Draft.Header.Date, records[0].Draft.Header.CurrencyCode, records[0].Draft.Header.PriceListId, records[0].Draft.Header.PriceTier, cancellationToken);
        // A target is offered only if every source allows it. Ordinal ordering by code keeps the
        // list stable across cultures.
        return catalogs.TransformationTargets.Where(target => records.All(source => AllowsTarget(source, target, catalogs.DocumentTypes))).OrderBy(t => t.Code, StringComparer.Ordinal).ToArray();
    }
    public async Task<DocumentTransformationResult> TransformAsync(DocumentTransformationRequest request, CancellationToken cancellationToken = default)
    {
        // Hashes pair with sources by index, and they must all be distinct, so two sources with
        // the same snapshot hash are rejected.
        if (request.OperationId == Guid.Empty || request.TargetDocumentTypeId <= 0 || request.Sources.Count is 0 or > 100 || request.ExpectedsnapshotSha256.Count != request.Sources.Count || request.ExpectedsnapshotSha256.Any(string.IsNullOrWhiteSpace) || request.ExpectedsnapshotSha256.Distinct(StringComparer.Ordinal).Count() != request.Sources.Count || String.IsNullOrWhiteSpace(request.Reason) || !DocumentOriginMapping.IsConfirmed(request.ConfirmationText)) throw Invalid("Indique origens distintas com hashes, motivo e confirmação válidos.");
        int? actor = await Actor(cancellationToken);
        try
        {
            await using DbConnection cn = await DatabaseService.OpenConnectionAsync(cancellationToken);
            await RequireOwnTables(cn, cancellationToken);
            DocumentRecord[] sources = new DocumentRecord[request.Sources.Count];
            // One ExpectedVersion is shared by all sources, and CheckSource compares it only for
            // draft-stored sources. A source holding a rounding line must also pass the draft
            // integrity check.
            for (int i = 0; i < request.Sources.Count; i++) { DocumentLoadResult loaded = await new MySqlDocumentReader().TryLoadAsync(request.Sources[i], cancellationToken); if (!loaded.TryGetDocument(out DocumentRecord? source)) throw new DocumentFailure(DocumentSaveStatus.Corrupt, loaded.Error ?? "A origem mudou."); CheckSource(source, request.ExpectedVersion, request.ExpectedsnapshotSha256[i]); if (source.Draft.Lines.Any(l => !l.IsRemoved && l.Kind == DocumentLineKind.RoundingAdjustment && !new DocumentRoundingService().TryVerifyDraftIntegrity(source.Draft, source.Key.Company))) throw Invalid("Não é possível transformar um fecho com hash inválido ou cópia alterada."); sources[i] = source; }
            if (sources.Select(r => (r.Key.Storage, r.Key.Company, r.Key.LegacyDestinationId)).Distinct().Skip(1).Any()) throw Invalid("Todas as origens devem partilhar empresa e tipo operacional.");
            // The catalogs are loaded for the target type but with the first source's date,
            // currency and price settings.
            var catalogs = await new MySqlDocumentCatalogSource().LoadAsync(request.TargetDocumentTypeId, sources[0].Draft.Header.Date, sources[0].Draft.Header.CurrencyCode, sources[0].Draft.Header.PriceListId, sources[0].Draft.Header.PriceTier, cancellationToken);
            DocumentTypeOption target = catalogs.TransformationTargets.SingleOrDefault(t => t.Id == request.TargetDocumentTypeId) ?? throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "O destino mudou.");
            if (!catalogs.DocumentTypes.Any(t => t.Id == sources[0].Draft.Header.DocumentTypeId)) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "A origem mudou.");
            // The operator is checked again just before the transaction, so a session that changed
            // during loading stops the operation.
            await VerifyActor(actor, cancellationToken); await using DbTransaction tx = await cn.BeginTransactionAsync(cancellationToken);
            var existing = await cn.ExecuteScalarAsync<object>(new CommandDefinition("SELECT revision FROM zenvitor_document_operations WHERE operation_id=@op", new { op = request.OperationId.ToString("D") }, tx, cancellationToken: cancellationToken));
            long? existingId = null;
            // This branch never commits. The transaction is disposed unused and the existing draft
            // is returned as it was stored.
            if (existing is not null)
            {
                long previous = Convert.ToInt64(existing);
                existingId = Convert.ToInt64(await cn.ExecuteScalarAsync<object?>(new CommandDefinition("SELECT draft_id FROM zenvitor_document_operations WHERE operation_id=@op", new { op = request.OperationId.ToString("D") }, tx, cancellationToken: cancellationToken)));
                DocumentLoadResult reloadedExisting = await new MySqlDocumentReader().TryLoadAsync(new DocumentKey(existingId.Value, DocumentStorageKind.Draft, null, sources[0].Key.Company), cancellationToken);
                int sameSources = await cn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM zenvitor_document_transformations WHERE operation_id=@op AND target_draft_id=@id", new { op = request.OperationId.ToString("D"), id = existingId.Value }, tx, cancellationToken: cancellationToken));
                // COUNT(*) always yields one row, so LIMIT 1 does not cap the count. Equality with
                // sameSources means every recorded source row carries this confirmation text, and
                // zero rows on both sides also counts as a match.
                bool sameConfirmation = await cn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM zenvitor_document_transformations WHERE operation_id=@op AND target_draft_id=@id AND source_confirmation=@c LIMIT 1", new { op = request.OperationId.ToString("D"), id = existingId.Value, c = request.ConfirmationText }, tx, cancellationToken: cancellationToken)) == sameSources;
                // A line with no source adds null to the set, so any such line makes the two sets
                // differ.
                bool originsMatch = reloadedExisting.TryGetDocument(out DocumentRecord? savedTarget) && savedTarget.Draft.Lines.Select(l => l.SourceDocumentId).ToHashSet().SetEquals(sources.Select(s => (DocumentKey?)s.Key));
                // A replay is accepted only if it names the same origins, target type, entity,
                // document day and currency, and its expected version is one below the stored
                // revision. Any difference is reported as ReferenceChanged, and no second draft is
                // created.
                if (!originsMatch || request.ExpectedVersion != previous - 1 || reloadedExisting.Document?.Draft.Header.DocumentTypeId != request.TargetDocumentTypeId || reloadedExisting.Document.Draft.Header.EntityId != sources[0].Draft.Header.EntityId || reloadedExisting.Document.Draft.Header.Date.Date != request.DocumentDate.Date || reloadedExisting.Document.Draft.Header.CurrencyCode != sources[0].Draft.Header.CurrencyCode || !sameConfirmation) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "A operação já foi registada com parâmetros diferentes; use a versão do rascunho existente.");
                return reloadedExisting.TryGetDocument(out DocumentRecord? recovered) ? new(DocumentSaveStatus.Saved, "Transformação já aplicada anteriormente para este identificador de operação; não foi criada uma segunda cópia.", recovered) : throw new DocumentFailure(DocumentSaveStatus.Corrupt, "A operação está registada, mas a cópia guardada não pôde ser confirmada.");
            }
            var cache = new Dictionary<long, CommercialDocument>();
            foreach (var s in sources) cache[LegacySqlSourceSession.CanonicalDraftedId(s)] = s;
            // Types are de-duplicated by id, first one kept, because ToDictionary throws on
            // repeated keys.
            var documentTypes = catalogs.DocumentTypes.GroupBy(t => t.Id).Select(g => g.First()).ToDictionary(t => t.Id);
            var options = await new DocumentTransformationRuleRepository().LoadAsync(sources.Select(LegacySqlSourceSession.CanonicalDraftedId).ToArray(), cache, documentTypes, target, request.OperationId, 78, false, cancellationToken);
            // A null mapping throws ArgumentOutOfRangeException, which is an ArgumentException and
            // so is returned as Invalid.
            DocumentMapping mapping = any => any ?? throw new ArgumentOutOfRangeException();
            var buildOptions = new DocumentTransformationBuildOptions(options, mapping, documentTypes, target.Id);
            var context = new DocumentTransformationContext(request.OperationId, request.DocumentDate, request.UseCustomTransformationDate, request.UsePendingBalances, sources.Select((s, i) => new DocumentTransformationSource(s, request.ExpectedsnapshotSha256[i])).ToArray(), request.ConfirmationText, request.ConfirmationRequired, new MySqlDocumentOperationsService.MySqlDocumentTransformationRepository(cn, tx));
            // The initial series is kept only when the target code is "1".
            var executed = await new DocumentTransformationExecutor().ExecuteAsync(context, buildOptions with { InitialSeries = string.IsNullOrWhiteSpace(target.Code) || target.Code != "1" ? null : buildOptions.InitialSeries });
            await new MySqlDocumentTransformationRepository(cn, tx).SaveTargetAsync(executed.Result, executed.Target, request.OperationId.ToString("D"), actor, cancellationToken);
            // The new draft is found as the highest id carrying this operation id, read inside the
            // same transaction.
            DocumentLoadResult loaded = await new MySqlDocumentReader().TryLoadAsync(new DocumentKey((await cn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT MAX(id) FROM zenvitor_document_drafts WHERE operation_id=@op",new{op=request.OperationId.ToString("D")},tx,cancellationToken:cancellationToken))),DocumentStorageKind.Draft,null,sources[0].Key.Company),cancellationToken);
            // Failing here leaves the transaction uncommitted, so nothing from this call persists.
            if (!loaded.TryGetDocument(out DocumentRecord? document)) throw new DocumentFailure(DocumentSaveStatus.Corrupt, "A cópia não pôde ser confirmada com releitura.");
            await tx.CommitAsync(cancellationToken);
            return new(DocumentSaveStatus.Saved, "Rascunho criado sob demanda e associado aos originais.", document);
        }
        catch (DocumentFailure f) { return new(f.Status, f.Message, null); }
        catch (DbException) { return new(DocumentSaveStatus.CommitFailed, "O preenchimento do banco de dados falhou. Não foi criada uma cópia.", null); }
        catch (OperationCanceledException) { return new(DocumentSaveStatus.OutcomeUnknown, "A criação foi interrompida; confirme o resultado na origem.", null); }
        catch (TimeoutException) { return new(DocumentSaveStatus.OutcomeUnknown, "A criação excedeu o tempo permitido; confirme o resultado na origem.", null); }
        catch (DataException ex) { return new(DocumentSaveStatus.OutcomeUnknown, ex.Message, null); }
        catch (ArgumentException ex) { return new(DocumentSaveStatus.Invalid, ex.Message, null); }
        catch (InvalidOperationException) { return new(DocumentSaveStatus.Unavailable, "A ligação ao MySQL não está disponível.", null); }
    }
    private static bool AllowsTarget(CommercialDocument source, DocumentTypeOption target, IReadOnlyList<DocumentTypeOption> types)
    {
        DocumentTypeOption? type = types.SingleOrDefault(type => type.Id == source.Header.DocumentTypeId);
        // The source's type must be known. A null restriction on either side means no restriction.
        return type is not null && (type.TransformationTargetId is null || type.TransformationTargetId == target.Id) && (target.TransformationOriginId is null || target.TransformationOriginId == type.Id);
    }
    /// <summary>
    /// A copied line gets a fresh key, is active again, and has its legacy id and stored amounts
    /// cleared so they are recalculated.
    /// </summary>
    private static DocumentLine CopyLine(DocumentLine line) => line with { Key = Guid.NewGuid(), LegacyLineId = null, StoredLineTotal = null, StoredTaxAmount = null, StoredDiscountAmount = null, IsRemoved = false };
    private static void CheckSource(CommercialDocument source, long? version, string sha)
    {
        if (string.IsNullOrWhiteSpace(sha) || !source.SnapshotSha256.Equals(sha, StringComparison.Ordinal)) throw Conflict("O documento de origem mudou. Releia antes de continuar.");
        // The hash comparison is ordinal and case-sensitive. Only draft storage has a row version
        // to compare.
        if (source.Key.Storage == DocumentStorageKind.Draft && source.RowVersion != version) throw Conflict("A versão do rascunho de origem mudou.");
    }
    private async Task<int?> Actor(CancellationToken ct)
    {
        // A missing provider, or a profile without a positive id and a login, counts as no
        // session.
        if (_operatorProvider is null) throw new DocumentFailure(DocumentSaveStatus.Unauthorized, "É necessária uma sessão de operador verificada para guardar rascunhos.");
        OperatorProfile? actor = await _operatorProvider(ct);
        if (actor is null || actor.Id <= 0 || string.IsNullOrWhiteSpace(actor.Login)) throw new DocumentFailure(DocumentSaveStatus.Unauthorized, "A sessão do operador expirou. Entre novamente antes de guardar.");
        return actor.Id;
    }
    /// <summary>
    /// Reads the operator again and compares it with the one captured at the start.
    /// </summary>
    private async Task VerifyActor(int? actor, CancellationToken ct) { if (_operatorProvider is not null && await Actor(ct) != actor) throw new DocumentFailure(DocumentSaveStatus.Unauthorized, "O operador mudou durante a gravação. Não foi confirmada a operação."); }
    private static async Task RequireOwnTables(DbConnection cn, CancellationToken ct)
    {
        const string sql = """
SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE() AND ENGINE='InnoDB'
  AND TABLE_NAME IN ('zenvitor_document_drafts','zenvitor_document_draft_lines','zenvitor_document_operations','zenvitor_document_audit','zenvitor_document_transform_lines');
""";
        // All five tables must exist as InnoDB in the current schema, because the save relies on
        // transactional rollback.
        if (await cn.ExecuteScalarAsync<int>(new CommandDefinition(sql, cancellationToken: ct)) != 5) throw new DocumentFailure(DocumentSaveStatus.TableUnavailable, "O Administrador deve preparar as tabelas transaccionais de rascunhos antes de guardar.");
    }
    private static DocumentDraft Normalize(DocumentDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // 1 to 5000 lines, counting removed ones.
        if (draft.OperationId == Guid.Empty || draft.Id < 0 || draft.Lines.Count is 0 or > 5000) throw Invalid("Indique uma operação válida e entre 1 e 5.000 linhas.");
        // Key uniqueness is checked across all lines, removed ones included.
        if (draft.Lines.Any(line => line.Key == Guid.Empty) || draft.Lines.Select(line => line.Key).Distinct().Count() != draft.Lines.Count) throw Invalid("As linhas devem ter identificadores únicos.");
        // At most one active rounding line is allowed. Removed ones are not counted.
        if (draft.Lines.Count(line => !line.IsRemoved && line.Kind == DocumentLineKind.RoundingAdjustment) > 1) throw Invalid("Só é permitido um acerto de arredondamento por documento.");
        DocumentHeader h = NormalizeCommercial(draft.Header);
        if (draft.Id == 0 && h.PriceTier == 0) h = h with { PriceTier = 1 };
        // A new draft may use only price tiers 1 to 3. Tiers 4 to 6 pass only for existing drafts.
        if (draft.Id == 0 && h.PriceTier is >= 4 and <= 6) throw Invalid("Seleccione o Preço 1, 2 ou 3 para um novo documento; os preços 4 a 6 são referências legadas.");
        if (h.PriceListId is <= 0) throw Invalid("Seleccione uma lista de preços com identificador válido.");
        // DueDate and ValidUntil are nullable, and a null comparison is false, so a missing date
        // passes.
        if (h.Date.Year is < 1900 or > 9998 || h.DueDate < h.Date.Date || h.ValidUntil < h.Date.Date || h.Installments is < 0 or > 10000 || h.GlobalDiscountPercent is < 0 or > 100 || h.ExchangeRate <= 0 || h.Freight < 0 || h.OtherCharges < 0 || h.PriceTier is < 0 or > 6) throw Invalid("Reveja as datas, validade, parcelas, câmbio, tabela de preços, desconto e encargos do documento.");
        Text(h.EntityName, 150, "entidade"); Text(h.EntityTaxId, 25, "NIF"); Text(h.Address, 1000, "morada"); Text(h.OriginAddress, 1000, "morada de origem"); Text(h.Notes, 50000, "observações"); Text(h.ExternalReference, 100, "referência");
        foreach (DocumentLine line in draft.Lines)
        {
            Text(line.Code, 20, "código do artigo"); Text(line.Description, 255, "descrição"); Text(line.Unit, 25, "unidade"); Text(line.Notes, 1000, "observação da linha"); Text(line.Lot, 150, "lote"); Text(line.Color, 150, "cor"); Text(line.SerialNumber, 255, "número de série");
            // A regular line must not carry a rounding snapshot.
            if (!Enum.IsDefined(line.Kind) || line.Kind == DocumentLineKind.Regular && line.RoundingSnapshot is not null) throw Invalid("O tipo de linha ou os metadados do acerto são inválidos.");
            if (line.Kind == DocumentLineKind.RoundingAdjustment) ValidateRoundingLineStructure(line);
            // Only a rounding line may have a negative unit price.
            if (string.IsNullOrWhiteSpace(line.Description) || (line.UnitPrice < 0 && line.Kind != DocumentLineKind.RoundingAdjustment) || line.DiscountPercent is < 0 or > 100 || line.DiscountAmount < 0 || line.WithholdingPercent is < 0 or > 100) throw Invalid("Reveja a descrição, preço, desconto e retenção das linhas.");
            // A null UnitFactor is checked as 1. For example, 0.123456789 has nine decimals and is
            // rejected.
            if (line.UnitFactor <= 0 || decimal.Round(line.UnitFactor ?? 1m, 8) != (line.UnitFactor ?? 1m) || line.CatalogPriceListId is <= 0 || line.CatalogPriceTier is < 0 or > 6 || line.CatalogNetUnitPrice < 0) throw Invalid("Reveja a unidade, factor e origem do preço da linha.");
            // Quantity and price allow at most eight decimals and an absolute value below 10^20.
            foreach (decimal value in new[] { line.Quantity, line.UnitPrice }) if (decimal.Round(value, 8) != value || Math.Abs(value) >= 100000000000000000000m) throw Invalid("Quantidade ou preço excede oito casas decimais ou a precisão suportada.");
        }
        // Removed lines are validated above but dropped here. Legacy ids and stored amounts are
        // cleared so totals are recalculated.
        return draft with { Header = h with { Number = "", IsVoided = false, LegacyDestinationId = null, CurrencyCode = h.CurrencyCode.Trim() }, Lines = draft.Lines.Where(line => !line.IsRemoved).Select(line => line with { LegacyLineId = null, StoredLineTotal = null, StoredTaxAmount = null, StoredDiscountAmount = null }).ToArray() };
    }
    private static async Task<DocumentDraft> ValidateDraft(DbConnection cn, DbTransaction tx, DocumentDraft draft, DocumentCatalogs catalogs, CancellationToken ct, bool hasAutomaticOrigin = false)
    {
        foreach (DocumentLine line in draft.Lines)
        {
            // A delivered quantity, when present, must equal the line quantity.
            if (line.DeliveredQuantity is { } delivered && delivered != line.Quantity) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "O cumprimento parcial ainda não pode ser alterado desta forma.");
            DocumentTransformationLineGuard? guard = (await cn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition("""SELECT guard_json FROM zenvitor_document_transform_lines WHERE draft_id=@id AND line_key=@key;""", new { id = draft.Id, key = line.Key.ToString("D") }, tx, cancellationToken: ct)))?.Length is null or 0 ? null : JsonSerializer.Deserialize<DocumentTransformationLineGuard?>((await cn.QuerySingleAsync<string?>(new CommandDefinition("""SELECT guard_json FROM zenvitor_document_transform_lines WHERE draft_id=@id AND line_key=@key;""", new { id = draft.Id, key = line.Key.ToString("D") }, tx, cancellationToken: ct)))!, Json);
            // A line with a transformation guard may only come from a confirmed manual pending
            // balance of quantities. Its quantity must be positive and no more than the source
            // balance.
            if (guard is not null && (guard.TransformationMode != DocumentTransformationMode.ManualPendingBalance.ToString() || guard.PendingBalance != "Quantities" || guard.SourceKey == 0 || !guard.AllowReduceQuantity || line.Freight != 0 && line.OtherCharges != 0 || line.Quantity <= 0 || guard.SourceBalance < line.Quantity || !guard.SourceLineConfirmed)) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "A alteração da linha transformada excede o saldo ou muda encargos protegidos.");
        }
        if (catalogs.DocumentTypes.FirstOrDefault(item => item.Id == draft.Header.DocumentTypeId) is { Code: "1" } and { Category: "Sales" } sales)
        {
            string? colors = await cn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT p.value FROM zenvitor_app_parameters p JOIN zenvitor_app_verions v ON v.company_name=p.company WHERE p.name='OP_COR_INTERVALO' ORDER BY v.id DESC LIMIT 1", null, tx, cancellationToken: ct));
            // The colour rule applies only to article lines, and the parameter comparison ignores
            // case.
            if (string.Equals(colors, "N", StringComparison.OrdinalIgnoreCase) && draft.Lines.Any(line => !line.IsRemoved && line.ArticleId is not null && line.Color.Length == 0)) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "A cor do artigo é obrigatória para a Factura-Recibo.");
            // Without a rule on the type, defaults apply, adjusted by the regime when any line
            // refers to a returned document.
            DocumentDocumentTypeRuleSnapshot salesType = sales.Rule ?? DocumentRuleOverrides.Apply(new(DocumentEndorsementKind.None, DocumentSelfBillingMode.No), draft.Lines.Select(line => line.ReturnSourceDocumentId is null ? "" : DocumentSelfBillingRegime.Articles393394).FirstOrDefault(value => value.Length > 0) ?? "", true);
            bool selfBilled = false;
            if (salesType.SelfBillingMode != DocumentSelfBillingMode.No)
            {
                EntityEndorsementDefaultsRepository selfBillingDefaults = new();
                // The entity counts as self-billed only when its group entry holds non-empty
                // evidence.
                selfBilled = (await selfBillingDefaults.LoadAsync(cn, tx, [draft.Header.EntityId], ct)).TryGetValue(selfBillingDefaults.EntityGroup, out IReadOnlyDictionary<int, string>? groups) && draft.Header.EntityId is int entityId && groups.TryGetValue(entityId, out string? selfBillingEvidence) && selfBillingEvidence.Length > 0;
            }
            bool restricted = salesType.Endorsement != DocumentEndorsementKind.None || salesType.SelfBillingMode != DocumentSelfBillingMode.No;
            draft = new DocumentRestrictedHeaderPersistence().Enforce(draft, salesType, selfBilled);
            // An endorsed or self-billed sales type can be saved only with an automatic origin.
            if (restricted && !hasAutomaticOrigin) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "Os documentos restringidos devem ser criados por transformação e mantêm uma origem confirmada.");
            const string allocationSql = """
SELECT allocation.article_id, allocation.priority_no, limit_row.id, limit_row.state_code, limit_row.total_vacation_days, limit_row.absence_days, allocation.allocated_days
FROM   zenvitor_absence_mandatory_vacation_allocations allocation JOIN zenvitor_absence_mandatory_vacation_limits limit_row ON limit_row.id=allocation.mandatory_limit_id
WHERE  allocation.draft_id=@id ORDER BY allocation.article_id,allocation.priority_no
""";
            // decimal.Parse uses the current culture, so the stored day values must use its
            // decimal separator.
            EntityEndorsementMandatoryVacationAllocation[] mandatoryAllocations = (await cn.QueryAsync<dynamic>(new CommandDefinition(allocationSql, new { id = draft.Id }, tx, cancellationToken: ct))).Select(row => new EntityEndorsementMandatoryVacationAllocation((int)row.article_id, (int)row.priority_no, (long)row.id, (int)row.state_code, decimal.Parse((string)row.total_vacation_days), decimal.Parse((string)row.absence_days), decimal.Parse((string)row.allocated_days))).ToArray();
            DocumentAbsenceReservationService mandatoryReservations = new();
            await mandatoryReservations.ValidateRestoreAsync(cn, tx, draft.Lines.Where(line => line.IsRemoved && mandatoryReservations.ContainsRestorablePayload(line)), ct);
            draft = new DocumentEndorsementPersistence().Normalize(draft, salesType, mandatoryAllocations);
        }
        // Self-billing exceptions are read inside the transaction, so validation sees the same
        // state that is stored.
        DocumentCatalogs validationCatalogs = catalogs with { SelfBillingExceptions = await new EntitySelfBillingExceptionRepository().LoadAsync(cn, tx, ct) };
        DocumentValidationResult result = await new DocumentSqlValidationService().ValidateAsync(cn, tx, draft, validationCatalogs, true, ct);
        return result.Succeeded ? result.Draft! : throw new DocumentFailure(result.Status, result.Message);
    }
    private static DocumentPreview Calculate(DocumentDraft draft, string company, DocumentCatalogs catalogs)
    {
        // A currency missing from the catalog falls back to 2 decimals.
        int decimals = catalogs.CurrencyDecimals.GetValueOrDefault(draft.Header.CurrencyCode, 2);
        // Taxes are sorted by id before hashing, so their catalog order does not change the
        // calculation key.
        string taxes = HashText(JsonSerializer.Serialize(catalogs.Taxes.OrderBy(tax => tax.Id, StringComparer.Ordinal), Json));
        DocumentPreview value = new DocumentCalculationService().Calculate(draft, company, "legacy-preview:" + taxes, decimals);
        // Computed totals must stay below 10^20 in absolute value, the same bound used for line
        // inputs.
        foreach (decimal amount in new[] { value.Total, value.Net, value.Tax, value.Discount, value.Withholding, value.Charges }) if (Math.Abs(amount) >= 100000000000000000000m) throw Invalid("O total excede a precisão suportada.");
        return value;
    }
    /// <summary>
    /// Id 0 inserts a row and returns LAST_INSERT_ID. Any other id is updated only while
    /// row_version equals version and the row is still in state Draft. A null version compares as
    /// SQL NULL and never matches, so updating an existing draft without a version always raises a
    /// conflict. On success row_version goes up by one, and the lines are deleted and inserted
    /// again.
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
        // position_no is the zero-based list index, so the stored order follows draft.Lines
        // exactly.
        for (int lineIndex = 0; lineIndex < draft.Lines.Count; lineIndex++)
        {
            DocumentLine line = draft.Lines[lineIndex];
            await cn.ExecuteAsync(new CommandDefinition(insertLine, new { id, key = line.Key.ToString("D"), position = lineIndex, article = line.ArticleId, code = line.Code, description = line.Description, quantity = line.Quantity, price = line.UnitPrice, discount = line.DiscountPercent, taxId = line.TaxDefinitionId, rate = line.PreviewTaxRate, warehouse = line.WarehouseId, json = JsonSerializer.Serialize(line, Json) }, tx, cancellationToken: ct));
        }
        return id;
    }
}
