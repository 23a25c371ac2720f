/*
 * Lists and summarises documents from a catalogue that merges recorded invoices with drafts. The
 * filter covers text, dates, type, entity, warehouse, currency, voided state and purchase flag,
 * and results are limited to the type ids the current operator may see. SearchDocumentsAsync
 * counts the matching rows, reads one page of them, then adds status, origin and credit-note data
 * for that page, all within one repeatable-read transaction. GetCatalogSummaryAsync applies the
 * same conditions but groups rows by type and currency. Catalogs loads every lookup list in one
 * multi-result query, and small helpers derive line keys, hash text and check search length.
 */
using System.Data; using System.Data.Common; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Xml.Linq; using Zenvitor.Erp.Application.Abstractions; using Zenvitor.Erp.Application.Operations; using Dapper;
namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed partial class MySqlDocumentOperationsService : IDocumentOperationsService
{
 /// <summary>
 /// Page is capped at 1,000,000 and PageSize at 200, so skip is at most 200,000,000 and fits in an
 /// int; page 2 with size 50 skips 100 rows. DateFrom &gt; DateTo is only false when either date is
 /// null, so open-ended ranges pass.
 /// </summary>
 public async Task<DocumentPage> SearchDocumentsAsync(DocumentSearchFilter filter,CancellationToken cancellationToken=default)
 { ArgumentNullException.ThrowIfNull(filter); ValidateSearch(filter.Search); if(filter.Page<0 || filter.Page>1000000 || filter.PageSize is <1 or>200 || filter.DateFrom>filter.DateTo) throw new ArgumentException("Intervalo ou página inválidos.");
   var parts=CatalogParts(filter);
   // Neither source was requested, so an empty page with total 0 is returned without opening a
   // connection.
   if(parts.Count==0) return new(Array.Empty<DocumentListItem>(),0,filter.Page,filter.PageSize);
   // The union becomes a derived table so one WHERE clause applies to both sources; the two
   // SELECTs must keep the same column order and compatible types.
   var source="("+string.Join(" UNION ALL ",parts)+") documents";
   // Repeatable read keeps the count, the page and the follow-up reads on one consistent snapshot,
   // so total and rows agree.
   await using var cn=await _factory.OpenConnectionAsync(cancellationToken); await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
   var visibleTypeIds=await ReadVisibleDocumentTypesAsync(cn,tx,cancellationToken);
  // empty=1 switches off all three LIKE terms when the search is blank. The upper bound is the
  // next midnight, compared with <, so a DateTo of 15:30 still includes the whole day. A null
  // purchases value means no purchase filter; otherwise 1 or 0 is compared with IsPurchase.
  var search=string.IsNullOrWhiteSpace(filter.Search)?1:0; var pattern=MySqlOperationsReader.SearchPattern(filter.Search); DateTime? day=filter.DateFrom?.Date; DateTime? end=filter.DateTo?.Date.AddDays(1); int? type=filter.DocumentTypeId; int? entity=filter.EntityId; int? warehouse=filter.WarehouseId; string? currency=string.IsNullOrWhiteSpace(filter.CurrencyCode)?null:filter.CurrencyCode; int voided=filter.IncludeVoided?1:0; int? purchases=filter.PurchasesOnly is null?null:(filter.PurchasesOnly.Value?1:0);
  // Dapper expands visibleTypeIds into the list for "IN @visibleTypeIds"; checked makes an
  // overflowing skip throw instead of wrapping.
  var parameters=new{empty=search,search=pattern,dateFrom=day,dateUntil=end,type,entity,warehouse,currency,voided,purchases,take=filter.PageSize,skip=checked(filter.Page*filter.PageSize),visibleTypeIds};
  // This WHERE clause must stay identical to the one in the page query, or total will not match
  // the rows paged through.
  var total=await cn.ExecuteScalarAsync<long>(new CommandDefinition(@"SELECT COUNT(*) FROM "+source+@" WHERE (@empty=1 OR EntityName LIKE @search ESCAPE '!' OR EntityTaxId LIKE @search ESCAPE '!' OR Number LIKE @search ESCAPE '!')
  AND (@dateFrom IS NULL OR Date>=@dateFrom) AND (@dateUntil IS NULL OR Date<@dateUntil)
  AND (@type IS NULL OR TypeId=@type) AND (@entity IS NULL OR EntityId=@entity)
  AND (@warehouse IS NULL OR WarehouseId=@warehouse) AND (@currency IS NULL OR CurrencyCode=@currency)
  AND (@voided=1 OR State<>'Anulado') AND (@purchases IS NULL OR IsPurchase=@purchases)
  AND TypeId IN @visibleTypeIds",parameters,tx,cancellationToken:cancellationToken));
  // Ordering by Date, then Storage, then Id gives a total order, so pages neither repeat nor skip
  // rows; on the same date, recorded rows (Storage 0) come before drafts.
  var rows=(await cn.QueryAsync<DocumentListRow>(new CommandDefinition(@"SELECT * FROM "+source+@" WHERE (@empty=1 OR EntityName LIKE @search ESCAPE '!' OR EntityTaxId LIKE @search ESCAPE '!' OR Number LIKE @search ESCAPE '!')
  AND (@dateFrom IS NULL OR Date>=@dateFrom) AND (@dateUntil IS NULL OR Date<@dateUntil)
  AND (@type IS NULL OR TypeId=@type) AND (@entity IS NULL OR EntityId=@entity)
  AND (@warehouse IS NULL OR WarehouseId=@warehouse) AND (@currency IS NULL OR CurrencyCode=@currency)
  AND (@voided=1 OR State<>'Anulado') AND (@purchases IS NULL OR IsPurchase=@purchases)
  AND TypeId IN @visibleTypeIds ORDER BY Date DESC,Storage,Id DESC LIMIT @take OFFSET @skip",parameters,tx,cancellationToken:cancellationToken))).AsList();
  // keys stays index-aligned with rows for the projection below. Only Storage 0 ids go to the
  // status and credit-note reads, because those lookups are keyed by recorded-document ids.
  var keys=rows.Select(row=>new DocumentKey((DocumentStorageKind)row.Storage,row.Id)).ToArray(); var legacyIds=keys.Where(key=>key.Storage==DocumentStorageKind.Legacy).Select(key=>key.Id).ToArray(); var agtStatuses=await ReadAgtStatusesAsync(cn,tx,legacyIds,cancellationToken);
  var origins=await ReadOriginsAsync(cn,tx,keys,cancellationToken,visibleTypeIds);
  var creditNoted=await ReadCreditNotedDocumentsAsync(cn,tx,legacyIds,cancellationToken);
  // Draft rows get the default status, so their electronic-invoice and AGT fields keep default
  // values; the transaction is committed before the in-memory projection.
  await tx.CommitAsync(cancellationToken); return new DocumentPage(rows.Select((row,index)=>{var status=row.Storage==0?agtStatuses.GetValueOrDefault(row.Id):default;
   return new DocumentListItem(keys[index],row.Date,row.TypeCode,row.TypeName,row.Number??"",row.EntityName,row.EntityTaxId,row.CurrencyCode,row.Total,row.State){
    CommercialEntityName=row.CommercialEntityName,Origins=origins[keys[index]].ToArray(),
    IsCancelledByCreditNote=row.Storage==0&&creditNoted.Contains(row.Id),
    IsElectronicInvoice=status.ElectronicInvoice,AgtState=status.State,AgtMessage=status.Message};}).ToArray(),total,filter.Page,filter.PageSize); }
 /// <summary>
 /// The catalogue's sources for a filter: recorded documents, drafts, both or neither.
 /// </summary>
 private static List<string> CatalogParts(DocumentSearchFilter filter)
 {
   var parts=new List<string>();
   // Recorded documents are Storage 0, and State is derived from ANULADA as 'Anulado' or
   // 'Registado'. NUMERO is cast to text so it can union with draft numbers, and the commercial
   // name is converted to utf8mb4 with binary collation to match the draft column; rows with
   // non-positive ids are excluded.
   if(filter.IncludeLegacy) parts.Add(@"SELECT 0 AS Storage,f.ID AS Id,f.DATA AS Date,COALESCE(t.TIPO,'') AS TypeCode,COALESCE(t.DESCRICAO,'') AS TypeName,
       CAST(f.NUMERO AS CHAR) AS Number,COALESCE(f.C_Nome,'') AS EntityName,COALESCE(f.C_NIF,'') AS EntityTaxId,
       CONVERT(COALESCE((SELECT c.NOME FROM clientes c WHERE c.ID=f.FORNECEDOR_ID AND c.ID>0),'') USING utf8mb4)
            COLLATE utf8mb4_bin AS CommercialEntityName,
       COALESCE(f.MOEDA_CODIGO,'') AS CurrencyCode,CAST(f.TOTAL AS DECIMAL(28,8)) AS Total,
       IF(COALESCE(f.ANULADA,0)<>0,'Anulado','Registado') AS State,f.TIPO_ID AS TypeId,f.CLIENTE_ID AS EntityId,
       f.SUB_UNIDADE_ID AS WarehouseId,IF(COALESCE(t.ModuloCompras,0)<>0 OR COALESCE(t.TIPO_FORNECEDOR,0)<>0,1,0) AS IsPurchase
FROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID WHERE f.ID>0");
   // Drafts are Storage 1, numbered 'RASC-' plus their id, with State 'Rascunho'. Tax id,
   // commercial name and warehouse come from header_json; the commercial name is used only when
   // the JSON value is a string, otherwise ''.
   if(filter.IncludeDrafts) parts.Add(@"SELECT 1 AS Storage,d.id AS Id,d.document_date AS Date,COALESCE(t.TIPO,'') AS TypeCode,COALESCE(t.DESCRICAO,'') AS TypeName,
       CONCAT('RASC-',d.id) AS Number,d.entity_name AS EntityName,COALESCE(JSON_UNQUOTE(JSON_EXTRACT(d.header_json,'$.EntityTaxId')),'') AS EntityTaxId,
       (CASE WHEN JSON_TYPE(JSON_EXTRACT(d.header_json,'$.CommercialEntityName'))='STRING'
            THEN JSON_UNQUOTE(JSON_EXTRACT(d.header_json,'$.CommercialEntityName'))
            ELSE '' END) COLLATE utf8mb4_bin AS CommercialEntityName,
       d.currency_code AS CurrencyCode,d.total AS Total,'Rascunho' AS State,d.document_type_id AS TypeId,d.entity_id AS EntityId,
       CAST(JSON_UNQUOTE(JSON_EXTRACT(d.header_json,'$.WarehouseId')) AS SIGNED) AS WarehouseId,
       IF(COALESCE(t.ModuloCompras,0)<>0 OR COALESCE(t.TIPO_FORNECEDOR,0)<>0,1,0) AS IsPurchase
FROM zenvitor_document_drafts d LEFT JOIN facturas_tipo t ON t.ID=d.document_type_id");
   return parts;
 }
 /// <summary>
 /// Groups every row the catalogue filter selects, over the same sources, conditions and visible
 /// types as SearchDocumentsAsync, by type and currency; the page is ignored.
 /// </summary>
 public async Task<DocumentCatalogSummary> GetCatalogSummaryAsync(DocumentSearchFilter filter,CancellationToken cancellationToken=default)
 { ArgumentNullException.ThrowIfNull(filter); ValidateSearch(filter.Search); if(filter.DateFrom>filter.DateTo) throw new ArgumentException("Intervalo inválido.");
   // Same source selection as the search: with no parts the summary is empty with zero documents.
   var parts=CatalogParts(filter);
   if(parts.Count==0) return new(Array.Empty<DocumentCatalogSummaryRow>(),0);
   var source="("+string.Join(" UNION ALL ",parts)+") documents";
   await using var cn=await _factory.OpenConnectionAsync(cancellationToken); await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
   var visibleTypeIds=await ReadVisibleDocumentTypesAsync(cn,tx,cancellationToken);
   // Same parameters as the search minus take and skip, since every matching row is grouped.
   var parameters=new{empty=string.IsNullOrWhiteSpace(filter.Search)?1:0,search=MySqlOperationsReader.SearchPattern(filter.Search),dateFrom=filter.DateFrom?.Date,dateUntil=filter.DateTo?.Date.AddDays(1),type=filter.DocumentTypeId,entity=filter.EntityId,warehouse=filter.WarehouseId,currency=string.IsNullOrWhiteSpace(filter.CurrencyCode)?null:filter.CurrencyCode,voided=filter.IncludeVoided?1:0,purchases=filter.PurchasesOnly is null?(int?)null:(filter.PurchasesOnly.Value?1:0),visibleTypeIds};
   // SUM(Storage=1) and SUM(State='Anulado') count by summing 1/0 comparisons. Total sums only
   // non-voided rows but becomes NULL if any non-voided row has a NULL total, so a partial sum is
   // never shown; a group of only voided rows gives 0. TypeId is grouped too, so types sharing a
   // code and name stay separate.
   var rows=(await cn.QueryAsync<DocumentCatalogSummaryRow>(new CommandDefinition(@"SELECT TypeCode,TypeName,CurrencyCode,COUNT(*) AS Documents,CAST(SUM(Storage=1) AS SIGNED) AS Drafts,CAST(SUM(State='Anulado') AS SIGNED) AS Voided,
  IF(SUM(State<>'Anulado' AND Total IS NULL)>0,NULL,COALESCE(SUM(IF(State<>'Anulado',Total,0)),0)) AS Total FROM "+source+@" WHERE (@empty=1 OR EntityName LIKE @search ESCAPE '!' OR EntityTaxId LIKE @search ESCAPE '!' OR Number LIKE @search ESCAPE '!')
  AND (@dateFrom IS NULL OR Date>=@dateFrom) AND (@dateUntil IS NULL OR Date<@dateUntil)
  AND (@type IS NULL OR TypeId=@type) AND (@entity IS NULL OR EntityId=@entity)
  AND (@warehouse IS NULL OR WarehouseId=@warehouse) AND (@currency IS NULL OR CurrencyCode=@currency)
  AND (@voided=1 OR State<>'Anulado') AND (@purchases IS NULL OR IsPurchase=@purchases)
  AND TypeId IN @visibleTypeIds GROUP BY TypeId,TypeCode,TypeName,CurrencyCode ORDER BY TypeCode,TypeId,CurrencyCode",parameters,tx,cancellationToken:cancellationToken))).AsList();
   // The overall count is the sum of group counts, so it equals the number of matching rows.
   await tx.CommitAsync(cancellationToken); return new(rows,rows.Sum(row=>row.Documents)); }
 /// <summary>
 /// With no operator provider configured, null is passed to the access policy instead of an
 /// operator.
 /// </summary>
 private async Task<int[]> ReadVisibleDocumentTypesAsync(DbConnection cn,DbTransaction tx,CancellationToken ct)
  => await LegacyDocumentAccessPolicy.VisibleTypeIdsAsync(cn,tx,_operatorProvider is null?null:await _operatorProvider(ct),ct);
 /// <summary>
 /// The query returns twelve result sets, and the ReadAsync calls below must read them in exactly
 /// this order. NULLIF turns zero transformation ids into null, and the tax set unions two tables,
 /// prefixing ids with 'imposto:' or 'iva:' so they cannot collide.
 /// </summary>
 private static async Task<DocumentCatalogs> Catalogs(DbConnection cn,DbTransaction tx,CancellationToken ct)
 { using var grid=await cn.QueryMultipleAsync(new CommandDefinition(@"SELECT ID AS Id,COALESCE(TIPO,'') AS Code,COALESCE(DESCRICAO,'') AS Name,COALESCE(SAFTSourceDocuments,'') AS SourceDocuments,
       IF(COALESCE(ModuloCompras,0)<>0 OR COALESCE(TIPO_FORNECEDOR,0)<>0,1,0) AS IsPurchase,
       COALESCE(QuantidadeNegativa,0)<>0 AS AllowsNegativeQuantity,COALESCE(SAFTInvoiceType,'') AS FiscalInvoiceType,
       NULLIF(TrasnformacaoTipoDocDestino,0) AS TransformationTargetId,NULLIF(TrasnformacaoTipoDocOrigem,0) AS TransformationOriginId,
       NULLIF(TrasnformacaoArmazemID,0) AS TransformationWarehouseId
FROM facturas_tipo WHERE ID<>0 AND TRIM(COALESCE(TIPO,''))<>'' ORDER BY DESCRICAO,ID;
SELECT id AS Id,'' AS Code,COALESCE(ARMAZEM,'') AS Name,NULL AS ParentId FROM armazens WHERE id>0 ORDER BY ARMAZEM,id;
SELECT NULL AS Id,CODIGO AS Code,CONCAT(CODIGO,' — ',COALESCE(MOEDA,'')) AS Name,NULL AS ParentId FROM moedas WHERE TRIM(CODIGO)<>'' ORDER BY CODIGO;
SELECT CODIGO AS Code,COALESCE(Decimais,2) AS Decimals FROM moedas WHERE TRIM(CODIGO)<>'';
SELECT ID AS Id,'' AS Code,TRIM(TIPO) AS Name,NULL AS ParentId FROM pagamentos_tipo WHERE ID>=0 AND TRIM(COALESCE(TIPO,''))<>'' ORDER BY TIPO,ID;
SELECT ID AS Id,'' AS Code,TRIM(TIPO) AS Name,NULL AS ParentId FROM pagamentos_modo WHERE ID>=0 AND TRIM(COALESCE(TIPO,''))<>'' ORDER BY TIPO,ID;
SELECT ID AS Id,COALESCE(CODIGO,'') AS Code,COALESCE(DESTINADA_A,CODIGO,'') AS Name,NULL AS ParentId FROM projectos WHERE ID>0 ORDER BY CODIGO,ID LIMIT 1000;
SELECT ID AS Id,COALESCE(CODIGO,'') AS Code,COALESCE(NOME,'') AS Name,NULL AS ParentId FROM clientes
  WHERE ID>0 AND COALESCE(ClienteAnulado,0)=0 AND (COALESCE(TIPO_FUNCIONARIO,0)<>0 OR COALESCE(TIPO_TERCEIRO,0)<>0) ORDER BY NOME,ID LIMIT 1000;
SELECT id AS Id,code AS Code,name AS Name,NULL AS ParentId FROM zenvitor_assets WHERE is_active=1 ORDER BY code,id LIMIT 1000;
SELECT ID AS Id,COALESCE(NOME,'') AS Code,COALESCE(NOME,'') AS Name,NULL AS ParentId FROM produtos_embalagem WHERE TRIM(COALESCE(NOME,''))<>'' ORDER BY NOME,ID;
SELECT CONCAT('imposto:',ID) AS Id,COALESCE(CODIGO,'') AS Code,COALESCE(DESCRICAO,'') AS Name,
       CAST(TAXA AS DECIMAL(12,6)) AS Rate,'impostos' AS Source,'legacy-preview' AS Version FROM impostos WHERE TAXA IS NOT NULL AND TAXA>=0
UNION ALL
SELECT CONCAT('iva:',ID),COALESCE(Codigo,''),COALESCE(Motivo,Texto,''),CAST(Taxa AS DECIMAL(12,6)),'facturas_iva_isencao','legacy-preview'
FROM facturas_iva_isencao WHERE Taxa IS NOT NULL AND Taxa>=0;
SELECT origins.Id,'' AS Code,COALESCE(NULLIF(CONVERT(source.NOME USING utf8mb4),''),CONCAT('Origem de preços #',origins.Id)) AS Name,NULL AS ParentId
FROM(SELECT OrigemStock AS Id FROM sub_unidades WHERE OrigemStock>0 UNION SELECT SUB_UNIDADE_ID AS Id FROM produtos_precos WHERE SUB_UNIDADE_ID>0) origins
LEFT JOIN sub_unidades source ON source.ID=origins.Id ORDER BY Name,origins.Id;",transaction:tx,cancellationToken:ct));
   // Currency decimals are clamped to 0–8 and keyed case-insensitively, so two codes differing
   // only by case would make ToDictionary throw.
   var types=(await grid.ReadAsync<TypeRow>()).Select(row=>new DocumentTypeOption(row.Id,row.Code,row.Name,row.IsPurchase!=0,row.AllowsNegativeQuantity!=0,row.TransformationTargetId,row.TransformationOriginId,row.TransformationWarehouseId){SourceDocuments=row.SourceDocuments,FiscalInvoiceType=row.FiscalInvoiceType}).ToArray(); var warehouses=(await grid.ReadAsync<EntityCatalogOption>()).AsList(); var currencies=(await grid.ReadAsync<EntityCatalogOption>()).AsList(); var decimals=(await grid.ReadAsync<CurrencyRow>()).ToDictionary(row=>row.Code,row=>Math.Clamp(row.Decimals,0,8),StringComparer.OrdinalIgnoreCase); var terms=(await grid.ReadAsync<EntityCatalogOption>()).AsList(); var methods=(await grid.ReadAsync<EntityCatalogOption>()).AsList(); var projects=(await grid.ReadAsync<EntityCatalogOption>()).AsList(); var people=(await grid.ReadAsync<EntityCatalogOption>()).AsList(); var assets=(await grid.ReadAsync<EntityCatalogOption>()).AsList(); var units=(await grid.ReadAsync<EntityCatalogOption>()).AsList(); var taxes=(await grid.ReadAsync<DocumentTaxOption>()).AsList(); var priceLists=(await grid.ReadAsync<EntityCatalogOption>()).AsList();
   return new DocumentCatalogs{Types=types,Warehouses=warehouses,PriceLists=priceLists,Currencies=currencies,CurrencyDecimals=decimals,PaymentTerms=terms,PaymentMethods=methods,Projects=projects,Salespeople=people,Assets=assets,Units=units,Taxes=taxes};}
 private static Guid LegacyLineKey(long documentId,int lineId)=>new(SHA256.HashData(Encoding.UTF8.GetBytes($"legacy:{documentId}:{lineId}"))[..16]);
 /// <summary>
 /// Null, zero and negative values become null, so 0 yields null and 5 stays 5.
 /// </summary>
 private static int? Positive(int? value)=>value>0?value:null;
 /// <summary>
 /// Returns the SHA-256 digest as 64 uppercase hex characters.
 /// </summary>
 private static string HashText(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
 /// <summary>
 /// Null is rejected, so callers must pass an empty string for no search; blank strings up to 150
 /// characters are accepted.
 /// </summary>
 private static void ValidateSearch(string search){ if(search is null || search.Length>150) throw new ArgumentException("A pesquisa admite até 150 caracteres."); }
}
