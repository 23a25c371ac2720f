/*
 * Gathers purchase-planning data from a MySQL ERP database for the one company the connection
 * resolves to, then hands it to PurchasePlanner.Build. Every query is limited to that company's
 * warehouses. BuildAsync runs its four data queries in one read-only repeatable-read transaction
 * so they share a consistent view. The SQL is assembled from shared fragments for article
 * eligibility, live lines, base-unit quantity and net value, so all the queries apply the same
 * rules.
 */
using System.Data;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed class MySqlPurchasePlanningService : IPurchasePlanningService
{
    private readonly IDbConnectionFactory factory;

    public MySqlPurchasePlanningService(IDbConnectionFactory factory) => this.factory = factory;

    /// <summary>
    /// Lists warehouses by name, then id, and names unnamed ones after their id. A currency is
    /// reported only when the non-empty codes of all warehouses agree on exactly one; two different
    /// codes give null.
    /// </summary>
    public async Task<PurchasePlanningCatalog> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenConnectionAsync(cancellationToken);
        var companyId = await WarehouseCompanyAsync(connection, null, cancellationToken);
        var rows = (await connection.QueryAsync<WarehouseRow>(new CommandDefinition("""
            SELECT ID Id,COALESCE(NULLIF(CONVERT(NOME USING utf8mb4),''),CONCAT('Armazém #',ID)) Name,
                UPPER(TRIM(COALESCE(MOEDA_CODIGO,''))) Currency
            FROM sub_unidades WHERE ID>0 AND UNIDADE_ID=@scope ORDER BY NOME,ID
            """, new { scope = companyId }, flags: CommandFlags.Buffered, cancellationToken: cancellationToken))).AsList();
        var companyCurrencies = rows.Select(row => row.Currency).Where(currency => currency.Length > 0).Distinct().ToArray();
        return new PurchasePlanningCatalog(
            rows.Select(row => new PurchaseWarehouse(row.Id, row.Name)).ToArray(),
            companyCurrencies.Length == 1 ? companyCurrencies[0] : null);
    }

    /// <summary>
    /// Validation runs before any connection opens, and its message becomes an ArgumentException.
    /// An ambiguous company or a warehouse from another company raises
    /// PurchasePlanningRuleException instead.
    /// </summary>
    public async Task<PurchasePlan> BuildAsync(PurchasePlanningFilter filter, CancellationToken cancellationToken = default)
    {
        var snapshot = DateTime.Now;
        var today = DateOnly.FromDateTime(snapshot);
        var error = PurchasePlanner.Validate(filter, today);
        if (error is not null) throw new ArgumentException(error, nameof(filter));

        await using var connection = await factory.OpenConnectionAsync(cancellationToken);
        // SET TRANSACTION without GLOBAL or SESSION affects only the next transaction, so it must
        // run before BeginTransactionAsync.
        await connection.ExecuteAsync(new CommandDefinition(
            "SET TRANSACTION READ ONLY", cancellationToken: cancellationToken));
        await using var transaction = await connection.BeginTransactionAsync(
            IsolationLevel.RepeatableRead, cancellationToken);
        var companyId = await WarehouseCompanyAsync(connection, transaction, cancellationToken);
        // Without this check, a warehouse of another company would give empty results rather than
        // an error.
        if (filter.WarehouseId is { } warehouseId &&
            await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COUNT(*) FROM sub_unidades WHERE ID=@id AND UNIDADE_ID=@scope",
                new { id = warehouseId, scope = companyId },
                transaction: transaction,
                cancellationToken: cancellationToken)) != 1)
        {
            throw new PurchasePlanningRuleException(
                "O armazém seleccionado não está disponível nesta empresa.");
        }
        // Sales use a half-open range. salesUntil is midnight after filter.To, so the whole To day
        // counts and the next day is excluded. The snapshot caps stock and purchase dates.
        var parameters = new
        {
            scope = companyId,
            warehouse = filter.WarehouseId,
            snapshot,
            salesFrom = filter.From.ToDateTime(TimeOnly.MinValue),
            salesUntil = filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue),
            purchasesFrom = filter.PurchasesFrom.ToDateTime(TimeOnly.MinValue)
        };
        var saleRows = await connection.QueryAsync<SalesRow>(Command(SalesSql));
        var sales = saleRows.Select(row => new PurchaseSales(
            row.ArticleId, row.Currency, row.HasSale, row.Quantity, row.NetValue)).ToArray();
        // All is true on an empty sequence, so having no sales lines at all also returns the empty
        // plan and skips the other three queries.
        if (!filter.IncludeWithoutSales && sales.All(row => !row.HasSale))
        {
            await transaction.CommitAsync(cancellationToken);
            return new PurchasePlan([], [], [], [], today, today.AddDays(filter.ExpiryDays));
        }
        var articleRows = await connection.QueryAsync<ArticleRow>(Command(ArticlesSql));
        var articles = articleRows.Select(row => new PurchasePlanningArticle(
            row.Id, row.Code, row.Description, row.Unit, row.TracksStock, row.TracksExpiry,
            row.Minimum, row.Ideal)).ToArray();
        var stock = (await connection.QueryAsync<PurchaseStockLot>(Command(StockSql))).AsList();
        var offers = (await connection.QueryAsync<PurchaseOffer>(Command(OffersSql))).AsList();
        // Results are buffered, so the transaction can end before planning starts. The check stops
        // the in-memory build if cancellation arrived during the queries.
        await transaction.CommitAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return PurchasePlanner.Build(filter, today, articles, sales, stock, offers);

        // Each query shares the same parameters, transaction, 90-second timeout and buffering.
        CommandDefinition Command(string sql) => new(sql,
            parameters, transaction, 90, flags: CommandFlags.Buffered,
            cancellationToken: cancellationToken);
    }

    // Stock movements and invoice lines both name a warehouse and company. The
    // connection option is stored only as a default and may belong to another
    // company, so every inventory query must derive and apply this exact parent scope.
    private sealed record WarehouseRow(int Id, string Name, string Currency);

    private static async Task<int> WarehouseCompanyAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var companies = await MySqlWarehouseScope.ReadCompanyIdsAsync(connection, transaction, cancellationToken);
        if (companies.Length != 1)
            throw new PurchasePlanningRuleException(
                "Confirme no Administrador a empresa e os armazéns desta ligação.");
        return companies[0];
    }

    private sealed class SalesRow { public int ArticleId { get; init; } public string Currency { get; init; } = ""; public bool HasSale { get; init; } public decimal? Quantity { get; init; } public decimal? NetValue { get; init; } }
    private sealed class ArticleRow { public int Id { get; init; } public string Code { get; init; } = ""; public string Description { get; init; } = ""; public string Unit { get; init; } = ""; public bool TracksStock { get; init; } public bool TracksExpiry { get; init; } public decimal? Minimum { get; init; } public decimal? Ideal { get; init; } }

    /// <summary>
    /// The unit name comes from EMBALAGEM_ID when it is non-zero, else from UnidadeBase. Unset
    /// minimum or ideal stock stays null.
    /// </summary>
    private static readonly string ArticlesSql = $"""
        SELECT p.ID Id,p.CODIGO Code,COALESCE(p.NOME,'') Description,COALESCE(u.NOME,'') Unit,
            COALESCE(p.MOVIMENTA_STOCK,0)<>0 TracksStock,COALESCE(p.CONTROLA_VALIDADE,0)<>0 TracksExpiry,
            CAST(p.STOCK_MIN AS DECIMAL(28,8)) Minimum,CAST(p.STOCK_IDEAL AS DECIMAL(28,8)) Ideal
        FROM produtos p
        LEFT JOIN produtos_embalagem u ON u.ID=COALESCE(NULLIF(p.EMBALAGEM_ID,0),p.UnidadeBase)
        WHERE {EligibleArticles}
        ORDER BY p.NOME,p.CODIGO,p.ID
        """;

    /// <summary>
    /// Totals quantity and net value per article and currency. Returns (NC or Devolucao types) are
    /// negated, but their quantity counts only when the line or type moves stock, else 0. A sale of
    /// 10 units for 50 plus a stock-moving return of 2 units for 10 gives 8 and 40. One line with
    /// unknown base quantity makes the group's Quantity NULL rather than an understated sum.
    /// HasSale needs one non-return line with positive quantity or value.
    /// </summary>
    private static readonly string SalesSql = $"""
        WITH sale_lines AS (
            SELECT p.ID ArticleId,UPPER(TRIM(COALESCE(f.MOEDA_CODIGO,''))) Currency,
                ({BaseQuantity}) BaseQuantity,({RecordedNet}) NetValue,
                COALESCE(t.SAFTInvoiceType,'')='NC' OR COALESCE(t.Devolucao,0)<>0 IsReturn,
                COALESCE(i.MovStock,0)<>0 OR COALESCE(t.Devolucao,0)<>0 ReturnsStock,
                COALESCE(i.QUANT,0)>0 PositiveQuantity
            FROM facturas f JOIN facturas_tipo t ON t.ID=f.TIPO_ID
            JOIN facturas_itens i ON i.FACTURA_ID=f.ID
            JOIN produtos p ON p.CODIGO=i.P_CODIGO
            JOIN sub_unidades w ON w.ID=COALESCE(NULLIF(i.ArmazemID,0),f.SUB_UNIDADE_ID) AND w.UNIDADE_ID=@scope
            WHERE {EligibleArticles} AND {LiveLine}
                AND (@warehouse IS NULL OR w.ID=@warehouse)
                AND f.DATA>=@salesFrom AND f.DATA<@salesUntil
                AND t.SAFTSourceDocuments IN ('SalesInvoices','FE') AND COALESCE(t.SAFTInvoiceType,'')<>'ND'
        ), sale_movements AS (
            SELECT ArticleId,Currency,IsReturn,PositiveQuantity,
                CASE WHEN IsReturn=1 THEN IF(ReturnsStock=1,-ABS(BaseQuantity),0) ELSE BaseQuantity END Quantity,
                IF(IsReturn=1,-ABS(NetValue),NetValue) NetValue
            FROM sale_lines
        )
        SELECT ArticleId,Currency,MAX(IsReturn=0 AND (PositiveQuantity=1 OR COALESCE(NetValue,0)>0)) HasSale,
            CASE WHEN SUM(Quantity IS NULL)=0 THEN CAST(SUM(Quantity) AS DECIMAL(28,8)) END Quantity,
            CASE WHEN SUM(NetValue IS NULL)=0 THEN CAST(SUM(NetValue) AS DECIMAL(28,8)) END NetValue
        FROM sale_movements GROUP BY ArticleId,Currency
        """;

    /// <summary>
    /// Balances are summed per warehouse, lot and colour up to the snapshot, for stock-tracking
    /// articles only. Expiry is set only for a non-empty lot whose movements carry exactly one
    /// distinct date after 1900-01-01.
    /// </summary>
    private static readonly string StockSql = $"""
        SELECT p.ID ArticleId,COALESCE(NULLIF(CONVERT(w.NOME USING utf8mb4),''),CONCAT('Armazém #',w.ID)) Warehouse,
            COALESCE(TRIM(s.NrLOTE),'') Lot,COALESCE(TRIM(s.COR),'') Color,
            CAST(SUM(COALESCE(s.QUANT,0)) AS DECIMAL(28,8)) Balance,
            CASE WHEN MAX(COALESCE(TRIM(s.NrLOTE),'')<>'')=1
                AND COUNT(DISTINCT CASE WHEN s.DATA_VALIDADE>'1900-01-01' THEN DATE(s.DATA_VALIDADE) END)=1
                THEN MIN(CASE WHEN s.DATA_VALIDADE>'1900-01-01' THEN DATE(s.DATA_VALIDADE) END) END ExpiryDate
        FROM produtos_stock s JOIN produtos p ON p.CODIGO=s.P_CODIGO
        JOIN sub_unidades w ON w.ID=s.SUB_UNIDADE_ID AND w.UNIDADE_ID=@scope
        WHERE {EligibleArticles} AND COALESCE(p.MOVIMENTA_STOCK,0)<>0 AND s.MOVIMENTO_ID<>0
            AND (s.DATA IS NULL OR s.DATA<=@snapshot) AND (@warehouse IS NULL OR w.ID=@warehouse)
        GROUP BY p.ID,w.ID,w.NOME,COALESCE(TRIM(s.NrLOTE),''),COALESCE(TRIM(s.COR),'')
        """;

    /// <summary>
    /// Keeps the cheapest positive unit cost per article, supplier and currency. Ties go to the
    /// latest date, then the highest document and line id, so 2.50 and 2.40 keep 2.40. NULLIF turns
    /// a zero base quantity into a null cost, which UnitCost&gt;0 drops. The supplier is
    /// FORNECEDOR_ID when non-zero, else CLIENTE_ID.
    /// </summary>
    private static readonly string OffersSql = $"""
        WITH prices AS (
            SELECT p.ID ArticleId,c.ID SupplierId,COALESCE(NULLIF(CONVERT(c.NOME USING utf8mb4),''),CONCAT('Fornecedor #',c.ID)) Supplier,
                UPPER(TRIM(COALESCE(f.MOEDA_CODIGO,''))) Currency,
                CAST(({RecordedNet})/NULLIF(({BaseQuantity}),0) AS DECIMAL(28,10)) UnitCost,
                f.DATA PurchasedOn,f.ID DocumentId,i.ID LineId
            FROM facturas f JOIN facturas_tipo t ON t.ID=f.TIPO_ID
            JOIN facturas_itens i ON i.FACTURA_ID=f.ID
            JOIN produtos p ON p.CODIGO=i.P_CODIGO
            JOIN clientes c ON c.ID=COALESCE(NULLIF(f.FORNECEDOR_ID,0),f.CLIENTE_ID)
            JOIN sub_unidades w ON w.ID=COALESCE(NULLIF(i.ArmazemID,0),f.SUB_UNIDADE_ID) AND w.UNIDADE_ID=@scope
            WHERE {EligibleArticles} AND {LiveLine} AND f.DATA>=@purchasesFrom AND f.DATA<=@snapshot
                AND t.SAFTSourceDocuments='PurchaseInvoices' AND COALESCE(t.SAFTInvoiceType,'') NOT IN ('NC','ND')
                AND COALESCE(t.Devolucao,0)=0 AND COALESCE(t.QuantidadeNegativa,0)=0
                AND i.QUANT>0 AND i.TOTAL_ITEM>0 AND COALESCE(c.TIPO_FORNECEDOR,0)<>0 AND COALESCE(c.ClienteAnulado,0)=0
        ), ranked AS (
            SELECT prices.*,ROW_NUMBER() OVER(PARTITION BY ArticleId,SupplierId,Currency
                ORDER BY UnitCost,PurchasedOn DESC,DocumentId DESC,LineId DESC) PriceRank
            FROM prices WHERE UnitCost>0 AND Currency<>''
        )
        SELECT ArticleId,SupplierId,Supplier,Currency,UnitCost,PurchasedOn,DocumentId
        FROM ranked WHERE PriceRank=1 ORDER BY Supplier,SupplierId,ArticleId,Currency
        """;

    /// <summary>
    /// These fragments stay const because static initializers run in textual order: a static
    /// readonly fragment declared here would still be null when the SQL fields above are built. All
    /// four queries share this article filter.
    /// </summary>
    private const string EligibleArticles = "p.ID>0 AND TRIM(COALESCE(p.CODIGO,''))<>'' AND COALESCE(p.DESCONTINUADO,0)=0";
    /// <summary>
    /// Converts to the article's base unit: 3 boxes with QuantCaixa 12 give 36. If the line's base
    /// unit differs from the article's unit, or no case matches, the result is NULL.
    /// </summary>
    private const string BaseQuantity = $"""
        CAST(i.QUANT AS DECIMAL(28,8)) * CASE
            WHEN i.UnidadeBaseID>0 AND
                COALESCE(NULLIF(p.EMBALAGEM_ID,0),NULLIF(p.UnidadeBase,0),i.UnidadeBaseID)<>i.UnidadeBaseID THEN NULL
            WHEN i.QuantCaixa>0 THEN CAST(i.QuantCaixa AS DECIMAL(28,8))
            WHEN COALESCE(i.QuantCaixa,0)=0 AND COALESCE(i.UnidadeMovimentoID,0)=COALESCE(i.UnidadeBaseID,0) THEN 1
        END
        """;
    private const string LiveLine = """
        COALESCE(f.ANULADA,0)=0 AND COALESCE(i.DocAnulado,0)=0 AND COALESCE(i.linhaRemovida,0)=0
        AND COALESCE(i.ArtigoPaiID,0)=0
        """;
    private const string MovementWarehouse = "COALESCE(NULLIF(i.ArmazemID,0),f.SUB_UNIDADE_ID)";
    /// <summary>
    /// A missing line discount counts as 0, so 100 less 5 gives 95.
    /// </summary>
    private const string RecordedNet = "CAST(i.TOTAL_ITEM AS DECIMAL(28,10))-COALESCE(CAST(i.DescontoFinanceiroLinha AS DECIMAL(28,10)),0)";
}
