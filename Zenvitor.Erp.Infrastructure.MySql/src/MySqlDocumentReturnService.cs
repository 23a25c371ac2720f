/*
 * Prepares credit-note return proposals against legacy invoices in the facturas tables and
 * reserves per-line quantities until a draft is created or the proposal is cancelled. A source
 * line's available quantity is its original quantity times its packaging factor, minus confirmed
 * legacy returns, minus quantities reserved by proposals in the Prepared or DraftCreated state.
 * PrepareAsync, CreateDraftAsync and CancelAsync each check the operator's permission and make the
 * request idempotent: Replay runs before any work, and Record stores the result and an audit row
 * in the same transaction. ValidateLinkedDraftAsync is a public static check for a draft being
 * saved with a link to a proposal. It confirms the draft matches the proposal's stored snapshot
 * and that the reservations still fit the source.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlDocumentReturnService : IDocumentReturnService
{
    /// <summary>
    /// Every serialize and deserialize here uses these options, so request hashes, stored proposal
    /// JSON and replayed results are all produced the same way. Case-insensitive names let stored
    /// JSON bind whatever its property casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private const string ProposalSelect = "SELECT id AS Id,state AS State,row_version AS RowVersion,proposal_json AS ProposalJson,draft_payload_json AS DraftJson,draft_id AS DraftId,CONCAT(draft_operation_id,'') AS DraftOperationId,HEX(request_sha256) AS RequestHash FROM zenvitor_document_return_proposals";
    private readonly IDbConnectionFactory _factory;
    private readonly IDocumentOperationsService _documents;
    /// <summary>
    /// Supplies the signed-in operator. It is called again right before each commit to detect a
    /// session change.
    /// </summary>
    private readonly Func<CancellationToken, Task<OperatorProfile?>>? _operatorProvider;
    public bool CanPrepareReturns { get; }
    /// <summary>
    /// Writing is enabled only when editing is switched on, the document service can edit drafts
    /// and an operator provider exists. Otherwise PrepareAsync, CreateDraftAsync and CancelAsync
    /// return NotAuthorized before touching the database.
    /// </summary>
    public MySqlDocumentReturnService(IDbConnectionFactory factory, IDocumentOperationsService documents, bool editingEnabled = false, Func<CancellationToken, Task<OperatorProfile?>>? operatorProvider = null){_factory=factory;_documents=documents;_operatorProvider=operatorProvider;CanPrepareReturns=editingEnabled&&documents.CanEditDrafts&&operatorProvider is not null;}
    /// <summary>
    /// Only legacy documents with a positive id have return availability; other keys and unknown
    /// sources yield null. The serializable transaction reads the header, lines, legacy returns and
    /// reservations as one consistent view. It only reads, so the commit simply ends it.
    /// </summary>
    public async Task<DocumentReturnAvailability?> GetAvailabilityAsync(DocumentKey source,CancellationToken cancellationToken=default){if(source.Storage!=DocumentStorageKind.Legacy||source.Id<=0)return null;await using var cn=await _factory.OpenConnectionAsync(cancellationToken);await using var tx=await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,cancellationToken);var data=await ReadSource(cn,tx,source.Id,cancellationToken);if(data is null)return null;var result=await Availability(cn,tx,data,cancellationToken);await tx.CommitAsync(cancellationToken);return result;}
    /// <summary>
    /// Lists the proposals for one legacy source, newest id first, capped at 200 rows. Non-legacy
    /// keys give an empty list.
    /// </summary>
    public async Task<IReadOnlyList<DocumentReturnProposal>> GetProposalsAsync(DocumentKey source,CancellationToken cancellationToken=default){if(source.Storage!=DocumentStorageKind.Legacy||source.Id<=0)return[];await using var cn=await _factory.OpenConnectionAsync(cancellationToken);const string sql="SELECT id AS Id,state AS State,row_version AS RowVersion,proposal_json AS ProposalJson,draft_payload_json AS DraftJson,draft_id AS DraftId,CONCAT(draft_operation_id,'') AS DraftOperationId,HEX(request_sha256) AS RequestHash FROM zenvitor_document_return_proposals WHERE source_document_id=@source ORDER BY id DESC LIMIT 200;";
        var rows=await cn.QueryAsync<ProposalRow>(new CommandDefinition(sql,new{source=source.Id},cancellationToken:cancellationToken));
        // Each row's JSON is overlaid with the column values for id, version, state and draft id.
        return rows.Select(Proposal).ToArray();
    }
    /// <summary>
    /// Reads without a transaction or lock, so the result is a snapshot that may change before any
    /// later call.
    /// </summary>
    public async Task<DocumentReturnProposal?> GetProposalAsync(long id,CancellationToken cancellationToken=default){if(id<=0)return null;await using var cn=await _factory.OpenConnectionAsync(cancellationToken);var row=await ReadProposal(cn,null,id,false,cancellationToken);return row is null?null:Proposal(row);}
    /// <summary>
    /// Loads everything Availability needs, under FOR SHARE locks in the caller's transaction, so
    /// other writers cannot change those rows until it ends. Returns null when the header row is
    /// missing or the document service has no view of the source.
    /// </summary>
    private async Task<SourceData?> ReadSource(DbConnection cn,DbTransaction tx,long source,CancellationToken ct)
    {
        // The LEFT JOIN keeps the header even when its type row is missing. In that case TargetId
        // is null, no target is found, and Availability reports the source as having no configured
        // credit note.
        const string headerSql="SELECT f.ID AS Id,f.ANULADA AS Voided,t.idTipoDocNC AS TargetId,\n       t.Devolucao AS IsReturn,t.SAFTInvoiceType AS FiscalType\nFROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE f.ID=@source FOR SHARE;";
        var meta=await cn.QuerySingleOrDefaultAsync<SourceMeta>(new CommandDefinition(headerSql,new{source},transaction:tx,cancellationToken:ct));
        if(meta is null)return null;
        // Quantities are cast to DECIMAL(28,8) so they map to decimal. A missing base unit becomes
        // an empty string, which Availability uses to spot a packaging conversion with no known
        // base unit.
        const string lineSql="SELECT i.ID AS Id,CAST(i.QUANT AS DECIMAL(28,8)) AS Quantity,CAST(i.QuantCaixa AS DECIMAL(28,8)) AS Factor,\n       i.ArtigoPaiID AS ParentId,i.DocAnulado AS Voided,i.linhaRemovida AS Removed,\n       COALESCE(u.NOME,'') AS BaseUnit,CAST(i.ValorIPC AS DECIMAL(28,8)) AS OtherTax\nFROM facturas_itens i LEFT JOIN produtos_embalagem u ON u.ID=i.UnidadeBaseID WHERE i.FACTURA_ID=@source ORDER BY i.ID FOR SHARE;";
        var raw=(await cn.QueryAsync<SourceLine>(new CommandDefinition(lineSql,new{source},transaction:tx,cancellationToken:ct))).ToArray();
        var document=await _documents.GetDocumentAsync(new DocumentKey(DocumentStorageKind.Legacy,source),ct);if(document is null)return null;
        const string targetSql="SELECT ID AS Id,COALESCE(TIPO,'') AS Code,COALESCE(DESCRICAO,'') AS Name,\n       Devolucao AS IsReturn,SAFTInvoiceType AS FiscalType\nFROM facturas_tipo WHERE ID=@target FOR SHARE;";
        // Only the type named by the source type's idTipoDocNC can be a target, and only if it is
        // flagged as a return or has fiscal type NC. An empty array makes the whole source fatal
        // in Availability.
        var targets=(await cn.QueryAsync<TargetRow>(new CommandDefinition(targetSql,new{target=meta.TargetId},transaction:tx,cancellationToken:ct))).Where(t=>(t.IsReturn.HasValue&&t.IsReturn!=0)||string.Equals(t.FiscalType,"NC",StringComparison.OrdinalIgnoreCase)).Select(t=>new DocumentReturnTarget(t.Id,t.Code,t.Name)).ToArray();
        // Finds legacy return lines tied to this source in two ways: through a header's DocOrigem,
        // or through a line's DocOrigem_ITEM pointing at one of the source's lines. Only return
        // types, fiscal type NC or the configured target type count. Voided and removed rows are
        // kept so Availability can detect unknown states.
        const string legacySql="SELECT i.ID AS Id,i.DocOrigem_ITEM AS SourceLineId,f.DocOrigem AS SourceDocumentId,f.ANULADA AS Voided,\n       i.DocAnulado AS LineVoided,i.linhaRemovida AS Removed,CAST(i.QUANT AS DECIMAL(28,8)) AS Quantity,\n       CAST(i.QuantCaixa AS DECIMAL(28,8)) AS Factor\nFROM facturas f INNER JOIN facturas_itens i ON i.FACTURA_ID=f.ID INNER JOIN facturas_tipo t ON t.ID=f.TIPO_ID\nWHERE (f.DocOrigem=@source OR i.DocOrigem_ITEM IN(SELECT s.ID FROM facturas_itens s WHERE s.FACTURA_ID=@source))\n  AND (COALESCE(t.Devolucao,0)<>0 OR UPPER(COALESCE(t.SAFTInvoiceType,''))='NC' OR t.ID=@target)\nORDER BY i.ID FOR SHARE;";
        var legacy=(await cn.QueryAsync<LegacyReturnLine>(new CommandDefinition(legacySql,new{source,target=meta.TargetId},transaction:tx,cancellationToken:ct))).ToArray();
        return new SourceData(document,meta,raw,targets,legacy);
    }
    /// <summary>
    /// Builds per-line availability and warnings. Each failing source-level check overwrites the
    /// fatal message, so only the last one is reported. Each line starts from that fatal message
    /// and then runs its own checks, which also overwrite in order; a line is returnable only when
    /// no reason was set. knownActor avoids asking the operator provider again when the caller
    /// already has the actor.
    /// </summary>
    private async Task<DocumentReturnAvailability> Availability(DbConnection cn,DbTransaction tx,SourceData source,CancellationToken ct,OperatorProfile? knownActor=null)
    {
        // A factor of 1 means the line is already in its document unit; any other factor converts
        // to a base unit.
        const decimal factor=1;
        // This first warning is always present and states what preparing does not do.
        var warnings=new List<string>{"Preparação de nota de crédito: não emite documentos fiscais, não movimenta stock, entregas, conta corrente ou recebimentos."};
        var fatal=string.Empty;
        // Voided is tri-state: null, meaning unknown, is treated the same as voided.
        if(source.Meta.Voided is not 0)fatal="A origem está anulada ou o seu estado não está confirmado.";
        if(source.Meta.IsReturn is not (null or 0)||string.Equals(source.Meta.FiscalType,"NC",StringComparison.OrdinalIgnoreCase))fatal="Não é permitido devolver uma nota de crédito através deste fluxo.";
        // This check runs after the two above, so a missing target replaces their message.
        if(source.Targets.Count==0)fatal="O tipo da origem não tem uma nota de crédito/devolução configurada em idTipoDocNC.";
        // A commercial snapshot source starting with "legacy-" only adds a warning and never
        // blocks.
        if(source.Document.Header.CommercialSnapshotSource.StartsWith("legacy-",StringComparison.Ordinal))warnings.Add("O papel comercial histórico referencia a ficha actual; a proposta preserva a referência e os dados consultados, sem os apresentar como snapshot da emissão antiga.");
        if(source.Document.Header.Freight!=0||source.Document.Header.OtherCharges!=0)warnings.Add("Os encargos/frete do documento original ficam preservados no snapshot, mas não são automaticamente creditados neste rascunho de devolução de artigos.");
        // Paid is checked only when totals are stored; null or 0 adds no warning.
        if(source.Document.StoredTotals?.Paid is not (null or 0))warnings.Add("Os recebimentos/pagamentos históricos não são anulados nem reembolsados pela preparação da nota de crédito.");
        // One legacy return with an unknown state blocks the whole source, because it cannot be
        // decided whether its quantity should be subtracted.
        if(source.Legacy.Any(l=>l.Voided is null||l.LineVoided is null||l.Removed is null))fatal="Há devoluções legadas com estado desconhecido. É necessária reconciliação antes de reservar quantidades.";
        // Only returns confirmed as not voided at document or line level and not removed consume
        // quantity.
        var counted=source.Legacy.Where(l=>l.Voided is 0&&l.LineVoided is 0&&l.Removed is 0).ToArray();
        // Each counted return must point at a line of this source and have a quantity and a
        // positive factor. Matching by article code or batch is never attempted.
        if(counted.Any(l=>l.SourceLineId is null or <=0 || l.Quantity is null || l.Factor is null or <=0 || source.Lines.All(s=>s.Id!=l.SourceLineId)))fatal="Há devoluções legadas sem ligação de linha ou factor fiável. Reconcilie-as; o sistema não associa por código de artigo/lote.";
        // The state filter excludes Cancelled proposals, which is how cancelling releases a
        // reservation. The sums are in base units, as stored on the return lines.
        const string reservedSql="SELECT l.source_line_id AS Id,CAST(SUM(l.quantity) AS DECIMAL(28,8)) AS Quantity\nFROM zenvitor_document_return_lines l INNER JOIN zenvitor_document_return_proposals p ON p.id=l.proposal_id\nWHERE l.source_document_id=@source AND p.state IN('Prepared','DraftCreated') GROUP BY l.source_line_id;";
        var reserved=(await cn.QueryAsync<ReservedRow>(new CommandDefinition(reservedSql,new{source=source.Document.Key.Id},transaction:tx,cancellationToken:ct))).ToDictionary(r=>r.Id,r=>r.Quantity);
        var lines=new List<DocumentReturnLineAvailability>();
        foreach(var raw in source.Lines)
        {
            // Each raw line is matched to the document service's line with the same legacy id;
            // Single requires exactly one such line.
            var line=source.Document.Lines.Single(l=>l.LegacyLineId==raw.Id);
            string reason=fatal;
            if(raw.Quantity is null or<=0||raw.Factor is null or<=0)reason="A quantidade/factor original é desconhecida, nula ou não positiva; não será inferida.";
            // Null voided or removed flags count as unknown and block the line.
            if(raw.Voided is not 0||raw.Removed is not 0||raw.Voided is null||raw.Removed is null)reason="Linha removida, anulada ou com estado desconhecido.";
            // A line with a parent, or a line that is the parent of another, is a kit piece and is
            // never partially returnable here.
            if(raw.ParentId > 0 || source.Lines.Any(s=>s.ParentId==raw.Id))reason="Conjunto/componente legado: a proporção entre componentes exige reconciliação antes de uma devolução parcial.";
            // A null factor also differs from 1, so a null factor with a blank base unit gets this
            // message.
            if(raw.Factor!=factor&&string.IsNullOrWhiteSpace(raw.BaseUnit))reason="A linha usa uma conversão de embalagem sem unidade-base identificada. Reconcilie a unidade antes de devolver.";
            if(raw.OtherTax is not (null or 0))reason="A origem contém um imposto adicional legado não representado na prévia actual. É necessária validação fiscal antes de criar o rascunho.";
            // Original quantity in base units: 3 boxes with factor 12 give 36. An unknown quantity
            // or factor becomes 0, and such a line is already blocked above.
            var original=raw.Quantity.GetValueOrDefault()*raw.Factor.GetValueOrDefault();
            // Absolute values are summed, so a return stored as -2 with factor 12 counts as 24
            // whatever its sign.
            var returned=counted.Where(l=>l.SourceLineId==raw.Id&&l.Quantity is not null&&l.Factor is not null).Sum(l=>Math.Abs(l.Quantity!.Value*l.Factor!.Value));
            var reservedValue=reserved.GetValueOrDefault(raw.Id);
            // Continuing the example, 36 original minus 24 returned minus 6 reserved leaves 6. The
            // result never goes below zero.
            var available=Math.Max(0,original-returned-reservedValue);
            // Over-consumption gets its own reason, because the clamp above would otherwise just
            // show 0.
            if(returned+reservedValue>original)reason="As quantidades já devolvidas/reservadas excedem a origem; reconcilie antes de continuar.";
            // A negative price or a missing historical tax rate also blocks the line. This check
            // runs late, so it overwrites earlier reasons.
            if(line.UnitPrice<0||line.PreviewTaxRate is null)reason="O preço ou a taxa histórica não está confirmado.";
            // Set only when no other reason applies, so the "nothing left" message never hides a
            // more specific problem.
            if(available==0&&reason.Length==0)reason="Não resta quantidade disponível.";
            // The unit is the document unit when the factor is 1 and the base unit otherwise,
            // matching the base-unit quantities. The original document unit and quantity are kept
            // separately.
            lines.Add(new DocumentReturnLineAvailability(raw.Id,line.Code,line.Description,raw.Factor==factor?line.Unit:raw.BaseUnit,original,returned,reservedValue,available,raw.Factor.GetValueOrDefault(),line.UnitPrice,line.PreviewTaxRate,reason.Length==0,reason){OriginalUnit=line.Unit,OriginalDocumentQuantity=raw.Quantity});
        }
        // Added after the loop so the fatal message appears once among the warnings.
        if(fatal.Length>0)warnings.Add(fatal);
        var actor=knownActor;
        // The provider is called only when writing is enabled and no actor was passed in.
        if(actor is null&&CanPrepareReturns&&_operatorProvider is not null)actor=await _operatorProvider(ct);
        // Permission is checked against the source document's own type, not the credit-note
        // target.
        var canPreparePerspective=actor is not null&&actor.Id>0&&await Permission(cn,tx,actor.Id,actor.Login,new ReturnDocumentType(source.Document.Header.DocumentTypeId,source.Document.Header.TypeCode),ct);
        // This warning appears only on workstations that could otherwise prepare returns.
        if(CanPrepareReturns&&!canPreparePerspective)warnings.Add("O perfil actual não está autorizado a gerir devoluções deste tipo de documento.");
        // CanPrepare needs all four: an enabled workstation, a permitted actor, no fatal message
        // and at least one returnable line.
        return new DocumentReturnAvailability(source.Document,source.Targets,lines,warnings,CanPrepareReturns&&canPreparePerspective&&fatal.Length==0&&lines.Any(l=>l.CanReturn));
    }
    /// <summary>
    /// locked adds FOR UPDATE. Callers set it only together with a transaction, so the lock lasts
    /// until that transaction ends.
    /// </summary>
    private static async Task<ProposalRow?> ReadProposal(DbConnection cn,DbTransaction? tx,long id,bool locked,CancellationToken ct)
    { string sql="SELECT id AS Id,state AS State,row_version AS RowVersion,proposal_json AS ProposalJson,draft_payload_json AS DraftJson,draft_id AS DraftId,CONCAT(draft_operation_id,'') AS DraftOperationId,HEX(request_sha256) AS RequestHash FROM zenvitor_document_return_proposals WHERE id=@id"+(locked?" FOR UPDATE":"");return await cn.QuerySingleOrDefaultAsync<ProposalRow>(new CommandDefinition(sql,new{id},transaction:tx,cancellationToken:ct));}
    /// <summary>
    /// Id, row version, state and draft id come from their columns rather than the stored JSON.
    /// Enum.Parse throws if the state column holds an unknown name.
    /// </summary>
    private static DocumentReturnProposal Proposal(ProposalRow row)=>(JsonSerializer.Deserialize<DocumentReturnProposal>(row.ProposalJson,Json)??throw new InvalidOperationException("Proposta inválida.")) with { Id=row.Id,RowVersion=row.RowVersion,State=Enum.Parse<DocumentReturnState>(row.State),DraftId=row.DraftId };
    /// <summary>
    /// A missing operator, a non-positive id or a blank login fails as NotAuthorized.
    /// </summary>
    private async Task<OperatorProfile> Actor(CancellationToken ct)
    { var actor=_operatorProvider is null?null:await _operatorProvider(ct); if(actor is null||actor.Id<=0||string.IsNullOrWhiteSpace(actor.Login)) throw new ReturnFailure(DocumentSaveStatus.NotAuthorized,"Entre novamente com o seu utilizador antes de preparar uma devolução."); return actor; }
    /// <summary>
    /// Runs after all writes and just before commit. If the signed-in operator changed meanwhile,
    /// the exception skips the commit, so nothing is saved under the wrong identity.
    /// </summary>
    private async Task VerifyActor(OperatorProfile original,CancellationToken ct)
    { var actor=await Actor(ct); if(actor.Id!=original.Id||actor.Login!=original.Login) throw new ReturnFailure(DocumentSaveStatus.NotAuthorized,"A sessão mudou. A operação não foi confirmada."); }
    /// <summary>
    /// The hex is uppercase, the same as MySQL HEX of request_sha256, so Replay can compare
    /// ordinally. The hash is taken over JSON, so renaming a serialized property changes every
    /// hash.
    /// </summary>
    private static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value,Json))));
    /// <summary>
    /// Maps exceptions to results. MySQL errors 1062 (duplicate key), 1205 (lock wait timeout) and
    /// 1213 (deadlock) become Conflict. Other database errors become Unavailable, with advice to
    /// repeat under the same operation id, which Replay makes repeatable.
    /// </summary>
    private static DocumentReturnResult Failure(Exception ex) => ex switch
    { ReturnFailure f=>new(f.Status,f.Message), ArgumentException a=>new(DocumentSaveStatus.ValidationFailed,a.Message), MySqlException{Number:1062 or 1205 or 1213}=>new(DocumentSaveStatus.Conflict,"Outra operação utilizou estas quantidades. Releia ou repita com a mesma operação."), OverflowException=>new(DocumentSaveStatus.ValidationFailed,"Os valores excedem a precisão suportada."), _=>new(DocumentSaveStatus.Unavailable,"Não foi possível confirmar a operação. Verifique a ligação e repita mantendo a mesma operação."), };
    /// <summary>
    /// Throws ValidationFailed, which Failure then turns into a result.
    /// </summary>
    private static void Require(bool condition,string message){ if(!condition) throw new ReturnFailure(DocumentSaveStatus.ValidationFailed,message); }
    /// <summary>
    /// Checks a draft being saved, inside the caller's connection and transaction, against the
    /// return proposal it is linked to. A draft with no link passes only if none of its lines
    /// carries return-source fields. actorId must be positive; without it the permission check
    /// fails.
    /// </summary>
    public static async Task ValidateLinkedDraftAsync(DbConnection cn,DbTransaction tx,DocumentDraft draft,CancellationToken cancellationToken=default,int? actorId=null)
    {
        // For an existing draft, reads the proposal id from its saved header, so a save cannot
        // drop or swap a link the draft already has.
        long? previous=null; if(draft.Id>0)previous=await cn.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT CAST(JSON_UNQUOTE(JSON_EXTRACT(header_json,'$.ReturnProposalId')) AS SIGNED) FROM zenvitor_document_drafts WHERE id=@id;",new{id=draft.Id},transaction:tx,cancellationToken:cancellationToken));
        // previous is null for a new or unlinked draft. In that case the check is skipped, because
        // null > 0 is false.
        if(previous>0&&draft.Header.ReturnProposalId!=previous)throw new ArgumentException("Não pode remover ou substituir a ligação à proposta de devolução.");
        // Without a link, any return-source field on a line is refused, so return lines cannot be
        // created outside a proposal.
        long proposalId;if(draft.Header.ReturnProposalId is { } value)proposalId=value;else{if(draft.Lines.Any(l=>l.ReturnSourceDocumentId is not null||l.ReturnSourceLineId is not null||l.ReturnSourceQuantityFactor is not null))throw new ArgumentException("Uma linha de devolução deve pertencer à respectiva proposta validada.");return;}
        // Locks the proposal row FOR UPDATE, so its state and draft link cannot change until the
        // caller's transaction ends.
        var row=await ReadProposal(cn,tx,proposalId,true,cancellationToken)??throw new ArgumentException("Proposta de devolução não encontrada. Não foi guardado um rascunho.");
        if(row.State=="Cancelled")throw new ArgumentException("A proposta de devolução foi cancelada; o seu rascunho não pode ser guardado.");
        // A proposal that already has a draft may only be saved again through that same draft.
        if(row.DraftId is { } existing&&draft.Id!=existing)throw new ArgumentException("Esta proposta já está ligada a outro rascunho.");
        // A new draft must carry the draft operation id generated at prepare time and stored on
        // the proposal. This means only the draft built from the proposal's snapshot can be
        // created.
        if(draft.Id==0&&!string.Equals(draft.OperationId.ToString("D"),row.DraftOperationId,StringComparison.Ordinal))throw new ArgumentException("Crie a nota de crédito a partir da proposta para preservar as reservas e impedir duplicações.");
        // The expected draft is the snapshot stored on the proposal when it was prepared.
        var expected=JsonSerializer.Deserialize<DocumentDraft>(row.DraftJson,Json)??throw new ArgumentException("O snapshot da devolução está incompleto.");
        // The source document is taken from the expected snapshot's lines, not from the incoming
        // draft. SingleOrDefault expects one distinct value.
        var sourceDocumentId=expected.Lines.Select(l=>l.ReturnSourceDocumentId).Distinct().SingleOrDefault();
        // Permission uses the source's current type and an empty login, so only the operator id is
        // checked against the user row.
        if(actorId is not > 0||sourceDocumentId is not > 0||!await Permission(cn,tx,actorId.Value,"",await CurrentType(cn,tx,sourceDocumentId.Value,cancellationToken),cancellationToken))throw new ArgumentException("O perfil actual não tem permissão para gerir devoluções deste tipo de documento.");
        // Canonical reduces both drafts to the fields the proposal fixes. Both are serialized with
        // the same options and parsed back so they can be compared structurally.
        using var left=JsonDocument.Parse(JsonSerializer.Serialize(Canonical(expected),Json));using var right=JsonDocument.Parse(JsonSerializer.Serialize(Canonical(draft),Json));
        // Any remaining difference in header, lines, quantities or prices rejects the save.
        if(!SameJson(left.RootElement,right.RootElement))throw new ArgumentException("O rascunho de devolução preserva as quantidades, partes e valores da proposta. Não pode ser alterado ou transformado fora desse fluxo.");
        // Even an identical draft is rechecked against the current source and reservations, which
        // may have changed since prepare.
        await ValidateCapacityAtDraftSave(cn,tx,expected,cancellationToken);
    }
    /// <summary>
    /// Rechecks at draft save that the source is still valid and that this proposal's reservations,
    /// together with every other claim, still fit within the source quantities.
    /// </summary>
    private static async Task ValidateCapacityAtDraftSave(DbConnection cn,DbTransaction tx,DocumentDraft expected,CancellationToken ct)
    {
        // Every line must name the same positive source document.
        var ids=expected.Lines.Select(l=>l.ReturnSourceDocumentId).Distinct().ToArray();if(ids.Length!=1||ids[0] is not > 0)throw new ArgumentException("A devolução não tem uma origem de linhas inequívoca.");var source=ids[0]!.Value;
        // A FOR UPDATE capacity row is the durable mutual exclusion point for the
        // last remaining quantity of this origin. Lock it before validating totals
        // or draft state that other authorized flows may already hold.
        foreach(var line in expected.Lines.OrderBy(l=>l.ReturnSourceLineId))await cn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT source_document_id FROM zenvitor_document_return_capacity WHERE source_document_id=@source AND source_line_id=@line FOR UPDATE;",new{source,line=line.ReturnSourceLineId},transaction:tx,cancellationToken:ct));
        // The target type configured for the source must still equal the draft's document type.
        const string metaSql="SELECT f.ID AS Id,f.ANULADA AS Voided,t.idTipoDocNC AS TargetId FROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE f.ID=@source FOR SHARE;";
        var meta=await cn.QuerySingleOrDefaultAsync<SourceMeta>(new CommandDefinition(metaSql,new{source},transaction:tx,cancellationToken:ct));
        // The pattern also rejects a missing header and an unknown voided state.
        if(meta is not{Voided:0}||meta.TargetId!=expected.Header.DocumentTypeId)throw new ArgumentException("A origem foi anulada ou o destino configurado mudou. Releia a proposta antes de continuar.");
        const string originalSql="SELECT ID AS Id,CAST(QUANT AS DECIMAL(28,8)) AS Quantity,CAST(QuantCaixa AS DECIMAL(28,8)) AS Factor,DocAnulado AS Voided,linhaRemovida AS Removed FROM facturas_itens WHERE FACTURA_ID=@source FOR SHARE;";
        var originals=(await cn.QueryAsync<SourceLine>(new CommandDefinition(originalSql,new{source},transaction:tx,cancellationToken:ct))).ToArray();
        const string legacySql="SELECT i.DocOrigem_ITEM AS SourceLineId,f.ANULADA AS Voided,i.DocAnulado AS LineVoided,i.linhaRemovida AS Removed,\n       CAST(i.QUANT AS DECIMAL(28,8)) AS Quantity,CAST(i.QuantCaixa AS DECIMAL(28,8)) AS Factor\nFROM facturas f INNER JOIN facturas_itens i ON i.FACTURA_ID=f.ID INNER JOIN facturas_tipo t ON t.ID=f.TIPO_ID\nWHERE(f.DocOrigem=@source OR i.DocOrigem_ITEM IN(SELECT s.ID FROM facturas_itens s WHERE s.FACTURA_ID=@source))\n  AND(COALESCE(t.Devolucao,0)<>0 OR UPPER(COALESCE(t.SAFTInvoiceType,''))='NC' OR t.ID=@target) FOR SHARE;";
        var legacy=(await cn.QueryAsync<LegacyReturnLine>(new CommandDefinition(legacySql,new{source,target=expected.Header.DocumentTypeId},transaction:tx,cancellationToken:ct))).ToArray();
        // The same unknown-state rule as Availability: one undetermined legacy return blocks
        // everything.
        if(legacy.Any(l=>l.Voided is null||l.LineVoided is null||l.Removed is null))throw new ArgumentException("Uma devolução legada tem estado desconhecido. Reconcilie antes de continuar.");
        var counted=legacy.Where(l=>l.Voided is 0&&l.LineVoided is 0&&l.Removed is 0).ToArray();
        // Counted legacy returns need a valid link to a line of this source, a quantity and a
        // positive factor.
        if(counted.Any(l=>l.SourceLineId is null or<=0||l.Quantity is null||l.Factor is null or<=0||originals.All(o=>o.Id!=l.SourceLineId)))throw new ArgumentException("Há devoluções legadas sem ligação/factor fiável; é necessária reconciliação.");
        // Reservation rows are read individually, including this proposal's own, so its exact
        // quantities can be matched and all of them summed.
        const string reservedSql="SELECT l.proposal_id AS ProposalId,l.source_line_id AS Id,l.quantity AS Quantity,l.source_quantity AS OriginalQuantity FROM zenvitor_document_return_lines l\nINNER JOIN zenvitor_document_return_proposals p ON p.id=l.proposal_id\nWHERE l.source_document_id=@source AND p.state IN('Prepared','DraftCreated') FOR SHARE;";
        var reservations=(await cn.QueryAsync<ReservationLine>(new CommandDefinition(reservedSql,new{source},transaction:tx,cancellationToken:ct))).ToArray();
        foreach(var line in expected.Lines)
        {
            var raw=originals.SingleOrDefault(o=>o.Id==line.ReturnSourceLineId);
            // The factor must equal the one recorded on the draft line at prepare time. A changed
            // packaging factor would change the base-unit meaning of every quantity.
            if(raw is not{Voided:0,Removed:0}||raw.Quantity is null or<=0||raw.Factor is null or<=0||raw.Factor!=line.ReturnSourceQuantityFactor)throw new ArgumentException("A quantidade, factor ou estado de uma linha de origem mudou. Releia a proposta.");
            // The proposal's reservation for this line must still hold the draft quantity, and an
            // original quantity equal to the current quantity times factor, such as 3 × 12 = 36.
            var reservation=reservations.SingleOrDefault(r=>r.ProposalId==expected.Header.ReturnProposalId&&r.Id==raw.Id);if(reservation is null||reservation.Quantity!=line.Quantity||reservation.OriginalQuantity!=raw.Quantity*raw.Factor)throw new ArgumentException("A reserva ou a quantidade original mudou. Não foi criado um rascunho.");
            // consumed includes this proposal's own reservation. For example, 24 returned plus
            // reservations of 6 and 6 gives 36, which fits an original of 36; one more unit would
            // fail.
            var consumed=counted.Where(l=>l.SourceLineId==raw.Id).Sum(l=>Math.Abs(l.Quantity!.Value*l.Factor!.Value))+reservations.Where(r=>r.Id==raw.Id).Sum(r=>r.Quantity);
            if(consumed>raw.Quantity*raw.Factor)throw new ArgumentException("Outra devolução legada consumiu a quantidade reservada. Não foi criado um rascunho; reconcilie a origem.");
        }
    }
    /// <summary>
    /// Blanks the fields left out of the comparison: number, voided flag, legacy destination,
    /// per-line legacy ids and stored totals. It also sets the snapshot-source marker the same way
    /// BuildDraft does and trims the currency code.
    /// </summary>
    private static object Canonical(DocumentDraft draft)=>new{Header=draft.Header with{Number="",IsVoided=false,LegacyDestinationId=null,CommercialSnapshotSource=draft.Header.CommercialEntityId is null?"":"draft-snapshot",CurrencyCode=draft.Header.CurrencyCode.Trim()},Lines=draft.Lines.Select(l=>l with{LegacyLineId=null,StoredLineTotal=null,StoredTaxAmount=null,StoredDiscountAmount=null}).ToArray()};
    /// <summary>
    /// Objects compare by property count and by name, in any order. Arrays compare element by
    /// element in order. Numbers compare as decimals, so 1.50 equals 1.5. Strings compare
    /// ordinally. Booleans and null compare by raw text.
    /// </summary>
    private static bool SameJson(JsonElement left,JsonElement right)=>left.ValueKind==right.ValueKind&&left.ValueKind switch
    { JsonValueKind.Object=>left.EnumerateObject().Count()==right.EnumerateObject().Count()&&left.EnumerateObject().All(p=>right.TryGetProperty(p.Name,out var other)&&SameJson(p.Value,other)), JsonValueKind.Array=>left.GetArrayLength()==right.GetArrayLength()&&left.EnumerateArray().Zip(right.EnumerateArray()).All(p=>SameJson(p.First,p.Second)), JsonValueKind.Number=>left.GetDecimal()==right.GetDecimal(), JsonValueKind.String=>left.GetString()==right.GetString(), _=>left.GetRawText()==right.GetRawText()};
    /// <summary>
    /// Grants return management when the user row is an accepted login with a valid profile and one
    /// of its effective profiles holds a matching DocTipo key with action devolucao. All rows are
    /// read FOR SHARE in the caller's transaction.
    /// </summary>
    private static async Task<bool> Permission(DbConnection cn,DbTransaction tx,int actorId,string login,ReturnDocumentType? type,CancellationToken ct)
    {
        // A blank type code, or one containing ';', is refused, since the permission keys use ';'
        // as a separator.
        if(actorId<=0||type is null||string.IsNullOrWhiteSpace(type.Code)||type.Code.Contains(';'))return false;
        const string actorSql="SELECT u.ID AS Id,COALESCE(u.LOGIN_NOME,'') AS Login,u.LOGIN_TIPO AS LoginType,u.OPTACESSO AS AccessMode,p.ID AS ProfileId\nFROM utilizador u LEFT JOIN utilizador_perfil p ON p.ID=u.PERFIL WHERE u.ID=@id FOR SHARE;";
        var actor=await cn.QuerySingleOrDefaultAsync<PermissionActor>(new CommandDefinition(actorSql,new{id=actorId},transaction:tx,cancellationToken:ct));
        // Refused when any of these holds: the user row is missing (actor?.LoginType is then null,
        // which is not 0); LoginType is not 0; AccessMode is not a whole number from 0 to 2;
        // ProfileId is missing, zero or fractional; the login is blank; or a non-empty expected
        // login differs ignoring case.
        if(actor?.LoginType!=0||actor.AccessMode is null||actor.AccessMode<0||actor.AccessMode>2||actor.AccessMode!=decimal.Truncate(actor.AccessMode.Value)||actor.ProfileId is null||actor.ProfileId==0||actor.ProfileId!=decimal.Truncate(actor.ProfileId.Value)||string.IsNullOrWhiteSpace(actor.Login)||(login.Length>0&&!actor.Login.Equals(login,StringComparison.OrdinalIgnoreCase)))return false;
        // Gets the profile ids whose permissions apply to this user. The keys query uses them as
        // an IN list.
        var scopes=await LegacyProfileAssignments.ReadEffectiveAsync(cn,tx,actorId,actor.ProfileId.Value,true,ct);
        const string keysSql="SELECT CHAVE FROM navegador_permissoes WHERE UTILIZADOR_PERFIL IN @profiles AND CHAVE LIKE 'DocTipo;%' FOR SHARE;";
        return (await cn.QueryAsync<string>(new CommandDefinition(keysSql,new{profiles=scopes},transaction:tx,cancellationToken:ct))).Any(key=>LegacyDocumentPermissionKey.MatchesAction(key,type.Id,type.Code,"devolucao",4));
    }
    /// <summary>
    /// The throwing form of Permission, used by the write operations.
    /// </summary>
    private static async Task RequirePermission(DbConnection cn,DbTransaction tx,OperatorProfile actor,ReturnDocumentType? type,CancellationToken ct)
    { if(!await Permission(cn,tx,actor.Id,actor.Login,type,ct)) throw new ReturnFailure(DocumentSaveStatus.NotAuthorized,"Os seus perfis não têm permissão para gerir devoluções deste tipo de documento. Confirme o acesso no Administrador."); }
    /// <summary>
    /// Returns the source's current type id and code, or null when the source or its type row is
    /// missing. Permission treats null as no permission.
    /// </summary>
    private static Task<ReturnDocumentType?> CurrentType(DbConnection cn,DbTransaction tx,long source,CancellationToken ct)=>cn.QuerySingleOrDefaultAsync<ReturnDocumentType?>(new CommandDefinition("SELECT t.ID Id,COALESCE(t.TIPO,'') Code FROM facturas f INNER JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE f.ID=@source FOR SHARE;",new{source},transaction:tx,cancellationToken:ct));
    /// <summary>
    /// Validates the request, then in one serializable transaction locks the chosen lines' capacity
    /// rows, recomputes availability and stores a Prepared proposal. It also stores the proposal's
    /// draft snapshot and one reservation row per line. Returns Saved with the new id and version
    /// 1.
    /// </summary>
    public async Task<DocumentReturnResult> PrepareAsync(DocumentReturnPrepareCommand command,CancellationToken cancellationToken=default)
    {
        if(!CanPrepareReturns)return new(DocumentSaveStatus.NotAuthorized,"Este posto não está autorizado a preparar devoluções.");
        DocumentReturnTarget? target=null;
        try{
            Require(command.OperationId!=Guid.Empty&&command.Source.Storage==DocumentStorageKind.Legacy&&command.Source.Id>0,"Seleccione um documento legado de origem e uma operação válida.");
            Require(command.Date.Year is >=1900 and <=9998,"Indique uma data válida.");
            var reason=command.CreditReason.Trim();Require(reason.Length is >0 and <=2000,"Indique um motivo de crédito com até 2.000 caracteres.");
            // Allows up to 5000 distinct lines. Each quantity must be positive, have at most eight
            // decimals and be below 10^20, which keeps it within DECIMAL(28,8).
            Require(command.Lines.Count is >0 and <=5000 &&
                command.Lines.All(l=>l.SourceLineId>0&&l.Quantity>0&&decimal.Round(l.Quantity,8)==l.Quantity&&l.Quantity< 100000000000000000000m)&&
                command.Lines.Select(l=>l.SourceLineId).Distinct().Count()==command.Lines.Count,"Seleccione linhas distintas e quantidades positivas com até oito casas decimais.");
            // Lines are sorted by source line id and the reason is trimmed before hashing. The
            // same request with lines in another order then gives the same hash, and capacity rows
            // are locked in a fixed order.
            var normalized=command with{CreditReason=reason,Lines=command.Lines.OrderBy(l=>l.SourceLineId).ToArray()};
            var hash=Hash(normalized);
            // The actor is resolved before the connection opens; a missing operator fails as
            // NotAuthorized.
            var actor=await Actor(cancellationToken);
            await using var cn=await _factory.OpenConnectionAsync(cancellationToken);await using var tx=await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,cancellationToken);
            // A known operation id with a matching hash returns its recorded result without
            // repeating any writes. A known id with a different hash is a Conflict.
            var replay=await Replay(cn,tx,command.OperationId,hash,cancellationToken);
            if(replay is not null){await tx.CommitAsync(cancellationToken);return replay;}
            // Creates, if missing, and locks FOR UPDATE one capacity row per source line, in
            // ascending line order. Concurrent prepares and draft saves for the same line wait
            // here, so two of them cannot both take the last available quantity.
            foreach(var selected in normalized.Lines)
            {
                // ON DUPLICATE KEY UPDATE sets an unchanged column, so the insert does nothing
                // when the row already exists.
                await cn.ExecuteAsync(new CommandDefinition("INSERT INTO zenvitor_document_return_capacity(source_document_id,source_line_id) VALUES(@source,@line) ON DUPLICATE KEY UPDATE source_document_id=source_document_id;",new{source=command.Source.Id,line=selected.SourceLineId},transaction:tx,cancellationToken:cancellationToken));
                await cn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT source_document_id FROM zenvitor_document_return_capacity WHERE source_document_id=@source AND source_line_id=@line FOR UPDATE;",new{source=command.Source.Id,line=selected.SourceLineId},transaction:tx,cancellationToken:cancellationToken));
            }
            var source=await ReadSource(cn,tx,command.Source.Id,cancellationToken)??throw new ReturnFailure(DocumentSaveStatus.ValidationFailed,"Documento de origem não encontrado.");
            // The caller's expected snapshot hash must match the source as read now. A source that
            // changed since the user viewed it is a Conflict.
            await RequirePermission(cn,tx,actor,new ReturnDocumentType(source.Document.Header.DocumentTypeId,source.Document.Header.TypeCode),cancellationToken); if(!string.Equals(source.Document.SnapshotSha256,command.ExpectedSnapshotSha256,StringComparison.Ordinal))throw new ReturnFailure(DocumentSaveStatus.Conflict,"O documento de origem mudou. Releia-o antes de preparar a devolução.");
            // Availability is recomputed after the locks are held, using the actor already
            // resolved. If preparing is not possible, its warnings become the validation message.
            var available=await Availability(cn,tx,source,cancellationToken,actor);Require(available.CanPrepare,string.Join(" ",available.Warnings));
            target=available.Targets.SingleOrDefault(t=>t.Id==command.TargetTypeId)??throw new ReturnFailure(DocumentSaveStatus.ValidationFailed,"Seleccione a nota de crédito configurada para a origem.");
            // Each chosen line must be returnable, and its quantity must not exceed the available
            // base quantity, which already subtracts other active reservations.
            foreach(var selected in normalized.Lines){var line=available.Lines.SingleOrDefault(l=>l.SourceLineId==selected.SourceLineId);Require(line is not null&&line.CanReturn,line?.UnavailableReason??"Uma linha seleccionada não pertence à origem.");if(selected.Quantity>line!.AvailableQuantity)throw new ReturnFailure(DocumentSaveStatus.Conflict,"Uma quantidade excede o saldo disponível após devoluções e reservas. Releia a origem.");}
            // Each proposal line keeps the source line's historical price, tax rate and stored
            // totals. It also keeps the unit, original base quantity and factor computed by
            // availability.
            var lines=normalized.Lines.Select(selected=>{var l=source.Document.Lines.Single(l=>l.LegacyLineId==selected.SourceLineId);var a=available.Lines.Single(l=>l.SourceLineId==selected.SourceLineId);
                return new DocumentReturnProposalLine(selected.SourceLineId,l.Code,l.Description,a.Unit,selected.Quantity,a.OriginalQuantity,a.QuantityFactor,l.UnitPrice,l.PreviewTaxRate,l.StoredLineTotal,l.StoredTaxAmount,l.StoredDiscountAmount);
            }).ToArray();
            // The proposal starts in the Prepared state at version 1; its warnings are the
            // availability warnings.
            var proposal=new DocumentReturnProposal{Source=command.Source,SourceNumber=source.Document.Header.TypeCode+" "+source.Document.Header.Number,SourceSnapshotSha256=source.Document.SnapshotSha256,Target=target,Date=command.Date,CreditReason=reason,EntityName=source.Document.Header.EntityName,CurrencyCode=source.Document.Header.CurrencyCode,Lines=lines,Warnings=available.Warnings,State=DocumentReturnState.Prepared,RowVersion=1};
            // A fresh id for the draft that CreateDraftAsync will save later.
            // ValidateLinkedDraftAsync requires a new draft to carry it.
            var draftOperation=Guid.NewGuid();
            // The draft payload is inserted as '{}' because the draft needs the proposal id, which
            // exists only after this insert. The row is updated with the real JSON right after.
            long id=await cn.ExecuteScalarAsync<long>(new CommandDefinition("INSERT INTO zenvitor_document_return_proposals(source_document_id,target_type_id,prepare_operation_id,request_sha256,draft_operation_id,source_sha256,source_json,proposal_json,draft_payload_json,created_at_utc,updated_at_utc)\nVALUES(@source,@target,@operation,UNHEX(@hash),@draftOperation,@sha,@sourceJson,@proposalJson,'{}',UTC_TIMESTAMP(6),UTC_TIMESTAMP(6));SELECT LAST_INSERT_ID();",new{source=command.Source.Id,target=target.Id,operation=command.OperationId.ToString("D"),hash,draftOperation=draftOperation.ToString("D"),sha=source.Document.SnapshotSha256,sourceJson=JsonSerializer.Serialize(new{source.Document,SourceLines=source.Lines},Json),proposalJson=JsonSerializer.Serialize(proposal,Json)},transaction:tx,cancellationToken:cancellationToken));
            // BuildDraft receives the proposal with its new id, so the draft header links back to
            // it.
            proposal=proposal with{Id=id};var draft=BuildDraft(source.Document,proposal,draftOperation);
            await cn.ExecuteAsync(new CommandDefinition("UPDATE zenvitor_document_return_proposals SET proposal_json=@proposal,draft_payload_json=@draft WHERE id=@id;",new{id,proposal=JsonSerializer.Serialize(proposal,Json),draft=JsonSerializer.Serialize(draft,Json)},transaction:tx,cancellationToken:cancellationToken));
            // Each reservation row stores the requested base quantity, the original base quantity,
            // the factor and the source line JSON. These rows are what Availability and
            // ValidateCapacityAtDraftSave count.
            foreach(var line in lines)await cn.ExecuteAsync(new CommandDefinition("INSERT INTO zenvitor_document_return_lines(proposal_id,source_document_id,source_line_id,quantity,source_quantity,source_factor,source_line_json)\nVALUES(@id,@source,@line,@quantity,@original,@factor,@json);",new{id,source=command.Source.Id,line=line.SourceLineId,quantity=line.Quantity,original=line.OriginalQuantity,factor=line.QuantityFactor,json=JsonSerializer.Serialize(source.Document.Lines.Single(l=>l.LegacyLineId==line.SourceLineId),Json)},transaction:tx,cancellationToken:cancellationToken));
            // Record writes the idempotency and audit rows in this same transaction, and
            // VerifyActor runs last, so a changed session leaves nothing committed.
            var result=new DocumentReturnResult(DocumentSaveStatus.Saved,"Proposta preparada; as quantidades ficaram reservadas. Ainda não foi emitida uma nota de crédito.",id,1);await Record(cn,tx,command.OperationId,hash,"Prepared",actor,null,proposal,result,cancellationToken);await VerifyActor(actor,cancellationToken);await tx.CommitAsync(cancellationToken);return result;
        }catch(Exception ex) when(ex is ReturnFailure or ArgumentException or DbException or OverflowException){return Failure(ex);}
    }
    /// <summary>
    /// Saves the proposal's draft through the document service, whose save checks it against the
    /// proposal and its reservations, and then links it to the proposal. A draft left unlinked by
    /// an earlier attempt is linked instead of saved again. Both steps run under the proposal's
    /// named lock, the same one cancellation takes.
    /// </summary>
    public async Task<DocumentReturnResult> CreateDraftAsync(long proposalId,long originalVersion,Guid operationId,CancellationToken cancellationToken=default)
    {
        if(!CanPrepareReturns)return new(DocumentSaveStatus.NotAuthorized,"Este posto não está autorizado a criar rascunhos de devolução.");
        long? draftId=null;
        try{
            Require(proposalId>0&&originalVersion>0&&operationId!=Guid.Empty,"Indique a proposta, a versão e uma operação válidas.");
            // The hash binds the operation id to this proposal and version, so reusing the id for
            // another proposal is a Conflict in Replay.
            var actor=await Actor(cancellationToken);var hash=Hash(new{Kind="CreateDraft",proposalId,originalVersion});
            await using var cn=await _factory.OpenConnectionAsync(cancellationToken);
            // The named lock is per database and proposal. Using 40 hex characters keeps the name
            // at 55 characters, within MySQL's 64-character limit for lock names.
            var lockName="ZenvitorReturn:"+Hash(new{cn.Database,proposalId}).Substring(0,40);
            // GET_LOCK waits up to 10 seconds. Any result other than 1 is reported as a Conflict
            // without touching data.
            if(await cn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT GET_LOCK(@name,10);",new{name=lockName},cancellationToken:cancellationToken))!=1)return new(DocumentSaveStatus.Conflict,"A proposta está a ser utilizada. Tente novamente.");
            try{
                DocumentReturnProposal before;ProposalRow row;
                // The first transaction only reads and checks. It is committed before the draft
                // save, which is not given this connection or transaction.
                await using(var tx=await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,cancellationToken))
                {
                    var replay=await Replay(cn,tx,operationId,hash,cancellationToken);
                    if(replay is not null){await tx.CommitAsync(cancellationToken);return replay;}
                    // The proposal is read without FOR UPDATE because the named lock already keeps
                    // out CreateDraftAsync and CancelAsync for this proposal. The proposal must
                    // still be Prepared, unlinked and at the caller's version.
                    row=await ReadProposal(cn,tx,proposalId,false,cancellationToken)??throw new ReturnFailure(DocumentSaveStatus.ValidationFailed,"Proposta não encontrada.");before=Proposal(row);await RequirePermission(cn,tx,actor,await CurrentType(cn,tx,before.Source.Id,cancellationToken),cancellationToken);if(row.RowVersion!=originalVersion)throw new ReturnFailure(DocumentSaveStatus.Conflict,"A proposta mudou. Releia-a antes de criar o rascunho.");Require(before.State==DocumentReturnState.Prepared&&row.DraftId is null,"Só uma proposta preparada e ainda sem rascunho pode dar origem a um rascunho.");
                    // Looks for a draft saved for this proposal by an earlier attempt that failed
                    // before linking. MIN picks the lowest id if several exist.
                    draftId=await cn.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT MIN(id) FROM zenvitor_document_drafts WHERE JSON_EXTRACT(header_json,'$.ReturnProposalId')=@id;",new{id=proposalId},transaction:tx,cancellationToken:cancellationToken));
                    await tx.CommitAsync(cancellationToken);
                }
                if(draftId is null)
                {
                    // The draft payload built at prepare time is saved unchanged.
                    var draft=JsonSerializer.Deserialize<DocumentDraft>(row.DraftJson,Json)??throw new ReturnFailure(DocumentSaveStatus.ValidationFailed,"O snapshot da devolução está incompleto.");
                    // Before saving, the historical amounts must reconcile with a fresh
                    // calculation at the currency precision from the current catalogs.
                    ValidateHistoricalMoney(draft,before,await _documents.GetCatalogsAsync(cancellationToken),cn.Database);
                    var saved=await _documents.SaveDraftAsync(draft,null,cancellationToken);
                    // A save that is not Saved, or returns no id, is passed through with the
                    // proposal's current version, and nothing is linked.
                    if(saved.Status!=DocumentSaveStatus.Saved||saved.DraftId is null)return new(saved.Status,saved.Message,proposalId,row.RowVersion);
                    draftId=saved.DraftId;
                }
                // The second transaction locks the proposal FOR UPDATE and links the draft only if
                // the version is still the caller's and no draft is linked yet.
                await using(var tx=await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,cancellationToken))
                {
                    var current=await ReadProposal(cn,tx,proposalId,true,cancellationToken)??throw new ReturnFailure(DocumentSaveStatus.ValidationFailed,"Proposta não encontrada.");
                    if(current.RowVersion!=originalVersion||current.DraftId is not null)throw new ReturnFailure(DocumentSaveStatus.Conflict,"A proposta mudou. Releia-a antes de criar o rascunho.");
                    // The version moves from n to n+1, both in the JSON and in the column update
                    // below.
                    var after=before with{State=DocumentReturnState.DraftCreated,RowVersion=row.RowVersion+1,DraftId=draftId};
                    await cn.ExecuteAsync(new CommandDefinition("UPDATE zenvitor_document_return_proposals SET state='DraftCreated',draft_id=@draft,row_version=row_version+1,proposal_json=@json,updated_at_utc=UTC_TIMESTAMP(6) WHERE id=@id;",new{id=proposalId,draft=draftId,json=JsonSerializer.Serialize(after,Json)},transaction:tx,cancellationToken:cancellationToken));
                    var result=new DocumentReturnResult(DocumentSaveStatus.Saved,"Rascunho da nota de crédito criado a partir da proposta. Ainda não foi emitida uma nota de crédito.",proposalId,after.RowVersion,draftId);
                    await Record(cn,tx,operationId,hash,"DraftCreated",actor,before,after,result,cancellationToken);await VerifyActor(actor,cancellationToken);await tx.CommitAsync(cancellationToken);return result;
                }
            }finally{
                // Released with CancellationToken.None so a cancelled request still frees the
                // lock, which is held by this connection.
                await cn.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT RELEASE_LOCK(@name);",new{name=lockName},cancellationToken:CancellationToken.None));
            }
        // A draft saved but not linked is still reported, so it can be opened while the link is
        // repeated.
        }catch(Exception ex) when(ex is ReturnFailure or ArgumentException or DbException or OverflowException){return Failure(ex) with{DraftId=draftId};}
    }
    /// <summary>
    /// Cancels a Prepared proposal that has no draft and records the reason. The Cancelled state
    /// releases its reservations, because the reservation queries count only Prepared and
    /// DraftCreated proposals. Runs under the same named lock as CreateDraftAsync.
    /// </summary>
    public async Task<DocumentReturnResult> CancelAsync(long proposalId,long originalVersion,string reason,Guid operationId,CancellationToken cancellationToken=default)
    {
        if(!CanPrepareReturns)return new(DocumentSaveStatus.NotAuthorized,"Este posto não está autorizado a cancelar propostas.");
        try{
            reason=reason.Trim();Require(proposalId>0&&originalVersion>0&&operationId!=Guid.Empty&&reason.Length is >0 and <=2000,"Indique a proposta, versão e motivo de cancelamento (até 2.000 caracteres).");
            // The reason is part of the hash, so reusing an operation id with a different reason
            // is a Conflict.
            var actor=await Actor(cancellationToken);var hash=Hash(new{Kind="Cancel",proposalId,originalVersion,reason});
            await using var cn=await _factory.OpenConnectionAsync(cancellationToken);
            var lockName="ZenvitorReturn:"+Hash(new{cn.Database,proposalId}).Substring(0,40);
            if(await cn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT GET_LOCK(@name,10);",new{name=lockName},cancellationToken:cancellationToken))!=1)return new(DocumentSaveStatus.Conflict,"A proposta está a ser utilizada. Tente novamente.");
            try{
                await using var tx=await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,cancellationToken);
                var replay=await Replay(cn,tx,operationId,hash,cancellationToken);
                if(replay is not null){await tx.CommitAsync(cancellationToken);return replay;}
                // Besides the named lock, the proposal row is locked FOR UPDATE inside the
                // transaction.
                var row=await ReadProposal(cn,tx,proposalId,true,cancellationToken)??throw new ReturnFailure(DocumentSaveStatus.ValidationFailed,"Proposta não encontrada.");var before=Proposal(row);await RequirePermission(cn,tx,actor,await CurrentType(cn,tx,before.Source.Id,cancellationToken),cancellationToken);if(row.RowVersion!=originalVersion)throw new ReturnFailure(DocumentSaveStatus.Conflict,"A proposta mudou. Releia-a antes de cancelar.");Require(before.State==DocumentReturnState.Prepared&&row.DraftId is null,"Só pode cancelar uma proposta que ainda não tenha rascunho. Uma nota emitida exige os mecanismos documentais de correcção adequados.");
                // A draft whose header points at this proposal but is not yet linked blocks
                // cancelling, since repeating CreateDraftAsync would link it.
                Require(await cn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM zenvitor_document_drafts WHERE JSON_EXTRACT(header_json,'$.ReturnProposalId')=@id;",new{id=proposalId},transaction:tx,cancellationToken:cancellationToken))==0,"Já existe um rascunho desta proposta com ligação pendente. Repita a criação para recuperar o identificador antes de continuar.");
                // The cancellation reason is appended to the proposal's warnings, so it is kept in
                // the stored JSON.
                var after=before with{State=DocumentReturnState.Cancelled,RowVersion=row.RowVersion+1,Warnings=[.. before.Warnings,"Cancelamento: "+reason]};
                await cn.ExecuteAsync(new CommandDefinition("UPDATE zenvitor_document_return_proposals SET state='Cancelled',row_version=row_version+1,proposal_json=@json,updated_at_utc=UTC_TIMESTAMP(6) WHERE id=@id;",new{id=proposalId,json=JsonSerializer.Serialize(after,Json)},transaction:tx,cancellationToken:cancellationToken));
                var result=new DocumentReturnResult(DocumentSaveStatus.Saved,"Proposta cancelada com auditoria; as quantidades reservadas foram libertadas.",proposalId,after.RowVersion);
                await Record(cn,tx,operationId,hash,"Cancelled",actor,before,after,result,cancellationToken);await VerifyActor(actor,cancellationToken);await tx.CommitAsync(cancellationToken);return result;
            }finally{
                await cn.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT RELEASE_LOCK(@name);",new{name=lockName},cancellationToken:CancellationToken.None));
            }
        }catch(Exception ex) when(ex is ReturnFailure or ArgumentException or DbException or OverflowException){return Failure(ex);}
    }
    /// <summary>
    /// Turns the source document and proposal into a credit-note draft of the target type. Number,
    /// due dates, installments, freight and other charges are cleared. The source number, cut to
    /// 100 characters, becomes the external reference, and the credit reason goes into the notes.
    /// </summary>
    private static DocumentDraft BuildDraft(CommercialDocument source,DocumentReturnProposal proposal,Guid operation)
    {
        var header=source.Header with
        {
            DocumentTypeId=proposal.Target.Id,TypeCode=proposal.Target.Code,TypeName=proposal.Target.Name,
            Number="",Date=proposal.Date,DueDate=null,ValidUntil=null,Installments=0,PriceListId=source.Header.PriceListId,
            IsVoided=false,LegacyDestinationId=null,ReturnProposalId=proposal.Id,CreditReason=proposal.CreditReason,
            CommercialSnapshotSource=source.Header.CommercialEntityId is null?"":"draft-snapshot",Freight=0,OtherCharges=0,
            ExternalReference=proposal.SourceNumber.Length<=100?proposal.SourceNumber:proposal.SourceNumber[..100],Notes="Motivo de crédito: "+proposal.CreditReason
        };
        // Each line is a copy of its source line, expressed in base units with factor 1.
        var lines=proposal.Lines.Select(selected=>{const decimal factor=1;var line=source.Lines.Single(l=>l.LegacyLineId==selected.SourceLineId);
            // The discount is prorated by returned over original base quantity: a discount of 12
            // on 36 units gives 12 × 6 / 36 = 2 for 6 returned. The return-source fields tie the
            // line to the proposal for ValidateLinkedDraftAsync.
            return line with{Key=Guid.NewGuid(),LegacyLineId=null,Unit=selected.Unit,UnitId=null,UnitFactor=factor,CatalogPriceListId=null,CatalogPriceTier=null,CatalogNetUnitPrice=null,Quantity=selected.Quantity,DiscountAmount=line.DiscountAmount is { } d?d*selected.Quantity/selected.OriginalQuantity:null,StoredLineTotal=null,StoredTaxAmount=null,StoredDiscountAmount=null,DeliveredQuantity=null,ReturnSourceDocumentId=source.Key.Id,ReturnSourceLineId=selected.SourceLineId,ReturnSourceQuantityFactor=selected.QuantityFactor,IsRemoved=false};}).ToArray();
    return new DocumentDraft
    {
        Header=header,Lines=lines,OperationId=operation
    };
    }
    /// <summary>
    /// Checks that the current calculation reproduces each source line's stored total, tax and
    /// discount, so the credit note's amounts rest on the same arithmetic as the historical
    /// document.
    /// </summary>
    private static void ValidateHistoricalMoney(DocumentDraft draft,DocumentReturnProposal proposal,DocumentCatalogs catalogs,string company)
    {
        // The tolerance is one unit of the currency's last decimal place. Two decimals, the
        // default for an unknown currency, give 0.01; zero decimals give 1.
        var money=catalogs.CurrencyDecimals.GetValueOrDefault(draft.Header.CurrencyCode,2);var tolerance=Enumerable.Range(0,money).Aggregate(1m,(x,_)=>x/10);
        // Scales each draft line back to the whole original quantity, undoing BuildDraft's
        // proration: a discount of 2 on 6 returned units becomes 2 × 36 / 6 = 12 on 36.
        var draftWithoutPersistedSnapshot=draft with{Lines=draft.Lines.Select(l=>{var source=proposal.Lines.Single(p=>p.SourceLineId==l.ReturnSourceLineId);
            // Preview source snapshot as a temporary input only. StoredLineTotal,
            // StoredTaxAmount and StoredDiscountAmount stay null in the persisted draft.
            return l with{Quantity=source.OriginalQuantity,DiscountAmount=l.DiscountAmount is { } d?d*source.OriginalQuantity/source.Quantity:null};
        }).ToArray()};
        // Line keys are unchanged by the rescale, so each calculated line is found by its draft
        // key.
        var preview=new DocumentCalculationService().Calculate(draftWithoutPersistedSnapshot,company,"return-historical-reconciliation",money);
        foreach(var line in draft.Lines)
        {
            var source=proposal.Lines.Single(p=>p.SourceLineId==line.ReturnSourceLineId);var calculated=preview.Lines.Single(p=>p.Key==line.Key);
            // Missing stored amounts also fail, since there is nothing to reconcile against.
            Require(source.SourceStoredLineTotal is {} t&&source.SourceStoredTaxAmount is {} x&&source.SourceStoredDiscountAmount is {} d&&Math.Abs(calculated.Base-t)<=tolerance&&Math.Abs(calculated.Tax-x)<=tolerance&&Math.Abs(calculated.LineDiscount-d)<=tolerance,"Os valores históricos da linha não reconciliam com a prévia actual (unidade, descontos, impostos ou arredondamento). O snapshot foi preservado; é necessária revisão antes de criar a nota de crédito.");
        }
    }
    /// <summary>
    /// Looks up an operation id. If it is absent, null is returned and the caller does the work. If
    /// it is present with the same request hash, the stored result is returned, so a repeated call
    /// answers the same way as the first.
    /// </summary>
    private static async Task<DocumentReturnResult?> Replay(DbConnection cn,DbTransaction tx,Guid operation,string hash,CancellationToken ct)
    {
        const string sql="SELECT HEX(request_sha256) AS Hash,result_json AS Result FROM zenvitor_document_return_operations WHERE operation_id=@operation;";
        var row=await cn.QuerySingleOrDefaultAsync<OperationRow>(new CommandDefinition(sql,new{operation=operation.ToString("D")},transaction:tx,cancellationToken:ct));
        if(row is null)return null;
        if(!row.Hash.Equals(hash,StringComparison.Ordinal))throw new ReturnFailure(DocumentSaveStatus.Conflict,"Esta chave de operação já foi utilizada com outros dados. Releia antes de repetir.");
        return JsonSerializer.Deserialize<DocumentReturnResult>(row.Result,Json);
    }
    /// <summary>
    /// Inserts the idempotency row and an audit row in the caller's transaction, so both commit or
    /// roll back with the proposal change. The audit keeps the operator, the Windows domain and
    /// user, the machine name, the database CURRENT_USER() and the proposal before and after.
    /// </summary>
    private static async Task Record(DbConnection cn,DbTransaction tx,Guid operation,string hash,string kind,OperatorProfile actor,DocumentReturnProposal? before,DocumentReturnProposal after,DocumentReturnResult result,CancellationToken ct)
    {
        await cn.ExecuteAsync(new CommandDefinition("INSERT INTO zenvitor_document_return_operations(operation_id,request_sha256,proposal_id,action_kind,result_json,recorded_at_utc) VALUES(@operation,UNHEX(@hash),@id,@kind,@json,UTC_TIMESTAMP(6));",new{operation=operation.ToString("D"),hash,id=after.Id,kind,json=JsonSerializer.Serialize(result,Json)},transaction:tx,cancellationToken:ct));
    await cn.ExecuteAsync(new CommandDefinition("INSERT INTO zenvitor_document_return_audit(proposal_id,operation_id,action_kind,actor_operator_id,actor_login,actor_windows,terminal,database_principal,before_json,after_json,recorded_at_utc)\nVALUES(@id,@operation,@kind,@actor,@login,@windows,@terminal,CURRENT_USER(),@before,@after,UTC_TIMESTAMP(6));",new{id=after.Id,operation=operation.ToString("D"),kind,actor=actor.Id,login=actor.Login,windows=Environment.UserDomainName+"\\"+Environment.UserName,terminal=Environment.MachineName,before=before is null?null:JsonSerializer.Serialize(before,Json),after=JsonSerializer.Serialize(after,Json)},transaction:tx,cancellationToken:ct));
    }
    /// <summary>
    /// Carries the status that Failure copies into the result.
    /// </summary>
    private sealed class ReturnFailure(DocumentSaveStatus status,string message):Exception(message){public DocumentSaveStatus Status{get;}=status;}
    private sealed record SourceData(CommercialDocument Document,SourceMeta Meta,IReadOnlyList<SourceLine> Lines,IReadOnlyList<DocumentReturnTarget> Targets,IReadOnlyList<LegacyReturnLine> Legacy);
    /// <summary>
    /// Nullable columns keep an unknown state distinct from 0, and the checks treat unknown as not
    /// confirmed.
    /// </summary>
    private sealed class SourceMeta { public long Id{get;init;} public int? Voided{get;init;} public int? TargetId{get;init;} public int? IsReturn{get;init;} public string? FiscalType{get;init;} }
    private sealed class SourceLine { public int Id{get;init;} public decimal? Quantity{get;init;} public decimal? Factor{get;init;} public int? ParentId{get;init;} public int? Voided{get;init;} public int? Removed{get;init;} public string BaseUnit{get;init;}="" ; public decimal? OtherTax{get;init;} }
    private sealed class TargetRow { public int Id{get;init;} public string Code{get;init;}="" ; public string Name{get;init;}="" ; public int? IsReturn{get;init;} public string? FiscalType{get;init;} }
    private sealed class LegacyReturnLine { public int Id{get;init;} public int? SourceLineId{get;init;} public long? SourceDocumentId{get;init;} public int? Voided{get;init;} public int? LineVoided{get;init;} public int? Removed{get;init;} public decimal? Quantity{get;init;} public decimal? Factor{get;init;} }
    private sealed class ReservedRow { public int Id{get;init;} public decimal Quantity{get;init;} }
    /// <summary>
    /// DraftOperationId is text produced by CONCAT, so it can be compared with a formatted Guid.
    /// </summary>
    private sealed class ProposalRow { public long Id{get;init;} public long RowVersion{get;init;} public string State{get;init;}=""; public string ProposalJson{get;init;}=""; public string DraftJson{get;init;}=""; public long? DraftId{get;init;} public string DraftOperationId{get;init;}=""; public string RequestHash{get;init;}=""; }
    private sealed class ReservationLine { public long ProposalId{get;init;} public int Id{get;init;} public decimal Quantity{get;init;} public decimal OriginalQuantity{get;init;} }
    private sealed record ReturnDocumentType(int Id,string Code);
    /// <summary>
    /// AccessMode and ProfileId are decimals so that Permission can detect and reject fractional
    /// values.
    /// </summary>
    private sealed class PermissionActor { public int Id{get;init;} public string Login{get;init;}=""; public int? LoginType{get;init;} public decimal? AccessMode{get;init;} public decimal? ProfileId{get;init;} }
    private sealed class OperationRow{public string Hash{get;init;}="";public string Result{get;init;}="";}
}
