/*
 * Manages stock-count inventories stored in MySQL through Dapper, all tied to one company unit:
 * catalog and list reads, loading one inventory with its lines and adjustment links, preparing a
 * dated stock snapshot, saving counts, closing a count and previewing adjustments. Every write
 * runs through Mutate, which checks the operator, takes a named lock per operation id, opens a
 * repeatable-read transaction and resolves the scope. It replays an already recorded operation id,
 * or else runs the write body and records operation and audit rows. It confirms the operator again
 * before commit. Write bodies lock the inventory header FOR UPDATE and compare row versions, so a
 * stale client gets a conflict and nothing is written. Snapshot turns base-unit quantities,
 * factors and prices from the catalog into stock-unit values and keeps the originals on each line.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>
/// Public reads need only a connection factory; writes also need editing enabled and an operator
/// provider, which CanEdit combines.
/// </summary>
public sealed class MySqlInventoryService : IInventoryService
{
    /// <summary>
    /// Callers append a WHERE clause that uses the alias i. The three correlated subqueries count
    /// all lines, count counted lines and sum difference_value for each inventory. COALESCE turns
    /// the NULL that SUM gives for no lines, or for only NULL values, into 0.
    /// </summary>
    private const string HeaderSql = """
SELECT i.id Id,i.code Code,i.name Name,i.warehouse_id WarehouseId,i.warehouse_name Warehouse,i.snapshot_at SnapshotAt,
i.state State,i.row_version RowVersion,(SELECT COUNT(*) FROM zenvitor_inventory_lines l WHERE l.inventory_id=i.id) `Lines`,
(SELECT COUNT(*) FROM zenvitor_inventory_lines l WHERE l.inventory_id=i.id AND l.is_counted=1) CountedLines,
COALESCE((SELECT SUM(l.difference_value) FROM zenvitor_inventory_lines l WHERE l.inventory_id=i.id),0) DifferenceValue
FROM zenvitor_inventories i
""";
    /// <summary>
    /// Shared by GetAsync and SaveCountsAsync, which append their own WHERE, ORDER BY or FOR
    /// UPDATE. Nullable prices read as 0, so HasValuationPrice comes from valuation_price IS NOT
    /// NULL, which keeps a stored zero price apart from a missing one.
    /// </summary>
    internal const string LineSql = """
SELECT id Id,article_id ArticleId,article_code ArticleCode,description Description,barcode Barcode,lot Lot,color Color,
stock_unit StockUnit,wholesale_unit WholesaleUnit,retail_unit RetailUnit,wholesale_factor WholesaleFactor,retail_factor RetailFactor,
stock_base_factor StockBaseFactor,wholesale_base_factor WholesaleBaseFactor,retail_base_factor RetailBaseFactor,base_snapshot_quantity BaseSnapshotQuantity,
snapshot_quantity SnapshotQuantity,COALESCE(average_cost,0) AverageCost,COALESCE(last_cost,0) LastCost,COALESCE(selling_price,0) SellingPrice,
COALESCE(valuation_price,0) ValuationPrice,valuation_price IS NOT NULL HasValuationPrice,stock_count StockCount,wholesale_count WholesaleCount,
retail_count RetailCount,counted_quantity CountedQuantity,difference_quantity Difference,difference_value DifferenceValue,
is_counted IsCounted,tracks_stock TracksStock,row_version RowVersion,note Note FROM zenvitor_inventory_lines
""";

    /// <summary>
    /// Set only through the constructor; false blocks every write even when an operator provider
    /// exists.
    /// </summary>
    private readonly bool editingEnabled;
    /// <summary>
    /// Called on every Actor check, so the operator is fetched again each time rather than cached.
    /// </summary>
    private readonly Func<CancellationToken, Task<OperatorProfile?>>? operatorProvider;
    /// <summary>
    /// Preferred company unit; Scope uses it only when it appears among the units read from the
    /// database.
    /// </summary>
    private readonly int? companyUnitId;

    public MySqlInventoryService(IDbConnectionFactory factory, bool editingEnabled = false,
        Func<CancellationToken, Task<OperatorProfile?>>? operatorProvider = null, int? companyUnitId = null)
    { Factory = factory; this.editingEnabled = editingEnabled; this.operatorProvider = operatorProvider; this.companyUnitId = companyUnitId; }
    /// <summary>
    /// Both conditions are needed; Mutate returns NotAuthorized before opening any connection when
    /// this is false.
    /// </summary>
    public bool CanEdit => editingEnabled && operatorProvider is not null;
    internal IDbConnectionFactory Factory { get; }
    /// <summary>
    /// When CanEdit is false, no provider call is made and the null profile fails the check. An Id
    /// of zero or less, or a blank Login, also throws the authorization exception that Mutate maps
    /// to NotAuthorized.
    /// </summary>
    internal async Task<OperatorProfile> Actor(CancellationToken token)
    {
        var operatorProfile = CanEdit ? await operatorProvider!(token) : null;
        if (operatorProfile is not { Id: > 0 } || string.IsNullOrWhiteSpace(operatorProfile.Login)) throw new InventoryAuthorizationException();
        return operatorProfile;
    }

    /// <summary>
    /// Fetches the operator again and requires the same Id and a Login equal apart from case.
    /// Mutate calls this after all writes and before commit, so a session that changed meanwhile
    /// aborts the uncommitted transaction.
    /// </summary>
    internal async Task ConfirmActor(OperatorProfile original, CancellationToken token)
    {
        var current = await Actor(token);
        if (current.Id != original.Id || !current.Login.Equals(original.Login, StringComparison.OrdinalIgnoreCase)) throw new InventoryAuthorizationException();
    }

    /// <summary>
    /// Resolution order: the configured unit when it is in the list, else the only unit, else an
    /// error. Example: ids [3,7] with companyUnitId 7 gives 7; ids [3] with companyUnitId 9 gives
    /// 3; ids [3,7] with no configured unit throws the several-companies message.
    /// </summary>
    internal async Task<int> Scope(DbConnection cn, DbTransaction? tx, CancellationToken token)
    {
        var ids = await MySqlWarehouseScope.ReadCompanyIdsAsync(cn, tx, token);
        if (companyUnitId is > 0 && ids.Contains(companyUnitId.Value)) return companyUnitId.Value;
        if (ids.Length == 1) return ids[0];
        if (ids.Length == 0) throw new InventoryRuleException("Esta base ainda não tem uma empresa com armazém configurado. Defina-os no Administrador antes de abrir inventários.");
        throw new InventoryRuleException("O Administrador deve definir o contexto da empresa antes de abrir inventários numa base com várias empresas.");
    }

    /// <summary>
    /// Sends all six SELECTs in one round trip. Warehouses are filtered by the resolved scope, and
    /// an empty warehouse name falls back to a numbered label.
    /// </summary>
    public async Task<InventoryCatalog> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        await using var cn = await Factory.OpenConnectionAsync(cancellationToken);
        var scope = await Scope(cn, null, cancellationToken);
        const string sql = """
SELECT ID Id,COALESCE(NULLIF(CONVERT(NOME USING utf8mb4),''),CONCAT('Armazém #',ID)) Name,NULL ParentId FROM sub_unidades WHERE ID>0 AND UNIDADE_ID=@scope ORDER BY NOME,ID;
SELECT ID Id,COALESCE(CONVERT(NOME USING utf8mb4),'') Name,NULL ParentId FROM produtos_grupos WHERE ID<>0 ORDER BY NOME,ID;
SELECT ID Id,COALESCE(CONVERT(NOME USING utf8mb4),'') Name,GRUPO_ID ParentId FROM produtos_sub_grupos WHERE ID<>0 ORDER BY NOME,ID;
SELECT ID Id,COALESCE(CONVERT(NOME USING utf8mb4),'') Name,NULL ParentId FROM produtos_categorias WHERE ID<>0 ORDER BY NOME,ID;
SELECT ID Id,COALESCE(CONVERT(TIPO USING utf8mb4),'') Name,NULL ParentId FROM produtos_tipo WHERE ID<>0 ORDER BY TIPO,ID;
SELECT ID Id,COALESCE(CONVERT(DESCRICAO USING utf8mb4),CONVERT(TIPO USING utf8mb4),'') Name,MOVIMENTO_ID MovementId FROM facturas_tipo WHERE Inventario<>0 AND MOVIMENTO_ID IN(-7,2) ORDER BY DESCRICAO,ID;
""";
        // The ReadAsync calls below must stay in the same order as the statements in the batch,
        // because each call consumes the next result set.
        using var result = await cn.QueryMultipleAsync(Cmd(sql, new { scope }, null, cancellationToken));
        var warehouses = (await result.ReadAsync<InventoryOption>()).AsList();
        var families = (await result.ReadAsync<InventoryOption>()).AsList();
        var sub = (await result.ReadAsync<InventoryOption>()).AsList();
        var categories = (await result.ReadAsync<InventoryOption>()).AsList();
        var types = (await result.ReadAsync<InventoryOption>()).AsList();
        var docs = (await result.ReadAsync<InventoryDocumentType>()).AsList();
        // Document types whose movement is -7 become the positive list and those with 2 the
        // negative list, the same pairing ValidateTypes enforces. The ABC flag is fixed at false.
        return new InventoryCatalog(warehouses, families, sub, categories, types,
            docs.Where(d => d.MovementId == -7).ToArray(), docs.Where(d => d.MovementId == 2).ToArray(), false,
            "A classificação ABC não está disponível nesta origem.");
    }

    /// <summary>
    /// Searches over 160 characters are rejected before connecting. A blank search sets the empty
    /// flag, which bypasses both LIKE tests. Otherwise the pattern from SearchPattern is matched
    /// against name or code with '!' as the escape character. Results come newest id first, capped
    /// at 200.
    /// </summary>
    public async Task<IReadOnlyList<InventoryListEntry>> ListAsync(string search = "", CancellationToken cancellationToken = default)
    {
        if (search.Length > 160) throw new ArgumentException("Pesquisa demasiado longa.", nameof(search));
        await using var cn = await Factory.OpenConnectionAsync(cancellationToken);
        var scope = await Scope(cn, null, cancellationToken);
        var rows = await cn.QueryAsync<InventoryListEntry>(Cmd(HeaderSql +
            " WHERE i.company_unit_id=@scope AND(@empty=1 OR i.name LIKE @search ESCAPE '!' OR i.code LIKE @search ESCAPE '!') ORDER BY i.id DESC LIMIT 200",
            new { scope, empty = string.IsNullOrWhiteSpace(search), search = MySqlOperationsReader.SearchPattern(search) }, null, cancellationToken));
        return rows.AsList();
    }

    public async Task<InventoryDetail?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        // Non-positive ids return null without opening a connection.
        if (id <= 0) return null;
        await using var cn = await Factory.OpenConnectionAsync(cancellationToken);
        // A repeatable-read transaction lets the header, lines and adjustment links come from one
        // consistent view. It is committed after reading, and nothing is written.
        await using var tx = await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken);
        var scope = await Scope(cn, tx, cancellationToken);
        var header = await cn.QuerySingleOrDefaultAsync<InventoryListEntry>(Cmd(
            HeaderSql + " WHERE i.id=@id AND i.company_unit_id=@scope", new { id, scope }, tx, cancellationToken));
        // An inventory of another company unit returns null just like a missing id.
        if (header is null) return null;
        // Reads the header fields that HeaderSql lacks, including preparation_json. The scope
        // needs no new check because the query above already matched the id inside it.
        var h = await cn.QuerySingleAsync<Header>(Cmd("SELECT id Id,company_unit_id CompanyUnitId,company_tax_id CompanyTaxId,currency_code Currency,snapshot_sha256 SnapshotSha256,valuation_kind Valuation,counting_unit CountingUnit,note Note,preparation_json PreparationJson,positive_type_id PositiveDocumentTypeId,negative_type_id NegativeDocumentTypeId,state State,row_version RowVersion FROM zenvitor_inventories WHERE id=@id", new { id }, tx, cancellationToken));
        var lines = await cn.QueryAsync<InventoryLine>(Cmd(LineSql + " WHERE inventory_id=@id ORDER BY line_number", new { id }, tx, cancellationToken));
        var links = await cn.QueryAsync<InventoryAdjustmentLink>(Cmd("""
SELECT id Id,is_positive Positive,state State,draft_document_id DraftDocumentId,legacy_document_id LegacyDocumentId,CASE WHEN draft_document_id IS NULL THEN 'Rascunho pendente' ELSE CONCAT('Rascunho #',draft_document_id) END Label FROM zenvitor_inventory_adjustments WHERE inventory_id=@id ORDER BY is_positive DESC
""", new { id }, tx, cancellationToken));
        // Reads SnapshotSources from the JSON that PrepareAsync stores as {Request,
        // SnapshotSources}. Each value is taken only when it has the expected JSON kind, so
        // missing or mistyped entries leave null or an empty policy. A null physicalWarehouse
        // selects the older-snapshot notice; priceWarehouse holds PriceListId.
        int? physicalWarehouse = null, priceWarehouse = null; var policy = "";
        using (var sources = JsonDocument.Parse(h.PreparationJson))
        {
            var root = sources.RootElement;
            if (root.TryGetProperty("SnapshotSources", out var rememberedSources) && rememberedSources.ValueKind==JsonValueKind.Object)
            {
                if (rememberedSources.TryGetProperty("StockWarehouseId", out var value) && value.ValueKind==JsonValueKind.Number && value.TryGetInt32(out var parsed)) physicalWarehouse=parsed;
                if (rememberedSources.TryGetProperty("PriceListId", out value) && value.ValueKind==JsonValueKind.Number && value.TryGetInt32(out parsed)) priceWarehouse=parsed;
                if (rememberedSources.TryGetProperty("Policy", out value) && value.ValueKind==JsonValueKind.String) policy=value.GetString() ?? "";
            }
        }
        await tx.CommitAsync(cancellationToken);
        return new InventoryDetail { Header = header, Valuation = h.Valuation, CountingUnit = h.CountingUnit, CompanyTaxId = h.CompanyTaxId,
            Currency = h.Currency, SnapshotSha256 = h.SnapshotSha256, PhysicalStockWarehouseId = physicalWarehouse, PriceListId = priceWarehouse, SourcePolicy=policy,
            SourceNotice = physicalWarehouse is null
                ? "Snapshot anterior à separação entre stock físico e origem de preço; os valores e o cabeçalho históricos foram preservados."
                : $"Stock e custos: armazém físico {physicalWarehouse}; PVP sem impostos: origem {(priceWarehouse is null ? "por configurar" : priceWarehouse.Value.ToString())} (PVP_UNBase).",
            Note = h.Note, PositiveDocumentTypeId = h.PositiveDocumentTypeId, NegativeDocumentTypeId = h.NegativeDocumentTypeId, Lines = lines.AsList(), AdjustmentLinks = links.AsList() };
    }

    /// <summary>
    /// Validation failures return early without the database. The preparation hash becomes the
    /// payload hash for operation replay, and the null inventory id means Mutate locks no header
    /// first.
    /// </summary>
    public async Task<InventoryResult> PrepareAsync(InventoryPreparation preparation, CancellationToken cancellationToken = default)
    {
        var validation = InventoryPolicy.Validate(preparation);
        if (validation is not null) return Invalid(validation);
        return await Mutate("prepare", preparation.OperationId, InventoryPolicy.Sha(preparation), null, async (cn, tx, actor, scope) =>
        {
            const string warehouseSql = """
SELECT s.ID Id,s.NOME Name,s.UNIDADE_ID CompanyUnitId,s.OrigemStock PriceOriginId,
COALESCE(NULLIF(CONVERT(u.NIF USING utf8mb4),''),'') CompanyTaxId,COALESCE(NULLIF(CONVERT(s.MOEDA_CODIGO USING utf8mb4),''),CONVERT(u.MOEDA_CODIGO USING utf8mb4),'') Currency
FROM sub_unidades s JOIN unidades u ON u.ID=s.UNIDADE_ID WHERE s.ID=@id AND s.UNIDADE_ID=@scope
""";
            var warehouse = await cn.QuerySingleOrDefaultAsync<Warehouse>(Cmd(warehouseSql, new { id = preparation.WarehouseId, scope }, tx, cancellationToken))
                ?? throw new InventoryRuleException("Armazém não disponível nesta empresa.");
            // A price origin of zero or less is treated as missing.
            if (warehouse.PriceOriginId is null or <=0) warehouse.PriceOriginId=null;
            // Selling-price valuation needs a real price origin. The warehouse id is not used in
            // its place.
            if (preparation.Valuation==InventoryValuation.SellingPrice && warehouse.PriceOriginId is null)
                throw new InventoryRuleException("O armazém não tem origem de preços válida (OrigemStock). Configure-a no Administrador antes de valorizar por PVP; não foi usado o ID do armazém como alternativa.");
            // Checks the document types before the snapshot query so that a bad type fails early.
            await ValidateTypes(cn, tx, preparation.PositiveDocumentTypeId, preparation.NegativeDocumentTypeId, cancellationToken);
            var at = InventoryPolicy.SnapshotTime(preparation.SnapshotAt);
            // Any rule exception from here on leaves the transaction uncommitted, so no header or
            // line is written.
            var lines = await Snapshot(cn, tx, preparation, warehouse, at, cancellationToken);
            if (lines.Count == 0) throw new InventoryRuleException("Os filtros não seleccionaram artigos para inventariar.");
            // These sources are stored in preparation_json and also fed into the snapshot hash.
            // GetAsync later reads StockWarehouseId, PriceListId and Policy back from them.
            var sources=new { Policy="physical-stock-price-origin-v3", StockWarehouseId=warehouse.Id, CostWarehouseId=warehouse.Id, PriceListId=warehouse.PriceOriginId, SellingPriceField="PVP_UNBase", CompanyUnitId=scope };
            var sourcesJson=JsonSerializer.Serialize(new { Request=preparation, SnapshotSources=sources });
            var hash = InventoryPolicy.Snapshot(warehouse.Id, at, lines, sources);
            // Four random bytes give an 8-character uppercase hex code; it is not checked for
            // uniqueness here.
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            // The header starts at state 0 and row_version 1. LAST_INSERT_ID in the same command
            // returns the new id to ExecuteScalarAsync.
            const string headerSql = "INSERT INTO zenvitor_inventories(code,name,company_unit_id,company_tax_id,currency_code,warehouse_id,warehouse_name,stock_origin_id,\n" +
                "snapshot_at,snapshot_sha256,valuation_kind,counting_unit,state,row_version,positive_type_id,negative_type_id,note,preparation_json,created_by_id,created_by_login,created_at_utc,updated_at_utc)\nVALUES(@code,@name,@scope,@tax,@currency,@warehouse,@warehouseName,@origin,@at,@hash,@valuation,@unit,0,1,@positive,@negative,@note,@preparation,@actorId,@actorLogin,UTC_TIMESTAMP(6),UTC_TIMESTAMP(6));SELECT LAST_INSERT_ID();";
            var id = await cn.ExecuteScalarAsync<long>(Cmd(headerSql, new
            {
                code, name = preparation.Name.Trim(), scope, tax = warehouse.CompanyTaxId, currency = warehouse.Currency, warehouse = warehouse.Id, warehouseName = warehouse.Name, origin = warehouse.Id, at, hash,
                valuation = preparation.Valuation, unit = preparation.CountingUnit, positive = preparation.PositiveDocumentTypeId, negative = preparation.NegativeDocumentTypeId, note = preparation.Note, preparation=sourcesJson, actorId = actor.Id, actorLogin = actor.Login
            }, tx, cancellationToken));
            // Line numbers run from 1 in snapshot order (code, lot, colour, id), and GetAsync
            // reads lines back in that order.
            var number = 0;
            foreach (var line in lines)
            {
                const string lineSql = "INSERT INTO zenvitor_inventory_lines(inventory_id,line_number,article_id,article_code,description,barcode,lot,color,stock_unit,wholesale_unit,retail_unit,\n" +
                    "wholesale_factor,retail_factor,stock_base_factor,wholesale_base_factor,retail_base_factor,base_snapshot_quantity,snapshot_quantity,average_cost,last_cost,selling_price,valuation_price,tracks_stock)\nVALUES(@id,@number,@ArticleId,@ArticleCode,@Description,@Barcode,@Lot,@Color,@StockUnit,@WholesaleUnit,@RetailUnit,@WholesaleFactor,@RetailFactor,\n@StockBaseFactor,@WholesaleBaseFactor,@RetailBaseFactor,@BaseSnapshotQuantity,@SnapshotQuantity,@AverageCost,@LastCost,@SellingPrice,@price,@TracksStock)";
                await cn.ExecuteAsync(Cmd(lineSql, new
                {
                    id, number = ++number, line.ArticleId, line.ArticleCode, line.Description, line.Barcode, line.Lot, line.Color, line.StockUnit, line.WholesaleUnit, line.RetailUnit,
                    line.WholesaleFactor, line.RetailFactor, line.StockBaseFactor, line.WholesaleBaseFactor, line.RetailBaseFactor, line.BaseSnapshotQuantity, line.SnapshotQuantity, line.AverageCost, line.LastCost, line.SellingPrice,
                    price = line.HasValuationPrice ? line.ValuationPrice : (decimal?)null, line.TracksStock
                }, tx, cancellationToken));
            }
            // Version 1 matches the inserted row_version. There is no Before state for a new
            // inventory.
            return new Mutation(id, 1, null, new { code, warehouse.Id, SnapshotSha256 = hash, Lines = lines.Count, preparation.Valuation, preparation.CountingUnit });
        }, cancellationToken);
    }

    /// <summary>
    /// The header is locked and its version compared. Each line is then locked and compared with
    /// its own version. A mismatch on any line throws a conflict and rolls back the whole
    /// transaction, so a save is never partial.
    /// </summary>
    public async Task<InventoryResult> SaveCountsAsync(InventoryCountsCommand command, CancellationToken cancellationToken = default)
    {
        var validation = InventoryPolicy.Validate(command);
        if (validation is not null) return Invalid(validation);
        return await Mutate("count", command.OperationId, InventoryPolicy.Sha(command), command.InventoryId, async (cn, tx, actor, scope) =>
        {
            var header = await Lock(cn, tx, command.InventoryId, scope, cancellationToken);
            RequireCounting(header, command.OriginalVersion);
            var old = new List<InventoryLine>();
            var changed = new List<object>();
            foreach (var edit in command.Lines)
            {
                const string oldSql = LineSql + " WHERE id=@id AND inventory_id=@inventory FOR UPDATE";
                // The inventory_id filter rejects a line id that belongs to another inventory,
                // even one that exists.
                var line = await cn.QuerySingleOrDefaultAsync<InventoryLine>(Cmd(oldSql, new { id = edit.LineId, inventory = command.InventoryId }, tx, cancellationToken))
                    ?? throw new InventoryRuleException("Uma linha não pertence a este inventário.");
                if (line.RowVersion != edit.OriginalVersion) throw new InventoryConflictException();
                old.Add(line);
                // When all three counts are null, the update clears quantity, difference and value
                // and sets is_counted to 0, returning the line to uncounted.
                var present = edit.StockCount is not null || edit.WholesaleCount is not null || edit.RetailCount is not null;
                var quantity = present ? InventoryPolicy.Normalize(edit, line) : (decimal?)null;
                // Example: a snapshot of 2.5 and a normalized quantity of 3 give a difference of
                // 0.5. Its value comes from InventoryPolicy.Value only when the line has a
                // valuation price; otherwise the value stays NULL.
                var difference = quantity is null ? (decimal?)null : quantity.Value - line.SnapshotQuantity;
                var value = line.HasValuationPrice && difference is not null ? InventoryPolicy.Value(difference.Value, line.ValuationPrice) : (decimal?)null;
                // Each updated line's row_version goes up by one, and the counting operator and
                // time are stamped on it.
                const string updateSql = "UPDATE zenvitor_inventory_lines SET stock_count=@StockCount,wholesale_count=@WholesaleCount,retail_count=@RetailCount,\n" +
                    "counted_quantity=@quantity,difference_quantity=@difference,difference_value=@value,is_counted=@counted,row_version=row_version+1,\nnote=@Note,counted_by_id=@actorId,counted_at_utc=UTC_TIMESTAMP(6) WHERE id=@LineId AND inventory_id=@inventory";
                await cn.ExecuteAsync(Cmd(updateSql, new { edit.StockCount, edit.WholesaleCount, edit.RetailCount, quantity, difference, value, counted = present, edit.Note, actorId = actor.Id, edit.LineId, inventory = command.InventoryId }, tx, cancellationToken));
                // old holds the locked line states for the audit before_json, and changed holds
                // the new values for after_json.
                changed.Add(new { edit.LineId, edit.StockCount, edit.WholesaleCount, edit.RetailCount, quantity, difference, value, edit.Note });
            }
            // The header version goes up once per save, whatever the number of lines, even with
            // none. Because the header is locked, header.RowVersion + 1 is the version stored.
            await cn.ExecuteAsync(Cmd("UPDATE zenvitor_inventories SET row_version=row_version+1,updated_at_utc=UTC_TIMESTAMP(6) WHERE id=@id", new { id = command.InventoryId }, tx, cancellationToken));
            return new Mutation(command.InventoryId, header.RowVersion + 1, old, changed);
        }, cancellationToken);
    }

    /// <summary>
    /// Basic validation is done inline here, since close carries no lines.
    /// </summary>
    public async Task<InventoryResult> CloseAsync(InventoryCloseCommand command, CancellationToken cancellationToken = default)
    {
        if (command.InventoryId <= 0 || command.OriginalVersion <= 0 || command.OperationId == Guid.Empty) return Invalid("Pedido de encerramento inválido.");
        return await Mutate("close", command.OperationId, InventoryPolicy.Sha(command), command.InventoryId, async (cn, tx, actor, scope) =>
        {
            var header = await Lock(cn, tx, command.InventoryId, scope, cancellationToken);
            RequireCounting(header, command.OriginalVersion);
            // Every line must be counted first; a missing stock has to be counted as zero
            // explicitly.
            var remaining = await cn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM zenvitor_inventory_lines WHERE inventory_id=@id AND is_counted=0", new { id = command.InventoryId }, tx, cancellationToken));
            if (remaining > 0) throw new InventoryRuleException("Existem linhas por contar. Registe zero explicitamente quando não há existências físicas.");
            // Yields 1 for positive and 0 for negative differences; zero differences are skipped,
            // so there are at most two values. Example: differences +2, -1 and 0 give {1,0}, so
            // two adjustment rows and ClosedPendingAdjustments; all zero gives none and
            // ClosedNoDifferences.
            var directions = (await cn.QueryAsync<int>(Cmd("SELECT DISTINCT CASE WHEN difference_quantity>0 THEN 1 ELSE 0 END FROM zenvitor_inventory_lines WHERE inventory_id=@id AND difference_quantity<>0", new { id = command.InventoryId }, tx, cancellationToken))).ToArray();
            foreach (var positive in directions)
                await cn.ExecuteAsync(Cmd("INSERT INTO zenvitor_inventory_adjustments(inventory_id,is_positive,source_sha256,document_type_id,created_at_utc) VALUES(@id,@positive,@hash,@type,UTC_TIMESTAMP(6))",
                    new { id = command.InventoryId, positive = positive == 1, hash = header.SnapshotSha256, type = positive == 1 ? header.PositiveDocumentTypeId : header.NegativeDocumentTypeId }, tx, cancellationToken));
            var state = directions.Length == 0 ? InventoryState.ClosedNoDifferences : InventoryState.ClosedPendingAdjustments;
            await cn.ExecuteAsync(Cmd("UPDATE zenvitor_inventories SET state=@state,row_version=row_version+1,closed_at_utc=UTC_TIMESTAMP(6),updated_at_utc=UTC_TIMESTAMP(6) WHERE id=@id",
                new { state, id = command.InventoryId }, tx, cancellationToken));
            // Close writes only the inventory and adjustment tables. StockChanged false reports
            // that stock itself was not touched.
            return new Mutation(command.InventoryId, header.RowVersion + 1, new { header.State }, new { State = state, PendingAdjustments = directions.Length, StockChanged = false });
        }, cancellationToken);
    }

    /// <summary>
    /// Reuses GetAsync, so scope filtering and the consistent read apply, and a missing inventory
    /// returns null. Nothing is written.
    /// </summary>
    public async Task<InventoryAdjustmentPreview?> GetAdjustmentPreviewAsync(long id, CancellationToken cancellationToken = default)
    {
        var detail = await GetAsync(id, cancellationToken);
        if (detail is null) return null;
        var counted = detail.Lines.Where(l => l.IsCounted && l.Difference != 0).ToArray();
        // These checks guarantee that ToAdjustmentLine only receives lines with non-null Difference and
        // DifferenceValue.
        if (counted.Any(l => !l.HasValuationPrice)) throw new InventoryRuleException("Não é possível valorizar os acertos: há linhas sem preço de valorização no snapshot.");
        if (counted.Any(l => !l.TracksStock)) throw new InventoryRuleException("Há artigos sem controlo de stock; reveja o âmbito antes de preparar acertos.");
        // Positive differences go to the first array and negative ones to the second.
        // ToAdjustmentLine takes absolute values, so a difference of -1.5 valued at -3 appears as
        // 1.5 and 3.
        return new InventoryAdjustmentPreview(id, detail.Header.Code, detail.Header.WarehouseId, detail.Header.Warehouse, detail.Currency, detail.Header.RowVersion,
            counted.Where(l => l.Difference > 0).Select(ToAdjustmentLine).ToArray(), counted.Where(l => l.Difference < 0).Select(ToAdjustmentLine).ToArray(),
            detail.PositiveDocumentTypeId, detail.NegativeDocumentTypeId, detail.SnapshotSha256,
            "Pré-visualização de acertos. Não emite documentos nem altera stock.");
    }

    /// <summary>
    /// The order of steps matters. The named lock comes first, then the transaction and scope, then
    /// the inventory lock, the replay check, the body, and the operation and audit rows. The
    /// operator check and the commit come last.
    /// </summary>
    internal async Task<InventoryResult> Mutate(string action, Guid operation, string hash, long? inventory,
        Func<DbConnection, DbTransaction, OperatorProfile, int, Task<Mutation>> body, CancellationToken token)
    {
        // Checked before any connection is opened.
        if (!CanEdit) return new InventoryResult(InventoryResultStatus.NotAuthorized, "A contagem exige um operador autenticado e autorização do Administrador.");
        // Maps exceptions to results: authorization gives NotAuthorized, conflict gives Conflict,
        // rule and overflow give ValidationFailed, and DbException gives Unavailable. Other
        // exceptions propagate. Whichever applies, the uncommitted transaction is rolled back when
        // it is disposed.
        try
        {
        var actor = await Actor(token);
        await using var cn = await Factory.OpenConnectionAsync(token);
        // The lock name uses the operation GUID as 32 hex digits. GET_LOCK waits up to 10 seconds,
        // and any result other than 1 returns Conflict. Concurrent retries of one operation id
        // across connections are therefore serialized.
        var lockName = "zenvitor_inventory_op_" + operation.ToString("N");
        if (await cn.ExecuteScalarAsync<int>(Cmd("SELECT GET_LOCK(@name,10)", new { name = lockName }, null, token)) != 1)
            return new InventoryResult(InventoryResultStatus.Conflict, "Esta operação já está em processamento. Tente novamente.");
        try
        {
            // The transaction is declared inside the inner try, so it is disposed, and rolled back
            // if not committed, before the finally block releases the named lock.
            await using var tx = await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead, token);
            var scope = await Scope(cn, tx, token);
            // Locking the inventory header before the replay check serializes all operations on
            // one inventory and rejects an id outside the scope.
            if (inventory is not null) await Lock(cn, tx, inventory.Value, scope, token);
            const string existingSql = "SELECT inventory_id Id,payload_sha256 Hash,action_kind Action,result_version Version FROM zenvitor_inventory_operations WHERE operation_id=@id";
            // A recorded operation id with the same hash and action returns its earlier id and
            // version without running the body again. A different hash or action is rejected.
            // Locking the stored inventory also checks that it is in the current scope.
            var existing = await cn.QuerySingleOrDefaultAsync<ExistingOperation>(Cmd(existingSql, new { id = operation.ToString() }, tx, token));
            if (existing is not null)
            {
                await Lock(cn, tx, existing.Id, scope, token);
                if (existing.Hash != hash || existing.Action != action) throw new InventoryRuleException("O identificador da operação já foi usado para outro conteúdo.");
                return new InventoryResult(InventoryResultStatus.Saved, "Operação já registada.", existing.Id, existing.Version);
            }
            var mutation = await body(cn, tx, actor, scope);
            // Both inserts run in the same transaction as the body, so they commit or roll back
            // with its changes. CURRENT_USER() records the database account, alongside the OS
            // identity and the machine name.
            const string operationSql = "INSERT INTO zenvitor_inventory_operations(operation_id,action_kind,inventory_id,payload_sha256,result_version,recorded_at_utc) VALUES(@operation,@action,@id,@hash,@version,UTC_TIMESTAMP(6));\n" +
                "INSERT INTO zenvitor_inventory_audit(inventory_id,operation_id,action_kind,operator_id,operator_login,actor_windows,terminal,database_principal,before_json,after_json,recorded_at_utc)\n" +
                "VALUES(@id,@operation,@action,@actorId,@actorLogin,@windows,@terminal,CURRENT_USER(),@before,@after,UTC_TIMESTAMP(6));";
            await cn.ExecuteAsync(Cmd(operationSql, new
            {
                operation = operation.ToString(), action, id = mutation.Id, hash, version = mutation.Version, actorId = actor.Id, actorLogin = actor.Login,
                windows = Environment.UserDomainName + "\\" + Environment.UserName, terminal = Environment.MachineName,
                before = mutation.Before is null ? null : JsonSerializer.Serialize(mutation.Before),
                after = JsonSerializer.Serialize(mutation.After)
            }, tx, token));
            // The operator is checked again after all writes. A changed session throws before
            // commit, so everything rolls back.
            await ConfirmActor(actor, token);
            token.ThrowIfCancellationRequested();
            // Cancellation is checked just before this commit, and the commit itself gets
            // CancellationToken.None. The RELEASE_LOCK in finally also runs without a token and
            // ignores DbException, so a failed release does not replace the result.
            await tx.CommitAsync(CancellationToken.None);
            return new InventoryResult(InventoryResultStatus.Saved, action == "close" ? "Contagem encerrada e preservada. O stock não foi alterado. Consulte os acertos pendentes e gere os rascunhos quando existirem diferenças." : "Inventário guardado.", mutation.Id, mutation.Version);
        }
        finally { try { await cn.ExecuteScalarAsync<object?>(Cmd("SELECT RELEASE_LOCK(@name)", new { name = lockName }, null, CancellationToken.None)); } catch (DbException) {} }
        }
        catch (InventoryAuthorizationException) { return new InventoryResult(InventoryResultStatus.NotAuthorized, "A sessão do operador já não está válida. Entre novamente."); }
        catch (InventoryConflictException) { return new InventoryResult(InventoryResultStatus.Conflict, "O inventário ou uma linha foi alterado por outro posto. Actualize antes de guardar."); }
        catch (InventoryRuleException ex) { return Invalid(ex.Message); }
        catch (OverflowException) { return Invalid("Um valor excede a precisão permitida no inventário."); }
        catch (DbException) { return new InventoryResult(InventoryResultStatus.Unavailable, "Não foi possível guardar o inventário. Confirme os acessos e as migrations no Administrador. Não repita com outro identificador de operação."); }
    }

    /// <summary>
    /// Every command in this class uses a 120-second timeout and, where given, the caller's
    /// transaction.
    /// </summary>
    internal static CommandDefinition Cmd(string sql, object? p, DbTransaction? tx, CancellationToken token)
        => new(sql, p, transaction: tx, commandTimeout: 120, cancellationToken: token);
    internal static InventoryResult Invalid(string text) => new(InventoryResultStatus.ValidationFailed, text);

    /// <summary>
    /// FOR UPDATE holds the header row lock until the transaction ends. The scope filter makes
    /// another company's inventory look missing. PreparationJson is not selected, so it keeps its
    /// "{}" default.
    /// </summary>
    internal static async Task<Header> Lock(DbConnection cn, DbTransaction? tx, long id, int scope, CancellationToken token)
        => await cn.QuerySingleOrDefaultAsync<Header>(Cmd("SELECT id Id,company_unit_id CompanyUnitId,company_tax_id CompanyTaxId,currency_code Currency,snapshot_sha256 SnapshotSha256,valuation_kind Valuation,counting_unit CountingUnit,note Note,positive_type_id PositiveDocumentTypeId,negative_type_id NegativeDocumentTypeId,state State,row_version RowVersion FROM zenvitor_inventories WHERE id=@id AND company_unit_id=@scope FOR UPDATE", new { id, scope }, tx, token))
            ?? throw new InventoryRuleException("Inventário não disponível nesta empresa.");
    /// <summary>
    /// The version is checked before the state, so a stale client gets Conflict even when the
    /// inventory is closed.
    /// </summary>
    internal static void RequireCounting(Header header, long version)
    {
        if (header.RowVersion != version) throw new InventoryConflictException();
        if (header.State != InventoryState.Counting) throw new InventoryRuleException("Uma contagem encerrada é imutável.");
    }
    /// <summary>
    /// The positive type must have movement -7 and the negative type movement 2, and both must be
    /// flagged Inventario. A null type is skipped, and anything other than exactly one matching row
    /// is rejected.
    /// </summary>
    private static async Task ValidateTypes(DbConnection cn,DbTransaction tx,int? positive,int? negative,CancellationToken token)
    {
        foreach ((int? id,var movement) in new[]{(positive,-7),(negative,2)})
        if (id is not null && await cn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM facturas_tipo WHERE ID=@id AND MOVIMENTO_ID=@movement AND Inventario<>0",new{id,movement},tx,token))!=1)
            throw new InventoryRuleException("O tipo de documento não é um acerto de inventário válido para este sentido.");
    }

    /// <summary>
    /// The subfamily is checked against the family only when both are given. A source document must
    /// exist and not be annulled.
    /// </summary>
    private static async Task<List<InventoryLine>> Snapshot(DbConnection cn, DbTransaction tx, InventoryPreparation p, Warehouse warehouse, DateTime at, CancellationToken token)
    {
        if (p.SubfamilyId is not null && p.FamilyId is not null && await cn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM produtos_sub_grupos WHERE ID=@sub AND GRUPO_ID=@family", new { sub = p.SubfamilyId, family = p.FamilyId }, tx, token)) != 1)
            throw new InventoryRuleException("A subfamília não pertence à família seleccionada.");
        if (p.SourceDocumentId is not null && await cn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM facturas WHERE ID=@id AND COALESCE(ANULADA,0)=0", new { id = p.SourceDocumentId }, tx, token)) != 1)
            throw new InventoryRuleException("O documento de origem não está disponível.");
        // The stock CTE sums movements up to @at per article, lot and colour, with NULL lot and
        // colour read as ''. skus adds lot and colour keys from price rows in the warehouse and in
        // the price origin, so priced articles with no movements appear with quantity 0. An
        // article with no key gets one row with empty lot and colour. Costs come from the latest
        // warehouse price row and the selling price from the latest price-origin row, ordered by
        // DATA then ID. A wholesale or retail factor of 0 comes out when the unit differs from the
        // base unit and no explicit factor exists. The stockFilter values 1 to 5 select nonzero,
        // positive, negative, below STOCK_MIN and below STOCK_IDEAL.
        const string sql = """
WITH stock AS (
    SELECT P_CODIGO,COALESCE(NrLOTE,'') lot,COALESCE(COR,'') color,SUM(CAST(QUANT AS DECIMAL(30,10))) quantity
    FROM produtos_stock WHERE SUB_UNIDADE_ID=@warehouse AND MOVIMENTO_ID<>0 AND (DATA IS NULL OR DATA<=@at)
    GROUP BY P_CODIGO,COALESCE(NrLOTE,''),COALESCE(COR,'')
), skus AS (
    SELECT P_CODIGO,lot,color FROM stock
    UNION SELECT P_CODIGO,COALESCE(PVPNrLOTE,''),COALESCE(PVPCOR,'') FROM produtos_precos
    WHERE SUB_UNIDADE_ID=@warehouse AND (DATA IS NULL OR DATA<=@at)
    UNION SELECT P_CODIGO,COALESCE(PVPNrLOTE,''),COALESCE(PVPCOR,'') FROM produtos_precos
    WHERE SUB_UNIDADE_ID=@priceOrigin AND (DATA IS NULL OR DATA<=@at)
)
SELECT p.ID ArticleId,p.CODIGO ArticleCode,COALESCE(p.NOME,'') Description,
    COALESCE(NULLIF(p.CodigoBarrasStock,''),p.EAN,'') Barcode,COALESCE(k.lot,'') Lot,COALESCE(k.color,'') Color,
    COALESCE(ub.NOME,'') StockUnit,COALESCE(ug.NOME,ub.NOME,'') WholesaleUnit,COALESCE(ur.NOME,ub.NOME,'') RetailUnit,
    CASE WHEN COALESCE(ub.QuantPorUnidade,0)=0 THEN 1 ELSE CAST(ub.QuantPorUnidade AS DECIMAL(30,10)) END StockFactor,
    CASE WHEN COALESCE(p.UnidadeCompraF,0)<>0 THEN CAST(p.UnidadeCompraF AS DECIMAL(30,10)) WHEN COALESCE(p.UnidadeCompra,0) IN(0,COALESCE(NULLIF(p.EMBALAGEM_ID,0),p.UnidadeBase)) THEN CASE WHEN COALESCE(ub.QuantPorUnidade,0)=0 THEN 1 ELSE CAST(ub.QuantPorUnidade AS DECIMAL(30,10)) END ELSE 0 END WholesaleFactor,
    CASE WHEN COALESCE(p.UnidadeVendaF,0)<>0 THEN CAST(p.UnidadeVendaF AS DECIMAL(30,10)) WHEN COALESCE(p.UnidadeVenda,0) IN(0,COALESCE(NULLIF(p.EMBALAGEM_ID,0),p.UnidadeBase)) THEN CASE WHEN COALESCE(ub.QuantPorUnidade,0)=0 THEN 1 ELSE CAST(ub.QuantPorUnidade AS DECIMAL(30,10)) END ELSE 0 END RetailFactor,
    COALESCE(s.quantity,0) SnapshotQuantity,CAST(pr.FOB AS DECIMAL(30,10)) AverageCost,CAST(pr.CIF AS DECIMAL(30,10)) LastCost,CAST(pv.PVP_UNBase AS DECIMAL(30,10)) SellingPrice,
    COALESCE(p.MOVIMENTA_STOCK,0)<>0 TracksStock
FROM produtos p LEFT JOIN skus k ON k.P_CODIGO=p.CODIGO
LEFT JOIN stock s ON s.P_CODIGO=p.CODIGO AND s.lot=COALESCE(k.lot,'') AND s.color=COALESCE(k.color,'')
LEFT JOIN produtos_embalagem ub ON ub.ID=COALESCE(NULLIF(p.EMBALAGEM_ID,0),p.UnidadeBase)
LEFT JOIN produtos_embalagem ug ON ug.ID=p.UnidadeCompra
LEFT JOIN produtos_embalagem ur ON ur.ID=p.UnidadeVenda
LEFT JOIN produtos_precos pr ON pr.ID=(SELECT pp.ID FROM produtos_precos pp WHERE pp.P_CODIGO=p.CODIGO AND pp.SUB_UNIDADE_ID=@warehouse
    AND COALESCE(pp.PVPNrLOTE,'')=COALESCE(k.lot,'') AND COALESCE(pp.PVPCOR,'')=COALESCE(k.color,'') AND (pp.DATA IS NULL OR pp.DATA<=@at)
    ORDER BY pp.DATA DESC,pp.ID DESC LIMIT 1)
LEFT JOIN produtos_precos pv ON pv.ID=(SELECT pp.ID FROM produtos_precos pp WHERE pp.P_CODIGO=p.CODIGO AND pp.SUB_UNIDADE_ID=@priceOrigin
    AND COALESCE(pp.PVPNrLOTE,'')=COALESCE(k.lot,'') AND COALESCE(pp.PVPCOR,'')=COALESCE(k.color,'') AND (pp.DATA IS NULL OR pp.DATA<=@at)
    ORDER BY pp.DATA DESC,pp.ID DESC LIMIT 1)
WHERE p.ID>0 AND TRIM(COALESCE(p.CODIGO,''))<>'' AND (@includeDiscontinued=1 OR COALESCE(p.DESCONTINUADO,0)=0)
    AND (@stockOnly=0 OR COALESCE(p.MOVIMENTA_STOCK,0)<>0)
    AND (@family IS NULL OR p.GRUPO_ID=@family) AND (@subfamily IS NULL OR p.SUB_GRUPO_ID=@subfamily)
    AND (@category IS NULL OR p.CATEGORIA_ID=@category) AND (@articleType IS NULL OR p.TIPO_ID=@articleType)
    AND (@filterIds=0 OR p.ID IN @ids)
    AND (@document IS NULL OR EXISTS(SELECT 1 FROM facturas_itens fi WHERE fi.FACTURA_ID=@document AND fi.P_CODIGO=p.CODIGO
        AND COALESCE(fi.NrLote,'')=COALESCE(k.lot,'') AND COALESCE(fi.COR,'')=COALESCE(k.color,'') AND COALESCE(fi.linhaRemovida,0)=0))
    AND (@stockFilter=0 OR @stockFilter=1 AND COALESCE(s.quantity,0)<>0 OR @stockFilter=2 AND COALESCE(s.quantity,0)>0
        OR @stockFilter=3 AND COALESCE(s.quantity,0)<0 OR @stockFilter=4 AND COALESCE(s.quantity,0)<COALESCE(p.STOCK_MIN,0)
        OR @stockFilter=5 AND COALESCE(s.quantity,0)<COALESCE(p.STOCK_IDEAL,0))
ORDER BY p.CODIGO,COALESCE(k.lot,''),COALESCE(k.color,''),p.ID LIMIT @maximum
""";
        // A null PriceOriginId makes @priceOrigin NULL, which matches no price row.
        var rows = (await cn.QueryAsync<SnapshotRow>(Cmd(sql, new
        {
            warehouse = warehouse.Id,
            priceOrigin = warehouse.PriceOriginId, at,
            includeDiscontinued = p.IncludeDiscontinued, stockOnly = p.StockArticlesOnly, family = p.FamilyId, subfamily = p.SubfamilyId, category = p.CategoryId, articleType = p.ArticleTypeId,
            filterIds = p.ArticleIds.Count > 0, ids = p.ArticleIds.Count == 0 ? new[] { -1 } : p.ArticleIds.ToArray(), document = p.SourceDocumentId, stockFilter = (int)p.StockFilter, maximum = InventoryPolicy.MaximumLines + 1
        }, tx, token))).AsList();
        // More rows than MaximumLines means the extra row was found, so the selection is too
        // large.
        if (rows.Count > InventoryPolicy.MaximumLines) throw new InventoryRuleException("O inventário ultrapassa 20.000 linhas. Restrinja os filtros ou separe a preparação.");
        // Duplicates are compared ignoring case, with a \0 separator between the parts. Codes "x1"
        // and "X1" with the same lot and colour are rejected, while "AB"+"C" and "A"+"BC" stay
        // distinct.
        if (rows.GroupBy(r => r.ArticleCode + "\0" + r.Lot + "\0" + r.Color, StringComparer.OrdinalIgnoreCase).Any(static g => g.Count() > 1))
            throw new InventoryRuleException("Há códigos/SKUs ambíguos no catálogo. Corrija-os antes de inventariar.");
        var lines = new List<InventoryLine>();
        foreach (var row in rows)
        {
            // The range is checked before the divisions below so that a zero or negative
            // StockFactor never divides.
            if (row.StockFactor <= 0 || row.StockFactor > 9999999999.99999999m)
                throw new InventoryRuleException("Um artigo tem um factor de stock inválido.");
            // The unconverted base quantity and factors are kept for the Base fields of the line.
            var baseQuantity = row.SnapshotQuantity;
            var wholesaleFactor = row.WholesaleFactor;
            var retailFactor = row.RetailFactor;
            // Quantity and unit factors are turned into per-stock-unit values by dividing by
            // StockFactor, and costs and the selling price by multiplying, all rounded to 10 places
            // away from zero. Example: StockFactor 12, base stock 30, wholesale factor 24 and
            // average cost 0.5 give 2.5 stock units, a wholesale factor of 2 and a cost of 6.
            row.SnapshotQuantity = Math.Round(row.SnapshotQuantity / row.StockFactor, 10, MidpointRounding.AwayFromZero);
            row.WholesaleFactor = Math.Round(row.WholesaleFactor / row.StockFactor, 10, MidpointRounding.AwayFromZero);
            row.RetailFactor = Math.Round(row.RetailFactor / row.StockFactor, 10, MidpointRounding.AwayFromZero);
            row.AverageCost = row.AverageCost is null ? null : Math.Round(row.AverageCost.Value * row.StockFactor, 10, MidpointRounding.AwayFromZero);
            row.LastCost = row.LastCost is null ? null : Math.Round(row.LastCost.Value * row.StockFactor, 10, MidpointRounding.AwayFromZero);
            row.SellingPrice = row.SellingPrice is null ? null : Math.Round(row.SellingPrice.Value * row.StockFactor, 10, MidpointRounding.AwayFromZero);
            // A factor of 0 from the query, or one that rounds to 0 after division, is rejected
            // here.
            if (row.WholesaleFactor <= 0 || row.RetailFactor <= 0 || row.WholesaleFactor > 9999999999.99999999m || row.RetailFactor > 9999999999.99999999m)
                throw new InventoryRuleException("Um artigo tem factores de unidade inválidos. Corrija a ficha antes de preparar o inventário.");
            if (Math.Abs(row.SnapshotQuantity) > InventoryPolicy.MaximumQuantity)
                throw new InventoryRuleException("Um stock excede a precisão permitida no snapshot.");
            // Text longer than its column limit is rejected rather than cut.
            foreach ((var text, var limit) in new[] { (row.ArticleCode, 100), (row.Description, 255), (row.Barcode, 150), (row.Lot, 150), (row.Color, 150), (row.StockUnit, 80), (row.WholesaleUnit, 80), (row.RetailUnit, 80) })
                if (text.Length > limit) throw new InventoryRuleException("Um campo do artigo excede o limite de preservação do snapshot. Nenhum texto foi truncado.");
            // Any valuation other than the two cost kinds uses the selling price. A null price
            // passes the range check and becomes HasValuationPrice false; a negative or oversized
            // price is rejected.
            var valuation = p.Valuation switch { InventoryValuation.AverageCost => row.AverageCost, InventoryValuation.LastCost => row.LastCost, _ => row.SellingPrice };
            var valuationName = p.Valuation switch { InventoryValuation.AverageCost => "custo médio", InventoryValuation.LastCost => "último custo", _ => "preço de venda" };
            if (valuation is < 0 or > 9999999999.99999999m)
                throw new InventoryRuleException($"O artigo {row.ArticleCode} tem um {valuationName} inválido para valorização. Corrija a origem ou restrinja os artigos; nenhum preço foi substituído.");
            // Missing prices are stored on the line as 0, with HasValuationPrice carrying the
            // difference.
            lines.Add(new InventoryLine
            {
                ArticleId = row.ArticleId, ArticleCode = row.ArticleCode, Description = row.Description, Barcode = row.Barcode,
                Lot = row.Lot, Color = row.Color, StockUnit = row.StockUnit, WholesaleUnit = row.WholesaleUnit, RetailUnit = row.RetailUnit,
                WholesaleFactor = row.WholesaleFactor, RetailFactor = row.RetailFactor, StockBaseFactor = row.StockFactor,
                WholesaleBaseFactor = wholesaleFactor, RetailBaseFactor = retailFactor, BaseSnapshotQuantity = baseQuantity,
                SnapshotQuantity = row.SnapshotQuantity, AverageCost = row.AverageCost ?? 0, LastCost = row.LastCost ?? 0,
                SellingPrice = row.SellingPrice ?? 0, ValuationPrice = valuation ?? 0, HasValuationPrice = valuation is not null,
                TracksStock = row.TracksStock, RowVersion = 1
            });
        }
        return lines;
    }

    /// <summary>
    /// Id and Version are returned to the caller and stored as the operation's result; Before and
    /// After are serialized into the audit row.
    /// </summary>
    internal sealed record Mutation(long Id, long Version, object? Before, object? After);
    /// <summary>
    /// Relies on callers passing only counted lines with a valuation price. Both the quantity and
    /// the value are made absolute.
    /// </summary>
    internal static InventoryAdjustmentLine ToAdjustmentLine(InventoryLine l) => new(l.Id,l.ArticleId,l.ArticleCode,l.Description,l.Lot,l.Color,l.StockUnit,Math.Abs(l.Difference!.Value),l.ValuationPrice,Math.Abs(l.DifferenceValue!.Value));
    /// <summary>
    /// Filled by both the detail query and Lock. PreparationJson keeps "{}" when Lock's query omits
    /// it.
    /// </summary>
    internal sealed class Header
    {
        public long Id { get; set; } public int CompanyUnitId { get; set; } public string CompanyTaxId { get; set; } = ""; public string Currency { get; set; } = "";
        public string SnapshotSha256 { get; set; } = ""; public InventoryValuation Valuation { get; set; } public InventoryCountingUnit CountingUnit { get; set; } public string PreparationJson { get; set; } = "{}"; public string Note { get; set; } = "";
        public int? PositiveDocumentTypeId { get; set; } public int? NegativeDocumentTypeId { get; set; } public InventoryState State { get; set; } public long RowVersion { get; set; }
    }
    /// <summary>
    /// Row shape of the warehouse query in PrepareAsync; PriceOriginId is reset to null when it is
    /// not positive.
    /// </summary>
    private sealed class Warehouse
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int CompanyUnitId { get; set; }
        public string CompanyTaxId { get; set; } = "";
        public string Currency { get; set; } = "";
        public int? PriceOriginId { get; set; }
    }
    /// <summary>
    /// Mutable so that Snapshot can convert the quantity, factors and prices in place before
    /// copying them into a line.
    /// </summary>
    private sealed class SnapshotRow
    {
        public int ArticleId { get; set; }
        public string ArticleCode { get; set; } = "";
        public string Description { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Lot { get; set; } = "";
        public string Color { get; set; } = "";
        public string StockUnit { get; set; } = "";
        public string WholesaleUnit { get; set; } = "";
        public string RetailUnit { get; set; } = "";
        public decimal StockFactor { get; set; }
        public decimal WholesaleFactor { get; set; }
        public decimal RetailFactor { get; set; }
        public decimal SnapshotQuantity { get; set; }
        public decimal? AverageCost { get; set; }
        public decimal? LastCost { get; set; }
        public decimal? SellingPrice { get; set; }
        public bool TracksStock { get; set; }
    }
    /// <summary>
    /// Row from the operations table used to replay or reject a repeated operation id.
    /// </summary>
    private sealed class ExistingOperation { public long Id { get; set; } public string Hash { get; set; } = ""; public string Action { get; set; } = ""; public long Version { get; set; } }
}
