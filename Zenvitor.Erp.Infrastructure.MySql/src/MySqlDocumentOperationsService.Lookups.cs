/*
 * Provides the read-side lookups of the document operations service against MySQL: fetching one
 * document, building the document-type catalogs, searching customers and articles, resolving a
 * warehouse's price origin and listing drafts. Each public method that queries opens its own
 * connection from _factory. Document, catalog and draft reads run inside one REPEATABLE READ
 * transaction, so the visibility data and the rows checked against it come from the same snapshot.
 * Article search first settles on a price list (the one passed in, or the warehouse's OrigemStock)
 * and checks that it is a known price source. It then hands that list to Articles, which builds
 * the stock, price and tax query and, if access to produtos_tipo is denied, retries with a reduced
 * tax join.
 */
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;
using System.Data;
using System.Data.Common;
namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed partial class MySqlDocumentOperationsService:IDocumentOperationsService
{
    public async Task<CommercialDocument?> GetDocumentAsync(DocumentKey key,CancellationToken cancellationToken=default)
    {
        // Ids of zero or below can never match a row, so they return null before any connection is
        // opened.
        if(key.Id<=0)return null;
        // Validate the document's TIPO_ID against the visible set BEFORE reading
        // anything — a direct GET by id otherwise returns an unauthorised document.
        await using var cn=await _factory.OpenConnectionAsync(cancellationToken);
        await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        var visibleTypeIds=await ReadVisibleDocumentTypesAsync(cn,tx,cancellationToken);
        // With no visible document types, nothing can pass the type check below, so the method
        // stops early with not found.
        if(visibleTypeIds.Length==0)return null;
        var sql=key.Storage==DocumentStorageKind.Legacy?
          "SELECT TIPO_ID FROM facturas WHERE ID=@id":
          key.Storage==DocumentStorageKind.Draft?
            "SELECT document_type_id FROM zenvitor_document_drafts WHERE id=@id":null;
        // A storage kind other than Legacy or Draft has no table to check, so it reads as
        // not found.
        if(sql is null)return null;
        // The scalar is null both when no row has this id and when its type column is null; either
        // case reads as not found, the same result as a hidden type.
        var actualType=await cn.ExecuteScalarAsync<int?>(new CommandDefinition(sql,new{id=key.Id},tx,cancellationToken:cancellationToken));
        if(actualType is null||!visibleTypeIds.Contains(actualType.Value))return null;
        var document=await FindAsync(key,cn,tx,false,cancellationToken);
        if(document is not null)
        {
            var origins=await ReadOriginsAsync(cn,tx,new[]{key},cancellationToken,visibleTypeIds);
            // AGT status and credit-note cancellation are only read for legacy documents. A draft
            // passes an empty id list, so its status falls back to the dictionary's default value
            // and IsCancelledByCreditNote is false.
            var legacyIds=key.Storage==DocumentStorageKind.Legacy?new[]{key.Id}:Array.Empty<long>();
            var statuses=await ReadAgtStatusesAsync(cn,tx,legacyIds,cancellationToken);
            var creditNoted=await ReadCreditNotedDocumentsAsync(cn,tx,legacyIds,cancellationToken);
            var status=statuses.GetValueOrDefault(key.Id);
            document=document with
            {
                Origins=origins[key].ToArray(),
                SynchronizationState=status.State,
                SynchronizationMessage=status.Message,
                IsElectronicInvoice=status.ElectronicInvoice,
                IsCancelledByCreditNote=creditNoted.Contains(key.Id)
            };
        }
        // The commit happens only after origins, status and credit notes are read, so the
        // enrichment comes from the same snapshot as the visibility check.
        await tx.CommitAsync(cancellationToken);
        return document;
    }
    public async Task<DocumentCatalogs> GetCatalogsAsync(CancellationToken cancellationToken=default)
    {
        // Build all within ONE REPEATABLE READ transaction. The returned list is
        // narrowed here (CanView/CanEdit/CanCreate per type).
        // ViewTypes reuses the same already-narrowed list (defence-in-depth).
        await using var cn=await _factory.OpenConnectionAsync(cancellationToken);
        await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        var catalogs=await Catalogs(cn,tx,cancellationToken);
        var access=await ReadAccess(cn,tx,false,cancellationToken);
        // Creation options are only computed when drafts can be edited; otherwise no type is
        // creatable.
        var creation=CanEditDrafts
            ?await LegacyDocumentAccessPolicy.CreationTypesAsync(cn,tx,access,catalogs,AccessToday,null,cancellationToken)
            :[];
        // A type is kept only when access allows viewing it. CanCreate and the warehouse list come
        // from the matching creation option. For example, if type 5 has a creation option with
        // warehouses [1,3], it gets CanCreate=true and [1,3]; a type with no option gets false and
        // an empty array.
        var visible=catalogs.Types.Where(type=>access.CanView(type.Id)).Select(type=>type with
        {
            CanView=true,
            CanEdit=CanEditDrafts&&access.CanEdit(type.Id),
            CanCreate=creation.Any(option=>option.Id==type.Id),
            CreationWarehouseIds=creation.FirstOrDefault(option=>option.Id==type.Id)?.CreationWarehouseIds??
                Array.Empty<int>()
        }).ToArray();
        await tx.CommitAsync(cancellationToken);
        return catalogs with{Types=visible,ViewTypes=visible,CreationTypes=creation};
    }
    public async Task<IReadOnlyList<DocumentEntityOption>> SearchEntitiesAsync(string? search,CancellationToken cancellationToken=default)
    {
        // The search text is validated before any connection is opened.
        ValidateSearch(search);
        await using var cn=await _factory.OpenConnectionAsync(cancellationToken);
        // The query excludes ids of zero or below, cancelled customers and blank names. A null or
        // blank search sets @empty=1 and returns the first 100 customers by name. CondPag and
        // ModoPag become ids only when they are purely numeric (1–2 and 1–5 digits); for example
        // '30' gives 30, while '30 dias' gives NULL. Zero location ids become NULL, so the LEFT
        // JOINs supply names only for real ids.
        var rows=await cn.QueryAsync<DefaultEntityRow>(new CommandDefinition(
            "SELECT c.ID Id,COALESCE(c.CODIGO,'') Code,COALESCE(c.NOME,'') Name,COALESCE(c.NIF,'') TaxId,\n       COALESCE(CONVERT(c.M_Morada USING utf8mb4),'') Address,\n       COALESCE(c.M_Telefone,'') Phone,COALESCE(c.M_Email,'') Email,COALESCE(c.Moeda,'') CurrencyCode,\n       CASE WHEN c.CondPag REGEXP '^[0-9]{1,2}$' THEN CAST(c.CondPag AS SIGNED) ELSE NULL END PaymentTermsId,\n       CASE WHEN c.ModoPag REGEXP '^[0-9]{1,5}$' THEN CAST(c.ModoPag AS SIGNED) ELSE NULL END PaymentMethodId,\n       CAST(COALESCE(c.DESCONTO,0) AS DECIMAL(12,6)) DiscountPercent,\n       COALESCE(c.M_Bairro,'') AddressDistrict,COALESCE(c.M_CP,'') PostalCode,\n       NULLIF(c.M_Localidade_ID,0) LocalityId,NULLIF(c.M_Provincia_ID,0) ProvinceId,NULLIF(c.M_Pais_ID,0) CountryId,\n       COALESCE(l.LOCALIDADE,'') LocalityName,COALESCE(p.PROVINCIA,'') ProvinceName,COALESCE(country.PAIS,'') CountryName\nFROM clientes c LEFT JOIN localidades l ON l.ID=c.M_Localidade_ID\nLEFT JOIN provincias p ON p.ID=c.M_Provincia_ID LEFT JOIN paises country ON country.ID=c.M_Pais_ID WHERE c.ID>0 AND COALESCE(c.ClienteAnulado,0)=0 AND TRIM(COALESCE(c.NOME,''))<>''\n  AND (@empty=1 OR c.NOME LIKE @search ESCAPE '!' OR COALESCE(c.CODIGO,'') LIKE @search ESCAPE '!' OR COALESCE(c.NIF,'') LIKE @search ESCAPE '!')\nORDER BY c.NOME,c.ID LIMIT 100;",
            new{empty=string.IsNullOrWhiteSpace(search)?1:0,search=MySqlOperationsReader.SearchPattern(search)},cancellationToken:cancellationToken));
        return rows.Select(EntityOption).ToArray();
    }
    public Task<IReadOnlyList<DocumentArticleOption>> SearchArticlesAsync(string? search,int? warehouseId,int priceTier=1,CancellationToken cancellationToken=default)
        =>SearchArticlesAsync(search,warehouseId,priceTier,null,false,cancellationToken);
    public async Task<IReadOnlyList<DocumentArticleOption>> SearchArticlesAsync(string? search,int? warehouseId,int priceTier,int? priceListId,bool pricesIncludeTax,CancellationToken cancellationToken=default)
    {
        ValidateSearch(search);
        // Tier 0 passes this check and Articles turns it into tier 1; tiers 4–6 pass here but
        // Articles rejects them with their own message.
        if(priceTier<0||priceTier>6)throw new ArgumentException("Seleccione uma tabela de preços entre 0 e 6.");
        // A null price list or warehouse is allowed here; only non-positive ids are rejected.
        if(priceListId is <=0||warehouseId is <=0)throw new ArgumentException("Seleccione uma lista de preços e um armazém com identificadores válidos.");
        await using var cn=await _factory.OpenConnectionAsync(cancellationToken);
        // Pricing origin is ALWAYS explicit: a selected list, otherwise sub_unidades.OrigemStock.
        // An unresolvable origin yields zero rows with a warning — never the article's implicit
        // OrigemStock, and never a widening of access.
        var context=priceListId is {} explicitList?new DocumentPriceContext(explicitList,""):
            await ResolvePriceContext(cn,null,warehouseId,cancellationToken);
        // A price list is accepted only if some warehouse uses it as OrigemStock or it has its own
        // rows in produtos_precos. When no list could be resolved, this check is skipped and the
        // price joins match nothing, so rows come back marked as unavailable or missing.
        if(context.PriceListId is int origin&&await cn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT EXISTS(SELECT 1 FROM sub_unidades WHERE OrigemStock=@id) OR EXISTS(SELECT 1 FROM produtos_precos WHERE SUB_UNIDADE_ID=@id);",
            new{id=origin},cancellationToken:cancellationToken))==0)
            throw new ArgumentException("A lista de preços seleccionada não está configurada como origem de preços nem contém preços próprios.");
        var rows=await Articles(cn,null,search,warehouseId,priceTier,cancellationToken,priceList:context.PriceListId,pricesIncludeTax:pricesIncludeTax);
        // The context warning is put in front of each row's own warning. For example, context "W"
        // with row warning "X" gives "W X", and with an empty row warning gives "W".
        return context.Warning.Length==0?rows:rows.Select(row=>row with{PriceWarning=context.Warning+(row.PriceWarning.Length==0?"":" "+row.PriceWarning)}).ToArray();
    }
    public async Task<DocumentPriceContext> GetPriceContextAsync(int warehouseId,CancellationToken cancellationToken=default)
    {
        await using var cn=await _factory.OpenConnectionAsync(cancellationToken);
        // This runs without a transaction and uses the same resolution as the article search.
        return await ResolvePriceContext(cn,null,warehouseId,cancellationToken);
    }
    private static async Task<DocumentPriceContext> ResolvePriceContext(DbConnection cn,DbTransaction? tx,int? warehouse,CancellationToken ct)
    {
        // A null or non-positive warehouse cannot name a price origin, so only a warning is
        // returned.
        if(warehouse is not>0)return new(null,"Seleccione um armazém para identificar a origem de preços.");
        // sub_unidades is the warehouse master table; OrigemStock is the self-contained price list id.
        var id=await cn.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT OrigemStock FROM sub_unidades WHERE ID=@id;",new{id=warehouse},tx,cancellationToken:ct));
        // A missing warehouse row, a NULL OrigemStock or a value of zero or below all give a null
        // list and a warning. The warehouse id itself is never used as a substitute price list.
        return id is > 0?new(id,""):new(null,"O armazém não tem uma origem de preços válida (OrigemStock). Confirme esta configuração no Administrador; não foi usado o ID do armazém como preço alternativo.");
    }
    private static async Task<IReadOnlyList<DocumentArticleOption>> Articles(DbConnection cn,DbTransaction? tx,string? search,int? warehouse,int tier,CancellationToken ct,string color="",string lot="",int? priceList=null,bool pricesIncludeTax=false)
    {
        // Tier 0 means the default price, which is tier 1.
        tier=tier==0?1:tier;
        // Price tables 4-6 are legacy references without a current price column,
        // so reject them and let the caller choose a valid table.
        var column=tier switch{1=>"PVP_UNBase",2=>"PVP_UNCompra",3=>"PVP_UNVenda",
            >=4 and <=6=>throw new ArgumentException("Os preços 4 a 6 são referências legadas. Seleccione o Preço 1, 2 ou 3 para consultar preços actuais."),
            _=>throw new ArgumentException("Tabela de preços inválida.")};
        // Both the full query and the fallback query use this single parameter object.
        var parameters=new{priceList,warehouse,tier,color,lot,
            empty=string.IsNullOrWhiteSpace(search)?1:0,search=MySqlOperationsReader.SearchPattern(search)};
        var typeTaxUnavailable=false;
        // Per-type IVA_ID definition: IVA_ID>0 → the facturas_iva_isencao row
        // (id IVA_ID) and its Taxa; else/missing → the legacy imposto row (ID IMP_ID) and its Taxa.
        async Task<IEnumerable<ArticleRow>> Query(string taxColumns,string taxJoin)=>(await cn.QueryAsync<ArticleRow>(new CommandDefinition(
            $"SELECT p.ID Id,COALESCE(p.CODIGO,'') Code,COALESCE(p.DESIGNACAO,'') Name,COALESCE(p.CLASSE_ID,0) ClassId,COALESCE(p.MEDIDA_ID,0) MeasureId,\nCAST(COALESCE(p.NCREFERENCIA,'') AS CHAR) CommodityCode,\nCAST(COALESCE(t.RECEITAS,t.COMPRAS,t.STOCKS,'') AS CHAR) SaftProductTypeCode,\nm.CODIGO MeasureUnit,COALESCE(m.DESCRICAO,'') MeasureName,\nMAX(CAST(COALESCE(s.STOCK,0) AS DECIMAL(14,6))) AvailableStock,COUNT(DISTINCT NULLIF(s.LOTE_ID,0)) DistinctLotCount,\n{taxColumns},\nCAST(COALESCE(NULLIF(COALESCE(q.PRECO,pr.{column}),0),0) AS DECIMAL(14,6)) RequestedPrice,CAST(COALESCE(pr.PVP2,0) AS DECIMAL(14,6)) SecondaryPrice,\nCOALESCE(CAST(pr.PVP AS CHAR),'0000-00-00 00:00:00') PricePeriodStart,COALESCE(CAST(pr.AFINAL AS CHAR),'9999-12-31 00:00:00') PricePeriodEnd,CAST(0 AS DECIMAL(18,6)) AvailableWac,\nCASE WHEN q.ID IS NOT NULL AND COALESCE(q.PRECO,0)<>0 THEN 'quantity' WHEN pr.ID IS NULL THEN 'unavailable' ELSE 'explicit' END PriceSource,\nCASE WHEN q.ID IS NOT NULL AND COALESCE(q.PRECO,0)<>0 THEN 'quantity' WHEN pr.ID IS NULL THEN 'missing' ELSE 'explicit' END PriceState,\n'' PriceWarning\nFROM produtos p INNER JOIN produtos_stocks s ON s.PRODUTO_ID=p.ID LEFT JOIN produtos_precos pr ON pr.PRODUTO_ID=p.ID AND pr.SUB_UNIDADE_ID=@priceList\nLEFT JOIN medidas m ON m.ID=p.MEDIDA_ID {taxJoin}\nLEFT JOIN produtos_preco_quantidade q ON q.PRODUTO_ID=p.ID AND q.SUB_UNIDADE_ID=@priceList AND @lot<>'' AND CAST(COALESCE(q.LOTE,'') AS CHAR)=@lot AND @tier=1\nWHERE p.ID>0 AND COALESCE(p.ARQUIVO,0)=0 AND COALESCE(p.INACTIVO,0)=0 AND s.SUB_UNIDADE_ID=@warehouse AND (@lot='' OR CAST(COALESCE(s.LOTE,'') AS CHAR)=@lot)\n  AND COALESCE(s.STOCK,0)>=0.000001 AND (@empty=1 OR p.CODIGO LIKE @search ESCAPE '!' OR p.DESIGNACAO LIKE @search ESCAPE '!' OR CAST(p.ID AS CHAR) LIKE @search ESCAPE '!')\nGROUP BY p.ID,p.CODIGO,p.DESIGNACAO,p.CLASSE_ID,p.MEDIDA_ID,p.NCREFERENCIA,t.RECEITAS,t.COMPRAS,t.STOCKS,m.CODIGO,m.DESCRICAO,\n{(taxJoin.Contains("facturas_iva_isencao",StringComparison.OrdinalIgnoreCase)?"t.IVA_TIPO,t.IVA_ID,t.IMP_ID,v.ID,v.Taxa,i.ID,i.TAXA":"p.IMP_ID,i.ID,i.TAXA")},\n q.ID,q.PRECO,pr.ID,pr.PRECO,pr.PVP2,pr.{column},pr.PVP,pr.AFINAL HAVING AvailableStock>=0.000001 ORDER BY p.CODIGO,p.ID LIMIT 100;",
            parameters,tx,cancellationToken:ct)));
        IEnumerable<ArticleRow> rows;
        // The tax is read through the product type; when produtos_tipo cannot be read,
        // fall back to the legacy imposto tax only.
        try{rows=await Query("CASE WHEN t.IVA_ID IS NOT NULL AND t.IVA_ID<>0 THEN CONCAT('iva:',v.ID)\n     WHEN i.ID IS NOT NULL THEN CONCAT('imposto:',i.ID) END AS TaxDefinitionId,\nCAST(CASE WHEN t.IVA_ID IS NOT NULL AND t.IVA_ID<>0 THEN v.Taxa ELSE i.TAXA END AS DECIMAL(12,6)) AS TaxRate","LEFT JOIN produtos_tipo t ON t.ID=p.TIPO_ID\nLEFT JOIN facturas_iva_isencao v ON v.ID=t.IVA_ID AND v.Taxa>=0\nLEFT JOIN impostos i ON i.ID=t.IMP_ID");}
        // Only a denied access to produtos_tipo falls back; other errors deliberately propagate.
        catch(MySqlException x)when(x.Number is 1142 or 1143 && x.Message.Contains("produtos_tipo",StringComparison.OrdinalIgnoreCase))
        {typeTaxUnavailable=true;rows=await Query("CASE WHEN i.ID IS NOT NULL THEN CONCAT('imposto:',i.ID) END AS TaxDefinitionId,\nCAST(i.TAXA AS DECIMAL(12,6)) AS TaxRate","LEFT JOIN impostos i ON i.ID=p.IMP_ID\nCROSS JOIN (SELECT NULL RECEITAS,NULL COMPRAS,NULL STOCKS) t");}
        // The mapper receives the normalised tier, so tier 0 reaches it as 1.
        return rows.Select(row=>DocumentArticleMapper.ToArticleOption(row,warehouse,priceList,tier,pricesIncludeTax)).ToArray();
    }
    public async Task<IReadOnlyList<DocumentDraftListItem>> GetDraftsAsync(string? search,CancellationToken cancellationToken=default)
    {
        ValidateSearch(search);
        await using var cn=await _factory.OpenConnectionAsync(cancellationToken);
        await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        // Drafts are filtered by the same visible-type set that GetDocumentAsync checks, read
        // inside this transaction.
        var visibleTypeIds=await ReadVisibleDocumentTypesAsync(cn,tx,cancellationToken);
        // Dapper expands @visibleTypeIds into an IN list. Results are ordered newest date first
        // with id descending as the tie-break, capped at 200, and TypeCode is '' when the type row
        // is missing.
        var rows=await cn.QueryAsync<DocumentDraftListItem>(new CommandDefinition(
            "SELECT d.id AS Id,COALESCE(t.TIPO,'') AS TypeCode,d.document_date AS Date,d.entity_name AS EntityName,\n       d.currency_code AS CurrencyCode,d.total AS Total,d.row_version AS RowVersion,d.state AS State\nFROM zenvitor_document_drafts d LEFT JOIN facturas_tipo t ON t.ID=d.document_type_id\nWHERE d.document_type_id IN @visibleTypeIds AND (@empty=1 OR d.entity_name LIKE @search ESCAPE '!' OR CAST(d.id AS CHAR) LIKE @search ESCAPE '!')\nORDER BY d.document_date DESC,d.id DESC LIMIT 200;",
            new{empty=string.IsNullOrWhiteSpace(search)?1:0,search=MySqlOperationsReader.SearchPattern(search),
                visibleTypeIds},tx,cancellationToken:cancellationToken));
        // The rows are materialised into a list before the commit, so the result no longer depends
        // on the transaction.
        var result=rows.AsList();
        await tx.CommitAsync(cancellationToken);
        return result;
    }
}
