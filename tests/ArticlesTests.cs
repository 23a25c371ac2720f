/*
 * Drives the article, stock statement and family operations of MySqlOperationsReader against the
 * test database. Prerequisite rows are seeded through a root connection and results are read back
 * through the reader. InitializeAsync runs before every test, so its inserts use INSERT IGNORE to
 * tolerate rows left by earlier tests. The database is shared across the class, so each test uses
 * its own ids and codes.
 */
using Dapper;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;

namespace Zenvitor.Tests;

/// <summary>
/// Articles, the article statement and families, through MySqlOperationsReader built as 005
/// OperatorConnectionFactory builds it (entity editing allowed, the signed-in administrator).
/// </summary>
public sealed class ArticlesTests(TestDatabase db) : IClassFixture<TestDatabase>, IAsyncLifetime
{
    MySqlOperationsReader reader = null!;

    public async Task InitializeAsync()
    {
        // The reader gets the identity's GetProfileAsync method rather than a profile, so it
        // resolves the operator through that signed-in session.
        reader = new MySqlOperationsReader(db.Connections, true, (await db.SignInAsync()).GetProfileAsync);
        await using var cn = await db.OpenRootAsync();
        // Legacy catalogues and the article rights of the administrator's profile.
        await cn.ExecuteAsync("""
            INSERT IGNORE INTO produtos_tipo (ID,TIPO,COD_Permissao) VALUES (1,'Mercadoria',0);
            INSERT IGNORE INTO impostos (ID,CODIGO,TIPO,DESCRICAO,TAXA) VALUES (1,'IVA14','IVA','IVA 14%',14);
            INSERT IGNORE INTO produtos_embalagem (ID,NOME,QuantPorUnidade) VALUES (1,'UN',1),(2,'CX12',12),(3,'PK6',6);
            INSERT IGNORE INTO navegador_permissoes (ID,UTILIZADOR_PERFIL,CHAVE,MODULO,PERMITE)
                VALUES (9001,1,'Artigo;ART;add','Artigo',-1),(9002,1,'Artigo;ART;edit','Artigo',-1),(9003,1,'Artigo;ART;pvp','Artigo',-1);
            """);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Units 1, 2 and 3 are the seeded UN, CX12 and PK6 packages, holding 1, 12 and 6 per unit.
    /// That is why the stored purchase and sale factors come out as 12 and 6.
    /// </summary>
    static ArticleEditValues Article(string code, string barcode) => new()
    {
        Code = code, Designation = "Água 1,5 L", ArticleTypeId = 1, TaxId = 1, BaseUnitId = 1, WholesaleUnitId = 2, RetailUnitId = 3,
        StockBarcode = barcode, TracksStock = true, PreparationTime = "00:15:00",
        Prices = [new() { PriceListId = 1, CurrencyCode = "AOA", Price1 = 100m, Price2 = 1150m, Price3 = 590m }]
    };

    [Fact]
    public async Task Article_is_created_edited_and_refused_on_a_stale_snapshot_or_a_taken_barcode()
    {
        Assert.True((await reader.GetArticleEditCatalogsAsync()).CanCreate);
        // A null id and a null snapshot create a new article. The result carries the snapshot that
        // later saves must present.
        var created = await reader.SaveArticleAsync(null, null, Article("A001", "5601234567890"));
        Assert.Equal(ArticleSaveStatus.Saved, created.Status);
        var snapshot = created.Snapshot!;
        Assert.Equal(("A001", "00:15:00", 1150m), (snapshot.Values.Code, snapshot.Values.PreparationTime, snapshot.Values.Prices.Single().Price2));
        await using (var cn = await db.OpenRootAsync())
            Assert.Equal((12m, 6m), await cn.QuerySingleAsync<(decimal, decimal)>("SELECT UnidadeCompraF,UnidadeVendaF FROM produtos WHERE ID=@id", new { id = created.Id }));

        // Each save carries a fresh OperationId, and the snapshot passed in is the state this edit
        // was based on.
        var edit = snapshot.Values with { OperationId = Guid.NewGuid(), Designation = "Água 1,5 L (pack)", Prices = [snapshot.Values.Prices[0] with { Price1 = 120m }] };
        var edited = await reader.SaveArticleAsync(created.Id, snapshot, edit);
        Assert.Equal((ArticleSaveStatus.Saved, "Água 1,5 L (pack)", 120m), (edited.Status, edited.Snapshot!.Values.Designation, edited.Snapshot.Values.Prices.Single().Price1));
        // The same operation sent again is recognised, not applied twice.
        var again = await reader.SaveArticleAsync(created.Id, snapshot, edit);
        Assert.Equal((ArticleSaveStatus.Saved, created.Id), (again.Status, again.Id));

        // The first snapshot predates the edit above, so this save is reported as Conflict instead
        // of overwriting the edit.
        var stale = await reader.SaveArticleAsync(created.Id, snapshot, snapshot.Values with { OperationId = Guid.NewGuid(), Designation = "Outra" });
        Assert.Equal(ArticleSaveStatus.Conflict, stale.Status);
        // This barcode differs from A001's only by surrounding spaces and still collides with it,
        // so barcodes are compared after trimming.
        var duplicate = await reader.SaveArticleAsync(null, null, Article("A002", " 5601234567890 "));
        Assert.Equal(ArticleSaveStatus.ValidationFailed, duplicate.Status);
        Assert.Contains("código de barras", duplicate.Message);
    }

    [Fact]
    public async Task Statement_gives_opening_entries_exits_and_closing_in_stock_purchase_and_sale_units()
    {
        await using (var cn = await db.OpenRootAsync())
            await cn.ExecuteAsync("""
                INSERT INTO produtos (ID,CODIGO,NOME,EMBALAGEM_ID,UnidadeCompra,UnidadeCompraF,UnidadeVenda,UnidadeVendaF,MOVIMENTA_STOCK) VALUES (500,'S001','Sumo',1,2,12,3,6,1);
                INSERT INTO facturas_tipo (ID,TIPO,DESCRICAO,STOCK,contacorrente,Devolucao,NivelAutorizacao) VALUES (50,'GE','Guia de entrada',1,0,0,0);
                INSERT INTO navegador_permissoes (UTILIZADOR_PERFIL,CHAVE,MODULO,PERMITE) VALUES (1,'DocTipo;GE;view;DocArtigosStock','DocArtigosStock',-1);
                INSERT INTO facturas (ID,TIPO_ID,NUMERO,SUB_UNIDADE_ID,MOEDA_CODIGO,ANULADA) VALUES (501,50,1,1,'AOA',0),(502,50,2,1,'AOA',0),(503,50,3,1,'AOA',0),(504,50,4,1,'AOA',0);
                INSERT INTO facturas_itens (ID,FACTURA_ID,P_CODIGO,QUANT,QuantCaixa,QuantFormula,TipoMovStk,MovStock,StockActualizado,StkIni,ArmazemID,DataMov) VALUES
                    (601,501,'S001',24,1,1,-1,1,1,1,1,'2024-01-05'),(602,502,'S001',2,1,12,-1,1,1,0,1,'2024-02-10'),
                    (603,503,'S001',6,1,1,1,1,1,0,1,'2024-02-20'),(604,504,'S001',6,1,1,1,1,1,0,1,'2024-03-05');
                INSERT INTO produtos_stock (ID,P_CODIGO,SUB_UNIDADE_ID,QUANT,MOVIMENTO_ID) VALUES (1,'S001',1,36,1);
                """);
        var february = new ArticleMovementFilter { From = new(2024, 2, 1), To = new(2024, 2, 29), PageSize = 50 };
        var stock = await reader.GetArticleMovementsAsync(500, february);
        // Row 601 in January is the opening 24 (TipoMovStk −1 counts as an entry, 1 as an exit).
        // In February, row 602 enters 2 × 12 = 24 and row 603 exits 6, so closing is 24 + 24 − 6 =
        // 42 over 2 rows. The March row is left out. CurrentStock is produtos_stock's 36.
        Assert.Equal((24m, 24m, 6m, 42m, 36m, 2), (stock.OpeningBalance, stock.Entries, stock.Exits, stock.ClosingBalance, stock.CurrentStock, stock.TotalRows));
        var purchase = await reader.GetArticleMovementsAsync(500, february with { Unit = ArticleMovementUnit.Purchase });
        // With the purchase factor of 12, opening is 24 / 12 = 2 and closing is 42 / 12 = 3.5.
        Assert.Equal((2m, 3.5m), (purchase.OpeningBalance, purchase.ClosingBalance));
        var sale = await reader.GetArticleMovementsAsync(500, february with { Unit = ArticleMovementUnit.Sale });
        // With the sale factor of 6, opening is 24 / 6 = 4, closing is 42 / 6 = 7 and current
        // stock is 36 / 6 = 6.
        Assert.Equal((4m, 7m, 6m), (sale.OpeningBalance, sale.ClosingBalance, sale.CurrentStock));
    }

    [Fact]
    public async Task An_article_without_a_type_row_opens_as_an_article_and_a_missing_one_is_not_found()
    {
        await using (var cn = await db.OpenRootAsync())
            await cn.ExecuteAsync("INSERT INTO produtos (ID,CODIGO,NOME,TIPO_ID) VALUES (810,'T001','Sem tipo',NULL),(811,'T002','Tipo apagado',99)");
        // Article 810 has no type, and 811 points at type 99, which has no row; both still open as
        // articles. No product row is inserted for 809, so it is NotFound.
        Assert.Equal((FinancialRubricKind.Article, FinancialRubricKind.Article, FinancialRubricKind.NotFound),
            (await reader.GetRubricKindAsync(810), await reader.GetRubricKindAsync(811), await reader.GetRubricKindAsync(809)));
    }

    [Fact]
    public async Task Families_are_created_renamed_and_deleted_only_when_empty()
    {
        var family = await reader.SaveFamilyAsync(null, null, "Bebidas", "");
        var subfamily = await reader.SaveFamilyAsync(null, family.Id, "Águas", "");
        Assert.True(subfamily.IsSubfamily);
        var entry = (await reader.GetFamilyDetailsAsync(family, 0)).Entry;
        // The rename passes the entry read back from the details as the record being edited.
        await reader.SaveFamilyAsync(entry, null, "Bebidas frias", "Frio");
        var renamed = await reader.GetFamilyDetailsAsync(family, 0);
        Assert.Equal(("Bebidas frias", 1), (renamed.Entry.Name, renamed.Subfamilies));

        await using (var cn = await db.OpenRootAsync())
            await cn.ExecuteAsync("INSERT INTO produtos (ID,CODIGO,NOME,GRUPO_ID) VALUES (700,'F001','Água',@id)", new { id = family.Id });
        await reader.DeleteFamilyAsync((await reader.GetFamilyDetailsAsync(subfamily, 0)).Entry);
        // The subfamily holds no articles and is deleted. The family is refused because article
        // 700 was placed in it, even though its subfamily is already gone.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => reader.DeleteFamilyAsync(renamed.Entry));
        Assert.Contains("artigos", refused.Message);
        Assert.Equal([], (await reader.GetFamilyCatalogAsync()).Subfamilies.Where(s => s.Id == subfamily.Id));
    }
}
