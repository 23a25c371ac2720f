/*
 * Maintains the family and subfamily classification tables and lists the articles that belong to
 * one classification. Every write opens its own repeatable-read transaction and runs in a fixed
 * order: read and lock the operator's permissions, lock and compare the stored row, check names or
 * dependencies, write the row, then add an audit row before committing. Permissions come from the
 * article grant and the operator's role. The same permission read serves both the client and the
 * writes. Dependency lookups are shared by deletion and by new-id allocation, so a fresh id never
 * collides with rows that still reference it.
 */
using System.Data.Common;
using System.Text.Json;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using CommandDefinition = Dapper.CommandDefinition;
using CommandFlags = Dapper.CommandFlags;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

// ERP family/subfamily maintenance.  Creating and editing follow the operator's
// article grant; only supervisors delete, after a dependency check made while
// holding the catalog/item locks.  Every change is recorded in
// zenvitor_family_catalog_audit.
internal sealed class MySqlFamilyCatalog
{
    /// <summary>
    /// All three flags are false; returned whenever there is no operator, no grant stamp, or the
    /// audit table cannot be read.
    /// </summary>
    private static readonly FamilyCatalogPermissions ReadOnly = new(false, false, false);
    private readonly IDbConnectionFactory _factory; private readonly bool _editingEnabled;
    /// <summary>
    /// Yields null when no operator is signed in, which makes every write throw and every
    /// permission check read-only.
    /// </summary>
    private readonly Func<CancellationToken, Task<OperatorProfile?>> _operatorProvider;

    public MySqlFamilyCatalog(IDbConnectionFactory factory, bool editingEnabled,
        Func<CancellationToken, Task<OperatorProfile?>> operatorProvider)
    { _factory = factory; _editingEnabled = editingEnabled; _operatorProvider = operatorProvider; }

    // Same read path `SaveAsync`/`DeleteAsync` use, so the client's enabled/disabled state
    // matches what the writes will allow; a missing audit table or privilege leaves it read-only.
    public async Task<FamilyCatalogPermissions> GetPermissionsAsync(CancellationToken ct)
    {
        OperatorProfile? actor = await GetActorAsync(ct).ConfigureAwait(false);
        if (actor is null) return ReadOnly;
        await using DbConnection connection = await _factory.OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            // LIMIT 0 returns no rows, so the result is discarded; the query only proves the audit
            // table exists and is readable, because writes would fail at the audit insert
            // otherwise.
            await connection.ExecuteScalarAsync<int?>(Command("SELECT classification_id FROM zenvitor_family_catalog_audit LIMIT 0", ct)).ConfigureAwait(false);
            return await ReadPermissionsAsync(connection, null, actor, ct).ConfigureAwait(false);
        }
        catch (MySqlException error) when (error.Number is 1142 or 1143 or 1146) { return ReadOnly; }
    }

    public async Task<FamilyCatalogDetails> GetDetailsAsync(FamilyCatalogKey key, int page, CancellationToken ct)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(page);
        // Id 0 is the reserved classification, so it is never shown in detail.
        if (key.Id == 0) return null!;
        await using DbConnection connection = await _factory.OpenConnectionAsync(ct).ConfigureAwait(false);
        // Issued before the transaction begins so that it applies to the snapshot read below.
        await connection.ExecuteAsync(Command("SET TRANSACTION READ ONLY", ct)).ConfigureAwait(false);
        // One repeatable-read snapshot keeps the entry, subfamily count, item total and page
        // consistent with each other.
        await using DbTransaction transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        FamilyCatalogEntry? entry = await ReadEntryAsync(connection, transaction, key, false, ct).ConfigureAwait(false);
        if (entry is null) return null!;
        // For a family this counts its subfamilies; a subfamily has none, so it gets 0 without a
        // query.
        int count = key.IsSubfamily
            ? 0 : await connection.ExecuteScalarAsync<int>(Command("SELECT COUNT(*) FROM produtos_sub_grupos WHERE GRUPO_ID=@id", ct, new { id = key.Id }, transaction)).ConfigureAwait(false);
        // A family's items include those whose own family column differs but whose subfamily
        // belongs to this family; rows linked to subfamily 0 are excluded from that path.
        string where = key.IsSubfamily
            ? "p.SUB_GRUPO_ID=@id"
            : "(p.GRUPO_ID=@id OR EXISTS (\n    SELECT 1 FROM produtos_sub_grupos linked WHERE linked.ID=p.SUB_GRUPO_ID\n    AND linked.ID<>0 AND linked.GRUPO_ID=@id))";
        // Pages are zero-based with 100 rows each; page 3 gives offset 300, computed as long so a
        // large page number cannot overflow int.
        var parameters = new { id = key.Id, offset = (long)page * 100, limit = 100 };
        long total;
        FamilyCatalogItem[] items;
        using (SqlMapper.GridReader reader = await connection.QueryMultipleAsync(Command(
            $"SELECT COUNT(*) FROM produtos p WHERE {where};\nSELECT p.ID Id, COALESCE(p.CODIGO,'') Code, COALESCE(p.NOME,'') Name,\n       COALESCE(NULLIF(f.NOME,''), CAST(NULLIF(p.GRUPO_ID,0) AS CHAR)) Family,\n       COALESCE(NULLIF(s.NOME,''), CAST(NULLIF(p.SUB_GRUPO_ID,0) AS CHAR)) Subfamily,\n       COALESCE(p.DESCONTINUADO<>0,0) Discontinued\nFROM produtos p\nLEFT JOIN produtos_grupos f ON f.ID=p.GRUPO_ID AND f.ID<>0\nLEFT JOIN produtos_sub_grupos s ON s.ID=p.SUB_GRUPO_ID AND s.ID<>0\nWHERE {where}\nORDER BY p.NOME,p.CODIGO,p.ID LIMIT @limit OFFSET @offset;", ct, parameters, transaction)).ConfigureAwait(false))
        {
            // The first result set is the unpaged total and the second is the page, in the order
            // the SQL lists them.
            total = await reader.ReadSingleAsync<long>().ConfigureAwait(false);
            IEnumerable<ItemRow> rows = await reader.ReadAsync<ItemRow>().ConfigureAwait(false);
            items = [.. rows.Select(row => new FamilyCatalogItem(
                row.Id, row.Code, row.Name, row.Family, row.Subfamily, row.Discontinued))];
        }
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return new(entry, count, total, items);
    }

    public async Task<FamilyCatalogKey> SaveAsync(FamilyCatalogEntry? original, int? parentId,
        string name, string? description, CancellationToken ct)
    {
        // Validation runs on trimmed values, so a name of only spaces becomes empty and is
        // rejected, and a blank description is stored as null.
        name = name.Trim();
        string? descriptionValue = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        if (name.Length is 0 or > 150 || descriptionValue?.Length > 255)
            throw new InvalidOperationException("Introduza um nome até 150 caracteres e uma descrição até 255 caracteres.");
        // Editing the reserved id 0 is refused, and so is creating a subfamily under parent 0.
        if (original is { Key.Id: 0 } || original is null && parentId == 0)
            throw new InvalidOperationException("Seleccione uma família válida.");
        OperatorProfile? actor = await GetActorAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("A edição de famílias requer um operador autorizado.");
        await using DbConnection connection = await _factory.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using DbTransaction transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        // The row for the permission decision holds a shared lock to the end of the transaction.
        FamilyCatalogPermissions permissions = await ReadPermissionsAsync(connection, transaction, actor, ct)
            .ConfigureAwait(false);
        // Creation needs CanCreate and editing needs CanEdit; delete authority plays no part here.
        if (original is null ? !permissions.CanCreate : !permissions.CanEdit)
            throw new InvalidOperationException("O perfil do operador não permite esta alteração.");
        // An existing entry keeps its own level; a new entry is a subfamily exactly when a parent
        // id is given.
        bool isSubfamily = original?.Key.IsSubfamily ?? parentId is not null;
        string table = Table(isSubfamily);
        if (original is null && parentId is not null)
        {
            // FOR UPDATE locks the parent family row, so a concurrent delete of that family waits
            // until this transaction ends.
            FamilyCatalogEntry? parent = await ReadEntryAsync(connection, transaction,
                new FamilyCatalogKey(parentId.Value, false), true, ct).ConfigureAwait(false);
            if (parent is null)
                throw new InvalidOperationException("A família seleccionada deixou de existir. Actualize o catálogo.");
        }
        if (original is not null)
        {
            await CheckOriginalAsync(connection, transaction, original, ct).ConfigureAwait(false);
            // The parent of an existing entry is taken from the original, and the UPDATE below
            // never touches GRUPO_ID, so an edit cannot move a subfamily.
            parentId = original.ParentId;
        }
        // New ids come from the allocator only after all checks have passed, so a rejected create
        // does not advance the counter.
        int id = original?.Key.Id ?? await AllocateIdAsync(connection, transaction, isSubfamily, ct)
            .ConfigureAwait(false);
        var key = new FamilyCatalogKey(id, isSubfamily);
        var saved = new FamilyCatalogEntry(key, name, descriptionValue, parentId);
        // When the trimmed values match the original, nothing is written and no audit row is
        // added.
        if (saved == original) return key;
        var writeParameters = new { id, name, description = descriptionValue, parent = parentId };
        // Uniqueness is checked only when the name changes; for subfamilies it is scoped to the
        // parent with a null-safe comparison, so two families may each have a subfamily with the
        // same name.
        if (!string.Equals(original?.Name, name, StringComparison.Ordinal)
            && await connection.ExecuteScalarAsync<int?>(Command(
                $"SELECT ID FROM {table} WHERE NOME=@name AND ID<>0 AND ID<>@id{(isSubfamily ? " AND GRUPO_ID <=> @parent" : "")} LIMIT 1 FOR SHARE",
                ct, writeParameters, transaction)).ConfigureAwait(false) is not null)
            throw new InvalidOperationException("Já existe uma classificação com esse nome neste nível.");
        string sql = original is null
            ? isSubfamily
                ? $"INSERT INTO {table}(ID,NOME,DESCRICAO,GRUPO_ID) VALUES(@id,@name,@description,@parent)"
                : $"INSERT INTO {table}(ID,NOME,DESCRICAO) VALUES(@id,@name,@description)"
            : $"UPDATE {table} SET NOME=@name,DESCRICAO=@description WHERE ID=@id";
        // Any exception before the commit leaves the transaction uncommitted, and disposing it
        // rolls back the write together with the allocator update.
        await connection.ExecuteAsync(Command(sql, ct, writeParameters, transaction)).ConfigureAwait(false);
        await WriteAuditAsync(connection, transaction, actor, original is null ? "create" : "update",
            key, original, saved, ct).ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return key;
    }

    public async Task DeleteAsync(FamilyCatalogEntry original, CancellationToken ct)
    {
        // Id 0 is rejected before any connection is opened.
        if (original.Key.Id == 0) throw new InvalidOperationException("A classificação reservada não pode ser eliminada.");
        OperatorProfile? actor = await GetActorAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("A eliminação requer um supervisor.");
        await using DbConnection connection = await _factory.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using DbTransaction transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        FamilyCatalogPermissions permissions = await ReadPermissionsAsync(connection, transaction, actor, ct)
            .ConfigureAwait(false);
        if (!permissions.CanDelete) throw new InvalidOperationException("A eliminação requer um supervisor.");
        // The row is locked and compared before the dependency scan, so a stale client copy fails
        // first with the refresh message.
        await CheckOriginalAsync(connection, transaction, original, ct).ConfigureAwait(false);
        FamilyCatalogKey key = original.Key;
        // Only the first dependency found is reported, in the order of the reference lists.
        Reference? dependency = await FindDependencyAsync(connection, transaction, key, ct).ConfigureAwait(false);
        if (dependency is not null) throw new InvalidOperationException(dependency.Message);
        await connection.ExecuteAsync(Command($"DELETE FROM {Table(key.IsSubfamily)} WHERE ID=@id", ct, new { id = key.Id }, transaction)).ConfigureAwait(false);
        await WriteAuditAsync(connection, transaction, actor, "delete", key, original, null, ct).ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Optional marks tables that may be absent; a missing optional table is skipped rather than
    /// treated as a failure.
    /// </summary>
    private sealed record Reference(string Table, string Column, string Message, bool Optional = false);
    /// <summary>
    /// Order matters because the first match supplies the error text; articles are checked first.
    /// </summary>
    private static readonly Reference[] FamilyReferences =
    [
        new("produtos", "GRUPO_ID", "Há artigos associados a esta classificação."),
        new("produtos_sub_grupos", "GRUPO_ID", "Há subfamílias associadas a esta família."),
        new("produtos_grupos", "GRUPO_PAI", "Há famílias dependentes desta família."),
        new("posgourmet_posto_familias", "FAMILIA_ID", "Esta família está associada a postos de venda.", true),
        new("clientesobjectivos", "Familia", "Esta classificação está associada a objectivos comerciais.", true),
        new("orcamentos", "Familia", "Esta classificação está associada a orçamentos.", true),
    ];
    private static readonly Reference[] SubfamilyReferences =
    [
        new("produtos", "SUB_GRUPO_ID", "Há artigos associados a esta classificação."),
        new("clientesobjectivos", "SubFamilia", "Esta classificação está associada a objectivos comerciais.", true),
        new("orcamentos", "SubFamilia", "Esta classificação está associada a orçamentos.", true),
    ];

    private async Task<OperatorProfile?> GetActorAsync(CancellationToken ct) =>
        _editingEnabled && _operatorProvider is not null ? await _operatorProvider(ct).ConfigureAwait(false) : null;

    // Create/edit authority comes from `MySqlArticleEditor.ReadGrantAsync`; an empty grant
    // stamp leaves everything read-only.  Delete authority is a supervisor (role 2/3) check.
    private static async Task<FamilyCatalogPermissions> ReadPermissionsAsync(DbConnection connection,
        DbTransaction? transaction, OperatorProfile? actor, CancellationToken ct)
    {
        // Locks are taken only inside a transaction; the unlocked path serves the client's
        // display.
        bool locked = transaction is not null;
        MySqlArticleEditor.ArticleGrant grant = await MySqlArticleEditor.ReadGrantAsync(connection,
            transaction, actor, locked, ct).ConfigureAwait(false);
        // An empty stamp means no grant, so even a supervisor role gets no rights.
        if (grant.Stamp.Length == 0) return ReadOnly;
        int? roleId = await connection.ExecuteScalarAsync<int?>(Command(
            "SELECT NIVEL_ID FROM utilizador WHERE ID=@id" + (locked ? " FOR SHARE" : ""),
            ct, new { id = actor!.Id }, transaction)).ConfigureAwait(false);
        // CanDelete depends only on the role, independent of the grant's add and edit flags.
        bool isSupervisor = roleId is 2 or 3;
        return new(grant.CanAdd, grant.CanEdit, isSupervisor);
    }

    private static string Table(bool isSubfamily) => isSubfamily ? "produtos_sub_grupos" : "produtos_grupos";

    private static async Task<Reference?> FindDependencyAsync(DbConnection connection,
        DbTransaction transaction, FamilyCatalogKey key, CancellationToken ct)
    {
        // Each reference is queried separately with LIMIT 1, and FOR SHARE holds the matched rows
        // so no new reference can be committed in between.
        Reference[] references = key.IsSubfamily ? SubfamilyReferences : FamilyReferences;
        foreach (Reference reference in references)
        {
            try
            {
                int? hit = await connection.ExecuteScalarAsync<int?>(Command(
                    $"SELECT 1 FROM {reference.Table} WHERE {reference.Column}=@id LIMIT 1 FOR SHARE", ct,
                    new { id = key.Id }, transaction)).ConfigureAwait(false);
                if (hit is not null) return reference;
            }
            catch (MySqlException error) when (reference.Optional && error.Number == 1146) { }
        }
        return null;
    }

    private sealed class ClassificationRow { public string Name { get; set; } = ""; public string? Description { get; set; } public int? ParentId { get; set; } }

    private static async Task<FamilyCatalogEntry?> ReadEntryAsync(DbConnection connection,
        DbTransaction transaction, FamilyCatalogKey key, bool locked, CancellationToken ct)
    {
        // Families have no parent column, so NULL is selected and ParentId comes back null.
        string parentColumn = key.IsSubfamily ? "GRUPO_ID" : "NULL";
        ClassificationRow? row = await connection.QuerySingleOrDefaultAsync<ClassificationRow>(Command(
            $"SELECT COALESCE(NOME,'') Name,DESCRICAO Description,{parentColumn} ParentId FROM {Table(key.IsSubfamily)} WHERE ID=@id{(locked ? " FOR UPDATE" : "")}",
            ct, new { id = key.Id }, transaction)).ConfigureAwait(false);
        // An empty or null NOME is read as an empty string, which keeps the comparison in
        // CheckOriginalAsync stable.
        return row is null ? null : new(key, row.Name, row.Description, row.ParentId);
    }

    private static async Task CheckOriginalAsync(DbConnection connection, DbTransaction transaction,
        FamilyCatalogEntry original, CancellationToken ct)
    {
        // Name, description and parent are all compared, so any concurrent change, or a deletion
        // that yields null, aborts the operation.
        FamilyCatalogEntry? current = await ReadEntryAsync(connection, transaction, original.Key, true, ct).ConfigureAwait(false);
        if (current != original) throw new InvalidOperationException("A classificação foi alterada ou eliminada. Actualize o catálogo antes de continuar.");
    }

    private static async Task<int> AllocateIdAsync(DbConnection connection, DbTransaction transaction,
        bool isSubfamily, CancellationToken ct)
    {
        var scope = new { scope = isSubfamily ? "subfamily" : "family" };
        // INSERT IGNORE creates the counter row at 1 the first time a scope is used and leaves an
        // existing row untouched.
        await connection.ExecuteAsync(Command("INSERT IGNORE INTO zenvitor_article_id_allocator(allocator_key,next_id) VALUES(@scope,1)", ct, scope, transaction)).ConfigureAwait(false);
        long next = await connection.ExecuteScalarAsync<long>(Command("SELECT next_id FROM zenvitor_article_id_allocator WHERE allocator_key=@scope FOR UPDATE", ct, scope, transaction)).ConfigureAwait(false);
        // Locking the highest id too means rows inserted without the allocator still push the next
        // id past them.
        long? maximum = await connection.ExecuteScalarAsync<long?>(Command($"SELECT ID FROM {Table(isSubfamily)} WHERE ID>0 ORDER BY ID DESC LIMIT 1 FOR UPDATE", ct, transaction: transaction)).ConfigureAwait(false);
        // For example, with next_id 5 and a highest existing id of 7 the candidate is 8; if
        // articles still reference 8, the loop moves on to 9.
        long id = Math.Max(next, (maximum ?? 0) + 1);
        while (id <= int.MaxValue && await FindDependencyAsync(connection, transaction, new((int)id, isSubfamily), ct).ConfigureAwait(false) is not null) id++;
        // The candidate is kept as long so that stepping past int.MaxValue is detected instead of
        // wrapping.
        if (id > int.MaxValue) throw new InvalidOperationException("O catálogo atingiu o limite de identificadores.");
        // The counter is stored one past the id handed out, and stays locked until commit, so
        // concurrent creators in the same scope are serialized.
        await connection.ExecuteAsync(Command("UPDATE zenvitor_article_id_allocator SET next_id=@next WHERE allocator_key=@scope", ct, new { scope.scope, next = id + 1 }, transaction)).ConfigureAwait(false);
        return (int)id;
    }

    /// <summary>
    /// A create stores only the after image and a delete only the before image; the server's UTC
    /// clock is used rather than the client's.
    /// </summary>
    private static Task WriteAuditAsync(DbConnection connection, DbTransaction transaction,
        OperatorProfile actor, string action, FamilyCatalogKey key, FamilyCatalogEntry? before,
        FamilyCatalogEntry? after, CancellationToken ct) =>
        connection.ExecuteAsync(Command("""
            INSERT INTO zenvitor_family_catalog_audit
                (classification_id,kind,action,actor_operator_id,actor_login,terminal,before_json,after_json,recorded_at_utc)
            VALUES (@id,@kind,@action,@operatorId,@login,@terminal,@beforeJson,@afterJson,UTC_TIMESTAMP(6))
            """, ct, new
            {
                id = key.Id,
                kind = key.IsSubfamily ? "subfamily" : "family",
                action,
                operatorId = actor.Id,
                login = actor.Login,
                terminal = Environment.MachineName,
                beforeJson = before is null ? null : JsonSerializer.Serialize(before),
                afterJson = after is null ? null : JsonSerializer.Serialize(after),
            }, transaction));

    /// <summary>
    /// Properties match the column aliases in the item query so that Dapper can map them by name.
    /// </summary>
    private sealed class ItemRow
    {
        public int Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Family { get; set; }
        public string? Subfamily { get; set; }
        public bool Discontinued { get; set; }
    }

    /// <summary>
    /// Buffered execution reads the whole result before returning, and every command carries the
    /// caller's cancellation token.
    /// </summary>
    private static CommandDefinition Command(string sql, CancellationToken ct,
        object? parameters = null, DbTransaction? transaction = null) =>
        new(sql, parameters, transaction, flags: CommandFlags.Buffered, cancellationToken: ct);
}
