using Dapper;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;

namespace Zenvitor.Tests;

/// <summary>Inventories, adjustment drafts and the inventory cloud, built as the desktop builds them.</summary>
public sealed class StockTests(TestDatabase db) : IClassFixture<TestDatabase>
{
    /// <summary>Three stocked articles in the company's warehouse 1 (stock 10, 0 and -2) and the adjustment document types.</summary>
    private async Task<MySqlInventoryService> InventoriesAsync()
    {
        await using var cn = await db.OpenRootAsync();
        await cn.ExecuteAsync("""
INSERT IGNORE INTO produtos_embalagem(ID,NOME,QuantPorUnidade) VALUES(1,'UN',1);
INSERT IGNORE INTO produtos(ID,CODIGO,NOME,UnidadeBase,MOVIMENTA_STOCK,STOCK_MIN) VALUES(1,'A1','Arroz',1,1,20),(2,'A2','Feijão',1,1,0),(3,'A3','Óleo',1,1,0);
INSERT IGNORE INTO produtos_stock(ID,P_CODIGO,SUB_UNIDADE_ID,QUANT,MOVIMENTO_ID,DATA) VALUES(1,'A1',1,10,1,'2025-01-01'),(2,'A3',1,-2,1,'2025-01-01');
INSERT IGNORE INTO produtos_precos(ID,P_CODIGO,SUB_UNIDADE_ID,DATA,FOB,CIF) VALUES(1,'A1',1,'2025-01-01',5,6),(2,'A2',1,'2025-01-01',3,3),(3,'A3',1,'2025-01-01',7,7);
INSERT IGNORE INTO facturas_tipo(ID,TIPO,DESCRICAO,MOVIMENTO_ID,Inventario,STOCK,contacorrente,Devolucao,NivelAutorizacao) VALUES(90,'AIP','Acerto positivo',-7,1,1,0,0,0),(91,'AIN','Acerto negativo',2,1,1,0,0,0);
INSERT IGNORE INTO facturas_numerador(ID,TIPODOC,ANO,ARMAZEMID,POR_ARMAZEM) VALUES(90,90,@year,0,0),(91,91,@year,0,0);
INSERT IGNORE INTO armazens(id,ARMAZEM) VALUES(1,'Armazém Central');
""", new { year = DateTime.Today.Year });
        // Every permission to the administrator's profile, as the Administrator grants them.
        var admin = await OperatorAdministration.SignInAsync(db.Target, TestDatabase.AdminLogin, TestDatabase.AdminPin);
        var permissions = await admin.ReadPermissionsAsync(1);
        await admin.SaveProfileAsync(permissions, permissions.Profile.Name, permissions.Profile.Description,
            permissions.Assigned.Concat(permissions.Available).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase));
        var identity = await db.SignInAsync();
        return new MySqlInventoryService(db.Connections, true, identity.GetProfileAsync);
    }

    [Fact]
    public async Task Inventory_is_prepared_with_a_stock_filter_counted_previewed_and_closed()
    {
        var service = await InventoriesAsync();
        var prepared = await service.PrepareAsync(new() { Name = "Contagem", WarehouseId = 1, StockFilter = InventoryStockFilter.NonZero, PositiveDocumentTypeId = 90, NegativeDocumentTypeId = 91 });
        Assert.Equal(InventoryResultStatus.Saved, prepared.Status);
        var detail = (await service.GetAsync(prepared.Id!.Value))!;
        Assert.Equal(["A1", "A3"], detail.Lines.Select(l => l.ArticleCode));

        var counts = detail.Lines.Select(l => new InventoryCountEdit(l.Id, l.RowVersion, l.ArticleCode == "A1" ? 8 : 0, null, null)).ToArray();
        var saved = await service.SaveCountsAsync(new(detail.Header.Id, detail.Header.RowVersion, counts, Guid.NewGuid()));
        Assert.True(saved.Status == InventoryResultStatus.Saved, saved.Message);
        var preview = (await service.GetAdjustmentPreviewAsync(detail.Header.Id))!;
        Assert.Equal((2m, 14m), (preview.Positive.Single().Quantity, preview.Positive.Single().Value));
        Assert.Equal((2m, 10m), (preview.Negative.Single().Quantity, preview.Negative.Single().Value));
        var closed = await service.CloseAsync(new(detail.Header.Id, saved.RowVersion!.Value, Guid.NewGuid()));
        Assert.True(closed.Status == InventoryResultStatus.Saved, closed.Message);
        var after = (await service.GetAsync(detail.Header.Id))!;
        Assert.Equal(InventoryState.ClosedPendingAdjustments, after.Header.State);
        Assert.Equal(2, after.AdjustmentLinks.Count);
        var identity = await db.SignInAsync();
        var documents = new MySqlDocumentOperationsService(db.Connections, true, identity.GetProfileAsync);
        var drafts = await new InventoryAdjustmentDraftService(service, documents).CreateAsync(after.Header.Id, after.Header.RowVersion);
        Assert.True(drafts.Status == InventoryResultStatus.Saved, drafts.Message);
    }
}
