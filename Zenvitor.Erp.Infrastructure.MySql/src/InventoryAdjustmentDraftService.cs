/*
 * Turns a closed inventory count's adjustment preview into up to two document drafts, one for
 * positive and one for negative differences, and links each draft to the inventory. CreateAsync
 * checks permissions, the caller's row version, the inventory state and the configured document
 * types. Then, for each non-empty side, it reuses a draft that is already linked or saves a new
 * one through the document service. Draft, line and link keys come from StableGuid over a
 * reference built from the snapshot hash, so a repeated call yields the same identifiers. The ids
 * gathered so far are returned with every result, partial failures included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zenvitor.Erp.Application.Operations;
using Dapper;
namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed class InventoryAdjustmentDraftService(MySqlInventoryService inventories,IDocumentOperationsService documents):IInventoryAdjustmentDraftService{private MySqlInventoryService _inventories=inventories;private IDocumentOperationsService _documents=documents;
public async Task<InventoryDraftResult> CreateAsync(long inventoryId,long originalVersion,CancellationToken cancellationToken=default){
if(!(_inventories.CanEdit&&_documents.CanEditDrafts)) return new(InventoryResultStatus.NotAuthorized,"O operador não tem acesso à criação de rascunhos de acerto.",Array.Empty<long>());
var created=new List<long>();try{
// A missing inventory, like the other rule failures below, ends in the catch block as
// ValidationFailed rather than escaping.
var detail=await _inventories.GetAsync(inventoryId,cancellationToken) ?? throw new InventoryRuleException("Inventário indisponível.");
if(detail.Header.RowVersion!=originalVersion)return new(InventoryResultStatus.Conflict,"O inventário mudou. Actualize antes de gerar os rascunhos.",Array.Empty<long>());
// Only a non-Counting state keeps the preview frozen, and the link step checks this again under a
// lock.
if(detail.Header.State==InventoryState.Counting)throw new InventoryRuleException("Encerre primeiro a contagem para congelar os resultados.");
var preview=await _inventories.GetAdjustmentPreviewAsync(inventoryId,cancellationToken) ?? throw new InventoryRuleException("Pré-visualização indisponível.");
// A type is only required for a side that has lines, so an inventory with only positive
// differences needs no negative type.
if(((preview.Positive.Count>0 && preview.PositiveDocumentTypeId is null)||(preview.Negative.Count>0 && preview.NegativeDocumentTypeId is null)))
 throw new InventoryRuleException("Falta seleccionar um tipo de acerto. A contagem permanece encerrada e preservada; configure os tipos antes da preparação de um novo inventário.");
var catalog=await _inventories.GetCatalogAsync(cancellationToken);if((preview.Positive.Count>0&&!catalog.PositiveDocumentTypes.Any(t=>t.Id==preview.PositiveDocumentTypeId))||(preview.Negative.Count>0&&!catalog.NegativeDocumentTypes.Any(t=>t.Id==preview.NegativeDocumentTypeId)))
 throw new InventoryRuleException("Um tipo de acerto deixou de estar válido no catálogo. Os resultados da contagem foram preservados.");
foreach(bool positive in new[]{true,false}){
 var lines=positive?preview.Positive:preview.Negative;if(lines.Count==0)continue;
 // A side whose link already holds a draft id is reported as created and never saved again, which
 // lets a retry finish a partial run.
 var existing=detail.AdjustmentLinks.SingleOrDefault(l=>l.Positive==positive)?.DraftDocumentId;
 if(existing is > 0){created.Add(existing.Value);continue;}
 // The hash covers the snapshot and the side's lines, so the reference has the form
 // "INV:<code>:POS:" or "INV:<code>:NEG:" followed by the first 32 hash characters, and it changes
 // only if the counted content changes.
 string hash=InventoryPolicy.Sha(new{preview.InventoryId,preview.SnapshotSha256,positive,lines});string reference="INV:"+preview.InventoryCode+":"+(positive?"POS:":"NEG:")+hash[..32];
 var key=StableGuid("draft:"+reference);
 // The draft is dated from the snapshot time and has a fixed exchange rate of 1. Each line key
 // combines the reference with the inventory line id.
 var draft=new DocumentDraft{OperationId=key,Header=new(){DocumentTypeId=positive?preview.PositiveDocumentTypeId!.Value:preview.NegativeDocumentTypeId!.Value,Date=detail.Header.SnapshotAt.Date,WarehouseId=preview.WarehouseId,CurrencyCode=preview.Currency,ExchangeRate=1M,ExternalReference=reference,Notes="Acerto de inventário "+preview.InventoryCode+". Rascunho; sem emissão nem movimento de stock. Snapshot "+preview.SnapshotSha256},
  Lines=[.. lines.Select(l=>new DocumentLine{Key=StableGuid(reference+":"+l.InventoryLineId),ArticleId=l.ArticleId,Code=l.ArticleCode,Description=l.Description,Unit=l.Unit,Quantity=l.Quantity,UnitPrice=l.UnitPrice,WarehouseId=preview.WarehouseId,Lot=l.Lot,Color=l.Color,Notes="Inventário "+preview.InventoryCode+" · linha "+l.InventoryLineId})]};
 var saved=await _documents.SaveDraftAsync(draft,null,cancellationToken);
 // Returns the ids saved so far so the caller can see a partial result; unmapped statuses become
  // ValidationFailed.
 if(saved.Status!=DocumentSaveStatus.Saved||saved.DraftId is not > 0)return new(saved.Status switch{DocumentSaveStatus.Conflict=>InventoryResultStatus.Conflict,DocumentSaveStatus.NotAuthorized=>InventoryResultStatus.NotAuthorized,DocumentSaveStatus.Unavailable=>InventoryResultStatus.Unavailable,_=>InventoryResultStatus.ValidationFailed},$"{(created.Count>0?$"Já foram criados {created.Count} rascunho(s). A operação ficou parcial; actualize as ligações e repita sem duplicar. ":"")}{saved.Message}",created);
 created.Add(saved.DraftId.Value);
 // The link runs as a keyed mutation whose key and content hash derive from the same reference, so
 // repeating it targets the same operation.
 var link=await _inventories.Mutate(positive?"draft-link-pos":"draft-link-neg",StableGuid("link:"+reference),InventoryPolicy.Sha(new{inventoryId,positive,saved.DraftId,contentHash=hash}),inventoryId,async(cn,tx,actor,scope)=>{
  // The inventory is re-locked and re-checked, because the snapshot may have changed while the
  // draft was being saved outside this transaction.
  var locked=await MySqlInventoryService.Lock(cn,tx,inventoryId,scope,cancellationToken);if(locked.State==InventoryState.Counting||locked.SnapshotSha256!=preview.SnapshotSha256)throw new InventoryConflictException();
  var existingAfter=await cn.ExecuteScalarAsync<long?>(MySqlInventoryService.Cmd("SELECT draft_document_id FROM zenvitor_inventory_adjustments WHERE inventory_id=@id AND is_positive=@positive FOR UPDATE",new{id=inventoryId,positive},tx,cancellationToken));
  if(existingAfter is not null && existingAfter!=saved.DraftId)throw new InventoryConflictException();
  // The update only fills an empty slot or rewrites the same draft, so a second link of the same
  // draft is harmless.
  var n=await cn.ExecuteAsync(MySqlInventoryService.Cmd("UPDATE zenvitor_inventory_adjustments SET draft_document_id=@draft,state='DraftCreated' WHERE inventory_id=@id AND is_positive=@positive AND(draft_document_id IS NULL OR draft_document_id=@draft)",new{draft=saved.DraftId,id=inventoryId,positive},tx,cancellationToken));
  // A null scalar with zero rows updated means no adjustment row exists for this side. When the
  // same draft is already stored, a zero count is accepted.
  if(n==0 && existingAfter is null)throw new InventoryRuleException("Não existe a pendência de acerto deste inventário.");
  await cn.ExecuteAsync(MySqlInventoryService.Cmd("UPDATE zenvitor_inventories SET row_version=row_version+1,updated_at_utc=UTC_TIMESTAMP(6) WHERE id=@id",new{id=inventoryId},tx,cancellationToken));
  // The expected version is the locked version plus one, matching the increment just written.
  return new MySqlInventoryService.Mutation(inventoryId,locked.RowVersion+1,new{DraftId=existingAfter},new{saved.DraftId,Positive=positive,reference,StockChanged=false});
 },cancellationToken);
 if(link.Status!=InventoryResultStatus.Saved)return new(link.Status,$"O rascunho foi guardado mas a ligação está pendente. Repita para reconciliar sem duplicar. {link.Message}",created);
 }
return new(InventoryResultStatus.Saved,created.Count==0?"Não existem diferenças para gerar acertos.":"Rascunhos de acerto criados. Não foram emitidos documentos nem alterado o stock.",created);}
catch(InventoryRuleException ex){return new(InventoryResultStatus.ValidationFailed,(created.Count>0?$"Já foram criados {created.Count} rascunho(s); os restantes estão pendentes. ":"")+ex.Message,created);}
}
/// <summary>
/// Takes the first 16 bytes of the UTF-8 text's SHA-256, so equal strings always map to the same
/// Guid.
/// </summary>
static Guid StableGuid(string text){var bytes=SHA256.HashData(Encoding.UTF8.GetBytes(text));return new(bytes[..16]);}}
