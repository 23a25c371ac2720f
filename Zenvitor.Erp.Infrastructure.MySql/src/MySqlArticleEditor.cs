/*
 * Reads articles from the MySQL catalog and saves them: header columns in produtos, price rows in
 * produtos_precos, and the lookup catalogs the edit form chooses from. ReadAsync builds a snapshot
 * whose concurrency token is a SHA-256 over the raw header and price rows. SaveArticleAsync runs
 * in one REPEATABLE READ transaction, in this order: it looks for an earlier audit row with the
 * same operation id, reads the operator's grant, locks the article and compares tokens, then
 * validates against catalogs, unit history, barcodes and column metadata. It then writes only what
 * changed, reads the result back, and inserts the audit row before committing. ReadGrantAsync,
 * ReadCatalogsAsync and ReadAsync are shared by the read paths and the save path, with a flag that
 * adds locking clauses only when saving.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Security;
using Dapper;
using MySqlConnector;
namespace Zenvitor.Erp.Infrastructure.MySql;
/// <summary>Catalog-backed article header and price editing.</summary>
public sealed partial class MySqlArticleEditor : IArticleEditor
{
    /// <summary>
    /// editingEnabled defaults to false. Without it and an operator provider, every save stops at
    /// the first permission check, before any connection is opened.
    /// </summary>
    private readonly IDbConnectionFactory factory; private readonly bool editingEnabled;
    private readonly Func<CancellationToken, Task<OperatorProfile?>>? operatorProvider;
    /// <summary>
    /// The connection factory is only asked for connections. Each public method opens and disposes
    /// its own connection, so no connection state is kept between calls.
    /// </summary>
    public MySqlArticleEditor(IDbConnectionFactory factory,bool editingEnabled=false,Func<CancellationToken,Task<OperatorProfile?>>? operatorProvider=null){this.factory=factory;this.editingEnabled=editingEnabled;this.operatorProvider=operatorProvider;}
    /// <summary>
    /// Configuration gate only. The operator's own rights are checked separately through
    /// ReadGrantAsync, and both must allow an action.
    /// </summary>
    public bool CanEditArticles=>editingEnabled&&operatorProvider!=null;
    /// <summary>
    /// Reads the grant without locks and the catalogs, then sets CanCreate and CanEditPrices from
    /// the configuration gate combined with the add and pvp rights. The message is blank only when
    /// creation is allowed.
    /// </summary>
    public async Task<ArticleEditCatalogs> GetArticleEditCatalogsAsync(CancellationToken cancellationToken=default)
    {
        await using var cn=await factory.OpenConnectionAsync(cancellationToken);
        // With no provider the actor stays null, and ReadGrantAsync turns a null actor into
        // ArticleGrant.Denied.
        var actor=operatorProvider==null?null:await operatorProvider(cancellationToken);
        var grant=await ReadGrantAsync(cn,null,actor,false,cancellationToken);
        var catalogs=await ReadCatalogsAsync(cn,null,cancellationToken);
        return catalogs with {CanCreate=CanEditArticles&&grant.CanAdd,CanEditPrices=CanEditArticles&&grant.CanPrice,
            PermissionMessage=CanEditArticles&&grant.CanAdd?"":"A criação de artigos requer a permissão própria do operador no Administrador."};
    }
    /// <summary>
    /// Returns null for non-positive ids and missing articles. Otherwise returns the snapshot with
    /// the edit flags computed for the current operator.
    /// </summary>
    public async Task<ArticleEditSnapshot?> GetArticleForEditAsync(int articleId,CancellationToken cancellationToken=default)
    {
        if(articleId<=0)return null;
        await using var cn=await factory.OpenConnectionAsync(cancellationToken);
        // Asks MySQL to make the next transaction read-only. It is issued before
        // BeginTransactionAsync because SET TRANSACTION without a scope applies to the transaction
        // that starts next.
        await cn.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY;",cancellationToken:cancellationToken));
        await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        // A missing article returns while the transaction is still open, and disposing it ends
        // that read-only transaction without a commit.
        var read=await ReadAsync(cn,tx,articleId,false,cancellationToken);if(read==null)return null;
        var actor=operatorProvider==null?null:await operatorProvider(cancellationToken);
        var grant=await ReadGrantAsync(cn,tx,actor,false,cancellationToken);
        // A type whose COD_Permissao is 1 marks the article as financial. This disables every flag
        // below regardless of the operator's rights.
        var financial=await IsFinancialTypeAsync(cn,tx,read.Snapshot.Values.ArticleTypeId,false,cancellationToken);
        // Units stay editable only while no produtos_stock row and no facturas_itens line refers
        // to the article code.
        var canUnits=!await HasHistoryAsync(cn,tx,read.Snapshot.Values.Code,cancellationToken);
        await tx.CommitAsync(cancellationToken);
        // Example: a non-financial article, editing enabled, and a grant with edit but no pvp
        // gives CanEdit true and CanEditPrices false. CanEditUnits is true only when there is no
        // history, and the message is blank.
        return read.Snapshot with {CanEdit=!financial&&CanEditArticles&&grant.CanEdit,CanEditPrices=!financial&&CanEditArticles&&grant.CanPrice,CanEditUnits=!financial&&canUnits,
            PermissionMessage=financial?"Esta é uma rubrica financeira. Utilize a ficha própria de rubrica e orçamento.":CanEditArticles&&grant.CanEdit?"":"A alteração de artigos requer a permissão própria do operador no Administrador."};
    }
    /// <summary>
    /// Returns a status and message instead of throwing for expected refusals. Exceptions other
    /// than DbException, such as the price-row limit in ReadAsync, reach the caller.
    /// </summary>
    public async Task<ArticleSaveResult> SaveArticleAsync(int? articleId,ArticleEditSnapshot? original,ArticleEditValues values,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Checked first, so a provider that is absent is never called later at operatorProvider!.
        if(!CanEditArticles)return new(ArticleSaveStatus.NotAuthorized,"A alteração de artigos requer a permissão própria do operador no Administrador.");
        // A new article comes with neither id nor snapshot; an existing one with the snapshot of that id.
        if(articleId is not null&&(articleId<=0||original?.Id!=articleId)||articleId is null&&original is not null)return new(ArticleSaveStatus.ValidationFailed,"A ficha não corresponde ao artigo. Reabra o artigo.");
        // A non-null message from ArticleEditValidation.Validate ends the save before any database
        // work.
        if(ArticleEditValidation.Validate(original,values)is string invalid)return new(ArticleSaveStatus.ValidationFailed,invalid);
        // The request hash covers the target, the snapshot the edit started from and every value, so
        // a repeat of the same operation is recognised and its reuse with other data refused.
        var requestHash=Hash(new{articleId,Token=original?.ConcurrencyToken,values});
        // The "D" format gives the hyphenated 36-character form used as the key of the audit row.
        var operation=values.OperationId.ToString("D");
        // Set just before the commit. The catch filters use it to tell a failure that surely left
        // nothing written from one whose outcome is unknown.
        var committed=false;
        try
        {
            await using var cn=await factory.OpenConnectionAsync(cancellationToken);
            await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
            // The audit row is read inside the new transaction, so a repeat of a committed
            // operation is found before any permission or data check runs.
            var retry=await cn.QuerySingleOrDefaultAsync<AuditRetry>(new CommandDefinition("SELECT article_id ArticleId,request_sha256 RequestHash,after_json SnapshotJson FROM zenvitor_article_audit WHERE operation_id=@operation",new{operation},tx,cancellationToken:cancellationToken));
            if(retry!=null)
            {
                // Same operation id but a different request hash means the id was reused for other
                // content, so nothing is written.
                if(retry.RequestHash!=requestHash)return new(ArticleSaveStatus.ValidationFailed,"A identificação desta operação já foi utilizada com outros dados. Reabra a ficha.");
                // The earlier attempt committed. Its snapshot is handed back only while the article is
                // still as that save left it; otherwise the card must be reloaded before another save.
                var now=await ReadAsync(cn,tx,retry.ArticleId,false,cancellationToken);
                // AuditJson blanks OperationId and includes the raw header and price rows.
                // Equality therefore means the article is byte-for-byte as the earlier save stored
                // it.
                var unchanged=now!=null&&AuditJson(now)==retry.SnapshotJson;
                await tx.CommitAsync(cancellationToken);
                // The transaction is committed first. GetArticleForEditAsync then opens its own
                // connection to build a fresh snapshot, and null is returned when the article has
                // since changed.
                return new(ArticleSaveStatus.Saved,"A gravação já tinha sido concluída; não foi repetida.",retry.ArticleId,unchanged?await GetArticleForEditAsync(retry.ArticleId,cancellationToken):null);
            }
            // The provider is non-null here because CanEditArticles was checked above.
            var actor=await operatorProvider!(cancellationToken);
            // locked is true, so the account and permission rows are read FOR SHARE and cannot
            // change before this transaction commits.
            var grant=await ReadGrantAsync(cn,tx,actor,true,cancellationToken);
            // Creation needs the add right and an update needs the edit right. Price rights are
            // checked separately once it is known whether prices changed.
            if(original==null?!grant.CanAdd:!grant.CanEdit)return new(ArticleSaveStatus.NotAuthorized,original==null?"A criação de artigos requer a permissão própria do operador no Administrador.":"A alteração de artigos requer a permissão própria do operador no Administrador.");
            ReadArticle? current=null;
            if(articleId is int existingId)
            {
                // FOR UPDATE holds the header and its prices until commit, so the comparison, the
                // writes and the read-back all see one state.
                current=await ReadAsync(cn,tx,existingId,true,cancellationToken);
                // The id came from a snapshot, so a missing row means it was deleted after the
                // form was opened.
                if(current==null)return new(ArticleSaveStatus.Conflict,"O artigo deixou de existir. Actualize a listagem antes de continuar.");
                // original is non-null here because the id-and-snapshot check earlier rejects an
                // id without a matching snapshot. Any change to the header, prices or their raw
                // forms changes the token.
                if(current.Snapshot.ConcurrencyToken!=original!.ConcurrencyToken)return new(ArticleSaveStatus.Conflict,"O artigo foi alterado noutro posto. Reabra a ficha antes de voltar a guardar.");
                // The type is read FOR SHARE, so its financial marking cannot change until commit.
                if(await IsFinancialTypeAsync(cn,tx,current.Snapshot.Values.ArticleTypeId,true,cancellationToken))return new(ArticleSaveStatus.NotAuthorized,"Esta é uma rubrica financeira. Utilize a ficha própria de rubrica e orçamento.");
            }
            // before is null exactly when a new article is being created.
            var before=current?.Snapshot.Values;
            // For a new article the stored prices are treated as empty, so any supplied price row
            // counts as a price change and needs the pvp right.
            var pricesChanged=!PricesEqual(before?.Prices??[],values.Prices);
            if(pricesChanged&&!grant.CanPrice)return new(ArticleSaveStatus.NotAuthorized,"A alteração de preços requer a permissão própria do operador no Administrador.");
            // Catalogs are read again inside the transaction, so the choices are validated against
            // the same state that the writes will see.
            var catalogs=await ReadCatalogsAsync(cn,tx,cancellationToken);
            if(ValidateCatalogs(before,values,catalogs)is string catalogError)return new(ArticleSaveStatus.ValidationFailed,catalogError);
            // A new article always counts as changing units, so its purchase and sale factors are
            // always written.
            var unitsChanged=before==null||values.BaseUnitId!=before.BaseUnitId||values.WholesaleUnitId!=before.WholesaleUnitId||values.RetailUnitId!=before.RetailUnitId;
            // Only existing articles are checked, because a new code cannot yet have stock or
            // document lines.
            if(before!=null&&unitsChanged&&await HasHistoryAsync(cn,tx,before.Code,cancellationToken))return new(ArticleSaveStatus.ValidationFailed,"As unidades só podem ser alteradas enquanto o artigo não tiver stock nem documentos.");
            // The factors are computed even when units are unchanged, but their error only matters
            // when units change. An existing article with a catalog unit that has since become
            // invalid can still be saved otherwise.
            var(wholesaleFactor,retailFactor,unitError)=UnitFactors(values,catalogs);
            if(unitsChanged&&unitError!=null)return new(ArticleSaveStatus.ValidationFailed,unitError);
            // FOR UPDATE on the duplicate-code lookup keeps the check and the INSERT within the
            // same locked state.
            if(before==null&&await cn.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT ID FROM produtos WHERE CODIGO=@Code LIMIT 1 FOR UPDATE",new{values.Code},tx,cancellationToken:cancellationToken))!=null)return new(ArticleSaveStatus.ValidationFailed,"Já existe um artigo com este código.");
            // The existing article's own id is excluded inside the barcode check. A null id means
            // a new article and no exclusion.
            if(await ValidateBarcodesAsync(cn,tx,articleId,before,values,cancellationToken)is string barcodeError)return new(ArticleSaveStatus.ValidationFailed,barcodeError);
            // The lookup keys are "table.column", for example "produtos.NOME". ValidateStorage and
            // WritePricesAsync look them up this way.
            var metadata=await ReadColumnMetadataAsync(cn,tx,cancellationToken);
            // Only changed columns are written to an existing article; a new one gets every given value
            // and the column defaults for the rest. The code of an existing article never changes.
            var changes=new List<(string Column,object? Value)>();
            // Walks the fixed property-to-column list in order, so the change list and its
            // parameter names follow that same order.
            foreach(var(p,c)in Fields)
            {
                if(before!=null&&p=="Code")continue;
                // Properties maps each Fields name to a property of ArticleEditValues by exact
                // name, so every P in Fields must exist there.
                var value=Properties[p].GetValue(values);
                // A blank preparation time becomes null before comparison, so blank and absent
                // count as the same value.
                if(p=="PreparationTime"&&string.IsNullOrWhiteSpace((string?)value))value=null;
                // For an existing article, unchanged values are skipped. For a new one, nulls are
                // skipped, so those columns take their defaults. Example: a new article with Model
                // null leaves MODELO out of the INSERT.
                if(before!=null?Equals(value,Properties[p].GetValue(before)):value==null)continue;
                // tempoPreparacao is a DATETIME that holds only a time of day on the legacy zero date.
                if(p=="PreparationTime"&&value is string time)value=new DateTime(1899,12,30).Add(TimeSpan.Parse(time,CultureInfo.InvariantCulture));
                // The converted value is checked, so the preparation time is validated as the
                // DateTime that will actually be stored.
                if(ValidateStorage(metadata["produtos."+c],value,p)is string storageError)return new(ArticleSaveStatus.ValidationFailed,storageError);
                changes.Add((c,value));
            }
            // The purchase and sale factors follow the chosen units from the catalog.
            if(unitsChanged){changes.Add(("UnidadeCompraF",wholesaleFactor));changes.Add(("UnidadeVendaF",retailFactor));}
            // Nothing to write: the original snapshot is returned without an audit row, and the
            // transaction is disposed without a commit.
            if(before!=null&&changes.Count==0&&!pricesChanged)return new(ArticleSaveStatus.Saved,"Não existem alterações para guardar.",articleId,original);
            // Only new articles draw an id from the allocator. Existing ones keep the id they came
            // with.
            var id=articleId??await AllocateIdAsync(cn,tx,cancellationToken);
            var parameters=new DynamicParameters();parameters.Add("id",id);
            // Parameters are named v0, v1 and so on in change-list order. The INSERT and UPDATE
            // below generate placeholders with the same indexes.
            for(var i=0;i<changes.Count;i++)parameters.Add("v"+i.ToString(CultureInfo.InvariantCulture),changes[i].Value);
            // Column names come only from the fixed Fields list; the values travel as parameters.
            if(before==null)await cn.ExecuteAsync(new CommandDefinition("INSERT INTO produtos(ID,"+string.Join(",",changes.Select(c=>$"`{c.Column}`"))+",updated_at) VALUES(@id,"+string.Join(",",changes.Select((_,i)=>"@v"+i.ToString(CultureInfo.InvariantCulture)))+",NOW(6))",parameters,tx,cancellationToken:cancellationToken));
            else if(changes.Count>0)await cn.ExecuteAsync(new CommandDefinition("UPDATE produtos SET "+string.Join(",",changes.Select((c,i)=>$"`{c.Column}`=@v"+i.ToString(CultureInfo.InvariantCulture)))+",updated_at=NOW(6) WHERE ID=@id",parameters,tx,cancellationToken:cancellationToken));
            // Runs after the header write. actor is non-null here because a null actor gets a
            // denied grant and is refused above. Price rows are tied to the article code, not its
            // id.
            if(await WritePricesAsync(cn,tx,before,values,metadata,actor!.Id,cancellationToken)is string priceError)return new(ArticleSaveStatus.ValidationFailed,priceError);
            // Reads without FOR UPDATE in the same transaction, so it sees the writes just made.
            // The rows are already locked for an existing article.
            var stored=await ReadAsync(cn,tx,id,false,cancellationToken)??throw new InvalidOperationException("Article disappeared within its locked transaction.");
            // A refusal here returns before the commit, so the header and price writes of this
            // transaction are not kept.
            if(ValidateReadback(before,values,stored.Snapshot.Values)is string readbackError)return new(ArticleSaveStatus.ValidationFailed,readbackError);
            // before_json is null for a creation. request_sha256 stores the same hash that a
            // repeat of this operation is compared against.
            await cn.ExecuteAsync(new CommandDefinition("INSERT INTO zenvitor_article_audit(operation_id,article_id,action,request_sha256,before_json,after_json,actor_operator_id,actor_login,terminal,recorded_at_utc)\nVALUES(@operation,@id,@action,@requestHash,@before,@after,@actorId,@login,@terminal,UTC_TIMESTAMP(6))",
                new{operation,id,action=before==null?"create":"update",requestHash,before=current==null?null:AuditJson(current),after=AuditJson(stored),actorId=actor.Id,login=Limit(actor.Login,50),terminal=Limit(Environment.MachineName,128)},tx,cancellationToken:cancellationToken));
            // Once the commit is sent its outcome may be unknown; cancellation no longer applies.
            committed=true;
            // CancellationToken.None is used so that a cancellation arriving now cannot abandon a
            // commit already in flight.
            await tx.CommitAsync(CancellationToken.None);
            // The success snapshot is built on a new connection after the commit. committed is
            // already true, so a DbException while reading it is reported as OutcomeUnknown.
            return new(ArticleSaveStatus.Saved,before==null?"Artigo criado com sucesso.":"Alterações guardadas com sucesso.",id,await GetArticleForEditAsync(id,CancellationToken.None));
        }
        catch(MySqlException ex)when(!committed&&ex.Number is 1044 or 1045 or 1142 or 1143 or 1370)
        {
            // Only server privilege errors raised before the commit reach this branch. The text
            // tells the user the workstation account lacks rights on the article or the audit
            // table.
            return new(ArticleSaveStatus.NotAuthorized,"A conta deste posto não tem autorização para gravar o artigo e a auditoria. Contacte o Administrador.");
        }
        catch(DbException)when(!committed)
        {
            // Any other database failure before the commit leaves the transaction uncommitted, so
            // nothing from this call was stored.
            return new(ArticleSaveStatus.Unavailable,"Não foi possível gravar o artigo; nenhuma alteração foi guardada. Tente novamente.");
        }
        catch(DbException)
        {
            // The failure came with or after the commit, so whether the save applied is unknown; the
            // same operation repeated finds its audit row and settles it.
            return new(ArticleSaveStatus.OutcomeUnknown,"Não foi possível confirmar a gravação.");
        }
    }
    /// <summary>
    /// Maps a sub_unidades row to its currency code so that price rows can carry the currency of
    /// their list.
    /// </summary>
    private sealed class PriceListCurrency{public int Id{get;set;}public string? CurrencyCode{get;set;}}
    /// <summary>
    /// Holds the audit row found for an operation id: the article it saved, its request hash, and
    /// the after_json written at that time.
    /// </summary>
    private sealed class AuditRetry{public int ArticleId{get;set;}public string RequestHash{get;set;}="";public string SnapshotJson{get;set;}="";}
    /// <summary>
    /// Keeps the raw provider rows next to the typed snapshot, so AuditJson can serialize exactly
    /// what the database returned.
    /// </summary>
    private sealed record ReadArticle(ArticleEditSnapshot Snapshot,IDictionary<string,object?> RawHeader,IReadOnlyList<IDictionary<string,object?>> RawPrices);
    // Form property and the database column it is read from.
    static readonly (string P,string C)[] Fields={("Code","CODIGO"),("Designation","NOME"),("FamilyId","GRUPO_ID"),("SubfamilyId","SUB_GRUPO_ID"),("BrandId","MARCA_ID"),
        ("CategoryId","CATEGORIA_ID"),("ArticleTypeId","TIPO_ID"),("TaxId","IMPOSTO_ID"),("BaseUnitId","EMBALAGEM_ID"),("WholesaleUnitId","UnidadeCompra"),("RetailUnitId","UnidadeVenda"),
        ("Ean","EAN"),("Description","DESCRICAO"),("References","Referencias"),("ManufacturerReference","PartNumber"),("Model","MODELO"),("ShortDescription","NOME2"),("Message","Mensagem"),
        ("StockBarcode","CodigoBarrasStock"),("WholesaleBarcode","CodigoBarrasGrosso"),("RetailBarcode","CodigoBarrasRetalho"),("MinimumStock","STOCK_MIN"),("IdealStock","STOCK_IDEAL"),
        ("Length","Comprimento"),("Width","Largura"),("Height","Altura"),("Area","Area"),("Volume","Volume"),("GrossWeight","PesoBruto"),("WarrantyDays","Garantia"),("ReturnDays","DiasDevolucao"),
        ("Withholding","ServicosRetencaoPercent"),("MaximumDiscount","DescontoMax"),("Points","nrPontos"),("TracksStock","MOVIMENTA_STOCK"),("TracksLot","CONTROLA_LOTE"),("TracksExpiry","CONTROLA_VALIDADE"),
        ("IsDiscontinued","DESCONTINUADO"),("BlocksSale","OPCAO_4"),("RequiresSerialNumber","ExigirSN"),("IdentifiesSalesperson","OPCAO_8"),("OpensNotes","ABREOBS"),("IsReturnableContainer","OPCAO_6"),
        ("IsFeatured","OPCAO_5"),("IsFavourite","OPCAO_7"),("PreparationTime","tempoPreparacao"),("Print1","comanda_1_print"),("Print2","comanda_2_print"),("Print3","comanda_3_print"),("Print4","comanda_4_print"),
        ("Monitor1","comanda_1_monitor"),("Monitor2","comanda_2_monitor"),("Monitor3","comanda_3_monitor"),("Monitor4","comanda_4_monitor")};
    /// <summary>
    /// Built once per process with ordinal lookup. A name in Fields without a matching
    /// ArticleEditValues property makes every lookup of that name throw.
    /// </summary>
    static readonly Dictionary<string,System.Reflection.PropertyInfo> Properties=typeof(ArticleEditValues).GetProperties().ToDictionary(p=>p.Name,StringComparer.Ordinal);
    // MySQL TIME is read as text so that it maps onto the string property instead of a TimeSpan.
    static readonly string Projection=string.Join(",",Fields.Select(f=>f.P=="PreparationTime"?$"CAST(TIME(p.`{f.C}`) AS CHAR) AS `{f.P}`":$"p.`{f.C}` AS `{f.P}`"));
    /// <summary>
    /// With locked true, the header and price rows are read FOR UPDATE. The token is a hash of the
    /// raw rows rather than of the typed values.
    /// </summary>
    private static async Task<ReadArticle?> ReadAsync(DbConnection cn,DbTransaction? tx,int id,bool locked,CancellationToken ct)
    {
        // The __ columns are not mapped to properties but are kept in raw. A change to the
        // factors, the raw preparation timestamp or updated_at therefore changes the token even
        // when the form values look the same.
        var raw=(IDictionary<string,object?>?)await cn.QuerySingleOrDefaultAsync(new CommandDefinition("SELECT "+Projection+",p.UnidadeCompraF AS __WholesaleFactor,p.UnidadeVendaF AS __RetailFactor,p.tempoPreparacao AS __PreparationTimestamp,p.updated_at AS __UpdatedAt FROM produtos p WHERE p.ID=@id"+(locked?" FOR UPDATE":""),new{id},tx,cancellationToken:ct));
        // A missing row yields null, and no price query is run.
        if(raw==null)return null;
        var values=new ArticleEditValues();
        // A database null becomes "" for Code and Designation and null for every other property.
        // Decimals go through Dec, and other types go through Convert.ChangeType with the
        // invariant culture.
        foreach(var (p,_) in Fields){var v=raw[p];var pi=Properties[p];var t=Nullable.GetUnderlyingType(pi.PropertyType)??pi.PropertyType;pi.SetValue(values,v==null||v is DBNull?pi.PropertyType==typeof(string)&&p is "Code" or "Designation"?"":null:t==typeof(decimal)?Dec(v):Convert.ChangeType(v,t,CultureInfo.InvariantCulture));}
        // Prices are read in ID order with LIMIT 501, one row more than allowed, so an article
        // with more than 500 rows is detected rather than silently cut to 500.
        var prices=(await cn.QueryAsync(new CommandDefinition("SELECT pp.ID RowId,pp.SUB_UNIDADE_ID PriceListId,pp.PVPNrLOTE Lot,pp.PVPCOR Color,\n       pp.PVP_UNBase Price1,pp.PVP_UNCompra Price2,pp.PVP_UNVenda Price3\nFROM produtos_precos pp WHERE pp.P_CODIGO=@code ORDER BY pp.ID LIMIT 501"+(locked?" FOR UPDATE":""),new{code=values.Code},tx,cancellationToken:ct))).Cast<IDictionary<string,object?>>().ToArray();
        // Fixed ledgers can have thousands of context rows. A partial screen would hide rows and then delete
        // or reorder them during a scalar save, so the supported form refuses the truthful artifact explicitly.
        if(prices.Length>500)throw new InvalidOperationException("O artigo excede o limite de 500 contextos de preço desta ficha.");
        // All price lists are loaded with their currencies. A price row whose list is not in
        // sub_unidades gets a null CurrencyCode.
        var currencies=(await cn.QueryAsync<PriceListCurrency>(new CommandDefinition("SELECT ID Id,MOEDA_CODIGO CurrencyCode FROM sub_unidades",transaction:tx,cancellationToken:ct))).ToDictionary(p=>p.Id,p=>p.CurrencyCode);
        // Prices keep the ID order of the query. RowId carries produtos_precos.ID, which the save
        // path uses to match rows.
        values=values with{Prices=prices.Select(p=>new ArticlePriceEditRow{RowId=Int(p["RowId"]),PriceListId=Int(p["PriceListId"]),Lot=p["Lot"] as string,Color=p["Color"] as string,
            Price1=Dec(p["Price1"]),Price2=Dec(p["Price2"]),Price3=Dec(p["Price3"]),CurrencyCode=Int(p["PriceListId"])is int listId&&currencies.TryGetValue(listId,out var cur)?cur:null}).ToArray()};
        // The server and database names are part of the hash, so a token taken from another
        // database never matches. Example: editing the same id on two servers yields different
        // tokens.
        var hash=Hash(new{Server=cn.DataSource,Database=cn.Database,id,Header=Raw(raw),Prices=prices.Select(Raw)});
        return new ReadArticle(new ArticleEditSnapshot(id,values,hash),raw,prices);
    }
    /// <summary>
    /// Accepts any value that Convert.ToInt32 handles with the invariant culture, and maps both
    /// null and DBNull to null.
    /// </summary>
    private static int? Int(object? value)=>value==null||value is DBNull?null:Convert.ToInt32(value,CultureInfo.InvariantCulture);
    // MySqlConnector may materialize DOUBLE/FLOAT columns as binary double. Route through the CLR
    // shortest round-trip representation before decimal parsing, so 0.1 does not turn into a long binary expansion.
    private static decimal? Dec(object? value){if(value==null||value is DBNull)return null;if(value is double d)return decimal.Parse(d.ToString("R",CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture);if(value is float f)return decimal.Parse(f.ToString("R",CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture);return Convert.ToDecimal(value,CultureInfo.InvariantCulture);}
    // Sorted by key and typed, so the hash does not depend on provider enumeration order; doubles and floats
    // keep their exact bit pattern so a representation change is not mistaken for a value change.
    private static object Raw(IDictionary<string,object?> values)=>values.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new{p.Key,Value=p.Value is double d?"double:"+BitConverter.DoubleToInt64Bits(d).ToString("X16",CultureInfo.InvariantCulture):p.Value is float f?"float:"+BitConverter.SingleToInt32Bits(f).ToString("X8",CultureInfo.InvariantCulture):p.Value is DateTime ts?ts.ToString("O",CultureInfo.InvariantCulture):p.Value is DateTimeOffset tso?tso.ToString("O",CultureInfo.InvariantCulture):p.Value==null||p.Value is DBNull?null:Convert.ToString(p.Value,CultureInfo.InvariantCulture)}).ToArray();
    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the JSON form, 64 characters long. Every request hash,
    /// token and stamp in this class is made this way or the same way.
    /// </summary>
    private static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// Checks whether the code has stock rows or invoice lines. Either one blocks a unit change,
    /// both in the snapshot flag and in the save.
    /// </summary>
    private static async Task<bool> HasHistoryAsync(DbConnection cn,DbTransaction? tx,string code,CancellationToken ct)=>await cn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT EXISTS(SELECT 1 FROM produtos_stock WHERE P_CODIGO=@code) OR EXISTS(SELECT 1 FROM facturas_itens WHERE P_CODIGO=@code)",new{code},tx,cancellationToken:ct))!=0;
    /// <summary>
    /// A null type is never financial and runs no query. When saving, the type row is read FOR
    /// SHARE so it stays as checked until commit.
    /// </summary>
    private static async Task<bool> IsFinancialTypeAsync(DbConnection cn,DbTransaction? tx,int? type,bool locked,CancellationToken ct)=>type is int t&&await cn.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT COD_Permissao FROM produtos_tipo WHERE ID=@type"+(locked?" FOR SHARE":""),new{type},tx,cancellationToken:ct))is 1;
    /// <summary>
    /// Blanks OperationId so that the stored after_json and a later fresh read compare equal when
    /// nothing has changed.
    /// </summary>
    private static string AuditJson(ReadArticle article)=>JsonSerializer.Serialize(new{Values=article.Snapshot.Values with{OperationId=Guid.Empty},HeaderRaw=Raw(article.RawHeader),PricesRaw=article.RawPrices.Select(Raw)});
    /// <summary>
    /// Both lists are sorted by RowId and compared row by row with the row type's equality, so only
    /// a difference in content counts, not the order the form sends.
    /// </summary>
    private static bool PricesEqual(IReadOnlyList<ArticlePriceEditRow> a,IReadOnlyList<ArticlePriceEditRow> b)=>a.OrderBy(p=>p.RowId).SequenceEqual(b.OrderBy(p=>p.RowId));
    /// <summary>
    /// Cuts by UTF-16 code units, to fit the login and terminal into the audit columns.
    /// </summary>
    private static string Limit(string value,int length)=>value.Length>length?value.Substring(0,length):value;
    /// <summary>
    /// Denied has all rights false and an empty stamp, and is returned for any failed account or
    /// permission check.
    /// </summary>
    internal sealed record ArticleGrant(bool CanAdd,bool CanEdit,bool CanPrice,string Stamp){public static ArticleGrant Denied{get;}=new(false,false,false,"");}
    /// <summary>
    /// AccessMode and ProfileId are read as decimals so that a fractional stored value can be
    /// detected and rejected.
    /// </summary>
    private sealed class ArticleAccount{public int Id{get;set;}public string? Login{get;set;}public int? LoginType{get;set;}public decimal? AccessMode{get;set;}public decimal? ProfileId{get;set;}}
    /// <summary>
    /// Grants rights only when the account matches the operator and the effective profiles hold
    /// Artigo keys. locked adds FOR SHARE to the reads made here.
    /// </summary>
    internal static async Task<ArticleGrant> ReadGrantAsync(DbConnection cn,DbTransaction? tx,OperatorProfile? actor,bool locked,CancellationToken ct)
    {
        // A bare successful login is not enough: the operator's own account and profiles must grant the article rights.
        if(actor==null||actor.Id<=0||string.IsNullOrWhiteSpace(actor.Login))return ArticleGrant.Denied;
        string suffix=locked?" FOR SHARE":"";
        // With the LEFT JOIN, an account whose PERFIL matches no profile row still comes back, but
        // with a null ProfileId.
        var account=await cn.QuerySingleOrDefaultAsync<ArticleAccount>(new CommandDefinition("SELECT u.ID Id,u.LOGIN_NOME Login,u.LOGIN_TIPO LoginType,u.OPTACESSO AccessMode,p.ID ProfileId\nFROM utilizador u LEFT JOIN utilizador_perfil p ON p.ID=u.PERFIL WHERE u.ID=@id"+suffix,new{id=actor.Id},tx,cancellationToken:ct));
        // The stored login must equal the actor's login, trimmed and ignoring case. LoginType must
        // be 0, AccessMode a whole number from 0 to 2, and ProfileId a non-zero whole number.
        // Example: AccessMode 1.5 fails the truncation test and gives Denied.
        if(account==null||!string.Equals(account.Login?.Trim(),actor.Login.Trim(),StringComparison.OrdinalIgnoreCase)||account.LoginType!=0||account.AccessMode is null||account.AccessMode<0||account.AccessMode>2||account.AccessMode!=decimal.Truncate(account.AccessMode.Value)||account.ProfileId is null||account.ProfileId==0||account.ProfileId!=decimal.Truncate(account.ProfileId.Value))return ArticleGrant.Denied;
        // LegacyProfileAssignments.ReadEffectiveAsync supplies the list of profiles whose keys are
        // read next.
        var profiles=await LegacyProfileAssignments.ReadEffectiveAsync(cn,tx,actor.Id,account.ProfileId.Value,locked,ct);
        // LIMIT 10001 reads one row beyond the cap, so more than 10000 keys can be detected.
        var keys=(await cn.QueryAsync<string>(new CommandDefinition("SELECT CHAVE FROM navegador_permissoes WHERE UTILIZADOR_PERFIL IN @profiles AND CHAVE LIKE 'Artigo;%' ORDER BY CHAVE LIMIT 10001"+suffix,new{profiles},tx,cancellationToken:ct))).AsList();
        // Too many keys is treated as no rights at all rather than as a partial set.
        if(keys.Count>10000)return ArticleGrant.Denied;
        // The third ';'-separated part names the right. Example: "Artigo;X;edit" yields "edit",
        // while "Artigo;edit" has only two parts and is ignored.
        var set=keys.Select(k=>k.Split(';')).Where(p=>p.Length>=3&&p[0].Equals("Artigo",StringComparison.OrdinalIgnoreCase)).Select(p=>p[2]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The stamp hashes the account fields, the profiles and the ordered key list, so any
        // change to them gives a different stamp.
        string stamp=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{account.Id,account.Login,account.LoginType,account.AccessMode,account.ProfileId,profiles,keys}))));
        // "add", "edit" and "pvp" map to creation, header editing and price editing, compared
        // ignoring case.
        return new(set.Contains("add"),set.Contains("edit"),set.Contains("pvp"),stamp);
    }
    /// <summary>
    /// One round trip with eight result sets. They are read back strictly in query order: families,
    /// subfamilies, brands, categories, types, taxes, units, price lists.
    /// </summary>
    private static async Task<ArticleEditCatalogs> ReadCatalogsAsync(DbConnection cn,DbTransaction? tx,CancellationToken ct)
    {
        // Article types with COD_Permissao 1 are left out, so a financial type can never be newly
        // chosen. Price lists include every id already used by a price row, named "Lista de
        // preços" plus the id when the list itself has no name.
        using var reader=await cn.QueryMultipleAsync(new CommandDefinition("SELECT ID Id,'' Code,COALESCE(CONVERT(NOME USING utf8mb4),'') Name,NULL ParentId FROM produtos_grupos WHERE ID<>0 ORDER BY NOME,ID;\nSELECT ID Id,'' Code,COALESCE(CONVERT(NOME USING utf8mb4),'') Name,GRUPO_ID ParentId FROM produtos_sub_grupos WHERE ID<>0 ORDER BY NOME,ID;\nSELECT ID Id,'' Code,COALESCE(CONVERT(NOME USING utf8mb4),'') Name,NULL ParentId FROM produtos_marcas WHERE ID>0 ORDER BY NOME,ID;\nSELECT ID Id,'' Code,COALESCE(CONVERT(NOME USING utf8mb4),'') Name,NULL ParentId FROM produtos_categorias WHERE ID>0 ORDER BY NOME,ID;\nSELECT ID Id,'' Code,COALESCE(CONVERT(TIPO USING utf8mb4),'') Name,NULL ParentId FROM produtos_tipo WHERE ID>0 AND (COD_Permissao IS NULL OR COD_Permissao<>1) ORDER BY TIPO,ID;\nSELECT ID Id,COALESCE(CONVERT(CODIGO USING utf8mb4),'') Code,CONCAT(COALESCE(NULLIF(CONVERT(DESCRICAO USING utf8mb4),''),CONVERT(TIPO USING utf8mb4),CONVERT(CODIGO USING utf8mb4),''),' — ',COALESCE(CAST(TAXA AS CHAR CHARACTER SET utf8mb4),'?'),'%') Name,NULL ParentId FROM impostos ORDER BY ID;\nSELECT ID Id,'' Code,COALESCE(CONVERT(NOME USING utf8mb4),'') Name,NULL ParentId,QuantPorUnidade QuantityPerUnit FROM produtos_embalagem WHERE ID>0 ORDER BY NOME,ID;\nSELECT ids.Id,'' Code,COALESCE(NULLIF(CONVERT(s.NOME USING utf8mb4),''),CONCAT('Lista de preços ',ids.Id)) Name,NULL ParentId,s.MOEDA_CODIGO CurrencyCode\nFROM (SELECT ID Id FROM sub_unidades WHERE ID>0 UNION SELECT SUB_UNIDADE_ID Id FROM produtos_precos WHERE SUB_UNIDADE_ID>0) ids\nLEFT JOIN sub_unidades s ON s.ID=ids.Id ORDER BY Name,ids.Id;",transaction:tx,cancellationToken:ct));
        // Units are read as raw rows because they carry QuantityPerUnit, which the shared option
        // mapping does not fill in.
        static ArticleCatalogOption Unit(IDictionary<string,object?> row)=>new ArticleCatalogOption(Int(row["Id"]),row["Code"] as string??"",row["Name"] as string??"",null){QuantityPerUnit=Dec(row["QuantityPerUnit"])};
        // Each ReadAsync takes the next result set, so reordering these reads would mix up the
        // catalogs.
        return new ArticleEditCatalogs{Families=(await reader.ReadAsync<ArticleCatalogOption>()).AsList(),Subfamilies=(await reader.ReadAsync<ArticleCatalogOption>()).AsList(),Brands=(await reader.ReadAsync<ArticleCatalogOption>()).AsList(),Categories=(await reader.ReadAsync<ArticleCatalogOption>()).AsList(),ArticleTypes=(await reader.ReadAsync<ArticleCatalogOption>()).AsList(),Taxes=(await reader.ReadAsync<ArticleCatalogOption>()).AsList(),
            Units=(await reader.ReadAsync()).Cast<IDictionary<string,object?>>().Select(Unit).ToArray(),PriceLists=(await reader.ReadAsync<ArticleCatalogOption>()).AsList()};
    }
    /// <summary>
    /// Returns the first error message or null. original is the stored header when saving, and is
    /// null for a new article.
    /// </summary>
    private static string? ValidateCatalogs(ArticleEditValues? original,ArticleEditValues values,ArticleEditCatalogs catalog)
    {
        // Preserve an already-stored code when a legacy catalog row is no longer visible. Never invent a replacement,
        // and always reject a newly selected nonexistent or fallback identifier. The selected unit must be a real unit.
        foreach(var (id,orig,options,label) in new[]{(values.FamilyId,original?.FamilyId,catalog.Families,"Família"),(values.SubfamilyId,original?.SubfamilyId,catalog.Subfamilies,"Subfamília"),(values.BrandId,original?.BrandId,catalog.Brands,"Marca"),(values.CategoryId,original?.CategoryId,catalog.Categories,"Categoria"),(values.ArticleTypeId,original?.ArticleTypeId,catalog.ArticleTypes,"Tipo de artigo"),(values.BaseUnitId,original?.BaseUnitId,catalog.Units,"Unidade base"),(values.WholesaleUnitId,original?.WholesaleUnitId,catalog.Units,"Unidade de compra"),(values.RetailUnitId,original?.RetailUnitId,catalog.Units,"Unidade de venda"),(values.TaxId,original?.TaxId,catalog.Taxes,"Imposto")})
            if((original==null||id!=orig)&&id is int value&&!options.Any(c=>c.Id==value))return label+": seleccione uma opção existente do catálogo.";
        // An unchanged type on an existing article passes even when it is missing. Example: a new
        // article with ArticleTypeId 0 is refused.
        if((original==null||values.ArticleTypeId!=original.ArticleTypeId)&&(values.ArticleTypeId is null or <=0))return "Seleccione o tipo de artigo.";
        // The same rule applies to the base unit: only a new or changed value must be positive.
        if((original==null||values.BaseUnitId!=original.BaseUnitId)&&(values.BaseUnitId is null or <=0))return "Seleccione a unidade base do artigo.";
        // Only null is refused here. A non-null tax was already checked against the tax catalog
        // above.
        if((original==null||values.TaxId!=original.TaxId)&&values.TaxId is null)return "Seleccione explicitamente o imposto do catálogo; o sistema não assume uma taxa.";
        // Checked when the family or subfamily changes. Example: subfamily 7 whose ParentId is 3,
        // sent with FamilyId 4, is refused.
        if((original==null||values.FamilyId!=original.FamilyId||values.SubfamilyId!=original.SubfamilyId)&&values.SubfamilyId is int sub&&catalog.Subfamilies.FirstOrDefault(s=>s.Id==sub)?.ParentId!=values.FamilyId)return "A subfamília não pertence à família seleccionada.";
        // For existing articles, price rows may change their values but may not be removed or be
        // moved to another list, lot, colour or currency.
        if(original!=null)
        {
            // Every stored RowId must still be present in the request, so the form cannot delete a
            // price row.
            if(original.Prices.Any(p=>!values.Prices.Any(v=>v.RowId==p.RowId)))return "As linhas de preço existentes devem ser preservadas. Altere os valores sem apagar o seu contexto histórico.";
            // Each sent RowId must belong to this article, and its list, lot, colour and currency
            // must equal the stored ones.
            foreach(var price in values.Prices.Where(p=>p.RowId is not null))
            {if(original.Prices.SingleOrDefault(p=>p.RowId==price.RowId) is not {} old)return "Uma linha de preço não pertence a este artigo.";
             if(old.PriceListId!=price.PriceListId||old.Lot!=price.Lot||old.Color!=price.Color||old.CurrencyCode!=price.CurrencyCode)return "Lista, lote, cor e moeda de um preço existente não podem ser substituídos. Adicione outro contexto.";}
        }
        else if(values.Prices.Any(p=>p.RowId is not null))return "Um artigo novo não pode utilizar identificadores de preços existentes.";
        // Rows without a RowId are new, whether the article is new or existing. Each one needs a
        // real list and that list's currency.
        foreach(var price in values.Prices.Where(p=>p.RowId is null))
        {
            // The list must exist in the price-list catalog and have a positive id.
            if(catalog.PriceLists.SingleOrDefault(c=>c.Id==price.PriceListId) is not {} list||list.Id is null or <=0)return "Seleccione a lista real para cada novo preço.";
            // Currency codes are compared ignoring case, and two nulls count as equal.
            if(!string.Equals(list.CurrencyCode,price.CurrencyCode,StringComparison.OrdinalIgnoreCase))return "A moeda do preço deve corresponder à lista seleccionada.";
        }
        return null;
    }
    /// <summary>
    /// Returns the purchase and sale factors, or an error. The base unit is checked for a valid
    /// factor, but its factor is not returned.
    /// </summary>
    private static (decimal?,decimal?,string?) UnitFactors(ArticleEditValues values,ArticleEditCatalogs catalogs)
    {
        // A factor is usable only when the unit exists in the catalog with a positive
        // QuantityPerUnit. Otherwise the helper yields null.
        decimal? factor(int? id)=>id is not int value?null:catalogs.Units.FirstOrDefault(u=>u.Id==value)?.QuantityPerUnit is decimal q&&q>0?q:null;
        decimal? baseFactor=catalogs.Units.FirstOrDefault(u=>u.Id==values.BaseUnitId)?.QuantityPerUnit;
        // A missing base unit, or one with a zero, negative or null quantity, stops the save.
        if(baseFactor is null or<=0)return(null,null,"A unidade base precisa de uma quantidade por unidade válida no catálogo.");
        decimal? wholesale=factor(values.WholesaleUnitId),retail=factor(values.RetailUnitId);
        // Example: RetailUnitId 5 whose catalog quantity is 0 yields null, so the error is
        // returned. A null RetailUnitId is allowed and stores a null factor.
        if((values.WholesaleUnitId is not null&&wholesale is null)||(values.RetailUnitId is not null&&retail is null))return(null,null,"As unidades de compra e venda precisam de factores válidos no catálogo.");
        return(wholesale,retail,null);
    }
    /// <summary>
    /// Reads the column limits of the two tables in the current schema, keyed "table.column"
    /// ignoring case.
    /// </summary>
    private static async Task<Dictionary<string,ColumnMetadata>> ReadColumnMetadataAsync(DbConnection cn,DbTransaction? tx,CancellationToken ct)
        =>(await cn.QueryAsync<ColumnMetadata>(new CommandDefinition("SELECT TABLE_NAME TableName,COLUMN_NAME Name,DATA_TYPE DataType,IS_NULLABLE Nullable,\n       CHARACTER_MAXIMUM_LENGTH MaxLength,NUMERIC_PRECISION NumericPrecision,NUMERIC_SCALE NumericScale,CHARACTER_SET_NAME Charset\nFROM information_schema.columns WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME IN('produtos','produtos_precos')",transaction:tx,cancellationToken:ct))).ToDictionary(r=>r.TableName+"."+r.Name,StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Mirrors the information_schema fields used by ValidateStorage. Nullable holds the "YES" or
    /// "NO" text from IS_NULLABLE.
    /// </summary>
    private sealed class ColumnMetadata{public long? MaxLength{get;set;}public int? NumericPrecision{get;set;}public int? NumericScale{get;set;}public string? Charset{get;set;}public string TableName{get;set;}="";public string Name{get;set;}="";public string DataType{get;set;}="";public string Nullable{get;set;}="";}
    // MySQL may truncate, coerce or round values that exceed its column metadata. Check every value
    // against the actual information_schema limits instead of letting the database change it.
    private static string? ValidateStorage(ColumnMetadata column,object? value,string label)
    {
        // null is accepted only when the column is nullable. Otherwise the field label is returned
        // with the message.
        if(value==null){if(column.Nullable=="YES")return null;return label+": este campo não permite um valor vazio no modelo.";}
        // Example: 41 characters for a column with CHARACTER_MAXIMUM_LENGTH 40 is refused. The
        // length is counted in .NET string characters.
        if(value is string text&&column.MaxLength is {} max&&text.Length>max)return label+": máximo de "+max+" caracteres neste modelo.";
        // Registering CodePagesEncodingProvider makes code page 1252 available on .NET, and the
        // exception fallback turns an unmappable character into EncoderFallbackException.
        if(value is string storedText&&column.Charset=="latin1"){Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);try{Encoding.GetEncoding(1252,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback).GetByteCount(storedText);}catch(EncoderFallbackException){return label+": contém caracteres que o modelo legado não consegue guardar sem perda.";}} // latin1 columns cannot hold characters outside code page 1252; refuse instead of losing them.
        // The decimal is converted to the column's binary type and back through its round-trip
        // text. Example: 0.1 returns as 0.1 and passes, while a decimal with more significant
        // digits than a double holds comes back different and is refused.
        if(value is decimal decimalValue){if(column.DataType is "double" or "float"){if(!decimal.TryParse(column.DataType=="double"?((double)decimalValue).ToString("R",CultureInfo.InvariantCulture):((float)decimalValue).ToString("R",CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out var stored)||stored!=decimalValue)return label+": a precisão excede a capacidade do campo do modelo. O valor não foi arredondado nem guardado.";}
            // Example: with scale 2, 1.235 rounds to 1.24, which differs, so it is refused. The
            // scale<28 guard keeps decimal.Round within its allowed range.
            if(column.DataType is "decimal" or "numeric"){if(column.NumericScale is {} scale&&scale<28&&decimal.Round(decimalValue,scale)!=decimalValue)return label+": excede as casas decimais do modelo; a gravação não arredonda valores silenciosamente.";}}
        return null;
    }
    /// <summary>
    /// Returns an id for a new article inside the caller's transaction. It is held by the allocator
    /// row lock until commit.
    /// </summary>
    private static async Task<int> AllocateIdAsync(DbConnection cn,DbTransaction tx,CancellationToken ct)
    {
        // Inserting at MAX(ID)+1 can reuse an identifier already known to child records and operation history.
        // A monotonic allocator never hands out an identifier twice.
        await cn.ExecuteAsync(new CommandDefinition("INSERT IGNORE INTO zenvitor_article_id_allocator(allocator_key,next_id) VALUES('article',1)",transaction:tx,cancellationToken:ct));
        // INSERT IGNORE creates the counter row the first time. FOR UPDATE then serializes
        // concurrent allocations on that row.
        var next=await cn.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT next_id FROM zenvitor_article_id_allocator WHERE allocator_key='article' FOR UPDATE",transaction:tx,cancellationToken:ct))
                 ?? throw new InvalidOperationException("Article allocator was not provisioned.");
        // MAX(ID) is read as well, so rows inserted with ids outside this allocator are never
        // reused.
        var max=await cn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COALESCE(MAX(ID),0) FROM produtos",transaction:tx,cancellationToken:ct));
        // Example: next_id 10 and MAX(ID) 15 give 16, and next_id becomes 17. checked makes an
        // overflow of max+1 throw.
        long id=Math.Max(next,checked(max+1));
        // produtos ids must fit in an int, so a value beyond int.MaxValue throws instead of
        // wrapping.
        if(id>int.MaxValue||id<=0)throw new InvalidOperationException("Article identifier range exhausted.");
        await cn.ExecuteAsync(new CommandDefinition("UPDATE zenvitor_article_id_allocator SET next_id=@next WHERE allocator_key='article'",new{next=id+1},tx,cancellationToken:ct));
        return (int)id;
    }
    /// <summary>
    /// Returns an error when any new or changed barcode is already used by another article in any
    /// of the three barcode columns.
    /// </summary>
    private static async Task<string?> ValidateBarcodesAsync(DbConnection cn,DbTransaction? tx,int? id,ArticleEditValues? before,ArticleEditValues values,CancellationToken ct)
    {   // Only new or changed barcodes are checked against the three barcode columns of the other articles.
        // For a new article, every non-blank barcode is checked. Example: an unchanged stock
        // barcode and a retail barcode changed to " 123 " give the array ["123"].
        string[] codes=new[]{(values.StockBarcode,before?.StockBarcode),(values.WholesaleBarcode,before?.WholesaleBarcode),(values.RetailBarcode,before?.RetailBarcode)}.Where(pair=>before==null||pair.Item1!=pair.Item2).Select(pair=>pair.Item1?.Trim()).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()!;
        // With no barcodes to check, the query is skipped.
        if(codes.Length==0)return null;
        // The stored columns are trimmed, matching the trimmed input, and the article itself is
        // excluded by id. FOR UPDATE locks the conflicting row when one is found.
        var conflictId=await cn.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT ID FROM produtos WHERE (@id IS NULL OR ID<>@id) AND\n    (TRIM(CodigoBarrasStock) IN @codes OR TRIM(CodigoBarrasGrosso) IN @codes OR TRIM(CodigoBarrasRetalho) IN @codes) LIMIT 1 FOR UPDATE",new{id,codes},tx,cancellationToken:ct));
        return conflictId==null?null:"Um código de barras já pertence a outro artigo. Reveja os três códigos antes de guardar.";
    }
    /// <summary>
    /// Inserts new price rows and updates only the changed columns of existing ones. It returns an
    /// error message before writing the row that failed validation.
    /// </summary>
    private static async Task<string?> WritePricesAsync(DbConnection cn,DbTransaction? tx,ArticleEditValues? before,ArticleEditValues values,Dictionary<string,ColumnMetadata> metadata,int actorId,CancellationToken ct)
    {
        // Rows are handled in request order, and the first error ends the loop. Writes already
        // made stay in the uncommitted transaction that the caller abandons.
        foreach(var price in values.Prices)
        {
            // A row with a RowId is matched to the stored row of the same id. New rows have no old
            // counterpart.
            var old=price.RowId is int rowId?before?.Prices.SingleOrDefault(p=>p.RowId==rowId):null;
            // An identical existing row is skipped. A new row never equals null, so it is always
            // processed.
            if(old==price)continue;
            var changed=new Dictionary<string,object?>();
            // For an existing row, only differing prices are validated and collected. For a new
            // row, all three are validated against their column limits.
            foreach(var(name,requested,stored)in new[]{("PVP_UNBase",price.Price1,old?.Price1),("PVP_UNCompra",price.Price2,old?.Price2),("PVP_UNVenda",price.Price3,old?.Price3)})
            {if(old!=null&&requested==stored)continue;if(ValidateStorage(metadata[$"produtos_precos.{name}"],requested,name)is string error)return error;changed[name]=requested;}
            // The duplicate lookup compares lot and colour with null and "" treated alike,
            // matching how ValidateReadback later finds the new row.
            if(price.RowId is null)
            {
                // The form omits the legacy numeric table key; MySQL allocates it.
                if((await cn.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT ID FROM produtos_precos WHERE P_CODIGO=@code AND SUB_UNIDADE_ID=@list\n  AND COALESCE(PVPNrLOTE,'')=@lot AND COALESCE(PVPCOR,'')=@color LIMIT 1 FOR UPDATE",new{code=values.Code,list=price.PriceListId,lot=price.Lot??"",color=price.Color??""},tx,cancellationToken:ct)))is not null){return "Já existe um preço para esta lista, lote e cor. Altere a linha existente sem duplicar o contexto.";}
                // Lot and colour are validated only for new rows, because ValidateCatalogs forbids
                // changing them on existing ones.
                foreach(var(name,value)in new[]{("PVPNrLOTE",price.Lot),("PVPCOR",price.Color)})if(ValidateStorage(metadata["produtos_precos."+name],value,name)is string error)return error;
                // All three prices are inserted, including nulls. DATA is set with NOW(6) and
                // UTILIZADOR_ID with the acting operator.
                await cn.ExecuteAsync(new CommandDefinition("INSERT INTO produtos_precos(P_CODIGO,SUB_UNIDADE_ID,PVPNrLOTE,PVPCOR,PVP_UNBase,PVP_UNCompra,PVP_UNVenda,DATA,UTILIZADOR_ID)\nVALUES(@Code,@PriceListId,@Lot,@Color,@Price1,@Price2,@Price3,NOW(6),@actorId)",new{values.Code,price.PriceListId,price.Lot,price.Color,price.Price1,price.Price2,price.Price3,actorId},tx,cancellationToken:ct));
            }
            else if(changed.Count>0)
            {
                // The parameter names equal the price column names, and the SET clause below uses
                // them as placeholders.
                var parameters=new DynamicParameters();foreach(var pair in changed)parameters.Add(pair.Key,pair.Value);
                parameters.Add("id",price.RowId);parameters.Add("code",values.Code);parameters.Add("actor",actorId);
                // Matching on both ID and P_CODIGO ensures only a row of this article's code can
                // be updated.
                await cn.ExecuteAsync(new CommandDefinition("UPDATE produtos_precos SET "+string.Join(",",changed.Keys.Select(c=>$"`{c}`=@{c}"))+",UTILIZADOR_ID=@actor WHERE ID=@id AND P_CODIGO=@code",parameters,tx,cancellationToken:ct));
            }
        }
        // null means every price row passed validation and was written.
        return null;
    }
    // Every changed decimal and price must read back exactly as requested; a value the database rounded is refused.
    private static string? ValidateReadback(ArticleEditValues? before,ArticleEditValues requested,ArticleEditValues stored)
    {
        // Only decimal properties that are new or changed are checked. Example: a requested width
        // of 1.2345 that reads back as 1.235 is refused.
        foreach(var (p,_) in Fields)if(Properties[p].GetValue(requested)is decimal want&&(before==null||!Equals(want,Properties[p].GetValue(before)))&&!Equals(want,Properties[p].GetValue(stored)))return p+": o modelo não preservou a precisão pedida. Nenhuma alteração foi guardada.";
        // Existing rows are found again by RowId. New rows are found by list, lot and colour, with
        // null and "" treated alike.
        foreach(var price in requested.Prices){var old=price.RowId==null?null:before?.Prices.SingleOrDefault(p=>p.RowId==price.RowId);var after=price.RowId!=null?stored.Prices.SingleOrDefault(p=>p.RowId==price.RowId):stored.Prices.SingleOrDefault(p=>p.PriceListId==price.PriceListId&&(p.Lot??"")==(price.Lot??"")&&(p.Color??"")==(price.Color??""));
            // A row that cannot be found after writing counts as a failure, and the caller rolls
            // back by not committing.
            if(after==null)return "Não foi possível confirmar o preço guardado. Nenhuma alteração foi concluída.";
            // An unchanged price of an existing row is skipped. Every other requested price must
            // equal the stored value exactly.
            foreach(var(want,previous,value)in new[]{(price.Price1,old?.Price1,after.Price1),(price.Price2,old?.Price2,after.Price2),(price.Price3,old?.Price3,after.Price3)}){if(old!=null&&want==previous)continue;if(want!=value)return"O preço excede a precisão que o modelo consegue preservar. Nenhuma alteração foi guardada.";}}
        // null allows the caller to write the audit row and commit.
        return null;
    }
}
