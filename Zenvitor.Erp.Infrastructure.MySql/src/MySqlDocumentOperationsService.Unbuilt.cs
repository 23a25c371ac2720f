/*
 * Runs the document operations on MySQL: defaults for a new document, saving a draft, duplicating
 * a document into a new draft, listing shared transformation targets and transforming sources into
 * a new draft. The save and duplicate paths follow one order. They open a connection, check the
 * own tables, load catalogs, verify the actor, begin a transaction, assign warehouses, call
 * ValidateDraft, calculate a preview, store, write the operation and audit rows, reload the stored
 * draft and commit. Transform loads and checks its sources and replays an earlier run of the same
 * operation id. Otherwise it builds the target through the transformation executor and repository
 * on the shared connection and transaction. Inside the try blocks, failures become status results
 * through the catch clauses. Argument checks and the actor lookup made before a try throw to the
 * caller instead.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;
namespace Zenvitor.Erp.Infrastructure.MySql;
// Out of the build (see the project file). It holds, moved here unchanged:
// - the second copy of the new-document defaults, from .OriginsAndReception (the one built is in
//   .DefaultValues);
// - the first bodies of save, duplicate, transformation targets and transform, and the draft
//   validation they share, from .SaveDuplicateTransform. They stand on about thirty types that
//   exist nowhere in the tree; .SaveDuplicateTransform now holds bodies of these jobs on the types
//   that exist, targets are .TransformationTargets' and validation is .DraftValidation's.
public sealed partial class MySqlDocumentOperationsService : IDocumentOperationsService
{
    /// <summary>
    /// Returns the catalogs narrowed to the requested type, plus at most one proposed entity. An
    /// entity is proposed only when exactly one active client row exists.
    /// </summary>
    public async Task<DocumentNewDefaults> GetNewDocumentDefaultsAsync(
        int documentTypeId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _factory.OpenConnectionAsync(cancellationToken);
        var type = await Catalogs(connection, null, cancellationToken);
        // After narrowing, the defaults carry only types whose Id matches. An unknown id leaves an
        // empty array, and RequireEditableType then sees nothing else to match.
        type = type with
        {
            DocumentTypes = type.DocumentTypes.Where(value => value.Id == documentTypeId).ToArray()
        };
        type.RequireEditableType(documentTypeId);
        // Address, postal code, phone and email each prefer the M_Cc_ column, then the M_ column.
        // Locality also falls back to M_CP_Localidade. Missing text becomes '' and missing ids
        // become 0. A blank currency becomes 'AOA'. Payment terms and method keep the client's id
        // only when the joined row exists with ID above 0, otherwise 0. The discount is clamped to
        // 0..100, so 120 gives 100 and -5 gives 0. A blank or null DESATUALIZADO counts as '0',
        // and only '0' or 'N' rows are active. LIMIT 2 is enough to tell one client from many.
        var entityRows = (await connection.QueryAsync<DefaultEntityRow>(new CommandDefinition("""
            SELECT c.ID Id,COALESCE(c.CODIGO,'') Code,COALESCE(c.NOME,'') Name,
                   COALESCE(c.CONTRIBUINTE,'') TaxId,
                   COALESCE(c.M_Cc_Morada,c.M_Morada,'') Address,COALESCE(c.M_Bairro,'') AddressDistrict,
                   COALESCE(c.M_Cc_CP,c.M_CP,'') PostalCode,
                   COALESCE(c.M_Cc_Localidade,c.M_Localidade,c.M_CP_Localidade,0) LocalityId,
                   (SELECT l.DESCRICAO FROM localidades l WHERE l.ID=COALESCE(c.M_Cc_Localidade,c.M_Localidade,c.M_CP_Localidade,0)) LocalityName,
                   COALESCE(c.M_Cc_Provincia,c.M_Provincia,0) ProvinceId,
                   (SELECT p.DESCRICAO FROM provincias p WHERE p.ID=COALESCE(c.M_Cc_Provincia,c.M_Provincia,0)) ProvinceName,
                   COALESCE(c.M_Cc_Pais,c.M_Pais,0) CountryId,
                   (SELECT p.DESCRICAO FROM paises p WHERE p.ID=COALESCE(c.M_Cc_Pais,c.M_Pais,0)) CountryName,
                   COALESCE(c.M_Cc_Telefone,c.M_Telefone,c.TELEFONE_T_1,'') Phone,
                   COALESCE(c.M_Cc_Email,c.M_Email,c.E_MAIL,'') Email,
                   COALESCE(NULLIF(TRIM(c.MOEDA_CODIGO),''),'AOA') CurrencyCode,
                   CASE WHEN c.TIPO_ID>0 AND tm.ID>0 THEN c.TIPO_ID ELSE 0 END PaymentTermsId,
                   CASE WHEN c.FORMA_PAGAMENTO_ID>0 AND fp.ID>0 THEN c.FORMA_PAGAMENTO_ID ELSE 0 END PaymentMethodId,
                   GREATEST(LEAST(COALESCE(c.DESCONTO_COMERCIAL,0),100),0) DiscountPercent
            FROM clientes c
            LEFT JOIN tipos_pagamentos tm ON tm.ID=c.TIPO_ID
            LEFT JOIN formas_pagamentos fp ON fp.ID=c.FORMA_PAGAMENTO_ID
            WHERE c.ID>0 AND COALESCE(NULLIF(TRIM(CONVERT(c.DESATUALIZADO USING utf8mb4)),''),'0') IN ('0','N')
            ORDER BY c.ID LIMIT 2;
            """, cancellationToken: cancellationToken))).AsList();
        // Zero rows and two rows both give no entity, so a database with several active clients
        // proposes none.
        var entities = entityRows.Count != 1
            ? Array.Empty<DocumentEntityOption>()
            : [EntityOption(entityRows[0])];
        return new DocumentNewDefaults(type, entities);
    }
    /// <summary>
    /// Saves a new or existing draft. originalVersion goes to Store as the expected stored version,
    /// and its presence is recorded as 'found' in the audit row.
    /// </summary>
    public async Task<DocumentSaveResult> SaveDraftAsync(DocumentDraft draft, long? originalVersion, CancellationToken cancellationToken = default)
    {
        DocumentDraft normalized = Normalize(draft);
        // The actor is resolved before the try, so an exception from it reaches the caller instead
        // of becoming a result.
        int? actor = await Actor(cancellationToken);
        try
        {
            await using DbConnection cn = await DatabaseService.OpenConnectionAsync(cancellationToken);
            await RequireOwnTables(cn, cancellationToken);
            DocumentCatalogs catalogs = await new MySqlDocumentCatalogSource().LoadAsync(normalized.Header.DocumentTypeId, normalized.Header.Date, normalized.Header.CurrencyCode, normalized.Header.PriceListId, normalized.Header.PriceTier, cancellationToken);
            // The actor is checked after the catalogs load and before any transaction begins.
            await VerifyActor(actor, cancellationToken);
            DocumentWarehouseAssigner assigner = new();
            // Counts lines that lack a warehouse. The count feeds the check before the
            // transaction, the user message and the audit details.
            int automaticWarehouses = assigner.CountMissingWarehouses(normalized);
            // Copied rounding is reconciled only when all of these hold. The draft is new (Id 0)
            // and no line needs a warehouse. All lines share one source, and that source is a
            // legacy document whose destination id equals the catalogs' rounding target. The first
            // line's source attribute equals the catalog integrity snapshot, and the commercial
            // integrity check passes. Count()==1 is tested before First(), so an empty line list
            // never reaches First().
            bool makeRoundingForCopy = normalized.Id == 0 && automaticWarehouses == 0 && normalized.Lines.Select(line => line.SourceDocumentId).Distinct().Take(2).Count() == 1 && normalized.Lines.First().SourceDocumentId is DocumentKey origin && origin.Storage == DocumentStorageKind.LegacyDocument && origin.LegacyDestinationId == catalogs.RoundingTarget?.Id && normalized.Lines.First().Attributes.TryGetValue(DocumentRoundingService.SourceAttribute, out string? sourceSha) && sourceSha is not null && sourceSha == catalogs.RoundingTargetIntegritySnapshot && new DocumentRoundingService().TryVerifyCommercialIntegrity(normalized, normalized.Company);
            if (makeRoundingForCopy)
            {
                (normalized, string copyRoundingMessage) = ReconcileCopiedRounding(normalized, true, normalized.Company, catalogs);
                // Recounted so that the check below and the messages reflect the reconciled draft
                // rather than the one before reconciliation.
                automaticWarehouses = assigner.CountMissingWarehouses(normalized);
            }
            // Automatic assignment needs a default warehouse, so this fails before the transaction
            // starts.
            if (automaticWarehouses > 0 && catalogs.DefaultWarehouse is null) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "Indique o armazém em cada linha ou defina um armazém principal activo para atribuição automática.");
            await using DbTransaction tx = await cn.BeginTransactionAsync(cancellationToken);
            // Checked on the draft as it stands now, so a rounding line produced by the
            // reconciliation above also counts.
            bool hadRounding = normalized.Lines.Any(l => !l.IsRemoved && l.Kind == DocumentLineKind.RoundingAdjustment);
            if (hadRounding)
            {
                // Any live rounding line is removed. Clearing the rounding target and its snapshot
                // keeps the later steps from deriving rounding again from the catalogs.
                normalized = new DocumentRoundingService().Remove(normalized);
                catalogs = catalogs with { RoundingTarget = null, RoundingTargetIntegritySnapshot = "" };
            }
            DocumentValidationResult automaticWarehouse = assigner.Apply(normalized, catalogs.DefaultWarehouse);
            // A Conflict from the assigner is reported as ReferenceChanged; every other failing
            // status passes through unchanged.
            if (!automaticWarehouse.Succeeded) throw new DocumentFailure(automaticWarehouse.Status == DocumentSaveStatus.Conflict ? DocumentSaveStatus.ReferenceChanged : automaticWarehouse.Status, automaticWarehouse.Message);
            // HasAutomaticOrigin is passed so that ValidateDraft accepts restricted sales types
            // only for drafts with an automatic origin.
            DocumentDraft validated = await ValidateDraft(cn, tx, automaticWarehouse.Draft!, catalogs, cancellationToken, normalized.HasAutomaticOrigin);
            DocumentPreview preview = Calculate(validated, normalized.Company, catalogs);
            long storedId = await Store(cn, tx, validated, preview, originalVersion, cancellationToken);
            // With INSERT IGNORE, a repeated operation id leaves the existing row in place. This
            // method does not read the affected-row count, so the save continues either way.
            const string insert = """
INSERT IGNORE INTO zenvitor_document_operations(operation_id,operation,draft_id,revision,actor_operator_id,committed_at_utc)
VALUES(@op,'Save',@id,@revision,@actor,UTC_TIMESTAMP(6));
""";
            // With no removed rounding this is empty. Otherwise CanApply on the validated draft
            // picks between the two notes.
            string resultRoundingMessage = hadRounding ? new DocumentRoundingService().CanApply(validated, normalized.Company) ? " O acerto de cêntimo anterior foi retirado porque o total mudou; seleccione Fim para o derivar de novo de forma determinística." : " O acerto de cêntimo anterior não é aplicável ao documento reconciliado e foi retirado." : "";
            string resultWarehouseMessage = automaticWarehouses > 0 ? $" O {DatabaseService.AdministrativeMainWarehouse} foi atribuído automaticamente a {automaticWarehouses} linha(s) em falta." : "";
            await cn.ExecuteAsync(new CommandDefinition(insert, new { op = normalized.OperationId.ToString("D"), id = storedId, revision = 1, actor }, tx, cancellationToken: cancellationToken));
            const string audit = """
INSERT INTO zenvitor_document_audit(draft_id,actor_operator_id,action_code,reason,details,before_json,after_json,created_at_utc)
VALUES(@id,@actor,'SaveDocumentDraft','Gravação segura do rascunho',@details,JSON_OBJECT('found',@hadBefore),JSON_OBJECT('lines',@lines,'total',@total),UTC_TIMESTAMP(6));
""";
            // With 2 automatic warehouses the details read "Armazéns automáticos: 2.". With 0 and
            // a removed rounding line they read "Armazéns automáticos: 0; acerto de cêntimo:
            // retirado.". The rounding note is added only when the warehouse message is empty.
            await cn.ExecuteAsync(new CommandDefinition(audit, new { id = storedId, actor, details = "Armazéns automáticos: " + automaticWarehouses + (resultWarehouseMessage.Length > 0 ? "" : "; acerto de cêntimo: " + (hadRounding ? "retirado" : "nenhum")) + ".", hadBefore = originalVersion.HasValue ? 1 : 0, lines = validated.Lines.Count(line => !line.IsRemoved), total = preview.Total }, tx, cancellationToken: cancellationToken));
            // The reload runs before the commit, but its result is checked only after the commit.
            DocumentLoadResult loaded = await new MySqlDocumentReader().TryLoadAsync(new DocumentKey(storedId, DocumentStorageKind.Draft, null, normalized.Company), cancellationToken);
            await tx.CommitAsync(cancellationToken);
            // When this throws, the draft is already committed, yet the caller receives Corrupt
            // with no document.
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
    /// <summary>
    /// Creates an independent draft from an existing document. The snapshot hash and operation id
    /// are required, while expectedVersion may be null and is passed to CheckSource as is.
    /// </summary>
    public async Task<DocumentSaveResult> DuplicateAsync(DocumentKey source, long? expectedVersion, string expectedSnapshotSha256, Guid operationId, CancellationToken cancellationToken = default)
    {
        // These checks throw before the try, so they are not turned into a result.
        if (operationId == Guid.Empty || string.IsNullOrWhiteSpace(expectedSnapshotSha256)) throw Invalid("Indique a operação, a versão e o hash esperados.");
        int? actor = await Actor(cancellationToken);
        try
        {
            await using DbConnection cn = await DatabaseService.OpenConnectionAsync(cancellationToken);
            await RequireOwnTables(cn, cancellationToken);
            DocumentLoadResult source0 = await new MySqlDocumentReader().TryLoadAsync(source, cancellationToken);
            if (!source0.TryGetDocument(out DocumentRecord? original)) throw new DocumentFailure(DocumentSaveStatus.Corrupt, source0.Error ?? "A origem mudou.");
            // CheckSource compares the loaded source with the expected version and hash before
            // anything is copied.
            CheckSource(original, expectedVersion, expectedSnapshotSha256);
            // The copy gets Id 0 so that it is stored as new. Its date becomes today, and
            // ExpectedDate and DueDate become today only if they were set. The number is cleared,
            // price tier 0 becomes 1, and the void flag and legacy destination are cleared.
            // Removed lines are dropped. Each line gets a fresh key, the source key and four
            // origin attributes. If a line already holds one of those keys, ToDictionary throws
            // ArgumentException, which ends as an Invalid result.
            DocumentDraft copy = original.Draft with { Id = 0, OperationId = operationId, Header = original.Draft.Header with { Date = DateTime.Now.Date, ExpectedDate = original.Draft.Header.ExpectedDate is null ? null : DateTime.Now.Date, DueDate = original.Draft.Header.DueDate is null ? null : DateTime.Now.Date, Number = "", PriceTier = original.Draft.Header.PriceTier == 0 ? 1 : original.Draft.Header.PriceTier, PriceListId = original.Draft.Header.PriceListId, IsVoided = false, LegacyDestinationId = null }, Lines = original.Draft.Lines.Where(line => !line.IsRemoved).Select(line => line with { Key = Guid.NewGuid(), SourceDocumentId = source, Attributes = line.Attributes.Concat([new(DocumentOriginMapping.SourceDocumentKey, source.ToString()), new(DocumentOriginMapping.SourceDocumentSha256Key, original.SnapshotSha256), new(DocumentOriginMapping.OriginModeKey, DocumentOriginMode.ManualDuplication.ToString()), new(DocumentOriginMapping.OriginConfirmationKey, DocumentOriginMapping.DuplicationConfirmation)]).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal) }).ToList() };
            DocumentCatalogs catalogs = await new MySqlDocumentCatalogSource().LoadAsync(copy.Header.DocumentTypeId, copy.Header.Date, copy.Header.CurrencyCode, copy.Header.PriceListId, copy.Header.PriceTier, cancellationToken);
            await VerifyActor(actor, cancellationToken);
            // The integrity check uses the copy's header together with the original's live lines,
            // rounding line included.
            bool duplicateRounding = original.Draft.Lines.Any(l => !l.IsRemoved && l.Kind == DocumentLineKind.RoundingAdjustment) && new DocumentRoundingService().TryVerifyCommercialIntegrity(copy with { Lines = original.Draft.Lines.Where(l => !l.IsRemoved).ToList() }, copy.Company);
            if (duplicateRounding)
            {
                // The lines are rebuilt from Regular lines only, so the original rounding line is
                // not copied and origin mode LegacyCopy replaces ManualDuplication. Reconciliation
                // then derives rounding for the copy, and its message is discarded.
                copy = copy with { Lines = original.Draft.Lines.Where(l => !l.IsRemoved && l.Kind == DocumentLineKind.Regular).Select(line => line with { Key = Guid.NewGuid(), SourceDocumentId = source, Attributes = line.Attributes.Concat([new(DocumentOriginMapping.SourceDocumentKey, source.ToString()), new(DocumentOriginMapping.SourceDocumentSha256Key, original.SnapshotSha256), new(DocumentOriginMapping.OriginModeKey, DocumentOriginMode.LegacyCopy.ToString()), new(DocumentOriginMapping.OriginConfirmationKey, DocumentOriginMapping.DuplicationConfirmation)]).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal) }).ToList() };
                (copy, _) = ReconcileCopiedRounding(copy, true, copy.Company, catalogs);
            }
            await using DbTransaction tx = await cn.BeginTransactionAsync(cancellationToken);
            // The assigner's message is appended to the success text on return.
            DocumentValidationResult automatic = new DocumentWarehouseAssigner().Apply(copy, catalogs.DefaultWarehouse);
            if (!automatic.Succeeded) throw new DocumentFailure(automatic.Status == DocumentSaveStatus.Conflict ? DocumentSaveStatus.ReferenceChanged : automatic.Status, automatic.Message);
            DocumentDraft validated = await ValidateDraft(cn, tx, automatic.Draft!, catalogs, cancellationToken);
            DocumentPreview preview = Calculate(validated, copy.Company, catalogs);
            // A null expected version makes Store treat the copy as new.
            long id = await Store(cn, tx, validated, preview, null, cancellationToken);
            const string operation = "INSERT IGNORE INTO zenvitor_document_operations(operation_id,operation,draft_id,revision,actor_operator_id,committed_at_utc) VALUES(@op,'Duplicar',@id,1,@actor,UTC_TIMESTAMP(6));";
            // INSERT IGNORE affects 0 rows when the operation id already exists. The Conflict
            // thrown then leaves the transaction uncommitted, so the stored copy and the audit row
            // are not kept.
            int n = await cn.ExecuteAsync(new CommandDefinition(operation, new { op = operationId.ToString("D"), id, actor }, tx, cancellationToken: cancellationToken));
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
    /// <summary>
    /// Lists the target types allowed for every given source. There is no catch here, so load
    /// failures and the Invalid checks reach the caller as exceptions.
    /// </summary>
    public async Task<IReadOnlyList<DocumentTypeOption>> GetTransformationTargetsAsync(IReadOnlyList<DocumentKey> sources, CancellationToken cancellationToken = default)
    {
        // Between 1 and 100 sources are accepted; 0 or 101 throws.
        if (sources.Count is 0 or > 100) throw Invalid("Indique entre 1 e 100 origens.");
        DocumentRecord[] records = new DocumentRecord[sources.Count];
        for (int i = 0; i < sources.Count; i++) { DocumentLoadResult loaded = await new MySqlDocumentReader().TryLoadAsync(sources[i], cancellationToken); if (!loaded.TryGetDocument(out DocumentRecord? record)) throw new DocumentFailure(DocumentSaveStatus.Corrupt, loaded.Error ?? "Origem inválida."); records[i] = record; }
        // The sources must share one (Storage, Company, LegacyDestinationId) tuple. Skip(1).Any()
        // is true as soon as two distinct tuples exist.
        if (records.Select(r => (r.Key.Storage, r.Key.Company, r.Key.LegacyDestinationId)).Distinct().Skip(1).Any()) throw Invalid("Todas as origens devem partilhar empresa e tipo operacional.");
        // Catalogs are loaded from the first source's header only.
        var catalogs = await new MySqlDocumentCatalogSource().LoadAsync(records[0].Draft.Header.DocumentTypeId, records[0].Draft.Header.Date, records[0].Draft.Header.CurrencyCode, records[0].Draft.Header.PriceListId, records[0].Draft.Header.PriceTier, cancellationToken);
        // A target survives only if AllowsTarget accepts it for each source. Ordinal ordering puts
        // code "10" before "2".
        return catalogs.TransformationTargets.Where(target => records.All(source => AllowsTarget(source, target, catalogs.DocumentTypes))).OrderBy(t => t.Code, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Builds one draft from 1 to 100 sources. It is idempotent on OperationId: a repeated request
    /// with matching parameters returns the earlier draft.
    /// </summary>
    public async Task<DocumentTransformationResult> TransformAsync(DocumentTransformationRequest request, CancellationToken cancellationToken = default)
    {
        // There must be one non-blank hash per source, and all hashes must be distinct, so two
        // sources with the same hash are rejected. A reason and an accepted confirmation text are
        // also required. This throws before the try.
        if (request.OperationId == Guid.Empty || request.TargetDocumentTypeId <= 0 || request.Sources.Count is 0 or > 100 || request.ExpectedsnapshotSha256.Count != request.Sources.Count || request.ExpectedsnapshotSha256.Any(string.IsNullOrWhiteSpace) || request.ExpectedsnapshotSha256.Distinct(StringComparer.Ordinal).Count() != request.Sources.Count || String.IsNullOrWhiteSpace(request.Reason) || !DocumentOriginMapping.IsConfirmed(request.ConfirmationText)) throw Invalid("Indique origens distintas com hashes, motivo e confirmação válidos.");
        int? actor = await Actor(cancellationToken);
        try
        {
            await using DbConnection cn = await DatabaseService.OpenConnectionAsync(cancellationToken);
            await RequireOwnTables(cn, cancellationToken);
            DocumentRecord[] sources = new DocumentRecord[request.Sources.Count];
            // Each source is checked against the single ExpectedVersion and against its own hash,
            // matched by index. A source with a live rounding line must also pass the draft
            // integrity check.
            for (int i = 0; i < request.Sources.Count; i++) { DocumentLoadResult loaded = await new MySqlDocumentReader().TryLoadAsync(request.Sources[i], cancellationToken); if (!loaded.TryGetDocument(out DocumentRecord? source)) throw new DocumentFailure(DocumentSaveStatus.Corrupt, loaded.Error ?? "A origem mudou."); CheckSource(source, request.ExpectedVersion, request.ExpectedsnapshotSha256[i]); if (source.Draft.Lines.Any(l => !l.IsRemoved && l.Kind == DocumentLineKind.RoundingAdjustment && !new DocumentRoundingService().TryVerifyDraftIntegrity(source.Draft, source.Key.Company))) throw Invalid("Não é possível transformar um fecho com hash inválido ou cópia alterada."); sources[i] = source; }
            if (sources.Select(r => (r.Key.Storage, r.Key.Company, r.Key.LegacyDestinationId)).Distinct().Skip(1).Any()) throw Invalid("Todas as origens devem partilhar empresa e tipo operacional.");
            // Catalogs are loaded for the target type, using the first source's date, currency,
            // price list and tier.
            var catalogs = await new MySqlDocumentCatalogSource().LoadAsync(request.TargetDocumentTypeId, sources[0].Draft.Header.Date, sources[0].Draft.Header.CurrencyCode, sources[0].Draft.Header.PriceListId, sources[0].Draft.Header.PriceTier, cancellationToken);
            // The target must still be a transformation target, and the first source's type must
            // still be present in the catalogs.
            DocumentTypeOption target = catalogs.TransformationTargets.SingleOrDefault(t => t.Id == request.TargetDocumentTypeId) ?? throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "O destino mudou.");
            if (!catalogs.DocumentTypes.Any(t => t.Id == sources[0].Draft.Header.DocumentTypeId)) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "A origem mudou.");
            await VerifyActor(actor, cancellationToken); await using DbTransaction tx = await cn.BeginTransactionAsync(cancellationToken);
            // An existing operation row means this operation id already ran, and its revision and
            // draft id are read back.
            var existing = await cn.ExecuteScalarAsync<object>(new CommandDefinition("SELECT revision FROM zenvitor_document_operations WHERE operation_id=@op", new { op = request.OperationId.ToString("D") }, tx, cancellationToken: cancellationToken));
            long? existingId = null;
            if (existing is not null)
            {
                long previous = Convert.ToInt64(existing);
                existingId = Convert.ToInt64(await cn.ExecuteScalarAsync<object?>(new CommandDefinition("SELECT draft_id FROM zenvitor_document_operations WHERE operation_id=@op", new { op = request.OperationId.ToString("D") }, tx, cancellationToken: cancellationToken)));
                DocumentLoadResult reloadedExisting = await new MySqlDocumentReader().TryLoadAsync(new DocumentKey(existingId.Value, DocumentStorageKind.Draft, null, sources[0].Key.Company), cancellationToken);
                int sameSources = await cn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM zenvitor_document_transformations WHERE operation_id=@op AND target_draft_id=@id", new { op = request.OperationId.ToString("D"), id = existingId.Value }, tx, cancellationToken: cancellationToken));
                // True when the rows carrying this confirmation text match, by count, all rows
                // recorded for the operation and target.
                bool sameConfirmation = await cn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM zenvitor_document_transformations WHERE operation_id=@op AND target_draft_id=@id AND source_confirmation=@c LIMIT 1", new { op = request.OperationId.ToString("D"), id = existingId.Value, c = request.ConfirmationText }, tx, cancellationToken: cancellationToken)) == sameSources;
                // Compared as sets, so the order of source lines and repeated sources do not
                // matter.
                bool originsMatch = reloadedExisting.TryGetDocument(out DocumentRecord? savedTarget) && savedTarget.Draft.Lines.Select(l => l.SourceDocumentId).ToHashSet().SetEquals(sources.Select(s => (DocumentKey?)s.Key));
                // A replay must match on several points. The request version must equal the stored
                // revision minus one (revision 3 needs ExpectedVersion 2). The target type, the
                // first source's entity and currency, the date (day only) and the confirmation
                // must all match.
                if (!originsMatch || request.ExpectedVersion != previous - 1 || reloadedExisting.Document?.Draft.Header.DocumentTypeId != request.TargetDocumentTypeId || reloadedExisting.Document.Draft.Header.EntityId != sources[0].Draft.Header.EntityId || reloadedExisting.Document.Draft.Header.Date.Date != request.DocumentDate.Date || reloadedExisting.Document.Draft.Header.CurrencyCode != sources[0].Draft.Header.CurrencyCode || !sameConfirmation) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "A operação já foi registada com parâmetros diferentes; use a versão do rascunho existente.");
                // Returns the earlier draft as Saved without creating a second one.
                return reloadedExisting.TryGetDocument(out DocumentRecord? recovered) ? new(DocumentSaveStatus.Saved, "Transformação já aplicada anteriormente para este identificador de operação; não foi criada uma segunda cópia.", recovered) : throw new DocumentFailure(DocumentSaveStatus.Corrupt, "A operação está registada, mas a cópia guardada não pôde ser confirmada.");
            }
            var cache = new Dictionary<long, CommercialDocument>();
            // Keyed by the canonical id, so a later source with the same id replaces an earlier
            // entry.
            foreach (var s in sources) cache[LegacySqlSourceSession.CanonicalDraftedId(s)] = s;
            // Duplicate type ids keep their first entry, so ToDictionary does not throw.
            var documentTypes = catalogs.DocumentTypes.GroupBy(t => t.Id).Select(g => g.First()).ToDictionary(t => t.Id);
            var options = await new DocumentTransformationRuleRepository().LoadAsync(sources.Select(LegacySqlSourceSession.CanonicalDraftedId).ToArray(), cache, documentTypes, target, request.OperationId, 78, false, cancellationToken);
            DocumentMapping mapping = any => any ?? throw new ArgumentOutOfRangeException();
            var buildOptions = new DocumentTransformationBuildOptions(options, mapping, documentTypes, target.Id);
            var context = new DocumentTransformationContext(request.OperationId, request.DocumentDate, request.UseCustomTransformationDate, request.UsePendingBalances, sources.Select((s, i) => new DocumentTransformationSource(s, request.ExpectedsnapshotSha256[i])).ToArray(), request.ConfirmationText, request.ConfirmationRequired, new MySqlDocumentOperationsService.MySqlDocumentTransformationRepository(cn, tx));
            // InitialSeries is kept only when the target code is exactly "1"; otherwise it is
            // null.
            var executed = await new DocumentTransformationExecutor().ExecuteAsync(context, buildOptions with { InitialSeries = string.IsNullOrWhiteSpace(target.Code) || target.Code != "1" ? null : buildOptions.InitialSeries });
            await new MySqlDocumentTransformationRepository(cn, tx).SaveTargetAsync(executed.Result, executed.Target, request.OperationId.ToString("D"), actor, cancellationToken);
            // The created draft is found as the highest draft id recorded under this operation id.
            DocumentLoadResult loaded = await new MySqlDocumentReader().TryLoadAsync(new DocumentKey((await cn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT MAX(id) FROM zenvitor_document_drafts WHERE operation_id=@op",new{op=request.OperationId.ToString("D")},tx,cancellationToken:cancellationToken))),DocumentStorageKind.Draft,null,sources[0].Key.Company),cancellationToken);
            // Checked before the commit, so a failed reload leaves the transaction uncommitted.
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
    /// <summary>
    /// Rejects lines that break transformation guards, applies the rules for sales type code "1",
    /// then runs the SQL validation. It returns the draft as rewritten by these steps.
    /// </summary>
    private static async Task<DocumentDraft> ValidateDraft(DbConnection cn, DbTransaction tx, DocumentDraft draft, DocumentCatalogs catalogs, CancellationToken ct, bool hasAutomaticOrigin = false)
    {
        foreach (DocumentLine line in draft.Lines)
        {
            // A set delivered quantity must equal the line quantity, so partly fulfilled lines
            // cannot be edited here.
            if (line.DeliveredQuantity is { } delivered && delivered != line.Quantity) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "O cumprimento parcial ainda não pode ser alterado desta forma.");
            // The guard comes from the stored transformed line with the same draft id and line
            // key. Null or empty JSON means the line has no guard.
            DocumentTransformationLineGuard? guard = (await cn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition("""SELECT guard_json FROM zenvitor_document_transform_lines WHERE draft_id=@id AND line_key=@key;""", new { id = draft.Id, key = line.Key.ToString("D") }, tx, cancellationToken: ct)))?.Length is null or 0 ? null : JsonSerializer.Deserialize<DocumentTransformationLineGuard?>((await cn.QuerySingleAsync<string?>(new CommandDefinition("""SELECT guard_json FROM zenvitor_document_transform_lines WHERE draft_id=@id AND line_key=@key;""", new { id = draft.Id, key = line.Key.ToString("D") }, tx, cancellationToken: ct)))!, Json);
            // A guarded line must satisfy every one of these: manual pending-balance mode on
            // "Quantities", a source key, reduction allowed, and no freight or other charges. Its
            // quantity must be positive and no more than the source balance, and the source line
            // must be confirmed. A balance of 5 with quantity 6 fails.
            if (guard is not null && (guard.TransformationMode != DocumentTransformationMode.ManualPendingBalance.ToString() || guard.PendingBalance != "Quantities" || guard.SourceKey == 0 || !guard.AllowReduceQuantity || line.Freight != 0 || line.OtherCharges != 0 || line.Quantity <= 0 || guard.SourceBalance < line.Quantity || !guard.SourceLineConfirmed)) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "A alteração da linha transformada excede o saldo ou muda encargos protegidos.");
        }
        // Both property patterns must match: Code "1" and Category "Sales".
        if (catalogs.DocumentTypes.FirstOrDefault(item => item.Id == draft.Header.DocumentTypeId) is { Code: "1" } and { Category: "Sales" } sales)
        {
            // The parameter is read for the company of the latest version row. The value "N", in
            // any case, makes color required on article lines that are not removed.
            string? colors = await cn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT p.value FROM zenvitor_app_parameters p JOIN zenvitor_app_verions v ON v.company_name=p.company WHERE p.name='OP_COR_INTERVALO' ORDER BY v.id DESC LIMIT 1", null, tx, cancellationToken: ct));
            if (string.Equals(colors, "N", StringComparison.OrdinalIgnoreCase) && draft.Lines.Any(line => !line.IsRemoved && line.ArticleId is not null && line.Color.Length == 0)) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "A cor do artigo é obrigatória para a Factura-Recibo.");
            // The type's own Rule is used when present. Otherwise a rule is built from overrides,
            // with regime Articles393394 if any line has a return source, else "".
            DocumentDocumentTypeRuleSnapshot salesType = sales.Rule ?? DocumentRuleOverrides.Apply(new(DocumentEndorsementKind.None, DocumentSelfBillingMode.No), draft.Lines.Select(line => line.ReturnSourceDocumentId is null ? "" : DocumentSelfBillingRegime.Articles393394).FirstOrDefault(value => value.Length > 0) ?? "", true);
            bool selfBilled = false;
            if (salesType.SelfBillingMode != DocumentSelfBillingMode.No)
            {
                EntityEndorsementDefaultsRepository selfBillingDefaults = new();
                // Self-billed only when the defaults hold the entity group, the header has an
                // entity id and that entity's evidence is not empty.
                selfBilled = (await selfBillingDefaults.LoadAsync(cn, tx, [draft.Header.EntityId], ct)).TryGetValue(selfBillingDefaults.EntityGroup, out IReadOnlyDictionary<int, string>? groups) && draft.Header.EntityId is int entityId && groups.TryGetValue(entityId, out string? selfBillingEvidence) && selfBillingEvidence.Length > 0;
            }
            bool restricted = salesType.Endorsement != DocumentEndorsementKind.None || salesType.SelfBillingMode != DocumentSelfBillingMode.No;
            draft = new DocumentRestrictedHeaderPersistence().Enforce(draft, salesType, selfBilled);
            // Enforce runs first. A restricted type is then rejected unless the caller passed
            // hasAutomaticOrigin, which defaults to false.
            if (restricted && !hasAutomaticOrigin) throw new DocumentFailure(DocumentSaveStatus.ReferenceChanged, "Os documentos restringidos devem ser criados por transformação e mantêm uma origem confirmada.");
            const string allocationSql = """
SELECT allocation.article_id, allocation.priority_no, limit_row.id, limit_row.state_code, limit_row.total_vacation_days, limit_row.absence_days, allocation.allocated_days
FROM   zenvitor_absence_mandatory_vacation_allocations allocation JOIN zenvitor_absence_mandatory_vacation_limits limit_row ON limit_row.id=allocation.mandatory_limit_id
WHERE  allocation.draft_id=@id ORDER BY allocation.article_id,allocation.priority_no
""";
            // Each row maps by column to an allocation. The three day columns arrive as strings
            // and are parsed to decimal.
            EntityEndorsementMandatoryVacationAllocation[] mandatoryAllocations = (await cn.QueryAsync<dynamic>(new CommandDefinition(allocationSql, new { id = draft.Id }, tx, cancellationToken: ct))).Select(row => new EntityEndorsementMandatoryVacationAllocation((int)row.article_id, (int)row.priority_no, (long)row.id, (int)row.state_code, decimal.Parse((string)row.total_vacation_days), decimal.Parse((string)row.absence_days), decimal.Parse((string)row.allocated_days))).ToArray();
            DocumentAbsenceReservationService mandatoryReservations = new();
            // Only removed lines that carry a restorable payload are checked for restore.
            await mandatoryReservations.ValidateRestoreAsync(cn, tx, draft.Lines.Where(line => line.IsRemoved && mandatoryReservations.ContainsRestorablePayload(line)), ct);
            draft = new DocumentEndorsementPersistence().Normalize(draft, salesType, mandatoryAllocations);
        }
        // Self-billing exceptions are loaded inside the same transaction and added to a copy of
        // the catalogs used only for this validation.
        DocumentCatalogs validationCatalogs = catalogs with { SelfBillingExceptions = await new EntitySelfBillingExceptionRepository().LoadAsync(cn, tx, ct) };
        DocumentValidationResult result = await new DocumentSqlValidationService().ValidateAsync(cn, tx, draft, validationCatalogs, true, ct);
        // A failed validation keeps its own status and message.
        return result.Succeeded ? result.Draft! : throw new DocumentFailure(result.Status, result.Message);
    }
}
