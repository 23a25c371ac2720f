/*
 * Tracks deliveries of a sales document's lines in MySQL. It reads either a legacy invoice, with
 * its per-line delivered accumulators and delivery history, or a JSON draft. It appends its own
 * delivery and reversal events in separate tables without touching stock or financial data.
 * ReadSource loads and hashes the document, and Summary merges the legacy accumulator with the net
 * of own event lines into ordered, delivered and remaining quantities, warnings and one combined
 * history. RecordDeliveryAsync and ReverseDeliveryAsync validate their command and hand a body to
 * Mutate, which checks authorization, replays, row version and source hash under a lock, runs the
 * body and writes version, operation and audit rows before committing.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>
/// Editing stays off unless the constructor gets editingEnabled true and an operator provider;
/// without both, reads still work but every Mutate call fails in Actor and ends as NotAuthorized.
/// </summary>
public sealed class MySqlDocumentDeliveryService : IDocumentDeliveryService
{
    /// <summary>
    /// A fresh connection is opened for each public call; none is kept between calls.
    /// </summary>
    private readonly IDbConnectionFactory connectionFactory;
    private readonly bool editingAllowed;
    /// <summary>
    /// Asked for the current operator each time authorization is checked; Mutate asks again before
    /// answering a replay and before commit, so a login that changed in between is refused.
    /// </summary>
    private readonly Func<CancellationToken,Task<OperatorProfile?>>? currentOperator;
    /// <summary>
    /// Cap on lines in a request and on lines or history rows read from a legacy document; the
    /// source queries fetch one row more than this so that going over can be detected.
    /// </summary>
    private const int MaximumLines=20000;
    public MySqlDocumentDeliveryService(IDbConnectionFactory factory,bool editingEnabled=false,Func<CancellationToken,Task<OperatorProfile?>>? operatorProvider=null){connectionFactory=factory;editingAllowed=editingEnabled;currentOperator=operatorProvider;}
    public bool CanEdit=>editingAllowed&&currentOperator is not null;
    /// <summary>
    /// Every query goes through this wrapper: 60-second timeout, fully buffered results, and the
    /// given transaction, which is null for reads made outside one.
    /// </summary>
    private static CommandDefinition Cmd(string sql,object? parameters,DbTransaction? tx,CancellationToken ct)=>new(sql,parameters,transaction:tx,commandTimeout:60,cancellationToken:ct,flags:CommandFlags.Buffered);
    /// <summary>
    /// Largest base quantity accepted or treated as valid: ten integer digits and ten decimal
    /// places.
    /// </summary>
    private const decimal MaximumQuantity=9999999999.9999999999m;
    /// <summary>
    /// Hashes the default JSON serialization of any object as UTF-8 with SHA-256 and returns 64
    /// uppercase hex characters; it is used both for the source snapshot and for the request
    /// payload, so a change in any serialized property changes the hash.
    /// </summary>
    private static string Sha(object input)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(input))));
    /// <summary>
    /// Drops ticks below one microsecond (10 ticks of 100 ns) and marks the value Unspecified. For
    /// example, ticks ending in 4567 become 4560, so stored times keep six fractional digits.
    /// </summary>
    private static DateTime Date(DateTime value)=>new(value.Ticks-(value.Ticks%10),DateTimeKind.Unspecified);
    /// <summary>
    /// Splits serial text on carriage return, line feed or semicolon, trimming each piece and
    /// dropping empties; "A1; A2" followed by a blank line and "A3" gives three serials.
    /// </summary>
    private static string[] Serials(string value)=>value.Split(['\r','\n',';'],StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// Input errors are reported as ValidationFailed results rather than as exceptions.
    /// </summary>
    private static DocumentDeliveryResult Invalid(string message)=>new(DocumentDeliveryStatus.ValidationFailed,message);
    /// <summary>
    /// Resolves the operator only when editing is enabled; a missing profile, a non-positive Id or
    /// a blank Login throws DeliveryAuthorizationException, which Mutate turns into NotAuthorized.
    /// </summary>
    private async Task<OperatorProfile> Actor(CancellationToken ct){var profile=CanEdit?await currentOperator!(ct):null;if(profile is null||profile.Id<=0||string.IsNullOrWhiteSpace(profile.Login))throw new DeliveryAuthorizationException();return profile;}
    /// <summary>
    /// Re-resolves the operator and requires the same Id and the same Login, ignoring case, so a
    /// session that switched user during an operation is rejected.
    /// </summary>
    private async Task ConfirmActor(OperatorProfile previous,CancellationToken ct){var current=await Actor(ct);if(current.Id!=previous.Id||!current.Login.Equals(previous.Login,StringComparison.OrdinalIgnoreCase))throw new DeliveryAuthorizationException();}
    /// <summary>
    /// Reads stored header, line and snapshot JSON with case-insensitive property names; everything
    /// written by this class uses the default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true};
    /// <summary>
    /// Returns null for a non-positive id, an undefined storage kind or a document that does not
    /// exist.
    /// </summary>
    public async Task<DocumentDeliverySummary?> GetSummaryAsync(DocumentKey document,CancellationToken cancellationToken=default)
    {
        if(document.Id<=0||!Enum.IsDefined(document.Storage))return null;
        // Repeatable read keeps the document rows, events and state version consistent with one
        // another.
        await using var cn=await connectionFactory.OpenConnectionAsync(cancellationToken);await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        var source=await ReadSource(cn,tx,document,false,cancellationToken);if(source is null)return null;
        var result=await Summary(cn,tx,source,cancellationToken);await tx.CommitAsync(cancellationToken);return result;
    }
    /// <summary>
    /// The warehouse list is read on a second connection after the summary call; recipients fall
    /// back to an empty list when the document is missing or invalid, so warehouses are returned in
    /// either case.
    /// </summary>
    public async Task<DocumentDeliveryCatalogs> GetCatalogsAsync(DocumentKey document,CancellationToken cancellationToken=default)
    {
        var summary=await GetSummaryAsync(document,cancellationToken);await using var cn=await connectionFactory.OpenConnectionAsync(cancellationToken);
        // Warehouses carry no code or parent here, so Code is empty and ParentId null; the name is
        // converted to utf8mb4, and ids of 0 or below are left out.
        var warehouses=(await cn.QueryAsync<EntityCatalogOption>(Cmd(@"SELECT id Id,'' Code,CONVERT(COALESCE(ARMAZEM,'') USING utf8mb4) Name,NULL ParentId FROM armazens WHERE id>0 ORDER BY ARMAZEM,id",null,null,cancellationToken))).ToList();
        return new(warehouses,summary?.Recipients??[]);
    }
    public async Task<IReadOnlyList<DocumentDeliveryRecipient>> SearchRecipientsAsync(string? search,CancellationToken cancellationToken=default)
    {
        // A null search or one longer than 150 characters throws ArgumentException instead of
        // returning a result.
        if(search is null||search.Length>150)throw new ArgumentException("A pesquisa admite até 150 caracteres.");await using var cn=await connectionFactory.OpenConnectionAsync(cancellationToken);
        // A blank search sets @empty, so the name and code filters are skipped and the first 100
        // non-voided clients by name are listed; otherwise the pattern from
        // MySqlOperationsReader.SearchPattern is matched, with '!' as escape character.
        var rows=await cn.QueryAsync<RecipientRow>(Cmd(@"SELECT ID Id,COALESCE(NOME,'') Name,COALESCE(M_Morada,'') Address,COALESCE(M_Telefone,'') Phone FROM clientes
WHERE ID>0 AND COALESCE(ClienteAnulado,0)=0 AND (@empty=1 OR NOME LIKE @search ESCAPE '!' OR COALESCE(CODIGO,'') LIKE @search ESCAPE '!') ORDER BY NOME,ID LIMIT 100",new{empty=string.IsNullOrWhiteSpace(search)?1:0,search=MySqlOperationsReader.SearchPattern(search)},null,cancellationToken));
        // Search results are always offered with the Other role; billing and commercial roles come
        // only from the document itself.
        return rows.Select(r=>new DocumentDeliveryRecipient(DeliveryRecipientRole.Other,r.Id,r.Name,r.Address,r.Phone)).ToArray();
    }
    /// <summary>
    /// Builds the caller-facing view of a loaded source. When permission is passed, as Mutate does
    /// after its own check, it is used as is; otherwise it is read from the legacy authorizer only
    /// if editing is enabled and an operator is available, and stays false otherwise.
    /// </summary>
    private async Task<DocumentDeliverySummary> Summary(DbConnection cn,DbTransaction tx,Source source,CancellationToken ct,bool? permission=null)
    {
        var permitted=permission.GetValueOrDefault();
        if(!permission.HasValue&&CanEdit){var profile=await currentOperator!(ct);if(profile is not null)permitted=(await LegacyDocumentActionAuthorizer.ReadAsync(cn,tx,profile,source.Header.TypeId,"entregas",false,ct)).Allowed;}
        // Own events of the document in insertion order; Kind 0 is a delivery and Kind 1 a
        // reversal that points at its original through reversal_of_id.
        var events=(await cn.QueryAsync<EventRow>(Cmd(@"SELECT id Id,event_kind Kind,reversal_of_id ReversalOfId,occurred_at OccurredAt,warehouse_id WarehouseId,warehouse_name WarehouseName,recipient_role RecipientRole,recipient_entity_id RecipientEntityId,recipient_name RecipientName,received_by ReceivedBy,address Address,note Note,actor_login OperatorName,recorded_at_utc RecordedAtUtc FROM zenvitor_document_deliveries WHERE document_storage=@storage AND document_id=@id ORDER BY id",new{storage=(int)source.Key.Storage,id=source.Key.Id},tx,ct))).AsList();
        // No state row yet means version 0, the same value Mutate seeds with INSERT IGNORE, so a
        // first write sends 0.
        var version=await cn.ExecuteScalarAsync<long?>(Cmd(@"SELECT row_version FROM zenvitor_document_delivery_state WHERE document_storage=@storage AND document_id=@id",new{storage=(int)source.Key.Storage,id=source.Key.Id},tx,ct))??0;
        var eventLines=(await cn.QueryAsync<EventLine>(Cmd(@"SELECT l.delivery_id DeliveryId,l.line_key LineKey,l.quantity Quantity,l.occurred_at OccurredAt,l.note Note,l.serial_numbers SerialNumbers,l.source_line_snapshot Snapshot FROM zenvitor_document_delivery_lines l JOIN zenvitor_document_deliveries d ON d.id=l.delivery_id WHERE d.document_storage=@storage AND d.document_id=@id ORDER BY l.id",new{storage=(int)source.Key.Storage,id=source.Key.Id},tx,ct))).AsList();
        // Net own delivered quantity per line key. Reversal lines are stored negative, so a
        // delivery of 5 followed by its reversal sums to 0 and frees the balance again.
        var own=eventLines.GroupBy(l=>l.LineKey,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.Sum(l=>l.Quantity),StringComparer.Ordinal);
        var warnings=new List<string>();if(source.Key.Storage==DocumentStorageKind.Draft)warnings.Add("Rascunho não emitido: pode consultar as quantidades, mas não executar entregas reais.");if(source.Header.IsVoided)warnings.Add("Documento anulado: não admite novas entregas.");if(CanEdit&&!permitted)warnings.Add("O perfil actual não tem permissão legada para gerir entregas deste tipo. Confirme o acesso no Administrador.");
        // For legacy documents the commercial name, address and phone come from the current
        // clientes row joined on FORNECEDOR_ID, not from the document itself, hence this warning.
        if(source.Key.Storage==DocumentStorageKind.Legacy&&source.Header.CommercialId is > 0)warnings.Add("Os contactos comerciais provêm do cadastro actual associado a FORNECEDOR_ID; não constituem um snapshot fiscal histórico do documento.");
        var lines=new List<DocumentDeliveryLine>();
        // Each line ends with at most one line warning, because later checks overwrite it, and any
        // non-empty line warning blocks CanRecord for that line.
        foreach(var raw in source.Lines){
            // Ordered base quantity is the document quantity times the pack factor (a missing
            // factor counts as 1), rounded to ten decimals away from zero; 2 × 12 gives 24. A null
            // quantity leaves ordered null.
            var warning="";var factor=raw.Factor??1m;decimal? ordered=null;try{if(raw.Quantity is not null)ordered=decimal.Round((raw.Quantity.Value*factor),10,MidpointRounding.AwayFromZero);}catch(OverflowException){warning="A quantidade histórica excede os limites de cálculo; não foi arredondada nem substituída.";}
            // Delivered combines the legacy accumulator (0 when null) with the own net events, and
            // remaining stays null whenever ordered is null. Example: ordered 24, legacy 10 and
            // own 5 give total 15 and remaining 9.
            var delivered=raw.Delivered??0m;var owned=own.GetValueOrDefault(raw.Key);var total=delivered+owned;var remaining=ordered-total;
            // A missing factor or a missing accumulator only adds a document warning; neither
            // blocks the line.
            if(raw.Factor is null)warnings.Add($"Linha {raw.Key}: QuantCaixa ausente; factor 1 conforme convenção do POS legado.");
            if(raw.Delivered is null)warnings.Add($"Linha {raw.Key}: acumulador de entregas ausente; base 0 conforme convenção do POS legado.");
            // A null or negative ordered quantity, a non-positive factor, a value above
            // MaximumQuantity, negative delivered parts or more delivered than ordered mark the
            // line invalid.
            if(ordered is null||factor<=0||ordered<0||ordered>MaximumQuantity||delivered<0||owned<0||total>ordered)warning="Quantidades históricas inválidas ou entregues acima do documento; reveja a origem antes de acrescentar entregas.";
            // When the line carries serials, the ordered quantity must equal their count and no
            // serial may repeat, ignoring case; ordered 3 with "A;B" is flagged.
            var serials=Serials(raw.SerialNumbers);if(serials.Length>0&&(ordered!=serials.Length||serials.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=serials.Length))warning="Séries históricas sem correspondência inequívoca com a quantidade base. Valide o rastreio antes de entregar.";
            // Non-voided legacy history rows of the line are summed and compared with the
            // accumulator. A mismatch adds only a document warning, and the accumulator alone
            // stays the legacy delivered amount.
            var legacy=source.LegacyHistory.Where(h=>h.LineId==raw.Id&&!h.IsVoided).ToArray();if(legacy.Length>0&&legacy.Sum(h=>h.Quantity??0m)!=delivered)warnings.Add($"Linha {raw.Key}: o histórico detalhado difere do acumulador legado; o acumulador foi preservado e não foi somado novamente.");
            if(warning.Length>0)warnings.Add($"Linha {raw.Key}: {warning}");
            // A line accepts a new delivery only with permission, on a legacy document that is not
            // voided and whose type id is not -100, when the line is not removed, has no line
            // warning and still has a positive remaining balance.
            lines.Add(new(){LineKey=raw.Key,LegacyLineId=raw.Id,Code=raw.Code,Description=raw.Description,Unit=raw.Unit,Lot=raw.Lot,Color=raw.Color,WarehouseId=raw.WarehouseId,DocumentQuantity=raw.Quantity,QuantityFactor=factor,OrderedQuantity=ordered,LegacyDeliveredQuantity=delivered,OwnDeliveredQuantity=owned,DeliveredQuantity=total,RemainingQuantity=remaining,TracksStock=raw.TracksStock,IsRemoved=raw.IsRemoved,CanRecord=permitted&&source.Key.Storage==DocumentStorageKind.Legacy&&!source.Header.IsVoided&&source.Header.TypeId!=-100&&!raw.IsRemoved&&warning.Length==0&&remaining>0,Warning=warning,RequiresSerialNumbers=serials.Length>0});
        }
        // Ids of own deliveries that some reversal points to; these show as reversed and can no
        // longer be reversed.
        var reversed=events.Where(e=>e.ReversalOfId is not null).Select(e=>e.ReversalOfId!.Value).ToHashSet();
        var history=new List<DocumentDeliveryHistory>();
        // Legacy entries join the date part of Date with the time of day of Time (midnight when
        // Time is null) and use the same L:{id} key as legacy lines; code and description are
        // empty when the line is not among the loaded lines.
        foreach(var item in source.LegacyHistory){var raw=source.Lines.FirstOrDefault(l=>l.Id==item.LineId);DateTime? date=item.Date?.Date,at=date is null?null:date.Value+(item.Time?.TimeOfDay??TimeSpan.Zero);history.Add(new(){Id=item.Id,IsLegacy=true,LegacyGroupId=item.GroupId,IsReversed=item.IsVoided,OccurredAt=at,Note=item.Note,Lines=[new($"L:{item.LineId}",raw?.Code??"",raw?.Description??"",item.Quantity,at,item.Note,item.SerialNumbers)]});}
        // Own event lines take code and description from the line snapshot JSON stored when they
        // were written, so history shows each line as it was at delivery time.
        foreach(var item in events)history.Add(new(){Id=item.Id,IsLegacy=false,IsReversal=item.Kind==1,ReversalOfId=item.ReversalOfId,IsReversed=reversed.Contains(item.Id),CanReverse=permitted&&item.Kind==0&&!reversed.Contains(item.Id),OccurredAt=item.OccurredAt,RecordedAtUtc=item.RecordedAtUtc,WarehouseId=item.WarehouseId,WarehouseName=item.WarehouseName,RecipientRole=(DeliveryRecipientRole)item.RecipientRole,RecipientEntityId=item.RecipientEntityId,RecipientName=item.RecipientName,ReceivedBy=item.ReceivedBy,Address=item.Address,Note=item.Note,OperatorName=item.OperatorName,Lines=eventLines.Where(l=>l.DeliveryId==item.Id).Select(l=>{var snapshot=JsonSerializer.Deserialize<DocumentDeliveryLine>(l.Snapshot,Json)!;return new DocumentDeliveryHistoryLine(l.LineKey,snapshot.Code,snapshot.Description,l.Quantity,l.OccurredAt,l.Note,l.SerialNumbers);}).ToArray()});
        // IsComplete needs at least one non-removed line with a positive ordered quantity, and
        // every such line free of warnings with exactly zero remaining. History runs newest first
        // by occurrence, then by descending id, and duplicate warnings are collapsed.
        return new(){Document=source.Key,DocumentLabel=source.Header.Label,RowVersion=version,SourceSnapshotSha256=source.Hash,IsDraft=source.Key.Storage==DocumentStorageKind.Draft,IsVoided=source.Header.IsVoided,CanRecord=lines.Any(l=>l.CanRecord),IsComplete=lines.Any(l=>l.OrderedQuantity>0&&!l.IsRemoved)&&lines.Where(l=>l.OrderedQuantity>0&&!l.IsRemoved).All(l=>l.Warning.Length==0&&l.RemainingQuantity==0m),Lines=lines,History=history.OrderByDescending(h=>h.OccurredAt).ThenByDescending(h=>h.Id).ToArray(),Recipients=source.Recipients,Warnings=warnings.Distinct().ToArray()};
    }
    /// <summary>
    /// Loads a document and its history as plain rows and hashes them. With locked true every query
    /// gets FOR SHARE, so Mutate holds the rows it validated against until commit; the resulting
    /// Hash is what callers echo back as SourceSnapshotSha256.
    /// </summary>
    private static async Task<Source?> ReadSource(DbConnection cn,DbTransaction tx,DocumentKey key,bool locked,CancellationToken ct)
    {
        var suffix=locked?" FOR SHARE":"";var legacy=new List<LegacyRow>();Header? header;List<RawLine> lines;
        if(key.Storage==DocumentStorageKind.Legacy)
        {
            // Legacy header: the label is type name plus number, and voided comes from ANULADA.
            // The billing party is CLIENTE_ID with the name and contacts stored on the document;
            // the commercial party is the current clientes row of FORNECEDOR_ID.
            header=await cn.QuerySingleOrDefaultAsync<Header>(Cmd(@"SELECT f.TIPO_ID TypeId,CONCAT(COALESCE(t.TIPO,''),' ',COALESCE(CAST(f.NUMERO AS CHAR),'')) Label,COALESCE(f.ANULADA,0)<>0 IsVoided,
f.CLIENTE_ID BillingId,COALESCE(f.C_Nome,'') BillingName,f.FORNECEDOR_ID CommercialId,COALESCE(c.NOME,'') CommercialName,
COALESCE(f.M_Morada,'') Address,COALESCE(f.M_Telefone,'') Phone,COALESCE(c.M_Morada,'') CommercialAddress,COALESCE(c.M_Telefone,'') CommercialPhone FROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID LEFT JOIN clientes c ON c.ID=f.FORNECEDOR_ID WHERE f.ID=@id"+suffix,new{id=key.Id},tx,ct));
            // A missing legacy header returns null before any lines are read.
            if(header is null)return null;
            // Quantities are cast to DECIMAL(30,10) so they map onto decimal. A line counts as
            // removed when the document is voided, the line is flagged removed or it has a parent
            // article, and LIMIT 20001 reads one row past MaximumLines.
            lines=(await cn.QueryAsync<RawLine>(Cmd(@"SELECT ID Id,CONCAT('L:',ID) `Key`,COALESCE(P_CODIGO,'') Code,COALESCE(DESCRICAO,'') Description,COALESCE(UN,'') Unit,COALESCE(NrLote,'') Lot,COALESCE(COR,'') Color,ArmazemID WarehouseId,
CAST(QUANT AS DECIMAL(30,10)) Quantity,CAST(QuantCaixa AS DECIMAL(30,10)) Factor,CAST(QuantidadeEntrega AS DECIMAL(30,10)) Delivered,
COALESCE(MovStock,0)<>0 TracksStock,(COALESCE(DocAnulado,0)<>0 OR COALESCE(linhaRemovida,0)<>0 OR COALESCE(artigoPaiId,0)<>0) IsRemoved,COALESCE(ArtigoSN,'') SerialNumbers
FROM facturas_itens WHERE FACTURA_ID=@id ORDER BY ID LIMIT 20001"+suffix,new{id=key.Id},tx,ct))).AsList();
            // Legacy delivery rows of the document, also limited to one past MaximumLines;
            // StockLineId and Pending are loaded too, so they take part in the hash.
            legacy=(await cn.QueryAsync<LegacyRow>(Cmd(@"SELECT id Id,idEntrega GroupId,idLinha LineId,Data `Date`,Hora Time,CAST(Quantidade AS DECIMAL(30,10)) Quantity,COALESCE(Obs,'') Note,COALESCE(Anulado,0)<>0 IsVoided,COALESCE(NumerosSerie,'') SerialNumbers,idLinhaDocStk StockLineId,CAST(Pendente AS DECIMAL(30,10)) Pending FROM facturas_itens_entrega WHERE idFactura=@id ORDER BY id LIMIT 20001"+suffix,new{id=key.Id},tx,ct))).AsList();
        }
        else
        {
            // Drafts are read from their stored JSON header; a missing draft returns null.
            var draft=await cn.QuerySingleOrDefaultAsync<DraftHeader>(Cmd("SELECT header_json Header,state State FROM zenvitor_document_drafts WHERE id=@id"+suffix,new{id=key.Id},tx,ct));if(draft is null)return null;
            var content=JsonSerializer.Deserialize<DocumentHeader>(draft.Header,Json)!;
            // The draft header is mapped onto the same Header shape, and DraftJson keeps the raw
            // JSON so any change in it changes the source hash.
            header=new(){TypeId=content.DocumentTypeId,Label="Rascunho "+key.Id,IsVoided=content.IsVoided,BillingId=content.EntityId,BillingName=content.EntityName,CommercialId=content.CommercialEntityId,CommercialName=content.CommercialEntityName,Address=content.DeliveryAddress,Phone=content.Phone,CommercialAddress=content.CommercialAddress,CommercialPhone=content.CommercialPhone,DraftJson=draft.Header};
            var decoded=(await cn.QueryAsync<string>(Cmd("SELECT line_json FROM zenvitor_document_draft_lines WHERE draft_id=@id ORDER BY position_no"+suffix,new{id=key.Id},tx,ct))).Select(value=>JsonSerializer.Deserialize<DocumentLine>(value,Json)!);
            // Draft lines get D: keys, factor 1 and nothing delivered; they carry no legacy id and
            // TracksStock stays false.
            lines=decoded.Select(l=>new RawLine{Key="D:"+l.Key.ToString("D"),Code=l.Code,Description=l.Description,Unit=l.Unit,Lot=l.Lot,Color=l.Color,WarehouseId=l.WarehouseId,Quantity=l.Quantity,Factor=1m,Delivered=0m,IsRemoved=l.IsRemoved,SerialNumbers=l.SerialNumber}).ToList();
        }
        // Going over the cap throws DeliveryRuleException; from GetSummaryAsync it reaches the
        // caller, while Mutate turns it into a ValidationFailed result.
        if(lines.Count>MaximumLines||legacy.Count>MaximumLines)throw new DeliveryRuleException("O documento excede20.000 linhas ou entradas de histórico; restrinja a consulta antes de registar entregas.");
        // Document recipients are the billing party when BillingId is positive and the commercial
        // party when CommercialId is positive; Recipient accepts these roles only with a matching
        // entry here.
        var recipients=new List<DocumentDeliveryRecipient>();if(header.BillingId is > 0)recipients.Add(new(DeliveryRecipientRole.BillingEntity,header.BillingId,header.BillingName,header.Address,header.Phone));if(header.CommercialId is > 0)recipients.Add(new(DeliveryRecipientRole.CommercialEntity,header.CommercialId,header.CommercialName,header.CommercialAddress,header.CommercialPhone));
        // The hash covers key, header, lines and legacy history but not the recipients list, which
        // is derived from the header anyway.
        return new(key,header,lines,legacy,recipients,Sha(new{key,header,lines,legacy}));
    }
    /// <summary>
    /// A loaded document: the rows Summary works from, plus the hash that identifies this exact
    /// content.
    /// </summary>
    private sealed record Source(DocumentKey Key,Header Header,List<RawLine> Lines,List<LegacyRow> LegacyHistory,IReadOnlyList<DocumentDeliveryRecipient> Recipients,string Hash);
    private sealed class Header{public int TypeId{get;set;}public string Label{get;set;}="";public bool IsVoided{get;set;}public int? BillingId{get;set;}public string BillingName{get;set;}="";public int? CommercialId{get;set;}public string CommercialName{get;set;}="";public string Address{get;set;}="";public string Phone{get;set;}="";public string CommercialAddress{get;set;}="";public string CommercialPhone{get;set;}="";public string DraftJson{get;set;}="";}
    private sealed class RawLine{public int? Id{get;set;}public string Key{get;set;}="";public string Code{get;set;}="";public string Description{get;set;}="";public string Unit{get;set;}="";public string Lot{get;set;}="";public string Color{get;set;}="";public int? WarehouseId{get;set;}public decimal? Quantity{get;set;}public decimal? Factor{get;set;}public decimal? Delivered{get;set;}public bool TracksStock{get;set;}public bool IsRemoved{get;set;}public string SerialNumbers{get;set;}="";}
    private sealed class LegacyRow{public long Id{get;set;}public int? GroupId{get;set;}public int? LineId{get;set;}public DateTime? Date{get;set;}public DateTime? Time{get;set;}public decimal? Quantity{get;set;}public bool IsVoided{get;set;}public int? StockLineId{get;set;}public decimal? Pending{get;set;}public string Note{get;set;}="";public string SerialNumbers{get;set;}="";}
    private sealed class RecipientRow{public int Id{get;set;}public string Name{get;set;}="";public string Address{get;set;}="";public string Phone{get;set;}="";}
    private sealed class DraftHeader{public string Header{get;set;}="";public string State{get;set;}="";}
    /// <summary>
    /// Mirror of a zenvitor_document_deliveries row; Kind 0 is a delivery, and Kind 1 a reversal
    /// with ReversalOfId set.
    /// </summary>
    private sealed class EventRow{public long Id{get;set;}public int Kind{get;set;}public long? ReversalOfId{get;set;}public DateTime OccurredAt{get;set;}public int? WarehouseId{get;set;}public string WarehouseName{get;set;}="";public int RecipientRole{get;set;}public int? RecipientEntityId{get;set;}public string RecipientName{get;set;}="";public string ReceivedBy{get;set;}="";public string Address{get;set;}="";public string Note{get;set;}="";public string OperatorName{get;set;}="";public DateTime RecordedAtUtc{get;set;}}
    /// <summary>
    /// Mirror of a delivery line row; Quantity is negative on reversal lines and Snapshot holds the
    /// serialized summary line.
    /// </summary>
    private sealed class EventLine{public long DeliveryId{get;set;}public string LineKey{get;set;}="";public decimal Quantity{get;set;}public DateTime OccurredAt{get;set;}public string Note{get;set;}="";public string SerialNumbers{get;set;}="";public string Snapshot{get;set;}="";}
    /// <summary>
    /// Inside Mutate, DeliveryRuleException messages reach the caller as ValidationFailed,
    /// DeliveryAuthorizationException becomes NotAuthorized and DeliveryConflictException becomes
    /// Conflict.
    /// </summary>
    private sealed class DeliveryRuleException(string message):Exception(message);
    private sealed class DeliveryAuthorizationException:Exception;
    private sealed class DeliveryConflictException:Exception;
    private sealed class WarehouseRow{public int Id{get;set;}public string Name{get;set;}="";}
    /// <summary>
    /// A stored operation row, compared with a replayed request to decide whether it is the same
    /// request.
    /// </summary>
    private sealed class OperationRow{public string Hash{get;set;}="";public int Storage{get;set;}public long DocumentId{get;set;}public string Action{get;set;}="";public long DeliveryId{get;set;}public long Version{get;set;}}
    /// <summary>
    /// Checks the command shape without touching the database, then records one delivery event,
    /// with one line row per requested line, inside Mutate.
    /// </summary>
    public Task<DocumentDeliveryResult> RecordDeliveryAsync(DocumentDeliveryCommand command,CancellationToken cancellationToken=default)
    {
        if(command is null)return Task.FromResult(Invalid("Pedido de entrega ausente."));
        // Header texts must be present and within 255, 160, 1000 and 2000 characters, with a valid
        // date and a chosen warehouse. Lines must number 1 to MaximumLines with distinct ordinal
        // keys of 1 to 80 characters, quantities above 0, at most MaximumQuantity and no more than
        // ten decimals (1.00000000001 is rejected), notes up to 500 and serial text up to 2000.
        if(new[]{command.RecipientName,command.ReceivedBy,command.Address,command.Note}.Any(v=>v is null)||!ValidDate(command.OccurredAt)||command.WarehouseId is not > 0||!Enum.IsDefined(command.RecipientRole)||command.RecipientName.Length>255||command.ReceivedBy.Length>160||command.Address.Length>1000||command.Note.Length>2000)return Task.FromResult(Invalid("Seleccione data/hora e armazém válidos; nome até 255, recebedor 160, morada 1000 e observações 2000 caracteres."));if(command.Lines is null||command.Lines.Count>MaximumLines||command.Lines.Count==0||command.Lines.Any(l=>l is null||l.LineKey is null||l.Note is null||l.SerialNumbers is null)||command.Lines.Select(l=>l.LineKey).Distinct(StringComparer.Ordinal).Count()!=command.Lines.Count||command.Lines.Any(l=>l.LineKey.Length is 0 or >80||l.Quantity<=0||l.Quantity>MaximumQuantity||decimal.Round(l.Quantity,10)!=l.Quantity||l.Note.Length>500||l.SerialNumbers.Length>2000||(l.OccurredAt is not null&&!ValidDate(l.OccurredAt.Value))))return Task.FromResult(Invalid("Seleccione linhas únicas e quantidades base positivas até dez casas decimais, com datas e textos válidos."));
        return Mutate(command.Document,command.OriginalVersion,command.SourceSnapshotSha256,command.OperationId,"record",command,async(cn,tx,source,summary,actor,ct)=>{
            // Checks run against the summary rebuilt under lock in Mutate, not the one the caller
            // saw.
            if(!summary.CanRecord)throw new DeliveryRuleException("O documento não permite novas entregas. Rascunhos, documentos anulados e saldos históricos inválidos não admitem execução.");
            // The warehouse row is share-locked and its name copied into the event, so the record
            // keeps the name in use at delivery time.
            var warehouse=await cn.QuerySingleOrDefaultAsync<WarehouseRow>(Cmd("SELECT id Id,COALESCE(ARMAZEM,'') Name FROM armazens WHERE id=@id FOR SHARE",new{id=command.WarehouseId},tx,ct))??throw new DeliveryRuleException("Seleccione um armazém existente.");
            var recipient=await Recipient(cn,tx,source,command,ct);
            // Every requested line is checked before anything is inserted: it must belong to the
            // document, allow recording and not exceed its remaining balance, and its serials must
            // pass ValidateSerials.
            foreach(var requested in command.Lines){var line=summary.Lines.SingleOrDefault(l=>l.LineKey==requested.LineKey)??throw new DeliveryRuleException("Uma linha não pertence ao documento seleccionado.");if(!line.CanRecord||line.RemainingQuantity is null||requested.Quantity>line.RemainingQuantity.Value)throw new DeliveryRuleException($"A quantidade base da linha {line.LineKey} excede o saldo disponível ou a linha não admite entrega.");ValidateSerials(source,summary,line,requested);}
            // Only role, entity id and name come from the resolved recipient; receiver, address
            // and note are stored as given in the command. The returned value is the new event id.
            var id=await InsertEvent(cn,tx,source,actor,command.OperationId,0,null,Date(command.OccurredAt),warehouse.Id,warehouse.Name,recipient.Role,recipient.EntityId,recipient.Name,command.ReceivedBy,command.Address,command.Note,ct);
            // Each line row keeps its own date, defaulting to the event date, and a JSON copy of
            // the summary line it was validated against.
            foreach(var requested in command.Lines)await InsertLine(cn,tx,id,requested.LineKey,requested.Quantity,Date(requested.OccurredAt??command.OccurredAt),requested.Note,requested.SerialNumbers,JsonSerializer.Serialize(summary.Lines.Single(l=>l.LineKey==requested.LineKey)),ct);
            return id;
        },cancellationToken);
    }
    /// <summary>
    /// Writes a compensating event instead of editing or deleting the original delivery.
    /// </summary>
    public Task<DocumentDeliveryResult> ReverseDeliveryAsync(DocumentDeliveryReverseCommand command,CancellationToken cancellationToken=default)
    {
        // A non-blank reason is required; it becomes the reversal event's note.
        if(command is null||command.DeliveryId<=0||string.IsNullOrWhiteSpace(command.Reason)||command.Reason.Length>2000)return Task.FromResult(Invalid("Seleccione um registo próprio e indique o motivo da reversão, até 2000 caracteres."));
        return Mutate(command.Document,command.OriginalVersion,command.SourceSnapshotSha256,command.OperationId,"reverse",command,async(cn,tx,source,summary,actor,ct)=>{
            // Only own, non-legacy deliveries in this document's history can be reversed; legacy
            // history rows are never reversed here.
            var original=summary.History.SingleOrDefault(h=>!h.IsLegacy&&h.Id==command.DeliveryId)?? throw new DeliveryRuleException("Só pode reverter um registo criado por este módulo no documento seleccionado.");
            if(original.IsReversal||original.IsReversed)throw new DeliveryRuleException("O registo já foi revertido ou é ele próprio uma reversão. O original permanece preservado.");
            // Original lines are share-locked; an empty set or a non-positive quantity means the
            // original cannot be mirrored.
            var originalLines=(await cn.QueryAsync<EventLine>(Cmd("SELECT delivery_id DeliveryId,line_key LineKey,quantity Quantity,occurred_at OccurredAt,note Note,serial_numbers SerialNumbers,source_line_snapshot Snapshot FROM zenvitor_document_delivery_lines WHERE delivery_id=@id ORDER BY id FOR SHARE",new{id=original.Id},tx,ct))).AsList();if(originalLines.Count==0||originalLines.Any(l=>l.Quantity<=0))throw new DeliveryRuleException("O registo original não contém linhas de entrega válidas.");
            // The reversal copies the warehouse and recipient fields of the original, takes the
            // current local time as its occurrence and links back through reversal_of_id.
            var id=await InsertEvent(cn,tx,source,actor,command.OperationId,1,original.Id,Date(DateTime.Now),original.WarehouseId,original.WarehouseName,original.RecipientRole,original.RecipientEntityId,original.RecipientName,original.ReceivedBy,original.Address,command.Reason,ct);
            // Each line is repeated with negated quantity, the same serials and the original
            // snapshot, so the net per line key drops by exactly what was delivered and those
            // serials become free again.
            foreach(var line in originalLines)await InsertLine(cn,tx,id,line.LineKey,-line.Quantity,Date(DateTime.Now),"",line.SerialNumbers,line.Snapshot,ct);
            return id;
        },cancellationToken);
    }
    /// <summary>
    /// Accepts years from 1000 onward and times up to one minute past the local clock.
    /// </summary>
    private static bool ValidDate(DateTime date)=>date.Year>=1000&&date<=DateTime.Now.AddMinutes(1);
    /// <summary>
    /// Serial rules apply when either the document line or the request has serials: the quantity
    /// must be whole and equal the count of distinct serials given (quantity 2 with "S1;S2"), and
    /// when the line lists serials, each one given must be among them, ignoring case.
    /// </summary>
    private static void ValidateSerials(Source source,DocumentDeliverySummary summary,DocumentDeliveryLine line,DocumentDeliveryQuantity requested){var raw=source.Lines.Single(l=>l.Key==line.LineKey);var original=Serials(raw.SerialNumbers);var indicated=Serials(requested.SerialNumbers);if(original.Length==0&&indicated.Length==0)return;if(requested.Quantity!=decimal.Truncate(requested.Quantity)||indicated.Length!=requested.Quantity||indicated.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=indicated.Length)throw new DeliveryRuleException("Indique uma série única por unidade base entregue, separada por ponto e vírgula ou mudança de linha.");if(original.Length>0&&indicated.Any(value=>!original.Contains(value,StringComparer.OrdinalIgnoreCase)))throw new DeliveryRuleException("Uma série indicada não pertence às séries preservadas na linha do documento.");
        // Serials already taken: lines of every history entry, legacy or own, that is neither
        // reversed nor itself a reversal.
        var previous=summary.History.Where(h=>!h.IsReversed&&!h.IsReversal).SelectMany(h=>h.Lines).Where(l=>l.LineKey==line.LineKey).ToArray();
        var legacy=summary.History.Where(h=>h.IsLegacy&&!h.IsReversed).SelectMany(h=>h.Lines).Where(l=>l.LineKey==line.LineKey).SelectMany(l=>Serials(l.SerialNumbers)).ToArray();
        // For a line with serials, non-voided legacy history must name exactly as many serials as
        // the legacy accumulator says were delivered; otherwise it is unknown which serials
        // already left, and the request is refused.
        if(original.Length>0&&legacy.Length!=line.LegacyDeliveredQuantity.GetValueOrDefault()){throw new DeliveryRuleException("As entregas históricas não identificam inequivocamente todas as séries já entregues. Valide o legado antes de acrescentar séries.");}
        // A serial already in an active delivery of this line is refused, ignoring case; reversed
        // deliveries do not count.
        var used=previous.SelectMany(l=>Serials(l.SerialNumbers)).ToHashSet(StringComparer.OrdinalIgnoreCase);if(indicated.Any(used.Contains))throw new DeliveryRuleException("Uma série já pertence a uma entrega activa deste documento.");
    }
    private static async Task<DocumentDeliveryRecipient> Recipient(DbConnection cn,DbTransaction tx,Source source,DocumentDeliveryCommand command,CancellationToken ct)
    {
        // A billing or commercial role must match a document recipient with the same role and
        // entity id, and that entry's own name and contacts are returned, not those in the
        // command.
        if(command.RecipientRole!=DeliveryRecipientRole.Other){var expected=source.Recipients.SingleOrDefault(r=>r.Role==command.RecipientRole&&r.EntityId==command.RecipientEntityId)??throw new DeliveryRuleException("O destinatário não corresponde ao papel de facturação/comercial escolhido neste documento.");if(string.IsNullOrWhiteSpace(expected.Name)||expected.Name.Length>255)throw new DeliveryRuleException("O destinatário do documento não tem um nome válido preservável.");return expected;}
        // The Other role with a positive entity id reads the client row under a share lock and
        // rejects a voided client or an unusable name.
        if(command.RecipientEntityId is > 0){var row=await cn.QuerySingleOrDefaultAsync<RecipientRow>(Cmd("SELECT ID Id,COALESCE(NOME,'') Name,COALESCE(M_Morada,'') Address,COALESCE(M_Telefone,'') Phone FROM clientes WHERE ID=@id AND COALESCE(ClienteAnulado,0)=0 FOR SHARE",new{id=command.RecipientEntityId},tx,ct))??throw new DeliveryRuleException("A entidade destinatária não está disponível.");if(string.IsNullOrWhiteSpace(row.Name)||row.Name.Length>255)throw new DeliveryRuleException("A entidade destinatária não tem um nome válido preservável.");return new(DeliveryRecipientRole.Other,row.Id,row.Name,row.Address,row.Phone);}
        // Without an entity, a free-text name is required, and a zero or negative id is refused;
        // the recipient then has no id and no contacts.
        if(command.RecipientEntityId is not null&&command.RecipientEntityId<=0||string.IsNullOrWhiteSpace(command.RecipientName))throw new DeliveryRuleException("Indique um destinatário ou seleccione uma entidade existente.");
        return new(DeliveryRecipientRole.Other,null,command.RecipientName,"","");
    }
    /// <summary>
    /// Shared write path for recording and reversing. Expected failures come back as results: rule,
    /// authorization and conflict exceptions map to their statuses, and database, cancellation or
    /// JSON errors become Unavailable.
    /// </summary>
    private async Task<DocumentDeliveryResult> Mutate(DocumentKey key,long originalVersion,string sourceHash,Guid operation,string action,object payload,Func<DbConnection,DbTransaction,Source,DocumentDeliverySummary,OperatorProfile,CancellationToken,Task<long>> body,CancellationToken ct)
    {
        // The source hash must be 64 hex characters, the shape of a SHA-256 hex string, before
        // anything else runs.
        if(key.Id<=0||!Enum.IsDefined(key.Storage)||originalVersion<0||operation==Guid.Empty||sourceHash is null||sourceHash.Length!=64||sourceHash.Any(c=>!Uri.IsHexDigit(c)))return Invalid("Identificação, versão ou snapshot de origem inválidos.");
        // Only legacy documents can be changed; drafts are refused here.
        if(key.Storage!=DocumentStorageKind.Legacy)return Invalid("Rascunhos não emitidos não admitem entregas reais nem reversões de execução.");
        // The payload hash covers the whole command, so a retry with the same operation id must
        // send an identical command to count as the same request.
        var hash=Sha(payload);
        // The named lock is per operation id, so concurrent tries of one request are serialized;
        // different operations on the same document meet at the FOR UPDATE on the state row.
        var lockName="zenvitor_delivery_"+operation.ToString("N");
        // Set just before COMMIT, so a failure after it is reported as an unknown outcome rather
        // than as a rollback.
        var commitAttempted=false;
        try
        {
            // The operator is resolved before any connection is opened; a failure here ends as
            // NotAuthorized.
            var actor=await Actor(ct);
            await using var cn=await connectionFactory.OpenConnectionAsync(ct);
            // GET_LOCK waits up to 10 seconds and returns 1 only when the lock is taken; any other
            // result answers Conflict and asks for a retry with the same key.
            if(await cn.ExecuteScalarAsync<int>(Cmd("SELECT GET_LOCK(@name,10)",new{name=lockName},null,ct))!=1)return new(DocumentDeliveryStatus.Conflict,"A mesma operação está em processamento; repita com a mesma chave.");
            try
            {
            // The transaction is disposed when this try block ends, before the finally releases
            // the named lock.
            await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
            // The document type is read first because the grant is checked per type.
            var operationType=await cn.ExecuteScalarAsync<int?>(Cmd("SELECT TIPO_ID FROM facturas WHERE ID=@id",new{id=key.Id},tx,ct))??throw new DeliveryRuleException("Documento de origem indisponível.");
            var grant=await LegacyDocumentActionAuthorizer.ReadAsync(cn,tx,actor,operationType,"entregas",false,ct);if(!grant.Allowed)throw new DeliveryAuthorizationException();
            // A stored row for this operation id means the request was already applied.
            var retry=await cn.QuerySingleOrDefaultAsync<OperationRow>(Cmd("SELECT request_sha256 Hash,document_storage Storage,document_id DocumentId,action_kind Action,delivery_id DeliveryId,result_version Version FROM zenvitor_document_delivery_operations WHERE operation_id=@id",new{id=operation.ToString()},tx,ct));
            // A replay must match hash, storage, document and action. The operator and
            // authorization stamp are checked again, and the stored delivery id and version are
            // returned with nothing written.
            if(retry is not null){if(retry.Hash!=hash||retry.Storage!=(int)key.Storage||retry.DocumentId!=key.Id||retry.Action!=action)throw new DeliveryRuleException("A chave de operação já foi utilizada com outro conteúdo.");await ConfirmActor(actor,ct);var confirmed=await LegacyDocumentActionAuthorizer.ReadAsync(cn,tx,actor,operationType,"entregas",true,ct);if(!confirmed.Allowed||confirmed.Stamp!=grant.Stamp)throw new DeliveryAuthorizationException();return new(DocumentDeliveryStatus.Saved,"Operação já registada; não foi duplicada.",retry.DeliveryId,retry.Version);}var storage=(int)key.Storage;
            // Makes sure a state row exists with version 0, so the next SELECT can lock it.
            await cn.ExecuteAsync(Cmd("INSERT IGNORE INTO zenvitor_document_delivery_state(document_storage,document_id,row_version,updated_at_utc) VALUES(@storage,@id,0,UTC_TIMESTAMP(6))",new{storage,id=key.Id},tx,ct));
            // Locking the state row serializes writers on one document; a version other than the
            // caller's means someone else wrote after the caller read the summary.
            var version=await cn.ExecuteScalarAsync<long>(Cmd("SELECT row_version FROM zenvitor_document_delivery_state WHERE document_storage=@storage AND document_id=@id FOR UPDATE",new{storage,id=key.Id},tx,ct));if(version!=originalVersion)throw new DeliveryConflictException();
            // Re-reads the document under share locks and compares its hash with the caller's,
            // ignoring case; any difference is a conflict.
            var source=await ReadSource(cn,tx,key,true,ct)??throw new DeliveryRuleException("Documento de origem indisponível.");if(!source.Hash.Equals(sourceHash,StringComparison.OrdinalIgnoreCase))throw new DeliveryConflictException();
            // Permission is passed as true because the grant was already checked above.
            var summary=await Summary(cn,tx,source,ct,true);
            // The body validates against this locked summary and returns the new event id.
            var deliveryId=await body(cn,tx,source,summary,actor,ct);var next=version+1;
            await cn.ExecuteAsync(Cmd("UPDATE zenvitor_document_delivery_state SET row_version=@next,updated_at_utc=UTC_TIMESTAMP(6) WHERE document_storage=@storage AND document_id=@id",new{next,storage,id=key.Id},tx,ct));
            // The operation row stores the result, which a later replay of the same key returns.
            await cn.ExecuteAsync(Cmd("INSERT INTO zenvitor_document_delivery_operations(operation_id,document_storage,document_id,action_kind,request_sha256,delivery_id,result_version,recorded_at_utc) VALUES(@operation,@storage,@id,@action,@hash,@deliveryId,@next,UTC_TIMESTAMP(6))",new{operation=operation.ToString(),storage,id=key.Id,action,hash,deliveryId,next},tx,ct));
            // The audit row stores the full summary before the change and, after it, the payload,
            // grant, new version and unchanged stock and financial flags, along with the OS user,
            // machine name and database user.
            await cn.ExecuteAsync(Cmd("INSERT INTO zenvitor_document_delivery_audit(delivery_id,operation_id,action_kind,actor_operator_id,actor_login,actor_windows,terminal,database_principal,before_json,after_json,recorded_at_utc)\nVALUES(@deliveryId,@operation,@action,@actorId,@login,@windows,@terminal,CURRENT_USER(),@before,@after,UTC_TIMESTAMP(6))",new{deliveryId,operation=operation.ToString(),action,actorId=actor.Id,login=actor.Login,windows=OperatingSystem.IsWindows()?System.Security.Principal.WindowsIdentity.GetCurrent().Name:Environment.UserName,terminal=Environment.MachineName,before=JsonSerializer.Serialize(summary),after=JsonSerializer.Serialize(new{DeliveryId=deliveryId,RowVersion=next,Payload=payload,AuthorizationProfileId=grant.ProfileId,AuthorizationStamp=grant.Stamp,StockChanged=false,FinancialChanged=false})},tx,ct));
            // Just before commit, the operator and the authorization stamp are checked once more
            // with the document's type id; a changed grant aborts the transaction.
            await ConfirmActor(actor,ct);var decisive=await LegacyDocumentActionAuthorizer.ReadAsync(cn,tx,actor,source.Header.TypeId,"entregas",true,ct);if(!decisive.Allowed||decisive.Stamp!=grant.Stamp)throw new DeliveryAuthorizationException();commitAttempted=true;await tx.CommitAsync(ct);return new(DocumentDeliveryStatus.Saved,action=="reverse"?"Reversão registada; o original foi preservado. Stock e valores financeiros não foram alterados.":"Entrega operacional registada, sem emitir documento nem duplicar movimentos de stock/financeiros.",deliveryId,next);
            }
            finally
            {
                // Release runs with no cancellation token, so it still happens after a cancelled
                // request; a database error while releasing is ignored.
                try{await cn.ExecuteScalarAsync(Cmd("SELECT RELEASE_LOCK(@name)",new{name=lockName},null,CancellationToken.None));}
                catch(DbException){}
            }
        }
        catch(DeliveryAuthorizationException)
        {
            return new(DocumentDeliveryStatus.NotAuthorized,"O operador/perfil actual não tem permissão para gerir entregas deste tipo, ou o acesso mudou. Confirme o acesso no Administrador.");
        }
        catch(DeliveryConflictException)
        {
            return new(DocumentDeliveryStatus.Conflict,"A origem ou as entregas foram alteradas entretanto. Actualize e confirme de novo; nada foi sobreposto.");
        }
        catch(DeliveryRuleException ex)
        {
            return Invalid(ex.Message);
        }
        catch(Exception ex) when(ex is DbException or OperationCanceledException or JsonException)
        {
            // Only database, cancellation and JSON errors are mapped here; any other exception
            // type reaches the caller.
            return new(DocumentDeliveryStatus.Unavailable,commitAttempted?"Não foi possível confirmar o resultado do COMMIT. Actualize e repita com a mesma chave para verificar sem duplicar.":"A entrega não foi confirmada. A transacção foi revertida; verifique a ligação/permissões e repita com a mesma chave.");
        }
    }
    /// <summary>
    /// Inserts the event with the source hash and a full JSON snapshot of the source, then returns
    /// LAST_INSERT_ID() from the same command.
    /// </summary>
    private static async Task<long> InsertEvent(DbConnection cn,DbTransaction tx,Source source,OperatorProfile actor,Guid operation,int kind,long? reversal,DateTime occurred,int? warehouse,string warehouseName,DeliveryRecipientRole role,int? recipientId,string recipientName,string receivedBy,string address,string note,CancellationToken ct)=>
        await cn.ExecuteScalarAsync<long>(Cmd("INSERT INTO zenvitor_document_deliveries(document_storage,document_id,event_kind,reversal_of_id,operation_id,occurred_at,warehouse_id,warehouse_name,recipient_role,recipient_entity_id,recipient_name,received_by,address,note,source_sha256,source_snapshot,actor_operator_id,actor_login,recorded_at_utc)\nVALUES(@storage,@id,@kind,@reversal,@operation,@occurred,@warehouse,@warehouseName,@role,@recipientId,@recipientName,@receivedBy,@address,@note,@sourceHash,@snapshot,@actorId,@login,UTC_TIMESTAMP(6));SELECT LAST_INSERT_ID();",new{storage=(int)source.Key.Storage,id=source.Key.Id,kind,reversal,operation=operation.ToString(),occurred,warehouse,warehouseName,role=(int)role,recipientId,recipientName,receivedBy,address,note,sourceHash=source.Hash,snapshot=JsonSerializer.Serialize(source),actorId=actor.Id,login=actor.Login},tx,ct));
    /// <summary>
    /// Returns the affected row count, which the callers ignore.
    /// </summary>
    private static Task<int> InsertLine(DbConnection cn,DbTransaction tx,long delivery,string key,decimal quantity,DateTime occurred,string note,string serials,string snapshot,CancellationToken ct)=>
        cn.ExecuteAsync(Cmd("INSERT INTO zenvitor_document_delivery_lines(delivery_id,line_key,quantity,occurred_at,note,serial_numbers,source_line_snapshot) VALUES(@delivery,@key,@quantity,@occurred,@note,@serials,@snapshot)",new{delivery,key,quantity,occurred,note,serials,snapshot},tx,ct));
}
