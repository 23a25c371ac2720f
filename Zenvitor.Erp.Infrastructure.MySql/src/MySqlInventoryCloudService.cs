/*
 * Publishes a counting inventory's lines to a remote counting service and later brings the remote
 * counts back into the local lines. ExportAsync runs inside inventories.Mutate: it locks the
 * inventory, sends the rows through the transport, and checks that the reply pairs every local
 * line with its own remote line. It then stores an export header and a per-line map, and bumps the
 * inventory row version. Preview downloads the remote counts, compares them with that map and the
 * local state, and collects warnings. MergeAsync accepts only a preview with no warnings,
 * downloads again, requires the same content hash, revalidates and writes the counts line by line.
 * Each map row stores the local line version last published or merged, so any local edit since
 * then blocks a merge.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed class MySqlInventoryCloudService : IInventoryCloudService
{
    /// <summary>
    /// Upper bound on downloaded rows, checked both in Preview and in Validate.
    /// </summary>
    private const int MaxCloudRows = 20000;
    /// <summary>
    /// Largest accepted counted quantity: ten integer digits and eight fractional digits, matching
    /// the 8-place rounding check in Validate.
    /// </summary>
    private const decimal MaxCloudCount = 9999999999.99999999m;

    /// <summary>
    /// Column aliases match the ExportMap property names so Dapper can fill it; ExportAsync refuses
    /// a second export, so one row per inventory is expected.
    /// </summary>
    private const string ExportMapSql =
        "SELECT remote_inventory_id RemoteId,code Code,company_tax_id TaxId,warehouse_id WarehouseId,snapshot_sha256 SnapshotHash,last_import_sha256 LastImportHash FROM zenvitor_inventory_cloud_exports WHERE inventory_id=@id";

    /// <summary>
    /// Ends with the WHERE clause so MergeAsync can append " FOR UPDATE" to lock the map rows.
    /// </summary>
    private const string LineMapSql =
        "SELECT local_line_id LocalId,remote_line_id RemoteId,original_line_version Version FROM zenvitor_inventory_cloud_line_map WHERE inventory_id=@id";

    private readonly MySqlInventoryService inventories;
    private readonly IInventoryCloudTransport transport;

    public MySqlInventoryCloudService(MySqlInventoryService inventories, IInventoryCloudTransport transport)
    {
        this.inventories = inventories;
        this.transport = transport;
    }

    public Task<InventoryCloudStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => transport.GetStatusAsync(cancellationToken);

    /// <summary>
    /// The inventory must still be at originalVersion and have no counted lines; a second
    /// publication of the same inventory is refused.
    /// </summary>
    public async Task<InventoryResult> ExportAsync(long inventoryId, long originalVersion, Guid operationId, CancellationToken cancellationToken = default)
    {
        // Argument checks return an invalid result before any connection or lock is taken.
        if (inventoryId <= 0 || originalVersion <= 0 || operationId == Guid.Empty)
            return MySqlInventoryService.Invalid("Pedido de publicação inválido.");

        // Mutate passes the connection, transaction, acting operator and scope to the lambda,
        // together with a hash of the inventory id and version under this operation id.
        return await inventories.Mutate("cloud-export", operationId, InventoryPolicy.Sha(new { inventoryId, originalVersion }), inventoryId, async (cn, tx, actor, scope) =>
        {
            // The locked header must match originalVersion before anything else is read.
            MySqlInventoryService.RequireCounting(await MySqlInventoryService.Lock(cn, tx, inventoryId, scope, cancellationToken), originalVersion);

            if (await cn.ExecuteScalarAsync<int>(MySqlInventoryService.Cmd("SELECT COUNT(*) FROM zenvitor_inventory_cloud_exports WHERE inventory_id=@id", new { id = inventoryId }, tx, cancellationToken)) > 0)
                throw new InventoryRuleException("Este inventário já foi publicado. Descarregue as contagens; não é permitido substituir linhas existentes na cloud.");

            // GetAsync is not given the transaction, so its RowVersion is compared with
            // originalVersion again.
            var detail = await inventories.GetAsync(inventoryId, cancellationToken) ?? throw new InventoryRuleException("Inventário indisponível.");
            if (detail.Header.RowVersion != originalVersion)
                throw new InventoryConflictException();
            if (string.IsNullOrWhiteSpace(detail.CompanyTaxId))
                throw new InventoryRuleException("A empresa não tem NIF configurado para a contagem cloud.");
            if (detail.Lines.Any(l => l.IsCounted))
                throw new InventoryRuleException("Publique antes de introduzir contagens locais. As contagens já registadas foram preservadas.");

            var rows = detail.Lines
                .Select(l => new InventoryCloudUploadLine(l.Id, l.RowVersion, l.ArticleCode, l.Barcode, l.Description, Unit(l, detail.CountingUnit), InventoryPolicy.CloudStock(l, detail.CountingUnit), Marker(detail, l.Id)))
                .ToArray();
            if (rows.Any(r => string.IsNullOrWhiteSpace(r.Unit)))
                throw new InventoryRuleException("Defina as unidades dos artigos antes de publicar uma nova contagem.");

            var exported = await transport.ExportAsync(new InventoryCloudUpload(inventoryId, detail.Header.Code, detail.CompanyTaxId, detail.Header.WarehouseId, detail.Header.SnapshotAt, detail.SnapshotSha256, rows), cancellationToken);
            // With equal counts, distinct local ids that were all sent and distinct positive
            // remote ids, the reply is a one-to-one pairing. A reply for three rows with local ids
            // 1, 1, 2 fails the distinct check.
            if (exported.RemoteInventoryId <= 0
                || exported.Lines.Count != rows.Length
                || exported.Lines.Select(l => l.LocalLineId).Distinct().Count() != rows.Length
                || exported.Lines.Select(l => l.RemoteLineId).Distinct().Count() != rows.Length
                || exported.Lines.Any(l => l.RemoteLineId <= 0 || rows.All(r => r.LocalLineId != l.LocalLineId)))
                throw new InventoryRuleException("A cloud não confirmou uma correspondência única de todas as linhas.");

            // local_version is stored as originalVersion + 1, the version the inventory gets from
            // the update below.
            await cn.ExecuteAsync(MySqlInventoryService.Cmd(
                "INSERT INTO zenvitor_inventory_cloud_exports(inventory_id,remote_inventory_id,code,company_tax_id,warehouse_id,snapshot_sha256,local_version,operation_id,exported_at_utc) VALUES(@id,@remote,@code,@tax,@warehouse,@hash,@version,@operation,UTC_TIMESTAMP(6))",
                new
                {
                    id = inventoryId,
                    remote = exported.RemoteInventoryId,
                    code = detail.Header.Code,
                    tax = detail.CompanyTaxId,
                    warehouse = detail.Header.WarehouseId,
                    hash = detail.SnapshotSha256,
                    version = originalVersion + 1,
                    operation = operationId.ToString()
                }, tx, cancellationToken));

            // Each map row keeps the line's RowVersion at publish time; Preview and Merge treat
            // any other local version as a later edit. Single finds exactly one row because the
            // reply's local ids were checked above.
            foreach (var map in exported.Lines)
            {
                await cn.ExecuteAsync(MySqlInventoryService.Cmd(
                    "INSERT INTO zenvitor_inventory_cloud_line_map(inventory_id,local_line_id,remote_line_id,original_line_version) VALUES(@id,@local,@remote,@version)",
                    new
                    {
                        id = inventoryId,
                        local = map.LocalLineId,
                        remote = map.RemoteLineId,
                        version = rows.Single(r => r.LocalLineId == map.LocalLineId).LocalVersion
                    }, tx, cancellationToken));
            }

            // The bump makes the returned version originalVersion + 1 true, and a later caller
            // holding the old version fails RequireCounting.
            await cn.ExecuteAsync(MySqlInventoryService.Cmd("UPDATE zenvitor_inventories SET row_version=row_version+1,updated_at_utc=UTC_TIMESTAMP(6) WHERE id=@id", new { id = inventoryId }, tx, cancellationToken));
            return new MySqlInventoryService.Mutation(inventoryId, originalVersion + 1, null, new { exported.RemoteInventoryId, Lines = rows.Length, detail.SnapshotSha256, StockChanged = false });
        }, cancellationToken);
    }

    /// <summary>
    /// Uses the inventory's own header code as the cloud code.
    /// </summary>
    public Task<InventoryCloudPreview> PreviewImportAsync(long inventoryId, CancellationToken cancellationToken = default)
        => Preview(inventoryId, null, cancellationToken);

    /// <summary>
    /// Uses a caller-supplied code; unless it equals the stored export code, the preview only
    /// carries a legacy warning.
    /// </summary>
    public Task<InventoryCloudPreview> PreviewLegacyAsync(long inventoryId, string code, CancellationToken cancellationToken = default)
        => Preview(inventoryId, code, cancellationToken);

    /// <summary>
    /// Reads without a transaction or lock, so the preview reflects one moment. MergeAsync repeats
    /// every check under lock, and the result's CanMerge is true only when no warning was raised.
    /// </summary>
    private async Task<InventoryCloudPreview> Preview(long id, string? legacyCode, CancellationToken token)
    {
        OperatorProfile actor;
        try
        {
            // The operator is captured before any remote call and confirmed again at the end.
            actor = await inventories.Actor(token);
        }
        catch (InventoryAuthorizationException)
        {
            throw new InventoryRuleException("Entre com um operador autorizado antes de consultar a contagem cloud.");
        }

        var detail = await inventories.GetAsync(id, token) ?? throw new InventoryRuleException("Inventário indisponível.");
        // Normalises before the format check, so " ab12cd34 " becomes "AB12CD34".
        var code = (legacyCode ?? detail.Header.Code).Trim().ToUpperInvariant();
        if (!Regex.IsMatch(code, "^[A-F0-9]{8}$"))
            throw new InventoryRuleException("O código cloud deve conter oito caracteres hexadecimais.");
        if (string.IsNullOrWhiteSpace(detail.CompanyTaxId))
            throw new InventoryRuleException("Configure o NIF da empresa no Administrador.");

        var download = await transport.DownloadAsync(detail.CompanyTaxId, code, token);
        // The reply must echo the requested code and tax id, and its row count is capped before
        // any hashing or mapping.
        if (download.RemoteInventoryId <= 0 || download.Code != code || download.CompanyTaxId != detail.CompanyTaxId || download.Rows.Count > MaxCloudRows)
            throw new InventoryRuleException("A resposta cloud não corresponde à empresa e código pedidos.");

        // The hash sorts rows by remote line id, so the order in which the service returns them
        // does not change it; MergeAsync compares against this value.
        var hash = DownloadHash(download);
        var warnings = new List<string>();
        // A remote inventory with nothing counted yields a warning, so it cannot be merged.
        if (!download.Rows.Any(r => r.Counted))
            warnings.Add("A cloud ainda não contém linhas contadas.");

        // Separate connection for the map tables; it is disposed when the method returns.
        await using var cn = await inventories.Factory.OpenConnectionAsync(token);
        var export = await cn.QuerySingleOrDefaultAsync<ExportMap>(MySqlInventoryService.Cmd(ExportMapSql, new { id }, null, token));
        var maps = (await cn.QueryAsync<LineMap>(MySqlInventoryService.Cmd(LineMapSql, new { id }, null, token))).AsList();

        if (detail.Header.State != InventoryState.Counting)
            warnings.Add("A contagem local está encerrada e não pode ser alterada.");

        // Without a stored export for this exact code there is no line map, so the result stays a
        // preview only.
        if (export == null || export.Code != code)
        {
            warnings.Add("Contagem legada sem mapa de armazém e linhas deste ERP: apenas pré-visualização. Não é seguro aplicar por código de artigo.");
        }
        else
        {
            // Mismatches of identity, rows or units throw rather than warn.
            Validate(detail, download, export, maps);
            if (export.LastImportHash == hash)
                warnings.Add("Esta versão da contagem cloud já foi integrada.");

            // Every counted row has exactly one map entry after Validate. A local line whose
            // version differs from the mapped version was edited after publication or the last
            // merge.
            foreach (var row in download.Rows.Where(r => r.Counted))
            {
                var map = maps.Single(m => m.RemoteId == row.RemoteLineId);
                if (detail.Lines.Single(l => l.Id == map.LocalId).RowVersion != map.Version)
                    warnings.Add("Existem alterações locais posteriores à publicação/última integração. A contagem local será preservada.");
            }
        }

        try
        {
            // Re-checks the operator after the remote call, so a session change during the
            // download is reported.
            await inventories.ConfirmActor(actor, token);
        }
        catch (InventoryAuthorizationException)
        {
            throw new InventoryRuleException("A sessão mudou durante a consulta cloud. Entre novamente.");
        }

        // The per-row warning can be added once per changed line, so warnings are deduplicated
        // before returning.
        return new InventoryCloudPreview(id, detail.Header.RowVersion, download.RemoteInventoryId, code, download.CompanyTaxId, hash, warnings.Count == 0, download.Rows, warnings.Distinct().ToArray());
    }

    public async Task<InventoryResult> MergeAsync(InventoryCloudPreview preview, Guid operationId, CancellationToken cancellationToken = default)
    {
        // A preview with any warning has CanMerge false and is refused here.
        if (!preview.CanMerge || operationId == Guid.Empty)
            return MySqlInventoryService.Invalid("A pré-visualização não permite integrar esta contagem.");

        // The request hash includes the previewed content hash, so a different download under the
        // same operation id yields a different hash.
        return await inventories.Mutate("cloud-merge", operationId, InventoryPolicy.Sha(new { preview.InventoryId, preview.LocalVersion, preview.ContentSha256 }), preview.InventoryId, async (cn, tx, actor, scope) =>
        {
            // The header must still be at the version the preview was built from.
            var header = await MySqlInventoryService.Lock(cn, tx, preview.InventoryId, scope, cancellationToken);
            MySqlInventoryService.RequireCounting(header, preview.LocalVersion);

            var detail = await inventories.GetAsync(preview.InventoryId, cancellationToken) ?? throw new InventoryRuleException("Inventário indisponível.");
            var export = await cn.QuerySingleOrDefaultAsync<ExportMap>(MySqlInventoryService.Cmd(ExportMapSql, new { id = preview.InventoryId }, tx, cancellationToken))
                ?? throw new InventoryRuleException("Não existe um mapa seguro desta contagem.");
            // FOR UPDATE keeps the map rows locked for the rest of the transaction while their
            // versions are rewritten.
            var maps = (await cn.QueryAsync<LineMap>(MySqlInventoryService.Cmd(LineMapSql + " FOR UPDATE", new { id = preview.InventoryId }, tx, cancellationToken))).AsList();

            // The content is downloaded again; any remote change since the preview alters the hash
            // and raises a conflict.
            var download = await transport.DownloadAsync(detail.CompanyTaxId, preview.Code, cancellationToken);
            if (DownloadHash(download) != preview.ContentSha256)
                throw new InventoryConflictException();

            Validate(detail, download, export, maps);
            // The same remote content is not merged twice.
            if (export.LastImportHash == preview.ContentSha256)
                throw new InventoryRuleException("Esta contagem já foi integrada.");

            var changes = new List<object>();
            foreach (var row in download.Rows.Where(r => r.Counted))
            {
                var map = maps.Single(m => m.RemoteId == row.RemoteLineId);
                var line = detail.Lines.Single(l => l.Id == map.LocalId);
                // Unlike Preview, a locally edited line stops the whole merge instead of producing
                // a warning.
                if (line.RowVersion != map.Version)
                    throw new InventoryConflictException();

                // The count goes only into the field for the counting unit. With Wholesale and a
                // remote count of 12, the edit holds null, 12, null.
                var edit = new InventoryCountEdit(
                    line.Id,
                    line.RowVersion,
                    detail.CountingUnit == InventoryCountingUnit.Stock ? row.Count : null,
                    detail.CountingUnit == InventoryCountingUnit.Wholesale ? row.Count : null,
                    detail.CountingUnit == InventoryCountingUnit.Retail ? row.Count : null,
                    line.Note);

                // The same single-edit command check used for manual counts is applied.
                var error = InventoryPolicy.Validate(new InventoryCountsCommand(preview.InventoryId, preview.LocalVersion, [edit], operationId));
                if (error != null)
                    throw new InventoryRuleException(error);

                // The difference is measured against the snapshot quantity: a normalised count of
                // 10 against a snapshot of 8 gives 2. It is valued only when the line has a
                // valuation price.
                var quantity = InventoryPolicy.Normalize(edit, line);
                var difference = quantity - line.SnapshotQuantity;
                decimal? value = line.HasValuationPrice ? InventoryPolicy.Value(difference, line.ValuationPrice) : null;

                // Matching on inventory_id as well as the line id restricts the update to this
                // inventory's lines.
                await cn.ExecuteAsync(MySqlInventoryService.Cmd(
                    "UPDATE zenvitor_inventory_lines SET stock_count=@StockCount,wholesale_count=@WholesaleCount,retail_count=@RetailCount,counted_quantity=@quantity,difference_quantity=@difference,difference_value=@value,is_counted=1,row_version=row_version+1,counted_by_id=@actor,counted_at_utc=UTC_TIMESTAMP(6) WHERE id=@id AND inventory_id=@inventory",
                    new
                    {
                        edit.StockCount,
                        edit.WholesaleCount,
                        edit.RetailCount,
                        quantity,
                        difference,
                        value,
                        actor = actor.Id,
                        id = line.Id,
                        inventory = preview.InventoryId
                    }, tx, cancellationToken));

                // The map version becomes the line's new version, line.RowVersion + 1, so the next
                // preview or merge sees the line as unchanged since this merge.
                await cn.ExecuteAsync(MySqlInventoryService.Cmd(
                    "UPDATE zenvitor_inventory_cloud_line_map SET original_line_version=@version WHERE inventory_id=@inventory AND local_line_id=@id",
                    new { version = line.RowVersion + 1, inventory = preview.InventoryId, id = line.Id }, tx, cancellationToken));

                changes.Add(new { LineId = line.Id, row.RemoteLineId, row.Count, quantity, difference, value });
            }

            // A merge with no counted remote rows is refused.
            if (changes.Count == 0)
                throw new InventoryRuleException("A cloud ainda não contém linhas contadas.");

            // One command runs two statements: it records the imported hash and the new local
            // version, and bumps the inventory row version to header.RowVersion + 1.
            await cn.ExecuteAsync(MySqlInventoryService.Cmd(
                "UPDATE zenvitor_inventory_cloud_exports SET last_import_sha256=@hash,local_version=@version WHERE inventory_id=@id;UPDATE zenvitor_inventories SET row_version=row_version+1,updated_at_utc=UTC_TIMESTAMP(6) WHERE id=@id",
                new { hash = preview.ContentSha256, version = header.RowVersion + 1, id = preview.InventoryId }, tx, cancellationToken));

            return new MySqlInventoryService.Mutation(preview.InventoryId, header.RowVersion + 1, null, new { preview.ContentSha256, Changes = changes, StockChanged = false });
        }, cancellationToken);
    }

    /// <summary>
    /// Shared by Preview and MergeAsync. It throws unless the download, the stored export and the
    /// local detail agree on identity and lines, and every counted quantity is in range.
    /// </summary>
    private static void Validate(InventoryDetail detail, InventoryCloudDownload download, ExportMap export, IReadOnlyList<LineMap> maps)
    {
        if (download.RemoteInventoryId != export.RemoteId
            || download.Code != export.Code
            || download.CompanyTaxId != export.TaxId
            || download.CompanyTaxId != detail.CompanyTaxId
            || export.WarehouseId != detail.Header.WarehouseId
            || export.SnapshotHash != detail.SnapshotSha256)
            throw new InventoryRuleException("A contagem cloud não corresponde à empresa, armazém ou snapshot local.");

        // Equal counts, distinct remote ids and a map entry for each row (checked below) make the
        // rows match the map one to one.
        if (download.Rows.Count != maps.Count
            || download.Rows.Count > MaxCloudRows
            || download.Rows.Select(r => r.RemoteLineId).Distinct().Count() != download.Rows.Count)
            throw new InventoryRuleException("Há linhas cloud em falta, repetidas ou fora do âmbito publicado.");

        foreach (var row in download.Rows)
        {
            var map = maps.SingleOrDefault(m => m.RemoteId == row.RemoteLineId)
                ?? throw new InventoryRuleException("A cloud devolveu uma linha não publicada por este inventário.");
            var line = detail.Lines.Single(l => l.Id == map.LocalId);
            // Each row is compared with what an export would send now. Local changes to article
            // code, barcode, unit, stock or marker after publication are caught.
            if (row.ArticleCode != line.ArticleCode
                || row.Barcode != line.Barcode
                || row.Unit != Unit(line, detail.CountingUnit)
                || row.Group != Marker(detail, line.Id)
                || row.Stock != InventoryPolicy.CloudStock(line, detail.CountingUnit))
                throw new InventoryRuleException("Os identificadores ou unidades de uma linha cloud foram alterados. A contagem local foi preservada.");

            // A counted row needs a count between 0 and MaxCloudCount with at most eight decimals.
            // 1.123456789 fails because rounding to eight places changes it.
            if (row.Counted && (row.Count is not { } count || count < 0 || count > MaxCloudCount || decimal.Round(count, 8) != count))
                throw new InventoryRuleException("A cloud devolveu uma quantidade inválida.");
        }
    }

    /// <summary>
    /// Builds the per-line marker from the header code, the line id and the first 16 characters of
    /// the snapshot hash, so SnapshotSha256 must have at least 16 characters.
    /// </summary>
    private static string Marker(InventoryDetail detail, long id)
        => "C#INV:" + detail.Header.Code + ":" + id.ToString() + ":" + detail.SnapshotSha256.Substring(0, 16);

    /// <summary>
    /// Stock, and any other value, use the stock unit.
    /// </summary>
    private static string Unit(InventoryLine line, InventoryCountingUnit unit) => unit switch
    {
        InventoryCountingUnit.Wholesale => line.WholesaleUnit,
        InventoryCountingUnit.Retail => line.RetailUnit,
        _ => line.StockUnit
    };

    /// <summary>
    /// Hashes the remote id, code, tax id and rows sorted by remote line id.
    /// </summary>
    private static string DownloadHash(InventoryCloudDownload download)
        => InventoryPolicy.Sha(new
        {
            download.RemoteInventoryId,
            download.Code,
            download.CompanyTaxId,
            Rows = download.Rows.OrderBy(r => r.RemoteLineId)
        });

    /// <summary>
    /// Filled by Dapper from ExportMapSql; LastImportHash stays null until the first merge.
    /// </summary>
    private sealed class ExportMap
    {
        public long RemoteId { get; set; }
        public int WarehouseId { get; set; }
        public string? LastImportHash { get; set; }
        public string Code { get; set; } = "";
        public string TaxId { get; set; } = "";
        public string SnapshotHash { get; set; } = "";
    }

    /// <summary>
    /// Filled by Dapper from LineMapSql; Version is the local line version at the last publication
    /// or merge.
    /// </summary>
    private sealed class LineMap
    {
        public long LocalId { get; set; }
        public long RemoteId { get; set; }
        public long Version { get; set; }
    }
}
