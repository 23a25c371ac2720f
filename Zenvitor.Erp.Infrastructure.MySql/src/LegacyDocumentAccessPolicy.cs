/*
 * Works out which legacy document types an operator may view, add or edit, and whether a numbering
 * series lets a document be issued. ReadAsync checks the operator's account, loads the effective
 * profiles, their 'DocTipo;' permission keys and every document type, then matches keys to types
 * through GroupIncludes. It returns a Snapshot that also carries a SHA-256 stamp of every input it
 * read. CreationTypesAsync uses a snapshot's add list with SelectSeries to find the warehouses
 * where each type has a valid series today. When locked is true, each query appends FOR SHARE, so
 * the rows are share-locked inside the given transaction.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

internal static class LegacyDocumentAccessPolicy
{
    /// <summary>
    /// Takes an unlocked read and keeps only the view list.
    /// </summary>
    internal static async Task<int[]> VisibleTypeIdsAsync(DbConnection connection, DbTransaction? transaction, OperatorProfile actor, CancellationToken cancellationToken) => (await ReadAsync(connection, transaction, actor, false, cancellationToken)).ViewTypeIds;

    internal static async Task<Snapshot> ReadAsync(DbConnection cn, DbTransaction? tx, OperatorProfile actor, bool locked, CancellationToken ct)
    {
        // Any missing id or login, or any failed check below, returns the shared Denied snapshot
        // rather than throwing.
        if (actor is null || actor.Id <= 0 || string.IsNullOrWhiteSpace(actor.Login)) return Snapshot.Denied;
        var lockClause = locked ? " FOR SHARE" : "";
        var account = await cn.QuerySingleOrDefaultAsync<Account>(new CommandDefinition(
            "SELECT u.ID Id,u.LOGIN_NOME Login,u.LOGIN_TIPO LoginType,u.OPTACESSO AccessMode,u.NIVEL_ID Level,p.ID ProfileId\nFROM utilizador u LEFT JOIN utilizador_perfil p ON p.ID=u.PERFIL WHERE u.ID=@id" + lockClause,
            new { id = actor.Id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Passes only if the stored login equals the caller's login after trimming, ignoring case.
        // LoginType must be exactly 0. AccessMode must be a whole number from 0 to 2. The profile
        // must be a non-zero whole number, and Level must be non-null and at least 0. AccessMode
        // and ProfileId map as decimals, so the Truncate comparisons reject fractions.
        if (account is null || !string.Equals(account.Login?.Trim(), actor.Login.Trim(), StringComparison.OrdinalIgnoreCase) || account.LoginType is not 0 or null || account.AccessMode is null or < 0 or > 2 || account.AccessMode != decimal.Truncate(account.AccessMode!.Value) || account.ProfileId is null or 0 || account.ProfileId != decimal.Truncate(account.ProfileId!.Value) || account.Level is null or < 0) return Snapshot.Denied;
        var profiles = await LegacyProfileAssignments.ReadEffectiveAsync(cn, tx, actor.Id, account.ProfileId.Value, locked, ct);
        // Fetches one row past the 100000 cap, so the next line can tell a full result from one
        // that was cut off.
        var permissionKeys = (await cn.QueryAsync<string>(new CommandDefinition(
            "SELECT CHAVE FROM navegador_permissoes WHERE UTILIZADOR_PERFIL IN @profiles AND CHAVE LIKE 'DocTipo;%' ORDER BY CHAVE LIMIT 100001" + lockClause, new { profiles }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToArray();
        if (permissionKeys.Length > 100000) return Snapshot.Denied;
        var rows = (await cn.QueryAsync<PermissionType>(new CommandDefinition(
            "SELECT ID Id,COALESCE(TIPO,'') Code,COALESCE(DESCRICAO,'') Name,NivelAutorizacao Level,\n    Stock,contacorrente CurrentAccount,Devolucao ReturnDocument,FINANCEIRO_TIPO_ID FinancialType,COD_Permissao PermissionCode,\n    COALESCE(SAFTSourceDocuments,'') SourceDocuments\nFROM facturas_tipo WHERE ID<>0 ORDER BY PROFORMA,ENCOMENDA,STOCK,FINANCEIRO,DESCRICAO,ID" + lockClause, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToArray();
        // Maps each type id to its position when sorted by description. Unscoped treasury keys use
        // this position to pick among types that share a code.
        var treasuryOrder = (await cn.QueryAsync<int>(new CommandDefinition(
            "SELECT ID FROM facturas_tipo WHERE ID<>0 ORDER BY DESCRICAO,ID" + lockClause, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct))).Select((id,index)=>(id,index)).ToDictionary(item=>item.id,item=>item.index);
        var view = new HashSet<int>(); var add = new HashSet<int>(); var edit = new HashSet<int>();
        foreach (var type in rows)
        {
            // Skips types above the account's level, types with no level, and types with a blank
            // code. A code containing ';' could never equal one split part of a key, so it is
            // skipped too.
            if (type.Level is null || type.Level > account.Level || string.IsNullOrWhiteSpace(type.Code) || type.Code.Contains(';')) continue;
            foreach (var permissionKey in permissionKeys)
            {
                // Expected key shape is DocTipo;code;mode;group. Any further parts are read by
                // TryReadScope.
                var parts = permissionKey.Split(';');
                if (parts.Length < 4 || !parts[0].Equals("DocTipo", StringComparison.OrdinalIgnoreCase) || !parts[1].Equals(type.Code.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                var modeValue = parts[2];
                if (!modeValue.Equals("view", StringComparison.OrdinalIgnoreCase) && !modeValue.Equals("add", StringComparison.OrdinalIgnoreCase) && !modeValue.Equals("edit", StringComparison.OrdinalIgnoreCase)) continue;
                var group = parts[3];
                if (!GroupIncludes(group, type) || !LegacyDocumentPermissionKey.TryReadScope(parts, out var scopeId)) continue;
                // A scoped key grants only the type whose id it names.
                if (scopeId.HasValue && scopeId != type.Id) continue;
                // An unscoped key grants a code only to the first matching row in its group.
                // Example: if types 3 and 7 both have code FT and both fall in DocVendas,
                // 'DocTipo;FT;view;DocVendas' grants view only to whichever of them comes first in
                // the main query order. For DocTesouraria, description order decides instead, and
                // ids missing from it sort last.
                if (!scopeId.HasValue) { var target = rows.Where(row => row.Code.Trim().Equals(type.Code.Trim(), StringComparison.OrdinalIgnoreCase) && GroupIncludes(group, row)); var selected = group.Equals("DocTesouraria", StringComparison.OrdinalIgnoreCase) ? target.OrderBy(row => treasuryOrder.GetValueOrDefault(row.Id, int.MaxValue)).FirstOrDefault() : target.FirstOrDefault(); if (selected?.Id != type.Id) continue; }
                if (modeValue.Equals("view", StringComparison.OrdinalIgnoreCase)) view.Add(type.Id); else if (modeValue.Equals("add", StringComparison.OrdinalIgnoreCase)) add.Add(type.Id); else edit.Add(type.Id);
            }
        }
        // The stamp changes whenever the server, database, account fields, profiles, keys, type
        // rows or treasury order change. Two snapshots with equal stamps were therefore built from
        // the same data.
        var stamp = Hash(new { Server = cn.DataSource, cn.Database, account.Id, account.Login, account.ProfileId, profiles, account.LoginType, account.AccessMode, account.Level, keys = permissionKeys, types = rows, treasuryOrder });
        return new(actor, view.Order().ToArray(), add.Order().ToArray(), edit.Order().ToArray(), stamp);
    }

    /// <summary>
    /// Compares the group name case-insensitively and tests the type's flags. For example,
    /// DOCCOMPRAS needs a positive financial type and zero stock, current-account and return flags.
    /// Unknown groups match nothing.
    /// </summary>
    private static bool GroupIncludes(string group, PermissionType type) =>
        (group.ToUpperInvariant()) switch
        {
            "DOCARTIGOSSTOCK" or "DOCVENDASSTOCK" => type is { Stock: not null and not 0, CurrentAccount: 0, ReturnDocument: 0 },
            "DOCCOMPRAS" => type is { FinancialType: > 0, CurrentAccount: 0, ReturnDocument: 0, Stock: 0 },
            "DOCCOMPRASSTOCK" => type.Stock is not null and not 0,
            "DEVCOMPRAS" => type.FinancialType is < 0 && type.ReturnDocument is not null and not 0,
            "DOCTESOURARIA" => type.PermissionCode is 1 or 4 or 5,
            "DEVTESOURARIA" => type.CurrentAccount is not null and not 0 && type.ReturnDocument is not null and not 0,
            "DOCVENDAS" => type.SourceDocuments.Trim().Equals("SalesInvoices", StringComparison.OrdinalIgnoreCase) || type.SourceDocuments.Trim().Equals("WorkingDocuments", StringComparison.OrdinalIgnoreCase),
            "DOCVENDAS_2" => type.SourceDocuments.Trim().Equals("InternalDocuments", StringComparison.OrdinalIgnoreCase),
            "DOCVENDAS_FE" => type.SourceDocuments.Trim().Equals("FE", StringComparison.OrdinalIgnoreCase),
            "DEVVENDAS" => type.FinancialType is > 0 && type.ReturnDocument is not null and not 0,
            _ => false
        };

    /// <summary>
    /// Hex-encodes SHA-256 of the value's JSON form, so the stamp depends on which members are
    /// serialized and in what order.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// Id arrays come out sorted ascending from ReadAsync.
    /// </summary>
    internal sealed record Snapshot(OperatorProfile Actor, int[] ViewTypeIds, int[] AddTypeIds, int[] EditTypeIds, string Stamp)
    {
        /// <summary>
        /// Has no actor and empty id lists, so every Can method returns false.
        /// </summary>
        internal static Snapshot Denied { get; } = new(null!, [], [], [], "");
        internal bool CanView(int type) => ViewTypeIds.Contains(type);
        internal bool CanAdd(int type) => AddTypeIds.Contains(type);
        /// <summary>
        /// Edit also needs view permission, so a type with only an edit key is not editable.
        /// </summary>
        internal bool CanEdit(int type) => CanView(type) && EditTypeIds.Contains(type);
    }
    /// <summary>
    /// Message holds Portuguese user text on failure. Only a successful result carries a non-empty
    /// stamp.
    /// </summary>
    internal sealed record SeriesResult(bool Allowed, string Message, string Stamp);
    /// <summary>
    /// Loads only the series rows for this type and the fiscal date's year before selecting one.
    /// </summary>
    internal static async Task<SeriesResult> SeriesAsync(DbConnection cn, DbTransaction? tx, int typeId, int? warehouseId, DateTime fiscalDate, DateTime today, bool locked, CancellationToken ct) =>
        SelectSeries(await ReadSeriesAsync(cn, tx, [typeId], locked, ct, fiscalDate.Year), typeId, warehouseId, fiscalDate, today);
    internal static async Task<IReadOnlyList<DocumentTypeOption>> CreationTypesAsync(DbConnection cn, DbTransaction? tx, Snapshot access, DocumentCatalogs catalogs, DateTime today, int? warehouseId, CancellationToken ct)
    {
        // Without any add permission, it returns no options and skips the series query.
        if (access.AddTypeIds.Length == 0) return Array.Empty<DocumentTypeOption>();
        var rows = await ReadSeriesAsync(cn, tx, access.AddTypeIds, false, ct, today.Year);
        // Keeps distinct positive warehouse ids only.
        var warehouses = catalogs.Warehouses.Select(w => w.Id).Where(id => id > 0).Select(id => id!.Value).Distinct().ToArray();
        return catalogs.Types.Where(type => access.CanAdd(type.Id)).Select(type =>
        {
            // Today stands in for both the fiscal and the current date, so a warehouse counts only
            // if its series is valid today.
            var creationWarehouses = warehouses.Where(id => SelectSeries(rows, type.Id, id, today, today).Allowed).ToArray();
            return type with { CanView = access.CanView(type.Id), CanCreate = creationWarehouses.Length > 0, CanEdit = access.CanEdit(type.Id), CreationWarehouseIds = creationWarehouses };
        }).Where(type => type.CanCreate && (!warehouseId.HasValue || type.CreationWarehouseIds.Contains(warehouseId.Value))).ToArray();
    }
    private static async Task<SeriesRow[]> ReadSeriesAsync(DbConnection cn, DbTransaction? tx, int[] types, bool locked, CancellationToken ct, int year)
    {
        // Returns early on an empty list, so the IN @types query never runs with no values.
        if (types.Length == 0) return Array.Empty<SeriesRow>();
        return (await cn.QueryAsync<SeriesRow>(new CommandDefinition(
            "SELECT ID Id,TIPODOC TypeId,ANO Year,ARMAZEMID WarehouseId,POR_ARMAZEM ByWarehouse,\n    CAST(DATAINICIAL AS CHAR) StartText,CAST(DATAFINAL AS CHAR) EndText\nFROM facturas_numerador WHERE TIPODOC IN @types AND ANO=@year ORDER BY TIPODOC,POR_ARMAZEM,ID" + (locked ? " FOR SHARE" : ""),
            new { types, year }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToArray();
    }
    private static SeriesResult SelectSeries(IEnumerable<SeriesRow> rows, int type, int? warehouse, DateTime fiscal, DateTime today)
    {
        // A null, zero or negative warehouse is refused before any row is examined.
        if (warehouse is not > 0) return new(false, "Seleccione o armazém para verificar a série do documento.", "");
        // A row applies either as a global series (per-warehouse flag 0 and warehouse 0) or as a
        // per-warehouse series for exactly this warehouse.
        var matches = rows.Where(row => row.TypeId == type && row.Year == fiscal.Year && (row.ByWarehouse == 0 && row.WarehouseId == 0 || row.ByWarehouse is not null and not 0 && row.WarehouseId == warehouse)).ToArray();
        if (matches.Length == 0) return new(false, "Não existe uma série configurada para este tipo, ano e armazém.", "");
        // More than one match counts as a configuration error, not a choice to make.
        if (matches.Length > 1) return new(false, "Existem várias séries aplicáveis ao tipo, ano e armazém. Corrija a configuração no Administrador.", "");
        var row = matches[0];
        // Missing limits default to 1 January and 31 December of the fiscal year. An unreadable
        // limit, or a start after the end, fails.
        if (!TryLimit(row.StartText, new DateTime(fiscal.Year, 1, 1), out var start) || !TryLimit(row.EndText, new DateTime(fiscal.Year, 12, 31), out var end) || start > end) return new(false, "A série contém datas de vigência inválidas. Corrija a configuração no Administrador.", "");
        // Both today and the document date must fall within the series' validity window.
        if (today.Date < start || today.Date > end) return new(false, "A série deste documento não está dentro do prazo na data actual.", "");
        if (fiscal.Date < start || fiscal.Date > end) return new(false, "A data do documento está fora da vigência da série.", "");
        return new(true, "", Hash(new { series = row, Start = start, End = end }));
    }
    /// <summary>
    /// A null text uses the fallback. Parsed values need a year of at least 1000 and are cut to the
    /// date part.
    /// </summary>
    private static bool TryLimit(string? text, DateTime fallback, out DateTime value) { if (text is null) { value = fallback; return true; } if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value) && value.Year >= 1000) { value = value.Date; return true; } value = default; return false; }
    /// <summary>
    /// AccessMode and ProfileId are decimals, which lets the caller reject non-integral stored
    /// values.
    /// </summary>
    private sealed class Account { public int Id { get; set; } public string? Login { get; set; } public int? LoginType { get; set; } public decimal? AccessMode { get; set; } public decimal? ProfileId { get; set; } public int? Level { get; set; } }
    /// <summary>
    /// Code and SourceDocuments default to empty strings, matching the COALESCE in the query, so
    /// the Trim calls never see null.
    /// </summary>
    private sealed class PermissionType { public int Id { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public int? Level { get; set; } public int? Stock { get; set; } public int? CurrentAccount { get; set; } public int? ReturnDocument { get; set; } public int? FinancialType { get; set; } public int? PermissionCode { get; set; } public string SourceDocuments { get; set; } = ""; }
    private sealed class SeriesRow { public int Id { get; set; } public int? TypeId { get; set; } public int? Year { get; set; } public int? WarehouseId { get; set; } public int? ByWarehouse { get; set; } public string? StartText { get; set; } public string? EndText { get; set; } }
}
