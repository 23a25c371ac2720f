/*
 * Builds a stock statement for one article from MySQL tables: it resolves the article, lists the
 * warehouses, document types and units it can be viewed in, and replays its document lines into
 * entries, exits and balances for a period. The catalog and statement methods mark the next
 * transaction read-only and run every query in one repeatable-read transaction, so header, history
 * and ledger come from one snapshot. GetArticleMovementsAsync validates the filter and access,
 * loads history and ledger rows, and hands them to Build. Build replays the rows in date order and
 * keeps one balance per warehouse/lot/color key. Unknown or unreadable data makes balances null
 * with a warning rather than assuming zero.
 */
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Modules.Administration;
using Dapper;
using System.Data;
using System.Data.Common;
using Globalization = System.Globalization;
namespace Zenvitor.Erp.Infrastructure.MySql;
/// <summary>Read-only article/stock statement. The financial tables are never written.</summary>
public sealed class MySqlArticleMovementsReader:IArticleMovementsReader{
 private readonly IDbConnectionFactory factory;
 /// <summary>
 /// Optional. When it is absent, VisibleDocumentTypesAsync passes a null profile to the access
 /// policy.
 /// </summary>
 private readonly Func<System.Threading.CancellationToken,Task<OperatorProfile>>? operatorProvider;
 public MySqlArticleMovementsReader(IDbConnectionFactory factory,Func<System.Threading.CancellationToken,Task<OperatorProfile>>? operatorProvider=null){this.factory=factory;this.operatorProvider=operatorProvider;}
 /// <summary>
 /// The history query fetches one row more than this, so a 50,001st row reveals an over-limit
 /// statement instead of silently truncating it.
 /// </summary>
 public const int MaximumHistoricalRows=50000;
 /// <summary>
 /// The unit joins are LEFT JOINs, so a missing unit yields a blank name and a null factor. There
 /// is no WHERE clause here; each caller appends its own.
 /// </summary>
 const string HeaderSql=@"SELECT p.ID Id,p.CODIGO Code,COALESCE(p.NOME,'') Name,COALESCE(p.MOVIMENTA_STOCK,0)<>0 TracksStock,
    COALESCE(ub.NOME,'') StockUnit,ub.QuantPorUnidade StockFactor,COALESCE(uc.NOME,'') PurchaseUnit,p.UnidadeCompraF PurchaseFactor,
    COALESCE(uv.NOME,'') SaleUnit,p.UnidadeVendaF SaleFactor
FROM produtos p LEFT JOIN produtos_embalagem ub ON ub.ID=p.EMBALAGEM_ID
LEFT JOIN produtos_embalagem uc ON uc.ID=p.UnidadeCompra LEFT JOIN produtos_embalagem uv ON uv.ID=p.UnidadeVenda";
 /// <summary>
 /// The warehouse is the line's ArmazemID unless it is 0 or null, in which case the document's
 /// SUB_UNIDADE_ID is used. There is no lower date bound and undated lines are kept, so earlier
 /// movements can build the opening balance. Voided folds four document and line flags into one
 /// value.
 /// </summary>
 const string HistorySql=@"SELECT i.ID LineId,f.ID DocumentId,i.DataMov OccurredAt,f.TIPO_ID DocumentTypeId,COALESCE(t.TIPO,'') DocumentType,
    CAST(f.NUMERO AS CHAR) DocumentNumber,f.CLIENTE_ID EntityId,COALESCE(f.C_Nome,'') EntityName,
    w.ID WarehouseId,COALESCE(w.NOME,'') Warehouse,i.NrLote Lot,i.COR Color,COALESCE(i.UN,'') OriginalUnit,
    i.QUANT OriginalQuantity,i.QuantCaixa PackageCount,i.QuantFormula OriginalFactor,i.QuantidadeOriginal PostedBaseQuantity,
    i.FactorConvOriginal PostedFactor,i.TipoMovStk MovementType,i.StockActualizado UpdatedStock,i.MovStock MovesStock,i.StkIni InitialStock,
    COALESCE(f.ANULADA,0)<>0 OR COALESCE(i.DocAnulado,0)<>0 OR COALESCE(i.LANCADO,0)<>0 OR COALESCE(i.linhaRemovida,0)<>0 Voided,
    f.MOEDA_CODIGO CurrencyCode,i.PUN RecordedUnitPrice,i.TOTAL_ITEM RecordedLineTotal
FROM facturas_itens i JOIN facturas f ON f.ID=i.FACTURA_ID
JOIN sub_unidades w ON w.ID=COALESCE(NULLIF(i.ArmazemID,0),f.SUB_UNIDADE_ID) AND w.UNIDADE_ID=@scope
LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID
WHERE i.P_CODIGO=@code AND i.TipoMovStk<>0 AND (i.DataMov IS NULL OR i.DataMov<@until)
    AND (@warehouse IS NULL OR w.ID=@warehouse) AND (@lot IS NULL OR COALESCE(i.NrLote,'')=@lot)
    AND (@color IS NULL OR COALESCE(i.COR,'')=@color)
ORDER BY i.DataMov,i.ID LIMIT @maximum";
 /// <summary>
 /// Reads the current stock rows for the same company, warehouse, lot and color filters, without
 /// any date limit. Build uses them for context seeding and CurrentStock.
 /// </summary>
 const string LedgerSql=@"SELECT s.SUB_UNIDADE_ID WarehouseId,s.NrLOTE Lot,s.COR Color,s.QUANT Quantity
FROM produtos_stock s JOIN sub_unidades w ON w.ID=s.SUB_UNIDADE_ID AND w.UNIDADE_ID=@scope
WHERE s.P_CODIGO=@code AND s.MOVIMENTO_ID<>0 AND (@warehouse IS NULL OR w.ID=@warehouse)
    AND (@lot IS NULL OR COALESCE(s.NrLOTE,'')=@lot) AND (@color IS NULL OR COALESCE(s.COR,'')=@color)
ORDER BY s.ID";
 public async Task<ArticleMovementArticle?> ResolveArticleAsync(int? articleId,string? articleCode,CancellationToken cancellationToken=default){
  // Returns null when there is neither a non-blank code nor a positive id. When both are given,
  // the code wins.
  if(string.IsNullOrWhiteSpace(articleCode)&&(articleId is not >0))return null;
  if(articleCode?.Length>20)throw new ArticleMovementRuleException("O código do artigo excede os 20 caracteres do modelo.");
  await using var cn=await factory.OpenConnectionAsync(cancellationToken);
  var byCode=!string.IsNullOrWhiteSpace(articleCode);
  // LIMIT 2 is enough to tell a unique match from a duplicate. The code lookup also skips rows
  // whose ID is not positive.
  var matches=(await cn.QueryAsync<ArticleHeader>(new CommandDefinition(HeaderSql+(byCode?" WHERE p.ID>0 AND p.CODIGO=@code":" WHERE p.ID=@id")+" LIMIT 2",new{id=articleId,code=articleCode},commandType:CommandType.Text,cancellationToken:cancellationToken))).AsList();
  if(matches.Count>1)throw new ArticleMovementRuleException("O código do artigo é ambíguo. Confirme o catálogo no Administrador.");
  return matches.Count==0?null:Identity(matches[0]);
 }
 public async Task<ArticleMovementCatalog> GetArticleMovementCatalogAsync(int articleId,CancellationToken cancellationToken=default){
  if(articleId<=0)throw new ArticleMovementRuleException("Seleccione um artigo existente.");
  await using var cn=await factory.OpenConnectionAsync(cancellationToken);
  // Without GLOBAL or SESSION, this MySQL statement applies only to the next transaction, so it
  // must run before BeginTransactionAsync.
  await cn.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY",transaction:null,commandType:CommandType.Text,cancellationToken:cancellationToken));
  await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
  var article=await Header(cn,tx,articleId,cancellationToken);
  // A vanished article yields an empty catalog carrying a warning, not an exception.
  if(article is null)return new ArticleMovementCatalog{Warnings=["O artigo já não existe nesta empresa."]};
  var company=await Company(cn,tx,cancellationToken);
  var visibleTypeIds = await VisibleDocumentTypesAsync(cn,tx,cancellationToken);
  var warehouses=(await cn.QueryAsync<ArticleMovementOption>(Command("SELECT ID Id,COALESCE(NULLIF(CONVERT(NOME USING utf8mb4),''),CONCAT('Armazém #',ID)) Name FROM sub_unidades WHERE ID>0 AND UNIDADE_ID=@scope ORDER BY NOME,ID",new{scope=company},tx,cancellationToken))).AsList();
  // Dapper expands the array into an IN list, so only types the access policy returned are
  // offered.
  var types=(await cn.QueryAsync<ArticleMovementOption>(Command("SELECT ID Id,COALESCE(NULLIF(CONVERT(DESCRICAO USING utf8mb4),''),CONVERT(TIPO USING utf8mb4),CONCAT('Documento #',ID)) Name FROM facturas_tipo WHERE ID IN @VisibleTypeIds ORDER BY DESCRICAO,ID",new{VisibleTypeIds=visibleTypeIds},tx,cancellationToken))).AsList();
  var units=Units(article);
  await tx.CommitAsync(cancellationToken);
  return new ArticleMovementCatalog{Article=Identity(article),Warehouses=warehouses,DocumentTypes=types,Units=units,Warnings=UnitWarnings(article,units)};
 }
 /// <summary>
 /// Steps run in a fixed order: validate, open a read-only snapshot, then resolve the article,
 /// company scope and visible types. Only after that are the filter's warehouse and document type
 /// checked against them.
 /// </summary>
 public async Task<ArticleMovementsResult> GetArticleMovementsAsync(int articleId,ArticleMovementFilter filter,CancellationToken cancellationToken=default){Validate(articleId,filter);await using var cn=await factory.OpenConnectionAsync(cancellationToken);await cn.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY",transaction:null,commandType:CommandType.Text,cancellationToken:cancellationToken));await using var tx=await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);var article=await Header(cn,tx,articleId,cancellationToken);if(article is null)return new ArticleMovementsResult{Filter=filter,Page=filter.Page,PageSize=filter.PageSize,Warnings=["O artigo já não existe nesta empresa."]};var scope=await Company(cn,tx,cancellationToken);
   var visibleTypeIds = await VisibleDocumentTypesAsync(cn,tx,cancellationToken);
   // The chosen warehouse must exist exactly once within the connection's company.
   if(filter.WarehouseId is { } warehouse && await cn.ExecuteScalarAsync<int>(Command("SELECT COUNT(*) FROM sub_unidades WHERE ID=@warehouse AND UNIDADE_ID=@scope",new{warehouse,scope},tx,cancellationToken))!=1)throw new ArticleMovementRuleException("O armazém seleccionado não pertence à empresa desta ligação.");
   // A type the profile cannot view is rejected here. Types that are visible but unfiltered are
   // still narrowed per row in Build.
   if(filter.DocumentTypeId is { } visibleType && !visibleTypeIds.Contains(visibleType))throw new ArticleMovementRuleException("O tipo de documento seleccionado não está disponível para consulta neste perfil.");
  // until is midnight at the start of the day after To, an exclusive bound; To on the 31st gives
  // midnight of the 1st. LedgerSql uses only code, scope, warehouse, lot and color.
  var parameters=new{code=article.Code,scope,warehouse=filter.WarehouseId,lot=filter.Lot,color=filter.Color,until=filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue),maximum=MaximumHistoricalRows+1};
   var history=(await cn.QueryAsync<HistoryRow>(Command(HistorySql,parameters,tx,cancellationToken))).AsList();
  // Exceeding the limit throws instead of computing balances from a truncated history.
  if(history.Count>MaximumHistoricalRows)throw new ArticleMovementRuleException("Este extracto ultrapassa 50.000 registos históricos. Restrinja o armazém, lote, cor ou a data final.");
  var ledger=(await cn.QueryAsync<LedgerRow>(Command(LedgerSql,parameters,tx,cancellationToken))).AsList();
  // The capture time is read inside the same snapshot, so it matches the data returned.
  var captured=await cn.ExecuteScalarAsync<DateTime>(Command("SELECT NOW(6)",null,tx,cancellationToken));
  await tx.CommitAsync(cancellationToken);
  // Build runs in memory after commit. A decimal overflow from sums or conversions becomes a rule
  // error for the user.
  try{return Build(article,filter,history,ledger,captured,cancellationToken,visibleTypeIds.ToHashSet());}catch(OverflowException){throw new ArticleMovementRuleException("As quantidades ultrapassam a precisão disponível. Restrinja o armazém, lote ou cor para consultar os registos sem somas inválidas.");}}
 /// <summary>
 /// Every query shares a 60-second timeout and the caller's transaction.
 /// </summary>
 static CommandDefinition Command(string sql,object parameters,DbTransaction tx,CancellationToken ct)=>new(sql,parameters,transaction:tx,commandTimeout:60,commandType:CommandType.Text,cancellationToken:ct);
 async Task<int[]> VisibleDocumentTypesAsync(DbConnection cn, DbTransaction tx, CancellationToken ct)
  {
    var profile = operatorProvider is null ? null : await operatorProvider(ct);
    return await LegacyDocumentAccessPolicy.VisibleTypeIdsAsync(cn, tx, profile, ct);
  }
 static Task<ArticleHeader?> Header(DbConnection cn,DbTransaction tx,int id,CancellationToken ct)=>cn.QuerySingleOrDefaultAsync<ArticleHeader>(Command(HeaderSql+" WHERE p.ID=@id",new{id},tx,ct));
 /// <summary>
 /// Exactly one company id must be returned for the connection; zero or several throw.
 /// </summary>
 static async Task<int> Company(DbConnection cn,DbTransaction tx,CancellationToken ct){var ids=await MySqlWarehouseScope.ReadCompanyIdsAsync(cn,tx,ct);if(ids.Length!=1)throw new ArticleMovementRuleException("Confirme no Administrador a empresa e os armazéns desta ligação.");return ids[0];}
 static ArticleMovementArticle Identity(ArticleHeader article)=>new(article.Id,article.Code,article.Name,article.TracksStock);
 /// <summary>
 /// Order is Stock, Purchase, Sale, RecordedBase, and UnitWarnings relies on index 0 being Stock.
 /// Purchase and sale get a null factor when their unit name is blank, even if a factor is stored.
 /// RecordedBase is fixed at 1, so quantities show as stored.
 /// </summary>
 static IReadOnlyList<ArticleMovementUnitOption> Units(ArticleHeader article)=>[new ArticleMovementUnitOption(ArticleMovementUnit.Stock,string.IsNullOrWhiteSpace(article.StockUnit)?"Unidade de stock por configurar":article.StockUnit,Positive(article.StockFactor)),new ArticleMovementUnitOption(ArticleMovementUnit.Purchase,string.IsNullOrWhiteSpace(article.PurchaseUnit)?"Unidade de compra por configurar":article.PurchaseUnit,string.IsNullOrWhiteSpace(article.PurchaseUnit)?null:Positive(article.PurchaseFactor)),new ArticleMovementUnitOption(ArticleMovementUnit.Sale,string.IsNullOrWhiteSpace(article.SaleUnit)?"Unidade de venda por configurar":article.SaleUnit,string.IsNullOrWhiteSpace(article.SaleUnit)?null:Positive(article.SaleFactor)),new ArticleMovementUnitOption(ArticleMovementUnit.RecordedBase,"Base registada (sem conversão)",1m)];
 static string[] UnitWarnings(ArticleHeader article,IReadOnlyList<ArticleMovementUnitOption> units)=>[..(article.TracksStock?[]:new[]{"O artigo não está actualmente marcado para gestão de stock; o histórico documental permanece disponível."}),..(units[0].IsAvailable?[]:new[]{"A unidade de stock não possui um factor válido. Não foi assumida uma conversão igual a 1."})];
 /// <summary>
 /// Zero, negative or unreadable values yield null.
 /// </summary>
 static decimal? Positive(object? value)=>Number(value) is {} n && n>0?n:null;
 /// <summary>
 /// Doubles and floats go through their "R" round-trip string, so a stored 0.1 becomes 0.1m rather
 /// than its binary expansion. NaN and infinities give null, and conversion failures give null
 /// instead of throwing.
 /// </summary>
 static decimal? Number(object? value){try{return value switch{null or DBNull=>null,double d=>double.IsFinite(d)?decimal.Parse(d.ToString("R",Globalization.CultureInfo.InvariantCulture),Globalization.NumberStyles.Float,Globalization.CultureInfo.InvariantCulture):null,float f=>float.IsFinite(f)?decimal.Parse(f.ToString("R",Globalization.CultureInfo.InvariantCulture),Globalization.NumberStyles.Float,Globalization.CultureInfo.InvariantCulture):null,_=>Convert.ToDecimal(value,Globalization.CultureInfo.InvariantCulture)};}catch(Exception ex) when(ex is FormatException or OverflowException or InvalidCastException){return null;}}
 /// <summary>
 /// Tri-state: null when absent or unreadable, otherwise true for any non-zero number.
 /// </summary>
 static bool? Flag(object? value)=>value is null or DBNull?null:Number(value) is {} n?n!=0:null;
 /// <summary>
 /// Page is zero-based, since Build skips Page*PageSize rows. At most 1,000,000 × 200 = 200,000,000
 /// rows are skipped, which fits an int. Requiring To before year 9999 keeps To.AddDays(1) valid.
 /// Search must be non-null but may be empty.
 /// </summary>
 static void Validate(int id,ArticleMovementFilter filter){ArgumentNullException.ThrowIfNull(filter);if(id<=0||filter.From>filter.To||filter.From.Year<1000||filter.To.Year>=9999)throw new ArticleMovementRuleException("Indique um artigo e um período válidos.");if(filter.Page<0||filter.Page>1000000||filter.PageSize<1||filter.PageSize>200)throw new ArticleMovementRuleException("A página admite de 1 a 200 linhas.");if(filter.Search is null||filter.Search.Length>150||filter.Lot?.Length>150||filter.Color?.Length>255||!Enum.IsDefined(filter.Unit))throw new ArticleMovementRuleException("Reveja o tamanho dos filtros e a unidade seleccionada.");}
 static ArticleMovementsResult Build(ArticleHeader article,ArticleMovementFilter filter,List<HistoryRow> history,List<LedgerRow> ledger,DateTime captured,CancellationToken ct, HashSet<int> visibleTypeIds)
  {
  // factor is null when the chosen unit has no valid factor. ToUnit then returns null for every
  // converted quantity.
  var unit=Units(article).Single(u=>u.Kind==filter.Unit);var factor=unit.AbsoluteFactor;var warnings=new List<string>(UnitWarnings(article,Units(article)));if(factor is null)warnings.Add("A unidade escolhida não tem factor válido; quantidades convertidas e saldos ficam indisponíveis.");
  // One entry per warehouse/lot/color context. A null value means that context's balance is
  // unknown until an initial-stock row fixes it.
  var states=new Dictionary<string,decimal?>(StringComparer.OrdinalIgnoreCase);
  // Number(null) != 0 is true, so ledger rows with unreadable quantities also create a context.
  foreach(var r in ledger.Where(r=>Number(r.Quantity)!=0))states.TryAdd(WarehouseKey(r.WarehouseId,r.Lot,r.Color),null);
  // Rows whose MovesStock is null are included, so incomplete lines also create contexts.
  foreach(var r in history.Where(r=>!r.Voided&&Flag(r.MovesStock)!=false))states.TryAdd(WarehouseKey(r.WarehouseId,r.Lot,r.Color),null);
  var undated=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // These contexts are forced back to unknown after every dated row (see the undated check below),
  // because the undated movement cannot be placed in time.
  foreach(var r in history.Where(r=>r.OccurredAt is null&&!r.Voided&&Flag(r.MovesStock)!=false))undated.Add(WarehouseKey(r.WarehouseId,r.Lot,r.Color));
  if(undated.Count>0)warnings.Add("Há movimentos sem data de movimento. Não foram colocados num período presumido e os respectivos saldos permanecem desconhecidos.");
  var fromDate=filter.From.ToDateTime(TimeOnly.MinValue);var toExclusive=filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue);var rows=new List<ArticleMovementRow>();decimal? opening=null;var periodStarted=false;
  decimal? totalIn=0m,totalOut=0m;int unknown=0,initialRows=0,unconfirmed=0;
  // Undated rows are left out. The rows are re-sorted here, breaking ties by LineId, because SQL
  // sorts NULL dates first.
  foreach(var r in history.Where(r=>r.OccurredAt!=null).OrderBy(r=>r.OccurredAt).ThenBy(r=>r.LineId))
  {
   // The opening balance is taken just before the first row on or after From is applied. The
   // cut-off check repeats the SQL bound.
   ct.ThrowIfCancellationRequested();if(r.OccurredAt>=toExclusive)continue;if(!periodStarted&&r.OccurredAt>=fromDate){opening=BalanceSum();periodStarted=true;}var key=WarehouseKey(r.WarehouseId,r.Lot,r.Color);var moves=Flag(r.MovesStock);var updated=Flag(r.UpdatedStock);var initial=Flag(r.InitialStock)==true;decimal? baseQuantity=null;string explanation="";
   try
    {
    // When stock was updated, the posted base quantity is preferred. The posted factor only gates
    // this branch and is not multiplied in.
    if(updated==true&&Positive(r.PostedFactor) is {} postedFactor&&Number(r.PostedBaseQuantity) is {} postedBase)
    {
     baseQuantity=postedBase;
     explanation="Quantidade base preservada em QuantidadeOriginal no movimento registado.";
    }
    else if(Number(r.OriginalQuantity) is {} quantity&&Number(r.PackageCount) is {} cases&&Positive(r.OriginalFactor) is {} formula)
    {
     // For example, quantity 2 × 6 packages × factor 0.5 gives a base of 6.
     baseQuantity=quantity*cases*formula;
     explanation="Quantidade × QuantCaixa × QuantFormula registadas na linha; sem preço ou imposto recalculado.";
    }
   }
   catch(OverflowException)
    {
     // An overflowing product leaves the base unknown, and the row is then handled as incomplete.
     baseQuantity=null;
    }
   // A negative MovementType counts as an entry. A base of 6 with type -1 gives +6; with type 1 it
   // gives -6, an exit. Only non-voided rows flagged as both moving and updating stock affect
   // balances.
   bool affects=!r.Voided&&moves==true&&updated==true;decimal? signed=baseQuantity is not{} quantityBase?null:(r.MovementType<0?quantityBase:-quantityBase);decimal? entry=0m,exit=0m;
   // Checks run in precedence order, so a voided row is labelled voided whatever its other flags
   // are.
   string state=r.Voided?"Anulado/removido":Flag(r.MovesStock)==false?"Sem movimento de stock":Flag(r.UpdatedStock)==false?"Stock por actualizar":moves==null||updated==null?"Registo incompleto":initial?"Stock inicial":"Registado";
   if(affects)
    {
     if(initial)
      {
       // Replaces rather than adds. A null signed quantity makes the context unknown.
       states[key]=signed;
       if(r.OccurredAt>=fromDate)initialRows++;
       explanation+=" O stock inicial fixa o saldo deste armazém/lote/cor; não é somado como uma entrada comum.";
      }
     else if(signed is {} delta)
       {
       // The delta is added only to a known prior balance; an unknown context stays unknown.
       if(states.TryGetValue(key,out var previous)&&previous is {} prior)states[key]=prior+delta;
       if(delta>=0)entry=delta;else exit=-delta;
      }
     else{states[key]=null;entry=null;exit=null;unknown++;}
    }
   else if(!r.Voided&&(moves==null||moves==true&&updated==null))
    {states[key]=null;entry=null;exit=null;unknown++;}
   // Undated movements in this context make its balance unknowable after any dated row.
   if(undated.Contains(key))states[key]=null;
   if(r.OccurredAt>=fromDate)
    {
     // Lines that move stock but say it was not updated count only as a warning; they do not
     // change balances.
     if(!r.Voided&&Flag(r.MovesStock)==true&&Flag(r.UpdatedStock)==false)unconfirmed++;
     // A single unknown entry or exit makes that total null. These totals are added before the
     // type and search filters, so they include rows hidden from the list.
     if(!initial){totalIn=totalIn is {} a&&entry is {} b?a+b:null;totalOut=totalOut is {} c&&exit is {} d?c+d:null;}
    }
   // Rows before From only feed balances and do not appear in the statement.
   if(r.OccurredAt<fromDate)continue;
   if((!r.Voided||filter.IncludeVoided))
    {
    // RunningBalance is the sum over all contexts after this row, not just this row's context.
    var row=new ArticleMovementRow{LineId=r.LineId,Document=DocumentKey.Legacy(r.DocumentId),OccurredAt=r.OccurredAt,DocumentTypeId=r.DocumentTypeId,DocumentType=r.DocumentType,DocumentNumber=r.DocumentNumber??"—",EntityId=r.EntityId,EntityName=r.EntityName,WarehouseId=r.WarehouseId,Warehouse=r.Warehouse,Lot=r.Lot,Color=r.Color,State=state,Explanation=explanation,OriginalUnit=r.OriginalUnit,OriginalQuantity=Number(r.OriginalQuantity),PackageCount=Number(r.PackageCount),OriginalFactor=Number(r.OriginalFactor),BaseQuantity=baseQuantity,Entries=ToUnit(entry),Exits=ToUnit(exit),RunningBalance=ToUnit(BalanceSum()),Unit=unit.Name,IsInitialStock=initial,IsVoided=r.Voided,MovesStock=moves==true,CurrencyCode=r.CurrencyCode,RecordedUnitPrice=Number(r.RecordedUnitPrice),RecordedLineTotal=Number(r.RecordedLineTotal)};
       // Rows of types the profile cannot view are still counted in balances but never listed.
       if(visibleTypeIds.Contains(row.DocumentTypeId)
        && (filter.DocumentTypeId is not { } filteredType || row.DocumentTypeId == filteredType)
        && Matches(row,filter.Search))rows.Add(row);
    }
  }
  // If no row fell inside the period, the opening balance is simply the final replayed balance.
  if(!periodStarted)opening=BalanceSum();
  if(states.Count==0 || states.Values.Any(v=>v is null))warnings.Add("Não existe uma âncora de stock inicial válida para todos os contextos, ou há dados incompletos. O saldo anterior/corrido não foi inventado a partir de zero.");
  if(unknown>0)warnings.Add($"{unknown} movimento(s) têm quantidade, factor ou confirmação incompletos; os saldos afectados ficam indisponíveis.");
  if(initialRows>0)warnings.Add($"{initialRows} linha(s) de stock inicial no período redefinem o saldo dos seus contextos e não integram os totais de entradas/saídas.");
  if(unconfirmed>0)warnings.Add($"{unconfirmed} linha(s) não confirmam actualização de stock e não foram tratadas como movimentos executados.");
  if(history.Any(row=>!visibleTypeIds.Contains(row.DocumentTypeId)))warnings.Add("As linhas documentais respeitam a permissão Visualizar. Os saldos de stock consideram o histórico completo, incluindo movimentos que este perfil não pode abrir.");
  // Sums ledger quantities only for stock-tracked articles. One unreadable quantity makes the
  // whole figure null.
  decimal? currentStock=article.TracksStock?0m:null;if(article.TracksStock)foreach(var row in ledger){var value=Number(row.Quantity);if(value is null){currentStock=null;break;}currentStock+=value.Value;}
  // checked makes an overflowing offset throw rather than wrap. Distinct drops warnings that were
  // added twice.
  return new ArticleMovementsResult{Article=Identity(article),Filter=filter,Unit=unit.Name,UnitFactor=factor,OpeningBalance=ToUnit(opening),Entries=ToUnit(totalIn),Exits=ToUnit(totalOut),ClosingBalance=ToUnit(BalanceSum()),CurrentStock=ToUnit(currentStock),Rows=rows.Skip(checked(filter.Page*filter.PageSize)).Take(filter.PageSize).ToArray(),TotalRows=rows.Count,Page=filter.Page,PageSize=filter.PageSize,CapturedAt=captured,Warnings=warnings.Distinct().ToArray()};
  // Null when there are no contexts or any context is unknown; otherwise the total across
  // contexts.
  decimal? BalanceSum()=>states.Count==0||states.Values.Any(v=>v is null)?null:states.Values.Sum(v=>v!.Value);
  // Converts a base quantity into the chosen unit, rounded to 10 decimals; for example, 12 base
  // with factor 6 gives 2.
  decimal? ToUnit(decimal? value)=>value is not null&&factor is > 0?decimal.Round(value.Value/factor.Value,10,MidpointRounding.AwayFromZero):null;}
 /// <summary>
 /// An empty or blank search matches everything. Otherwise the trimmed text is matched
 /// case-insensitively against the listed fields, including the line id.
 /// </summary>
 static bool Matches(ArticleMovementRow row,string search)=>string.IsNullOrWhiteSpace(search)||new[]{row.DocumentType,row.DocumentNumber,row.EntityName,row.Warehouse,row.Lot,row.Color,row.OriginalUnit,row.State,row.LineId.ToString(Globalization.CultureInfo.InvariantCulture)}.Any(value=>value?.Contains(search.Trim(),StringComparison.OrdinalIgnoreCase)==true);
 /// <summary>
 /// A null lot or color concatenates as empty, so it shares a key with the empty string, just as
 /// the SQL filters COALESCE to ''. The NUL separator keeps the parts apart.
 /// </summary>
 internal static string WarehouseKey(int warehouse,string lot,string color)=>warehouse.ToString(Globalization.CultureInfo.InvariantCulture)+"\0"+lot+"\0"+color;
 /// <summary>
 /// The factor columns are read as object so Number can turn whatever type the driver returns into
 /// a decimal.
 /// </summary>
 sealed class ArticleHeader{public int Id{get;set;}public string Code{get;set;}="";public string Name{get;set;}="";public bool TracksStock{get;set;}public string StockUnit{get;set;}="";public object? StockFactor{get;set;}public string PurchaseUnit{get;set;}="";public object? PurchaseFactor{get;set;}public string SaleUnit{get;set;}="";public object? SaleFactor{get;set;}}
 /// <summary>
 /// Quantity and flag columns stay object, so null, DBNull and odd values survive into the
 /// tri-state checks in Build.
 /// </summary>
 sealed class HistoryRow{public int LineId{get;set;}public int DocumentId{get;set;}public DateTime? OccurredAt{get;set;}public int DocumentTypeId{get;set;}public string DocumentType{get;set;}="";public string? DocumentNumber{get;set;}public int? EntityId{get;set;}public string EntityName{get;set;}="";public int WarehouseId{get;set;}public string Warehouse{get;set;}="";public string? Lot{get;set;}public string? Color{get;set;}public string OriginalUnit{get;set;}="";public object? OriginalQuantity{get;set;}public object? PackageCount{get;set;}public object? OriginalFactor{get;set;}public object? PostedBaseQuantity{get;set;}public object? PostedFactor{get;set;}public int MovementType{get;set;}public object? UpdatedStock{get;set;}public object? MovesStock{get;set;}public object? InitialStock{get;set;}public bool Voided{get;set;}public string? CurrencyCode {get; set; }public object? RecordedUnitPrice {get; set; }public object? RecordedLineTotal {get; set; }}
 /// <summary>
 /// Quantity stays object so that an unreadable value can null CurrentStock instead of failing the
 /// read.
 /// </summary>
 sealed class LedgerRow{public int WarehouseId{get;set;}public string? Lot{get;set;}public string? Color{get;set;}public object? Quantity{get;set;}}
}
