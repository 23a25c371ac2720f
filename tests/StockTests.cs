/*
 * Runs the stock, asset, expense and purchase-planning services against a real MySQL database that
 * StockDatabase fills once and, through the class fixture, shares with every test in StockTests,
 * so tests see each other's writes. The inventory test counts, closes and turns differences into
 * adjustment drafts. The cloud test, run only where CloudFactAttribute finds its environment,
 * publishes an inventory through a child process in a network namespace and merges a count edited
 * on the remote side. The other tests check assets, expenses and planning figures worked from the
 * fixture's rows.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Dapper;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Migration.Core;

namespace Zenvitor.Tests;

/// <summary>
/// A company with three stocked articles in warehouse 1 (A1 stock 10, minimum 20, ideal 30; A2 none;
/// A3 -2), inventory adjustment types AIP/AIN with series, an expense type DSP with the rubric
/// RUB-AGUA, a tax, an owner entity, and this month's sales of A1, A2 and A3 for 700, 200 and 100.
/// The administrator's profile gets every permission, as the Administrator grants them.
/// </summary>
public sealed class StockDatabase : IAsyncLifetime
{
    /// <summary>
    /// Created with the fixture; its InitializeAsync builds the database this class then fills.
    /// </summary>
    public TestDatabase Db { get; } = new();

    public async Task InitializeAsync()
    {
        await Db.InitializeAsync();
        // One batch inserts the fixture rows; @today puts the sale in the current month and @year
        // gives types 90 and 91 numbering rows for this year. A1 is priced FOB 5 and A3 FOB 7, the
        // prices the inventory figures below work from.
        await using (var cn = await Db.OpenRootAsync())
            await cn.ExecuteAsync("""
INSERT INTO produtos_embalagem(ID,NOME,QuantPorUnidade) VALUES(1,'UN',1),(2,'CX',12);
UPDATE sub_unidades SET OrigemStock=1 WHERE ID=1;
INSERT INTO produtos_tipo(ID,TIPO,COD_Permissao) VALUES(1,'Mercadoria',0),(5,'Despesa',1);
INSERT INTO produtos(ID,CODIGO,NOME,TIPO_ID,UnidadeBase,MOVIMENTA_STOCK,STOCK_MIN,STOCK_IDEAL,NivelAutorizacao) VALUES(1,'A1','Arroz',1,1,1,20,30,0),(2,'A2','Feijão',1,1,1,0,0,0),(3,'A3','Óleo',1,1,1,0,0,0),(20,'RUB-AGUA','Água',5,1,0,0,0,0),(4,'A4','Sumo',1,2,0,0,0,0);
INSERT INTO produtos_stock(ID,P_CODIGO,SUB_UNIDADE_ID,QUANT,MOVIMENTO_ID,DATA) VALUES(1,'A1',1,10,1,'2025-01-01'),(2,'A3',1,-2,1,'2025-01-01');
INSERT INTO produtos_precos(ID,P_CODIGO,SUB_UNIDADE_ID,DATA,FOB,CIF,PVP_UNBase) VALUES(1,'A1',1,'2025-01-01',5,6,NULL),(2,'A2',1,'2025-01-01',3,3,NULL),(3,'A3',1,'2025-01-01',7,7,NULL),(4,'A4',1,'2025-01-01',1,1,2);
INSERT INTO facturas_tipo(ID,TIPO,DESCRICAO,MOVIMENTO_ID,Inventario,STOCK,contacorrente,Devolucao,NivelAutorizacao,COD_Permissao,DocLiquidacao,FINANCEIRO_TIPO_ID) VALUES
  (90,'AIP','Acerto positivo',-7,1,1,0,0,0,0,0,0),(91,'AIN','Acerto negativo',2,1,1,0,0,0,0,0,0),(95,'DSP','Despesa',0,0,0,0,0,0,1,0,-1);
INSERT INTO facturas_tipo(ID,TIPO,DESCRICAO,SAFTSourceDocuments,SAFTInvoiceType) VALUES(1,'FT','Factura','SalesInvoices','FT');
INSERT INTO facturas(ID,TIPO_ID,DATA,SUB_UNIDADE_ID,MOEDA_CODIGO,ANULADA) VALUES(1,1,@today,1,'AOA',0);
INSERT INTO facturas_itens(ID,FACTURA_ID,P_CODIGO,QUANT,QuantCaixa,TOTAL_ITEM,ArmazemID) VALUES(1,1,'A1',7,1,700,1),(2,1,'A2',2,1,200,1),(3,1,'A3',1,1,100,1);
INSERT INTO facturas_numerador(ID,TIPODOC,ANO,ARMAZEMID,POR_ARMAZEM) VALUES(90,90,@year,0,0),(91,91,@year,0,0);
INSERT INTO facturas_iva_isencao(ID,Codigo,Taxa,Motivo) VALUES(1,'NOR',14,'IVA 14 %');
INSERT INTO clientes(ID,CODIGO,NOME,NIF,ClienteAnulado) VALUES(10,'C10','Transportes Lda','5000000010',0);
INSERT INTO navegador(CODIGO,CHAVE,NOME,MODULO,PAI) VALUES('TD','TesourariaDespesas','Despesas','Tesouraria','Tesouraria');
""", new { year = DateTime.Today.Year, today = DateTime.Today });
        // Signs in with the fixture's administrator credentials and reads profile 1.
        var admin = await OperatorAdministration.SignInAsync(Db.Target, TestDatabase.AdminLogin, TestDatabase.AdminPin);
        var permissions = await admin.ReadPermissionsAsync(1);
        // The profile keeps its name and description, and its key set becomes the union of
        // assigned and available permissions, compared without case.
        await admin.SaveProfileAsync(permissions, permissions.Profile.Name, permissions.Profile.Description,
            permissions.Assigned.Concat(permissions.Available).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    public Task DisposeAsync() => Db.DisposeAsync();
}

/// <summary>Inventories and the cloud, adjustment drafts, assets, expenses and purchase planning, built as the desktop builds them.</summary>
public sealed class StockTests(StockDatabase data) : IClassFixture<StockDatabase>
{
    private readonly TestDatabase db = data.Db;

    /// <summary>
    /// A new service per call, bound to the connections and the signed-in operator's profile
    /// lookup, with true as the editing expense service also passes.
    /// </summary>
    private async Task<MySqlInventoryService> InventoriesAsync() =>
        new(db.Connections, true, (await db.SignInAsync()).GetProfileAsync);

    [Fact]
    public async Task Inventory_is_prepared_with_a_stock_filter_counted_previewed_closed_and_turned_into_adjustment_drafts()
    {
        var service = await InventoriesAsync();
        // NonZero keeps A1 (10) and A3 (-2) and drops A2, which has no stock row; 90 and 91 are
        // the AIP and AIN adjustment types.
        var prepared = await service.PrepareAsync(new() { Name = "Contagem", WarehouseId = 1, StockFilter = InventoryStockFilter.NonZero, PositiveDocumentTypeId = 90, NegativeDocumentTypeId = 91 });
        Assert.Equal(InventoryResultStatus.Saved, prepared.Status);
        var detail = (await service.GetAsync(prepared.Id!.Value))!;
        Assert.Equal(["A1", "A3"], detail.Lines.Select(l => l.ArticleCode));

        // A1 is counted 8 against 10, a difference of −2; A3 is counted 0 against −2, a difference
        // of +2.
        var counts = detail.Lines.Select(l => new InventoryCountEdit(l.Id, l.RowVersion, l.ArticleCode == "A1" ? 8 : 0, null, null)).ToArray();
        var saved = await service.SaveCountsAsync(new(detail.Header.Id, detail.Header.RowVersion, counts, Guid.NewGuid()));
        Assert.True(saved.Status == InventoryResultStatus.Saved, saved.Message);
        var preview = (await service.GetAdjustmentPreviewAsync(detail.Header.Id))!;
        // Positive: A3's 2 at 7 gives 14. Negative: A1's 2 at 5 gives 10, A1's FOB price rather
        // than its CIF of 6.
        Assert.Equal((2m, 14m), (preview.Positive.Single().Quantity, preview.Positive.Single().Value));
        Assert.Equal((2m, 10m), (preview.Negative.Single().Quantity, preview.Negative.Single().Value));
        var identity = await db.SignInAsync();
        var drafts = new InventoryAdjustmentDraftService(service, new MySqlDocumentOperationsService(db.Connections, true, identity.GetProfileAsync));
        // Drafts are refused while the inventory is still open.
        Assert.Equal(InventoryResultStatus.ValidationFailed, (await drafts.CreateAsync(detail.Header.Id, saved.RowVersion!.Value)).Status);
        // Closing takes the row version returned by the count save, not the one read at first.
        var closed = await service.CloseAsync(new(detail.Header.Id, saved.RowVersion!.Value, Guid.NewGuid()));
        Assert.True(closed.Status == InventoryResultStatus.Saved, closed.Message);
        var after = (await service.GetAsync(detail.Header.Id))!;
        Assert.Equal(InventoryState.ClosedPendingAdjustments, after.Header.State);
        // Closing records two adjustment links, matching the one positive and one negative preview
        // line.
        Assert.Equal(2, after.AdjustmentLinks.Count);
        // Drafts are now made against the closed header's row version, and each created draft ID
        // fills one link's DraftDocumentId.
        var created = await drafts.CreateAsync(after.Header.Id, after.Header.RowVersion);
        Assert.True(created.Status == InventoryResultStatus.Saved, created.Message);
        Assert.Equal(created.DraftIds.Order(), (await service.GetAsync(detail.Header.Id))!.AdjustmentLinks.Select(l => l.DraftDocumentId!.Value).Order());

        // A4 is counted in boxes of 12 and priced per unit: a box is valued at 12 × 2.
        var boxed = await service.PrepareAsync(new() { Name = "PVP", WarehouseId = 1, Valuation = InventoryValuation.SellingPrice, StockArticlesOnly = false, ArticleIds = [4] });
        // StockArticlesOnly was off because A4 does not move stock, and ArticleIds picked it
        // alone.
        Assert.True(boxed.Status == InventoryResultStatus.Saved, boxed.Message);
        Assert.Equal(24m, (await service.GetAsync(boxed.Id!.Value))!.Lines.Single().ValuationPrice);
    }

    /// <summary>
    /// The cloud database is a second database with the ERP model (inventarios, inventario_linhas),
    /// reached through the stand-in (stubs/InventoryCloudStandIn), run inside the test host's network
    /// namespace that tools/test.sh makes, on that host's address with a certificate of its own CA;
    /// it reaches the tests' server by its Unix socket. A cloud user with a password reads and writes it.
    /// </summary>
    [CloudFact]
    public async Task Inventory_is_published_to_the_cloud_and_its_remote_count_read_back_and_applied()
    {
        // Positive stock only, so the inventory has the single line A1 (10).
        var inventories = await InventoriesAsync();
        var prepared = await inventories.PrepareAsync(new() { Name = "Cloud", WarehouseId = 1, StockFilter = InventoryStockFilter.Positive });
        // The cloud database sits beside the test database with the suffix _cloud and gets the ERP
        // model.
        var cloudDb = db.Target with { Database = db.Target.Database + "_cloud" };
        await new AccessMySqlMigrationService().InitializeNewDatabaseAsync(cloudDb, null);
        // A random MySQL user, its password and the API key, each taken from a fresh GUID.
        var (user, password, key) = ("zc" + Guid.NewGuid().ToString("N")[..12], Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        await using var root = await db.OpenRootAsync();
        // The user gets rights on the cloud database alone and is dropped in the finally block.
        await root.ExecuteAsync($"CREATE USER '{user}'@'%' IDENTIFIED BY '{password}'; GRANT ALL ON `{cloudDb.Database}`.* TO '{user}'@'%'");
        // An empty temporary file whose path goes to the child as --ca; the test loads it as the
        // CA certificate after the first output line, so the child must have written it by then.
        var caFile = Path.GetTempFileName();
        // Runs the process through ip netns exec inside the test host's namespace, with standard
        // output redirected to read its endpoint.
        using var standIn = Process.Start(new ProcessStartInfo("ip", ["netns", "exec", CloudFactAttribute.Namespace!, "dotnet", Path.Combine(AppContext.BaseDirectory, "Zenvitor.Stubs.InventoryCloudStandIn.dll"),
            "--address", CloudFactAttribute.Host!, "--mysql", CloudFactAttribute.MySqlSocket!, "--database", cloudDb.Database, "--user", user, "--password", password, "--company", "EMP-1", "--api-key", key, "--ca", caFile])
            { RedirectStandardOutput = true, RedirectStandardInput = true })!;
        try
        {
            // The first output line is a JSON object with DiscoveryEndpoint, DatabaseHost and
            // DatabasePort; if output ends first, {} is parsed and GetProperty throws.
            var endpoint = JsonDocument.Parse(await standIn.StandardOutput.ReadLineAsync() ?? "{}").RootElement;
            var host = endpoint.GetProperty("DatabaseHost").GetString()!;
            // The API host and the only allowed database host are both the host the child
            // reported.
            var settings = new InventoryCloudSettings { DiscoveryEndpoint = endpoint.GetProperty("DiscoveryEndpoint").GetString()!, ExpectedApiHost = host,
                CompanyPublicId = "EMP-1", CompanyTaxId = TestDatabase.TaxNumber, ApiKeyHeaderName = "X-Api-Key", ApiKeySecretReference = "cloud",
                AllowedDatabaseHosts = [host], SslCa = caFile, DatabasePort = endpoint.GetProperty("DatabasePort").GetUInt32() };
            // The desktop's transport trusts the machine's CAs; here the client trusts the stand-in's CA.
            var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, SslOptions = { CertificateChainPolicy = new()
                { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck, CustomTrustStore = { X509CertificateLoader.LoadCertificateFromFile(caFile) } } } });
            // The transport gets these settings and resolves the secret reference cloud to the
            // generated key; any other reference yields null.
            var cloud = new MySqlInventoryCloudService(inventories, new LegacyInventoryCloudTransport(_ => Task.FromResult<InventoryCloudSettings?>(settings),
                (reference, _) => Task.FromResult<string?>(reference == "cloud" ? key : null), http));
            Assert.True((await cloud.GetStatusAsync()).Configured);

            // Export takes the prepared row version and a fresh operation ID.
            var exported = await cloud.ExportAsync(prepared.Id!.Value, prepared.RowVersion!.Value, Guid.NewGuid());
            Assert.True(exported.Status == InventoryResultStatus.Saved, exported.Message);
            // Acting as the remote side, every cloud line is set to a count of 9 and marked
            // counted.
            await using (var remote = await new AdministrationConnection(cloudDb).OpenAsync())
                await remote.ExecuteAsync("UPDATE inventario_linhas SET contagem=9,contado=1");
            // The preview must allow merging; its warnings become the failure message.
            var preview = await cloud.PreviewImportAsync(prepared.Id.Value);
            Assert.True(preview.CanMerge, string.Join(" ", preview.Warnings));
            var merged = await cloud.MergeAsync(preview, Guid.NewGuid());
            Assert.True(merged.Status == InventoryResultStatus.Saved, merged.Message);
            var line = (await inventories.GetAsync(prepared.Id.Value))!.Lines.Single();
            // A1 counted 9 against 10 gives −1, valued at its price 5 as −5.
            Assert.Equal(("A1", 9m, -1m, -5m), (line.ArticleCode, line.CountedQuantity, line.Difference, line.DifferenceValue));
        }
        finally
        {
            // Runs even on failure: stop the child, delete the CA file, then drop the user and the
            // cloud database over the root connection.
            standIn.Kill();
            File.Delete(caFile);
            await root.ExecuteAsync($"DROP USER '{user}'@'%'; DROP DATABASE `{cloudDb.Database}`");
        }
    }

    [Fact]
    public async Task Asset_is_created_with_its_owner_and_takes_meter_readings_and_a_maintenance()
    {
        var assets = new MySqlAssetService(db.Connections, true);
        // The owner search finds client 10 by the text Transp.
        Assert.Equal("Transportes Lda", (await assets.GetOwnersAsync("Transp")).Single().Name);
        var saved = await assets.SaveAssetAsync(new() { Code = "V-01", Name = "Carrinha", Registration = "LD-12-34-AB", OwnerEntityId = 10 }, null);
        Assert.True(saved.Status == AssetSaveStatus.Saved, saved.Message);
        var id = saved.Id!.Value;
        var at = DateTime.Today.AddHours(8);
        Assert.Equal(AssetSaveStatus.Saved, (await assets.AddMeterReadingAsync(id, new() { Kind = AssetMeterKind.Kilometres, OccurredAt = at, Value = 1000 })).Status);
        // A later reading of 900 is below the 1000 already recorded and is rejected, so the
        // current reading stays 1000.
        var lower = await assets.AddMeterReadingAsync(id, new() { Kind = AssetMeterKind.Kilometres, OccurredAt = at.AddHours(1), Value = 900 });
        Assert.Equal(AssetSaveStatus.ValidationFailed, lower.Status);
        // The maintenance sets the next due point at 11000 km, which the asset reads back.
        var maintenance = await assets.AddMaintenanceAsync(id, new() { OccurredAt = at.AddHours(2), Subject = "Revisão", Note = "Óleo e filtros", NextDueKilometres = 11000 });
        Assert.True(maintenance.Status == AssetSaveStatus.Saved, maintenance.Message);
        var asset = (await assets.GetAssetAsync(id))!;
        Assert.Equal(("Transportes Lda", 1000m, 11000m), (asset.OwnerName, asset.CurrentKilometres, asset.NextDueKilometres));
    }

    [Fact]
    public async Task Expenses_are_configured_previewed_saved_with_an_attachment_listed_and_cancelled()
    {
        var expenses = new MySqlExpenseService(db.Connections, true, (await db.SignInAsync()).GetProfileAsync);
        var catalog = await expenses.GetExpenseCatalogAsync();
        // Only DSP appears among the expense document types, though the fixture also defines AIP,
        // AIN and FT.
        Assert.Equal(["DSP"], catalog.DocumentTypes.Select(t => t.Code));
        // Points the configuration at type 95 and rubric RUB-AGUA; this first save yields version
        // 1, checked below.
        var configured = await expenses.SaveExpenseConfigurationAsync(catalog.Configuration with { DocumentTypeId = 95, RubricCode = "RUB-AGUA" }, null, Guid.NewGuid());
        Assert.True(configured.Status == ExpenseSaveStatus.Saved, configured.Message);
        Assert.Equal(("RUB-AGUA", 1L), ((await expenses.GetExpenseCatalogAsync()).Configuration.RubricCode, configured.Version!.Value));

        var pdf = "%PDF-1.4 factura"u8.ToArray();
        var draft = new ExpenseDraft { DocumentTypeId = 95, SourceDocumentNumber = "FT 1/2025", SupplierName = "Águas Lda", SupplierTaxId = "5000000099",
            WarehouseId = 1, CurrencyCode = "AOA", WithholdingAmount = 5,
            Lines = [new() { RubricCode = "RUB-AGUA", Description = "Água", TaxDefinitionId = 1, NetAmount = 100, TaxAmount = 14, TotalAmount = 114 }],
            Attachment = new() { FileName = "ft.pdf", MediaType = "application/pdf", Content = pdf } };
        var preview = await expenses.PreviewExpenseAsync(draft);
        Assert.Empty(preview.Errors);
        // Total 100 + 14 = 114; payable subtracts the withholding of 5, giving 109.
        Assert.Equal((114m, 109m), (preview.TotalAmount, preview.PayableAmount));
        var saved = await expenses.SaveExpenseAsync(null, null, draft);
        Assert.True(saved.Status == ExpenseSaveStatus.Saved, saved.Message);
        // The attachment bytes come back unchanged by the saved ID.
        Assert.Equal(pdf, await expenses.GetExpenseAttachmentAsync(saved.Id!.Value));
        Assert.Equal("Águas Lda", (await expenses.GetExpensesAsync(new())).Rows.Single().Supplier);

        // Cancelling takes the saved version and a reason; the expense then leaves the default
        // list but still reads as Cancelled by its internal key.
        var cancelled = await expenses.CancelExpenseAsync(saved.Id.Value, saved.Version!.Value, "Duplicada", Guid.NewGuid());
        Assert.True(cancelled.Status == ExpenseSaveStatus.Saved, cancelled.Message);
        Assert.Empty((await expenses.GetExpensesAsync(new())).Rows);
        Assert.Equal("Cancelled", (await expenses.GetExpenseAsync(ExpenseKey.Internal(saved.Id.Value)))!.State);

        // A connection without editing saves no expense and no configuration.
        var readOnly = new MySqlExpenseService(db.Connections, false, (await db.SignInAsync()).GetProfileAsync);
        // The draft is sent with a new OperationId, distinct from the one already saved.
        Assert.Equal(ExpenseSaveStatus.NotAuthorized, (await readOnly.SaveExpenseAsync(null, null, draft with { OperationId = Guid.NewGuid() })).Status);
        Assert.Equal(ExpenseSaveStatus.NotAuthorized, (await readOnly.SaveExpenseConfigurationAsync(catalog.Configuration, 1, Guid.NewGuid())).Status);
    }

    [Fact]
    public async Task Purchase_planning_suggests_by_each_replenishment_rule_with_abc_classes()
    {
        var planning = new MySqlPurchasePlanningService(db.Connections);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Builds a plan from the first of this month to today under the given rule; every other
        // argument stays the same across rules.
        async Task<PurchasePlan> Plan(ReplenishmentRule rule) =>
            await planning.BuildAsync(new(new(today.Year, today.Month, 1), today, today.AddYears(-1), 1, rule, 30, false, false));
        var minimum = await Plan(ReplenishmentRule.Minimum);
        // Items sorted by code are A1, A2, A3. Minimum: A1 20 − 10 = 10, A2 with minimum 0 gives
        // 0, A3 0 − (−2) = 2.
        Assert.Equal([10m, 0m, 2m], minimum.Items.OrderBy(i => i.Code).Select(i => i.Suggested));
        // Sales of 700, 200 and 100 out of 1000 put A1 and A2 in class A and A3 in class B.
        Assert.Equal([PurchaseAbcClass.A, PurchaseAbcClass.A, PurchaseAbcClass.B], minimum.Abc.OrderBy(i => i.Code).Select(i => i.Class));
        // Ideal: A1 30 − 10 = 20, A2 0, A3 0 − (−2) = 2.
        Assert.Equal([20m, 0m, 2m], (await Plan(ReplenishmentRule.Ideal)).Items.OrderBy(i => i.Code).Select(i => i.Suggested));
        // Sales coverage matches quantity sold less stock, floored at zero: A1 7 − 10 gives 0, A2
        // 2 − 0 = 2, A3 1 − (−2) = 3.
        Assert.Equal([0m, 2m, 3m], (await Plan(ReplenishmentRule.SalesCoverage)).Items.OrderBy(i => i.Code).Select(i => i.Suggested));
    }
}

/// <summary>Runs only where tools/test.sh made the cloud's test host (a network namespace) and named the MySQL socket.</summary>
public sealed class CloudFactAttribute : FactAttribute
{
    /// <summary>
    /// Read once per process from the environment variables tools/test.sh sets.
    /// </summary>
    public static readonly string? Namespace = Environment.GetEnvironmentVariable("ZENVITOR_TEST_CLOUD_NETNS"),
        Host = Environment.GetEnvironmentVariable("ZENVITOR_TEST_CLOUD_HOST"), MySqlSocket = Environment.GetEnvironmentVariable("ZENVITOR_TEST_MYSQL_SOCKET");

    public CloudFactAttribute()
    {
        // Any missing value sets Skip, which makes xUnit skip every test marked with this
        // attribute.
        if (string.IsNullOrEmpty(Namespace) || string.IsNullOrEmpty(Host) || string.IsNullOrEmpty(MySqlSocket))
            Skip = "No cloud test host: tools/test.sh makes it (a network namespace, as root with iproute2) and sets ZENVITOR_TEST_CLOUD_NETNS, ZENVITOR_TEST_CLOUD_HOST and ZENVITOR_TEST_MYSQL_SOCKET.";
    }
}
