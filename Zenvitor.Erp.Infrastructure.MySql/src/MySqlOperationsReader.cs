/*
 * Serves reads of the legacy MySQL schema: master-data listings, single records, office-wide
 * counts and per-article and per-entity details. All editing, history, asset, family-catalog,
 * rubric and movement calls are forwarded to a new helper service built on each call from the
 * constructor's connection factory, editing flag and optional operator provider. The class keeps
 * no state between calls. Each read method opens its own connection, and most run their statements
 * inside one repeatable-read transaction so that related queries see one snapshot. Queries that
 * touch documents first ask LegacyDocumentAccessPolicy for the visible document type IDs, using
 * the operator profile when a provider exists, and bind them as an IN list. Listings and
 * single-record reads share the SQL fragments produced by Describe.
 */
using System.Data;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>Reads legacy master data and delegates editing to the specialised MySQL services.</summary>
public sealed class MySqlOperationsReader(
    IDbConnectionFactory factory,
    bool editingEnabled = false,
    Func<CancellationToken,Task<Application.Operations.OperatorProfile?>>? operatorProvider = null)
    : IOperationsReader
    ,IEntityEditor,IEntityHistoryService, IArticleEditor, IArticleMovementsReader, IFamilyCatalogService
    ,IAssetOperationsService
    , IFinancialRubricService
{
    /// <summary>
    /// Rows per page in GetPageAsync, which uses it both as LIMIT and to derive the offset. For
    /// example, page 3 skips 300 rows and reads rows 301 to 400 of the ordered result.
    /// </summary>
    public const int PageSize=100;
    /// <summary>
    /// Raw SQL fragments that are interpolated into statements. From carries the table aliases,
    /// such as "c" or "f", that the key expressions and extra filters in the read methods refer to.
    /// Filter and Search are each wrapped in parentheses where they are combined.
    /// </summary>
    private sealed record Query(string From,string Columns,string Filter,string Search,string Order);
    /// <summary>
    /// Each family-catalog call builds a fresh MySqlFamilyCatalog from the same three constructor
    /// values, so no catalog instance outlives a call.
    /// </summary>
    public Task<FamilyCatalogPermissions> GetFamilyPermissionsAsync(CancellationToken cancellationToken=default)
        =>new MySqlFamilyCatalog(factory, editingEnabled, operatorProvider).GetPermissionsAsync(cancellationToken);
    public Task<FamilyCatalogDetails> GetFamilyDetailsAsync(FamilyCatalogKey key,int page,CancellationToken cancellationToken=default)
        =>new MySqlFamilyCatalog(factory, editingEnabled, operatorProvider).GetDetailsAsync(key,page,cancellationToken);
    public Task<FamilyCatalogKey> SaveFamilyAsync(FamilyCatalogEntry? original,int? parentId,string name,string description,CancellationToken cancellationToken=default)
        =>new MySqlFamilyCatalog(factory, editingEnabled, operatorProvider).SaveAsync(original,parentId,name,description,cancellationToken);
    public Task DeleteFamilyAsync(FamilyCatalogEntry original,CancellationToken cancellationToken=default)
        =>new MySqlFamilyCatalog(factory, editingEnabled, operatorProvider).DeleteAsync(original,cancellationToken);
    /// <summary>
    /// Rubric and article editing need both the editing flag and an operator provider. Entity,
    /// history and asset editing, further down, check only the flag.
    /// </summary>
    public bool CanEditFinancialRubrics=>editingEnabled&&operatorProvider is not null;

    /// <summary>
    /// Every rubric call forwards to a new MySqlFinancialRubricService, which does the reading and
    /// any permission checks itself.
    /// </summary>
    public Task<FinancialRubricKind> GetRubricKindAsync(int articleId,CancellationToken cancellationToken=default)
        =>new MySqlFinancialRubricService(factory,editingEnabled,operatorProvider).GetRubricKindAsync(articleId,cancellationToken);
    public Task<FinancialRubricCatalog> GetFinancialRubricCatalogAsync(CancellationToken cancellationToken=default)
        =>new MySqlFinancialRubricService(factory,editingEnabled,operatorProvider).GetFinancialRubricCatalogAsync(cancellationToken);
    public Task<FinancialRubricSnapshot> GetFinancialRubricAsync(int articleId,int year,CancellationToken cancellationToken=default)
        =>new MySqlFinancialRubricService(factory,editingEnabled,operatorProvider).GetFinancialRubricAsync(articleId,year,cancellationToken);
    public Task<FinancialRubricBudgetSnapshot> GetFinancialRubricBudgetAsync(int articleId,int year,CancellationToken cancellationToken=default)
        =>new MySqlFinancialRubricService(factory,editingEnabled,operatorProvider).GetFinancialRubricBudgetAsync(articleId,year,cancellationToken);
    public Task<FinancialRubricSaveResult> SaveFinancialRubricAsync(
        int? articleId,
        FinancialRubricSnapshot original,
        FinancialRubricValues values,
        FinancialRubricBudgetValues? budget = null,
        CancellationToken cancellationToken=default)
        =>new MySqlFinancialRubricService(factory,editingEnabled,operatorProvider).SaveFinancialRubricAsync(
            articleId,original,values,budget,cancellationToken);

    /// <summary>
    /// The movements reader receives no editing flag, only the factory and the operator provider.
    /// </summary>
    public Task<ArticleMovementArticle?> ResolveArticleAsync(int? articleId,string? articleCode,CancellationToken cancellationToken=default)
        =>new MySqlArticleMovementsReader(factory,operatorProvider).ResolveArticleAsync(articleId,articleCode,cancellationToken);
    public Task<ArticleMovementCatalog> GetArticleMovementCatalogAsync(int articleId,CancellationToken cancellationToken=default)
        =>new MySqlArticleMovementsReader(factory,operatorProvider).GetArticleMovementCatalogAsync(articleId,cancellationToken);
    public Task<ArticleMovementsResult> GetArticleMovementsAsync(int articleId,ArticleMovementFilter filter,CancellationToken cancellationToken=default)
        =>new MySqlArticleMovementsReader(factory,operatorProvider).GetArticleMovementsAsync(articleId,filter,cancellationToken);

    /// <summary>
    /// Uses the same condition as CanEditFinancialRubrics: editing enabled and an operator provider
    /// present.
    /// </summary>
    public bool CanEditArticles=>editingEnabled&&operatorProvider is not null;
    public Task<ArticleEditCatalogs> GetArticleEditCatalogsAsync(CancellationToken cancellationToken=default)
        =>new MySqlArticleEditor(factory,editingEnabled,operatorProvider).GetArticleEditCatalogsAsync(cancellationToken);
    public Task<ArticleEditSnapshot?> GetArticleForEditAsync(int articleId,CancellationToken cancellationToken=default)
        =>new MySqlArticleEditor(factory,editingEnabled,operatorProvider).GetArticleForEditAsync(articleId,cancellationToken);
    public Task<ArticleSaveResult> SaveArticleAsync(int? articleId,ArticleEditSnapshot? original,ArticleEditValues values,CancellationToken cancellationToken=default)
        =>new MySqlArticleEditor(factory,editingEnabled,operatorProvider).SaveArticleAsync(articleId,original,values,cancellationToken);

    /// <summary>
    /// MySqlEntityEditor receives no operator provider, so this flag alone reflects whether entity
    /// edits are allowed.
    /// </summary>
    public bool CanEditEntities=>editingEnabled;
    public Task<EntityEditCatalogs> GetEntityEditCatalogsAsync(CancellationToken cancellationToken=default)
        =>new MySqlEntityEditor(factory,editingEnabled).GetEntityEditCatalogsAsync(cancellationToken);
    public Task<EntitySaveResult> SaveEntityAsync(int entityId,EntityEditValues original,EntityEditValues values,CancellationToken cancellationToken=default)
        =>new MySqlEntityEditor(factory,editingEnabled).SaveEntityAsync(entityId,original,values,cancellationToken);

    /// <summary>
    /// History additions depend only on the editing flag passed at construction.
    /// </summary>
    public bool CanAddHistory=>editingEnabled;
    public Task<IReadOnlyList<EntityHistoryEntry>> GetHistoryAsync(int entityId,CancellationToken cancellationToken=default)
        =>new MySqlEntityHistoryService(factory,editingEnabled).GetHistoryAsync(entityId,cancellationToken);
    public Task<EntityHistorySaveResult> AddHistoryAsync(int entityId,EntityHistoryDraft draft,CancellationToken cancellationToken=default)
        =>new MySqlEntityHistoryService(factory,editingEnabled).AddHistoryAsync(entityId,draft,cancellationToken);

    /// <summary>
    /// Asset editing also depends only on the editing flag. All asset calls below forward to a new
    /// MySqlAssetService.
    /// </summary>
    public bool CanEditAssets=>editingEnabled;
    public Task<IReadOnlyList<AssetRecord>> GetAssetsAsync(string? search,CancellationToken cancellationToken=default)
        =>new MySqlAssetService(factory,editingEnabled).GetAssetsAsync(search,cancellationToken);
    public Task<AssetRecord?> GetAssetAsync(int assetId,CancellationToken cancellationToken=default)
        =>new MySqlAssetService(factory,editingEnabled).GetAssetAsync(assetId,cancellationToken);
    public Task<IReadOnlyList<EntityCatalogOption>> GetOwnersAsync(string? search,CancellationToken cancellationToken=default)
        =>new MySqlAssetService(factory,editingEnabled).GetOwnersAsync(search,cancellationToken);
    public Task<AssetSaveResult> SaveAssetAsync(AssetDraft draft,long? originalVersion,CancellationToken cancellationToken=default)
        =>new MySqlAssetService(factory,editingEnabled).SaveAssetAsync(draft,originalVersion,cancellationToken);
    public Task<IReadOnlyList<AssetMeterReading>> GetMeterReadingsAsync(int assetId,CancellationToken cancellationToken=default)
        =>new MySqlAssetService(factory,editingEnabled).GetMeterReadingsAsync(assetId,cancellationToken);
    public Task<AssetSaveResult> AddMeterReadingAsync(int assetId,AssetMeterDraft draft,CancellationToken cancellationToken=default)
        =>new MySqlAssetService(factory,editingEnabled).AddMeterReadingAsync(assetId,draft,cancellationToken);
    public Task<IReadOnlyList<AssetMaintenanceRecord>> GetMaintenanceAsync(int assetId,CancellationToken cancellationToken=default)
        =>new MySqlAssetService(factory,editingEnabled).GetMaintenanceAsync(assetId,cancellationToken);
    public Task<AssetSaveResult> AddMaintenanceAsync(int assetId,AssetMaintenanceDraft draft,CancellationToken cancellationToken=default)
        =>new MySqlAssetService(factory,editingEnabled).AddMaintenanceAsync(assetId,draft,cancellationToken);

    /// <summary>Escapes characters with special meaning in `LIKE` and adds wildcards only on search ends.</summary>
    public static string SearchPattern(string search)
        =>"%" + search.Trim()
            .Replace("!","!!",StringComparison.Ordinal)
            .Replace("%","!%",StringComparison.Ordinal)
            .Replace("_","!_",StringComparison.Ordinal)
          + "%";

    /// <summary>
    /// Returns the single row for a record ID using the same columns and role filter as the listing
    /// for that kind. A record excluded by the filter therefore comes back as null; for example, an
    /// entity without the supplier flag is null when kind is Suppliers.
    /// </summary>
    public async Task<System.Data.DataRow?> GetMasterRecordAsync(MasterKind kind,int recordId,CancellationToken cancellationToken=default)
    {
        // The key must use the alias that Describe puts in From for the same kind. For example,
        // Customers maps to "c.ID" because its From is "clientes c". Any kind not listed here
        // throws before a connection is opened.
        var key=kind switch{
        MasterKind.Articles=>"p.ID",
        MasterKind.Customers or MasterKind.Suppliers or MasterKind.ThirdParties or MasterKind.Entities=>"c.ID",
        MasterKind.Warehouses=>"a.ID",
        MasterKind.Families=>"g.ID",
        MasterKind.Brands=>"m.ID",
        MasterKind.Documents=>"f.ID",
        _=>throw new ArgumentOutOfRangeException(nameof(kind))};
        // Describe throws for the same unknown kinds as the switch above, so it cannot fail here
        // for a kind that passed the key switch.
        var query=Describe(kind);
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // The visibility lookup and the record query run in one repeatable-read transaction, so
        // the type list and the row come from the same snapshot.
        await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        // Only documents are restricted by type. Other kinds get an empty array, and because the
        // IN clause is not appended for them, that array is never referenced by the SQL.
        var visibleTypeIds=kind==MasterKind.Documents?await VisibleDocumentTypesAsync(connection,transaction,cancellationToken):[];
        var documentFilter=kind==MasterKind.Documents?" AND f.TIPO_ID IN @VisibleTypeIds":"";
        // Every interpolated piece comes from Describe or from fixed strings. The record ID and
        // the type list travel as Dapper parameters, and LIMIT 1 caps the result at one row.
        await using var reader=await connection.ExecuteReaderAsync(new CommandDefinition(
            $"SELECT {query.Columns} FROM {query.From} WHERE ({query.Filter}) AND {key}=@recordId{documentFilter} LIMIT 1;",
            new{recordId,VisibleTypeIds=visibleTypeIds},transaction,cancellationToken:cancellationToken));
        // DataTable.Load consumes the whole reader before the commit, so the rows are in memory
        // once the transaction ends.
        var table=new System.Data.DataTable(); table.Load(reader); await transaction.CommitAsync(cancellationToken);
        // A missing record, or one filtered out by role or document visibility, yields null rather
        // than an empty row.
        return table.Rows.Count==1?table.Rows[0]:null;
    }

    /// <summary>Office-wide counts read in one repeatable-read snapshot.</summary>
    public async Task<OperationalSummary> GetSummaryAsync(CancellationToken cancellationToken=default)
    {
        // Opens a dedicated connection; the version check below runs on it before any transaction
        // starts.
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // Rejects MariaDB servers and MySQL below 8 before any counting happens.
        await EnsureServerAsync(connection,cancellationToken);
        await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        // The six counts are subqueries of one statement. Customers and suppliers are counted by
        // their role flags, so one entity with both flags adds to both counts, and Entities counts
        // every row regardless of role. Only the document count is limited to visible types.
        const string sql="""
SELECT (SELECT COUNT(*) FROM produtos) Articles,
       (SELECT COUNT(*) FROM clientes) Entities,
       (SELECT COUNT(*) FROM clientes WHERE TIPO_CLIENTE<>0) Customers,
       (SELECT COUNT(*) FROM clientes WHERE TIPO_FORNECEDOR<>0) Suppliers,
       (SELECT COUNT(*) FROM armazens) Warehouses,
       (SELECT COUNT(*) FROM facturas WHERE TIPO_ID IN @VisibleTypeIds) Documents;
""";
        // The visible types are read inside the same snapshot as the counts they filter.
        var visibleTypeIds=await VisibleDocumentTypesAsync(connection,transaction,cancellationToken);
        var row=await connection.QuerySingleAsync<SummaryRow>(new CommandDefinition(sql,new{VisibleTypeIds=visibleTypeIds},transaction,cancellationToken:cancellationToken));
        await transaction.CommitAsync(cancellationToken);
        // The summary also carries the connected database name and the local time at which it was
        // built.
        return new OperationalSummary(row.Articles,row.Entities,row.Customers,row.Suppliers,row.Warehouses,row.Documents,connection.Database,DateTime.Now);
    }

    /// <summary>Reads one bounded page without exposing sensitive columns or executing arbitrary SQL.</summary>
    public async Task<MasterPage> GetPageAsync(MasterKind kind,string search,int page,CancellationToken cancellationToken=default)
    {
        // A null search throws. Searches longer than 150 characters are refused before any
        // connection is opened.
        ArgumentNullException.ThrowIfNull(search); if(search.Length>150) throw new ArgumentException("A pesquisa admite até 150 caracteres.",nameof(search));
        // Pages run from 0 to 1,000,000. At the top page the offset is 100,000,000, which still
        // fits in an int.
        if(page is < 0 or >1_000_000) throw new ArgumentOutOfRangeException(nameof(page));
        var query=Describe(kind);
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // Issued on the session before the transaction begins, because in MySQL a SET TRANSACTION
        // without GLOBAL or SESSION applies to the next transaction started on that connection.
        await connection.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY;",cancellationToken:cancellationToken));
        await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        // @Empty=1 short-circuits the search condition so that a blank search lists every row the
        // kind filter allows. For example, a search of "  " sets Empty to 1 and ignores the
        // pattern.
        var filter=$"({query.Filter}) AND (@Empty=1 OR {query.Search})";
        var visibleTypeIds=kind==MasterKind.Documents?await VisibleDocumentTypesAsync(connection,transaction,cancellationToken):[];
        // Documents add the visibility restriction to both the count and the page query, because
        // both share this filter string.
        if(kind==MasterKind.Documents) filter+=" AND f.TIPO_ID IN @VisibleTypeIds";
        // The pattern is built even for a blank search. SearchPattern("  ") gives "%%", which is
        // harmless because Empty=1 bypasses it.
        var parameters=new{Empty=string.IsNullOrWhiteSpace(search)?1:0,Search=SearchPattern(search),Take=PageSize,Skip=checked(page*PageSize),VisibleTypeIds=visibleTypeIds};
        // The total uses the same filter, parameters and snapshot as the page, so the count
        // matches the rows that can be paged through.
        var total=await connection.ExecuteScalarAsync<long>(new CommandDefinition($"SELECT COUNT(*) FROM {query.From} WHERE {filter};",parameters,transaction,cancellationToken:cancellationToken));
        // The orderings from Describe end with an ID column, so rows with equal names keep a fixed
        // order across pages.
        await using var reader=await connection.ExecuteReaderAsync(new CommandDefinition($"SELECT {query.Columns} FROM {query.From} WHERE {filter} ORDER BY {query.Order} LIMIT @Take OFFSET @Skip;",parameters,transaction,cancellationToken:cancellationToken));
        var table=new System.Data.DataTable(); table.Load(reader); await transaction.CommitAsync(cancellationToken);
        // The page is returned with the unpaged total, so callers can work out the page count. For
        // example, a total of 250 gives pages 0 to 2.
        return new MasterPage(table,total,page,PageSize);
    }

    /// <summary>Returns historical prices for the selected article only.</summary>
    public async Task<System.Data.DataTable> GetArticlePricesAsync(int articleId,CancellationToken cancellationToken=default)
    {
        // Negative IDs are refused; zero is allowed and simply matches whatever row has that ID.
        if(articleId<0) throw new ArgumentOutOfRangeException(nameof(articleId));
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // Prices are linked to the article through its code, not its ID, so an article with a
        // blank code returns no rows. The result is capped at 500 rows ordered by price list and
        // then by ID.
        const string sql="""
SELECT pp.ID, pp.SUB_UNIDADE_ID AS `Lista ID`, s.NOME AS `Lista`,
       s.MOEDA_CODIGO AS Moeda, pp.DATA AS `Data do registo`, pp.PVPNrLOTE AS Lote, pp.PVPCOR AS Cor,
       pp.PVP_UNBase AS `Preço 1`, pp.PVP_UNCompra AS `Preço 2`, pp.PVP_UNVenda AS `Preço 3`, pp.PVP AS `PVP legado`
FROM produtos_precos pp JOIN produtos p ON p.CODIGO=pp.P_CODIGO
LEFT JOIN sub_unidades s ON s.ID=pp.SUB_UNIDADE_ID
WHERE p.ID=@articleId AND TRIM(p.CODIGO)<>'' ORDER BY pp.SUB_UNIDADE_ID, pp.ID LIMIT 500;
""";
        // Runs without an explicit transaction, since this is a single statement.
        await using var reader=await connection.ExecuteReaderAsync(new CommandDefinition(sql,new{articleId},cancellationToken:cancellationToken));
        var table=new System.Data.DataTable(); table.Load(reader); return table;
    }

    /// <summary>Reads the legacy three-barcode contract through explicit columns only.</summary>
    public async Task<ArticleBarcodes?> GetArticleBarcodesAsync(int articleId,CancellationToken cancellationToken=default)
    {
        // The same non-negative rule applies to the other per-article reads below.
        if(articleId<0) throw new ArgumentOutOfRangeException(nameof(articleId));
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        const string sql="""
SELECT p.CodigoBarrasStock AS StockBarcode, p.CodigoBarrasGrosso AS WholesaleBarcode,
       p.CodigoBarrasRetalho AS RetailBarcode
FROM produtos p WHERE p.ID=@articleId;
""";
        // When no article has the ID, Dapper returns the type's default value, which reaches the
        // caller through the nullable return type.
        return await connection.QuerySingleOrDefaultAsync<ArticleBarcodes>(new CommandDefinition(
            sql,new{articleId},cancellationToken:cancellationToken));
    }

    /// <summary>Reads the two legacy hierarchy tables in one coherent read-only snapshot.</summary>
    public async Task<FamilyCatalog> GetFamilyCatalogAsync(CancellationToken cancellationToken=default)
    {
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // Made read-only before the transaction starts, for the same reason as in GetPageAsync.
        await connection.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY;",cancellationToken:cancellationToken));
        await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        // The two statements run in one round trip. Rows with ID 0 are left out of both tables.
        // Families are ordered by description, then name, while subfamilies are ordered by name.
        const string sql="""
SELECT ID AS Id, COALESCE(NOME,'') AS Name, DESCRICAO AS Description
FROM produtos_grupos WHERE ID<>0 ORDER BY DESCRICAO, NOME, ID;
SELECT ID AS Id, GRUPO_ID AS FamilyId, COALESCE(NOME,'') AS Name, DESCRICAO AS Description
FROM produtos_sub_grupos WHERE ID<>0 ORDER BY NOME, ID;
""";
        using var result=await connection.QueryMultipleAsync(new CommandDefinition(
            sql,transaction:transaction,cancellationToken:cancellationToken));
        // The result sets must be read in statement order: families first, then subfamilies.
        var families=(await result.ReadAsync<ArticleFamily>()).AsList();
        var subfamilies=(await result.ReadAsync<ArticleSubfamily>()).AsList();
        // Both lists are already in memory when the commit closes the snapshot.
        await transaction.CommitAsync(cancellationToken);
        return new FamilyCatalog(families,subfamilies);
    }

    /// <summary>Returns one article's read-only stock using the historical ledger directly.</summary>
    public async Task<ArticleStockBalance?> GetArticleStockAsync(int articleId,CancellationToken cancellationToken=default)
    {
        if(articleId<0) throw new ArgumentOutOfRangeException(nameof(articleId));
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // Total stays NULL when the article does not track stock or has a blank code. Otherwise it
        // sums the quantities as DECIMAL(30,10), counting only ledger rows with a nonzero movement
        // ID and an existing sub-unit, because the inner join drops the rest. An article that
        // tracks stock but has no such rows gets 0 from the COALESCE.
        const string sql="""
SELECT p.MOVIMENTA_STOCK<>0 AS TracksStock,
       CASE WHEN p.MOVIMENTA_STOCK<>0 AND TRIM(p.CODIGO)<>'' THEN (
           SELECT COALESCE(SUM(CAST(ps.QUANT AS DECIMAL(30,10))),0)
           FROM produtos_stock ps
           JOIN sub_unidades su ON su.ID=ps.SUB_UNIDADE_ID
           WHERE ps.P_CODIGO=p.CODIGO AND ps.MOVIMENTO_ID<>0
       ) END AS Total
FROM produtos p
WHERE p.ID=@articleId;
""";
        return await connection.QuerySingleOrDefaultAsync<ArticleStockBalance>(new CommandDefinition(
            sql,new{articleId},cancellationToken:cancellationToken));
    }

    /// <summary>Reads the visible article identification without exposing operational costs or prices.</summary>
    public async Task<ArticleDetail?> GetArticleDetailAsync(int articleId,CancellationToken cancellationToken=default)
    {
        if(articleId<0) throw new ArgumentOutOfRangeException(nameof(articleId));
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // The subfamily join also requires the subfamily to belong to the article's family, so a
        // mismatched pair shows no subfamily name. The unit table is joined three times, for base,
        // wholesale and retail units. Legacy numeric flags become booleans through comparison with
        // zero, and the preparation time is returned as text.
        const string sql="""
SELECT p.CODIGO AS Code, p.NOME AS Designation, g.NOME AS Family, m.NOME AS Brand, p.EAN AS Ean,
       p.DESCRICAO AS Description, p.Referencias AS `References`, p.PartNumber AS ManufacturerReference,
       t.TIPO AS ArticleType, s.NOME AS Subfamily, c.NOME AS Category, u.NOME AS BaseUnit,
       uc.NOME AS WholesaleUnit, uv.NOME AS RetailUnit,
       p.MODELO AS Model, p.NOME2 AS ShortDescription, p.Mensagem AS Message,
       p.CodigoBarrasStock AS StockBarcode, p.CodigoBarrasGrosso AS WholesaleBarcode,
       p.CodigoBarrasRetalho AS RetailBarcode,
       p.STOCK_MIN AS MinimumStock, p.STOCK_IDEAL AS IdealStock,
       p.Comprimento AS Length, p.Largura AS Width, p.Altura AS Height, p.Area,
       p.Volume, p.PesoBruto AS GrossWeight, p.Garantia AS WarrantyDays, p.DiasDevolucao AS ReturnDays,
       p.ServicosRetencaoPercent AS Withholding, p.DescontoMax AS MaximumDiscount, p.nrPontos AS Points,
       p.MOVIMENTA_STOCK <> 0 AS TracksStock, p.CONTROLA_LOTE <> 0 AS TracksLot,
       p.CONTROLA_VALIDADE <> 0 AS TracksExpiry, p.DESCONTINUADO <> 0 AS IsDiscontinued,
       p.OPCAO_4 <> 0 AS BlocksSale, p.ExigirSN <> 0 AS RequiresSerialNumber,
       p.OPCAO_8 <> 0 AS IdentifiesSalesperson, p.ABREOBS <> 0 AS OpensNotes,
       p.OPCAO_6 <> 0 AS IsReturnableContainer, p.OPCAO_5 <> 0 AS IsFeatured, p.OPCAO_7 <> 0 AS IsFavourite,
       CAST(TIME(p.tempoPreparacao) AS CHAR) AS PreparationTime,
       p.comanda_1_print <> 0 AS Print1, p.comanda_2_print <> 0 AS Print2,
       p.comanda_3_print <> 0 AS Print3, p.comanda_4_print <> 0 AS Print4,
       p.comanda_1_monitor <> 0 AS Monitor1, p.comanda_2_monitor <> 0 AS Monitor2,
       p.comanda_3_monitor <> 0 AS Monitor3, p.comanda_4_monitor <> 0 AS Monitor4
FROM produtos p
LEFT JOIN produtos_grupos g ON g.ID=p.GRUPO_ID
LEFT JOIN produtos_marcas m ON m.ID=p.MARCA_ID
LEFT JOIN produtos_tipo t ON t.ID=p.TIPO_ID
LEFT JOIN produtos_sub_grupos s ON s.ID=p.SUB_GRUPO_ID AND s.GRUPO_ID=p.GRUPO_ID
LEFT JOIN produtos_categorias c ON c.ID=p.CATEGORIA_ID
LEFT JOIN produtos_embalagem u ON u.ID=p.EMBALAGEM_ID
LEFT JOIN produtos_embalagem uc ON uc.ID=p.UnidadeCompra
LEFT JOIN produtos_embalagem uv ON uv.ID=p.UnidadeVenda
WHERE p.ID=@articleId;
""";
        // Returns the default value when no article matches; missing lookups leave only their own
        // fields null.
        return await connection.QuerySingleOrDefaultAsync<ArticleDetail>(new CommandDefinition(
            sql,new{articleId},cancellationToken:cancellationToken));
    }

    /// <summary>Returns a bounded recent-cost series from the legacy purchase-document ledger.</summary>
    public async Task<System.Data.DataTable> GetArticlePurchasesAsync(int articleId,CancellationToken cancellationToken=default)
    {
        if(articleId<0) throw new ArgumentOutOfRangeException(nameof(articleId));
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // A repeatable-read transaction, not marked read-only, keeps the visibility lookup and the
        // purchase query in one snapshot.
        await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        // Only document types whose SAFT source is PurchaseInvoices count, and annulled or
        // invisible documents are excluded. The date is formatted as day/month/year text, and the
        // 20 most recent lines are kept, with document and line IDs breaking ties on the same
        // date.
        const string sql="""
SELECT DATE_FORMAT(f.DATA, '%d/%m/%Y') AS Data, t.TIPO AS Documento, f.NUMERO AS Número, f.C_Nome AS Fornecedor,
       i.QUANT AS Quantidade, i.UN AS Unidade, i.PUN AS `Custo unitário`, f.MOEDA_CODIGO AS Moeda
FROM produtos p
JOIN facturas_itens i ON i.P_CODIGO=p.CODIGO
JOIN facturas f ON f.ID=i.FACTURA_ID
JOIN facturas_tipo t ON t.ID=f.TIPO_ID
WHERE p.ID=@articleId AND TRIM(p.CODIGO)<>'' AND t.SAFTSourceDocuments='PurchaseInvoices'
      AND COALESCE(f.ANULADA,0)=0 AND f.TIPO_ID IN @VisibleTypeIds
ORDER BY f.DATA DESC, f.ID DESC, i.ID DESC LIMIT 20;
""";
        // The visible types are fetched inside the transaction before the query that binds them
        // runs.
        var visibleTypeIds=await VisibleDocumentTypesAsync(connection,transaction,cancellationToken);
        await using var reader=await connection.ExecuteReaderAsync(new CommandDefinition(sql,new{articleId,VisibleTypeIds=visibleTypeIds},transaction,cancellationToken:cancellationToken));
        var table=new System.Data.DataTable();table.Load(reader);await transaction.CommitAsync(cancellationToken);return table;
    }

    /// <summary>Reads one entity together with its editable values in one read-only snapshot.</summary>
    public async Task<EntityDetail?> GetEntityDetailAsync(int entityId,CancellationToken cancellationToken=default)
    {
        // Zero and positive IDs are accepted; a missing entity ends with a null result.
        if(entityId<0) throw new ArgumentOutOfRangeException(nameof(entityId));
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // Payment terms and method are stored as text. A purely numeric value is looked up by ID
        // and that lookup name is shown, falling back to the raw text. For example, '3' shows the
        // name of type 3, while '30 dias' fails the pattern and shows as stored. A null role flag
        // keeps the tri-state flags null. IsActive inverts ClienteAnulado, and PriceTier maps 0 to
        // 'Do documento' and 2 to 'PVP 2'.
        const string sql="""
SELECT c.ID AS Id, COALESCE(c.CODIGO,'') AS Code, COALESCE(c.NOME,'') AS Name,
       COALESCE(c.NIF,'') AS Nif,
       c.idNacionalidade AS TaxCountryId, COALESCE(nc.CODIGO,'') AS TaxCountryCode,
       COALESCE(nc.PAIS,'') AS TaxCountryName, COALESCE(nc.Nacionalidade,'') AS Nationality,
       COALESCE(c.M_Telefone,'') AS Phone,
       COALESCE(c.M_Email,'') AS Email, COALESCE(c.M_Morada,'') AS Address,
       COALESCE(l.LOCALIDADE,'') AS Locality, COALESCE(pr.PROVINCIA,'') AS Province,
       COALESCE(NULLIF(pa.PAIS,''),c.Pais,'') AS Country,
       COALESCE(c.MORADA,'') AS Reference, COALESCE(c.Moeda,'') AS Currency,
       COALESCE(NULLIF(pt.TIPO,''),c.CondPag,'') AS PaymentTerms,
       COALESCE(NULLIF(pm.TIPO,''),c.ModoPag,'') AS PaymentMethod,
       COALESCE(CAST(c.DESCONTO AS CHAR),'') AS Discount,
       CASE WHEN c.UTILIZA_PVP IS NULL THEN ''
            WHEN c.UTILIZA_PVP=0 THEN 'Do documento'
            ELSE CONCAT('PVP ',c.UTILIZA_PVP) END AS PriceTier,
       CASE WHEN c.MostrarSaldo IS NULL THEN NULL ELSE c.MostrarSaldo<>0 END AS ShowBalance,
       CASE WHEN c.LimitarCredito IS NULL THEN NULL ELSE c.LimitarCredito<>0 END AS LimitCredit,
       CASE WHEN c.CartaoConsumo IS NULL THEN NULL ELSE c.CartaoConsumo<>0 END AS ConsumptionCard,
       COALESCE(c.TIPO_CLIENTE,0)<>0 AS IsCustomer, COALESCE(c.TIPO_FORNECEDOR,0)<>0 AS IsSupplier,
       COALESCE(c.TIPO_TERCEIRO,0)<>0 AS IsThirdParty,
       CASE WHEN c.ClienteAnulado IS NULL THEN NULL ELSE c.ClienteAnulado=0 END AS IsActive,
       CAST(c.SaldoActual AS DECIMAL(20,4)) AS Balance,
       CAST(c.LimiteCred AS DECIMAL(20,4)) AS CreditLimit
FROM clientes c
LEFT JOIN localidades l ON l.ID=c.M_Localidade_ID
LEFT JOIN provincias pr ON pr.ID=c.M_Provincia_ID
LEFT JOIN paises pa ON pa.ID=c.M_Pais_ID
LEFT JOIN paises nc ON nc.ID=c.idNacionalidade
LEFT JOIN pagamentos_tipo pt ON pt.ID=CASE WHEN c.CondPag REGEXP '^[0-9]+$' THEN CAST(c.CondPag AS UNSIGNED) ELSE NULL END
LEFT JOIN pagamentos_modo pm ON pm.ID=CASE WHEN c.ModoPag REGEXP '^[0-9]+$' THEN CAST(c.ModoPag AS UNSIGNED) ELSE NULL END
WHERE c.ID=@entityId;
""";
        // The read-only marker is set on the session before the transaction starts.
        await connection.ExecuteAsync(new CommandDefinition("SET TRANSACTION READ ONLY;",cancellationToken:cancellationToken));
        await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        var detail=await connection.QuerySingleOrDefaultAsync<EntityDetail>(new CommandDefinition(sql,new{entityId},transaction,cancellationToken:cancellationToken));
        // The editable values are read only when the entity exists, on the same connection and
        // transaction, so they come from the same snapshot as the displayed detail.
        if(detail is not null)
            detail=detail with{EditValues=await MySqlEntityEditor.ReadValuesAsync(connection,transaction,entityId,false,cancellationToken)};
        // The commit comes after both reads, which keeps them in one snapshot.
        await transaction.CommitAsync(cancellationToken);
        return detail;
    }

    /// <summary>Reads the administered country list with stable public identifiers only.</summary>
    public async Task<IReadOnlyList<TaxCountry>> GetTaxCountriesAsync(CancellationToken cancellationToken=default)
    {
        // This single statement runs without a transaction. Countries are ordered by name, then
        // code, then ID, and missing text columns become empty strings.
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        const string sql="""
SELECT ID AS Id, COALESCE(CODIGO,'') AS Code, COALESCE(PAIS,'') AS Name,
       COALESCE(Nacionalidade,'') AS Nationality
FROM paises ORDER BY PAIS, CODIGO, ID;
""";
        return (await connection.QueryAsync<TaxCountry>(new CommandDefinition(
            sql,cancellationToken:cancellationToken))).AsList();
    }

    /// <summary>Returns the latest visible documents of one entity.</summary>
    public async Task<System.Data.DataTable> GetEntityDocumentsAsync(int entityId,CancellationToken cancellationToken=default)
    {
        // Negative IDs are refused; an unknown entity simply yields an empty table.
        if(entityId<0) throw new ArgumentOutOfRangeException(nameof(entityId));
        await using var connection=await factory.OpenConnectionAsync(cancellationToken);
        // Keeps the visibility lookup and the document query in one snapshot.
        await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,cancellationToken);
        // Annulled documents are included and labelled 'Anulado'. The list is capped at the 200
        // most recent visible documents of the entity, with the ID breaking ties on the same date.
        const string sql="""
SELECT f.ID,t.TIPO AS Tipo,f.NUMERO AS Número,CAST(f.DATA AS CHAR) AS Data,
       f.C_Nome AS Entidade,f.C_NIF AS NIF,f.MOEDA_CODIGO AS Moeda,
       CAST(f.TOTAL AS DECIMAL(20,2)) AS Total,
       IF(COALESCE(f.ANULADA,0)<>0,'Anulado','Registado') AS Estado
FROM facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID
WHERE f.CLIENTE_ID=@entityId AND f.TIPO_ID IN @VisibleTypeIds ORDER BY f.DATA DESC,f.ID DESC LIMIT 200;
""";
        // The visible types are read inside the same transaction as the query that binds them.
        var visibleTypeIds=await VisibleDocumentTypesAsync(connection,transaction,cancellationToken);
        await using var reader=await connection.ExecuteReaderAsync(new CommandDefinition(sql,new{entityId,VisibleTypeIds=visibleTypeIds},transaction,cancellationToken:cancellationToken));
        var table=new System.Data.DataTable();table.Load(reader);await transaction.CommitAsync(cancellationToken);return table;
    }

    /// <summary>
    /// The operator provider is awaited on every call, so each query uses the current profile.
    /// Without a provider, the policy receives a null profile.
    /// </summary>
    private async Task<int[]> VisibleDocumentTypesAsync(System.Data.Common.DbConnection connection,System.Data.Common.DbTransaction? transaction,CancellationToken token)
        => await LegacyDocumentAccessPolicy.VisibleTypeIdsAsync(connection, transaction, operatorProvider is null?null:await operatorProvider(token), token);

    /// <summary>
    /// Only the major number before the first dot is checked. For example, "8.0.36" passes, while
    /// "5.7.44" gives 5 and throws. Any version text containing MariaDB throws whatever its number,
    /// as does a null or unparsable result. GetSummaryAsync is the only caller.
    /// </summary>
    private static async Task EnsureServerAsync(System.Data.Common.DbConnection connection,CancellationToken cancellationToken)
    {
        const string sql="SELECT VERSION();";
        var version=await connection.ExecuteScalarAsync<string>(new CommandDefinition(sql,cancellationToken:cancellationToken));
        if(version is null || version.Contains("MariaDB",StringComparison.OrdinalIgnoreCase) ||
           !int.TryParse(version.Split('.')[0],out var major) || major<8)
            throw new InvalidOperationException("Esta versão do ERP requer MySQL 8 ou superior.");
    }

    /// <summary>
    /// Dapper fills these properties by matching the column aliases of the summary statement, so
    /// renaming either side breaks the mapping. The properties are long because COUNT(*) returns
    /// BIGINT.
    /// </summary>
    private sealed class SummaryRow
    {
        public long Articles{get;init;}
        public long Entities{get;init;}
        public long Customers{get;init;}
        public long Suppliers{get;init;}
        public long Warehouses{get;init;}
        public long Documents{get;init;}
    }

    /// <summary>
    /// The four entity kinds share one table and one column list and differ only in the role-flag
    /// filter, with Entities using 1=1. Every search clause uses ESCAPE '!' to match the escape
    /// character that SearchPattern inserts. The column aliases become the DataTable column
    /// headings shown to users.
    /// </summary>
    private static Query Describe(MasterKind kind)=>kind switch{
        MasterKind.Articles=>new("produtos p LEFT JOIN produtos_grupos g ON g.ID=p.GRUPO_ID LEFT JOIN produtos_marcas m ON m.ID=p.MARCA_ID",
            "p.ID, p.CODIGO AS Código, p.NOME AS Designação, p.EAN, g.NOME AS Família, m.NOME AS Marca, IF(COALESCE(p.DESCONTINUADO,0)=0,'Activo','Descontinuado') AS Estado, p.DESCRICAO AS Descrição, p.Referencias AS Referências, p.PartNumber AS ReferênciaFabricante, IF(COALESCE(p.MOVIMENTA_STOCK,0)<>0,'Sim','Não') AS MovimentaStock",
            "1=1","p.CODIGO LIKE @Search ESCAPE '!' OR p.NOME LIKE @Search ESCAPE '!' OR p.EAN LIKE @Search ESCAPE '!'","p.NOME,p.ID"),
        MasterKind.Customers or MasterKind.Suppliers or MasterKind.ThirdParties or MasterKind.Entities=>new("clientes c",
         "c.ID, c.CODIGO AS Código, c.NOME AS Nome, c.NIF, c.M_Telefone AS Telefone, c.M_Email AS Email, CONCAT_WS(' / ',IF(c.TIPO_CLIENTE<>0,'Cliente',NULL),IF(c.TIPO_FORNECEDOR<>0,'Fornecedor',NULL),IF(c.TIPO_TERCEIRO<>0,'Terceiro',NULL)) AS Tipo, IF(COALESCE(c.ClienteAnulado,0)=0,'Activo','Anulado') AS Estado, c.M_Morada AS Morada, c.M_Bairro AS Bairro, c.Moeda",
            kind==MasterKind.ThirdParties?"c.TIPO_TERCEIRO<>0":kind==MasterKind.Suppliers?"c.TIPO_FORNECEDOR<>0":kind==MasterKind.Customers?"c.TIPO_CLIENTE<>0":"1=1","c.NOME LIKE @Search ESCAPE '!' OR c.CODIGO LIKE @Search ESCAPE '!' OR c.NIF LIKE @Search ESCAPE '!' OR c.M_Telefone LIKE @Search ESCAPE '!'","c.NOME,c.ID"),
        MasterKind.Warehouses=>new("armazens a","a.id AS ID,a.ARMAZEM AS Nome,a.EMPRESA AS Empresa,a.nif AS NIF,a.moeda_codigo AS Moeda,a.m_morada AS Morada,a.m_telefone AS Telefone","1=1","a.ARMAZEM LIKE @Search ESCAPE '!' OR a.EMPRESA LIKE @Search ESCAPE '!'","a.ARMAZEM,a.id"),
        MasterKind.Families=>new("produtos_grupos g","g.ID,g.NOME AS Nome,g.DESCRICAO AS Descrição","1=1","g.NOME LIKE @Search ESCAPE '!'","g.NOME,g.ID"),
        MasterKind.Brands=>new("produtos_marcas m","m.ID,m.NOME AS Nome,m.DESCRICAO AS Descrição","1=1","m.NOME LIKE @Search ESCAPE '!'","m.NOME,m.ID"),
        // Fiscal document type, number, date and total.
        MasterKind.Documents=>new("facturas f LEFT JOIN facturas_tipo t ON t.ID=f.TIPO_ID","f.ID,t.TIPO AS Tipo,f.NUMERO AS Número,CAST(f.DATA AS CHAR) AS Data,f.C_Nome AS Entidade,f.C_NIF AS NIF,f.MOEDA_CODIGO AS Moeda,CAST(f.TOTAL AS DECIMAL(20,2)) AS Total,IF(COALESCE(f.ANULADA,0)<>0,'Anulado','Registado') AS Estado","1=1","f.C_Nome LIKE @Search ESCAPE '!' OR f.C_NIF LIKE @Search ESCAPE '!' OR CAST(f.NUMERO AS CHAR) LIKE @Search ESCAPE '!'","f.DATA DESC,f.ID DESC"),
        _=>throw new ArgumentOutOfRangeException(nameof(kind))};
}
