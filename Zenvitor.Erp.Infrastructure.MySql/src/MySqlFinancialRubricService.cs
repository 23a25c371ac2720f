/*
 * Reads and writes treasury rubrics: rows of produtos whose type has COD_Permissao=1, each paired
 * with legacy orcamentos rows per code and year holding twelve monthly amounts. The catalog,
 * snapshot and save paths resolve the operator through the provider into a Grant and refuse access
 * without the navigator permission key. Snapshots carry concurrency tokens that are SHA-256 hashes
 * of the exact raw columns. A save runs in one repeatable-read transaction: it re-verifies the
 * grant, locks rows and compares tokens, writes header and budget, re-reads the result and records
 * an audit row keyed by the operation id, so a repeated operation returns the audited snapshot
 * instead of writing again.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>Consults and maintains the legacy product and yearly budget rubrics.</summary>
public sealed partial class MySqlFinancialRubricService(IDbConnectionFactory factory, bool editingEnabled = false, Func<CancellationToken, Task<OperatorProfile?>>? operatorProvider = null) : IFinancialRubricService
{
    /// <summary>
    /// ReadGrant filters navegador_permissoes on this key in SQL and then matches it again
    /// case-insensitively in C#, so access does not depend on the column's collation alone.
    /// </summary>
    private const string PermissionKey = "TesourariaDespesas-Rubricas";

    /// <summary>True when editing is enabled and an operator provider is configured.</summary>
    public bool CanEditFinancialRubrics => editingEnabled && operatorProvider is not null;

    /// <inheritdoc />
    public async Task<FinancialRubricKind> GetRubricKindAsync(int articleId, CancellationToken cancellationToken = default)
    {
        // Non-positive identifiers return NotFound without opening a connection.
        if (articleId <= 0) return FinancialRubricKind.NotFound;
        var cn = await factory.OpenConnectionAsync(cancellationToken);
        try
        {
            // 2 means a treasury type and 1 any other type or none (a missing article gives no row).
            // The result is cast straight to FinancialRubricKind, so these numbers must match its values.
            const string readKind = """
                SELECT CASE WHEN t.COD_Permissao=1 THEN 2 ELSE 1 END
                  FROM produtos p LEFT JOIN produtos_tipo t ON t.ID=p.TIPO_ID WHERE p.ID=@id
                """;
            var value = await cn.ExecuteScalarAsync<int?>(Cmd(readKind, new { id = articleId }, null, cancellationToken));
            return value is null ? FinancialRubricKind.NotFound : (FinancialRubricKind)value.Value;
        }
        finally { if (cn is not null) await cn.DisposeAsync(); }
    }

    /// <summary>
    /// Every query goes through this helper, so each command has a 60-second timeout and joins the
    /// given transaction when one is passed.
    /// </summary>
    private static CommandDefinition Cmd(string sql, object? parameters, DbTransaction? tx, CancellationToken ct) =>
        new(sql, parameters, tx, 60, cancellationToken: ct);
    /// <inheritdoc />
    public async Task<FinancialRubricCatalog> GetFinancialRubricCatalogAsync(CancellationToken cancellationToken = default)
    {
        var cn = await factory.OpenConnectionAsync(cancellationToken);
        try
        {
            // The grant is read outside any transaction and without locks; a RubricAccessException
            // from here or from RequireView is not caught and reaches the caller.
            var grant = await ReadGrant(cn, null, false, cancellationToken);
            RequireView(grant);
            return await Catalog(cn, null, grant, cancellationToken);
        }
        finally { if (cn is not null) await cn.DisposeAsync(); }
    }
    /// <summary>
    /// Sends four SELECTs in one batch: treasury types; families that are flagged or contain a
    /// product of a treasury type; subfamilies under such a family or containing such a product;
    /// and the company's currency codes. SaveFinancialRubricAsync calls it inside its transaction
    /// so the ids it validates come from the same snapshot it writes against.
    /// </summary>
    private async Task<FinancialRubricCatalog> Catalog(DbConnection cn, DbTransaction? tx, Grant grant, CancellationToken ct)
    {
        const string sql = """
            SELECT ID Id,COALESCE(CONVERT(TIPO USING utf8mb4),'') Name FROM produtos_tipo WHERE COD_Permissao=1 ORDER BY TIPO,ID;
            SELECT g.ID Id,COALESCE(CONVERT(g.NOME USING utf8mb4),'') Name FROM produtos_grupos g
              WHERE g.COD_Permissao=1 OR EXISTS(SELECT 1 FROM produtos p JOIN produtos_tipo t ON t.ID=p.TIPO_ID WHERE p.GRUPO_ID=g.ID AND t.COD_Permissao=1) ORDER BY g.NOME,g.ID;
            SELECT s.ID Id,COALESCE(CONVERT(s.NOME USING utf8mb4),'') Name,s.GRUPO_ID ParentId FROM produtos_sub_grupos s
              WHERE EXISTS(SELECT 1 FROM produtos_grupos g WHERE g.ID=s.GRUPO_ID AND (g.COD_Permissao=1 OR EXISTS(SELECT 1 FROM produtos p JOIN produtos_tipo t ON t.ID=p.TIPO_ID WHERE p.GRUPO_ID=g.ID AND t.COD_Permissao=1)))
                OR EXISTS(SELECT 1 FROM produtos p JOIN produtos_tipo t ON t.ID=p.TIPO_ID WHERE p.SUB_GRUPO_ID=s.ID AND t.COD_Permissao=1) ORDER BY s.NOME,s.ID;
            SELECT DISTINCT MOEDA_CODIGO FROM unidades WHERE ID>0 AND MOEDA_CODIGO IS NOT NULL AND TRIM(MOEDA_CODIGO)<>'';
            """;
        // The grid readers below must consume the result sets in the same order as the SELECT
        // statements.
        using var result = await cn.QueryMultipleAsync(Cmd(sql, null, tx, ct));
        var types = (await result.ReadAsync<FinancialRubricOption>()).ToArray();
        var families = (await result.ReadAsync<FinancialRubricOption>()).ToArray();
        var subfamilies = (await result.ReadAsync<FinancialRubricOption>()).ToArray();
        // SQL DISTINCT follows the column collation, so codes are de-duplicated again
        // case-insensitively; "EUR" and "eur" count as one currency.
        var currencies = (await result.ReadAsync<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A currency is reported only when exactly one remains; zero or several codes give an
        // empty string and the second warning.
        var currency = currencies.Length == 1 ? currencies[0] : "";
        var warnings = new List<string>();
        if (currency.Length > 0)
            warnings.Add($"Moeda actual da empresa, apenas como referência: {currency}. Confirme a moeda dos orçamentos históricos antes de os comparar.");
        else warnings.Add("A moeda actual da empresa não foi identificada de forma única.");
        return new FinancialRubricCatalog
        {
            CanView = grant.Allowed,
            CanCreate = CanEditFinancialRubrics && grant.Allowed,
            CanEdit = CanEditFinancialRubrics && grant.Allowed,
            Types = types,
            Families = families,
            Subfamilies = subfamilies,
            CompanyCurrencyCode = currency,
            Warnings = warnings,
            PermissionMessage = CanEditFinancialRubrics ? "" : "A gravação de rubricas não está autorizada neste posto."
        };
    }
    /// <inheritdoc />
    public async Task<FinancialRubricSnapshot?> GetFinancialRubricAsync(int articleId, int year, CancellationToken cancellationToken = default)
    {
        // The year is validated before the id, so an out-of-range year throws RubricRuleException
        // even for a non-positive id.
        ValidateYear(year);
        if (articleId <= 0) return null;
        var cn = await factory.OpenConnectionAsync(cancellationToken);
        try
        {
            // MySQL applies a SET TRANSACTION without scope only to the next transaction, so it
            // must run before the transaction starts to make it read-only.
            await cn.ExecuteAsync(Cmd("SET TRANSACTION READ ONLY", null, null, cancellationToken));
            // Repeatable read gives the grant, header and budget reads one consistent snapshot, so
            // the header and budget tokens describe the same moment.
            var tx = await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken);
            try
            {
                var grant = await ReadGrant(cn, tx, false, cancellationToken);
                RequireView(grant);
                var header = await ReadHeader(cn, tx, articleId, false, grant, cancellationToken);
                // Returning here skips the commit; the read-only transaction is disposed
                // uncommitted, which has nothing to undo.
                if (header is null) return null;
                var budget = await ReadBudget(cn, tx, articleId, header.Values.Code, year, false, cancellationToken);
                var snapshot = Snapshot(header, budget, grant);
                await tx.CommitAsync(cancellationToken);
                return snapshot;
            }
            finally { if (tx is not null) await tx.DisposeAsync(); }
        }
        finally { if (cn is not null) await cn.DisposeAsync(); }
    }
    /// <inheritdoc />
    public async Task<FinancialRubricBudgetSnapshot?> GetFinancialRubricBudgetAsync(int articleId, int year, CancellationToken cancellationToken = default) =>
        (await GetFinancialRubricAsync(articleId, year, cancellationToken))?.Budget;
    private static async Task<BudgetRead> ReadBudget(DbConnection cn, DbTransaction tx, int articleId, string code, int year, bool @lock, CancellationToken ct)
    {
        // A missing version row counts as version 0, the same value SaveBudget inserts before its
        // first increment.
        var version = await cn.ExecuteScalarAsync<long?>(Cmd("SELECT row_version FROM zenvitor_financial_rubric_budget_versions WHERE article_id=@id AND budget_year=@year" + (@lock ? " FOR UPDATE" : ""), new { id = articleId, year }, tx, ct)) ?? 0;
        var months = string.Join(",", Enumerable.Range(1, 12).Select(month => "Mes" + month));
        // LIMIT 10001 keeps the read bounded while still showing whether more than 10000 rows
        // exist.
        var legacy = await cn.QueryAsync<object>(Cmd("SELECT ID,P_Codigo,Ano,Familia,SubFamilia," + months + " FROM orcamentos WHERE P_Codigo=@code AND Ano=@year ORDER BY ID LIMIT 10001" + (@lock ? " FOR UPDATE" : ""), new { code, year }, tx, ct));
        // Dapper returns untyped rows as dictionaries keyed by column name, which Amount, Raw and
        // SaveBudget read by key.
        var rows = legacy.Cast<IDictionary<string, object?>>().ToArray();
        var values = rows.Length == 1 ? Enumerable.Range(1, 12).Select(month => Amount(rows[0]["Mes" + month])).ToArray() : new decimal?[12];
        var warnings = new List<string>();
        // With 10001 fetched rows the message says "mais de 10000"; with 3 it states 3.
        if (rows.Length > 1) warnings.Add("Existem " + (rows.Length > 10000 ? "mais de 10000" : rows.Length.ToString(CultureInfo.InvariantCulture)) + " orçamentos para esta rubrica e ano. A gravação do orçamento está bloqueada até reconciliação no Administrador; os registos não foram somados nem substituídos.");
        // A month that is stored but came back null from Amount could not be converted to decimal,
        // for example a double of 1e30; it is flagged rather than shown as empty.
        if (rows.Length == 1 && Enumerable.Range(1, 12).Any(month => rows[0]["Mes" + month] is not null and not DBNull && values[month - 1] is null))
            warnings.Add("Alguns valores históricos excedem a representação decimal disponível. Permanecem desconhecidos na ficha e são preservados se não forem alterados.");
        var token = Hash(new { Server = cn.DataSource, cn.Database, articleId, code, year, version, Rows = rows.Select(Raw) });
        return new(new(year, values, rows.Length > 0, rows.Length, token) { CanEdit = rows.Length <= 1, Warnings = warnings }, rows, version);
    }
    /// <inheritdoc />
    public async Task<FinancialRubricSaveResult> SaveFinancialRubricAsync(int? articleId, FinancialRubricSnapshot original, FinancialRubricValues values, FinancialRubricBudgetValues? budget = null, CancellationToken cancellationToken = default)
    {
        // Only values is checked here; a null original is valid and means a new rubric.
        ArgumentNullException.ThrowIfNull(values);
        if (!CanEditFinancialRubrics) return new(FinancialRubricSaveStatus.NotAuthorized, "A gravação de rubricas não está autorizada neste posto.");
        // A new rubric comes with neither id nor snapshot; an existing one with the snapshot of that id.
        if (articleId is not null && (articleId <= 0 || original?.Id != articleId) || articleId is null && original is not null)
            return new(FinancialRubricSaveStatus.ValidationFailed, "A ficha não corresponde à rubrica. Reabra a rubrica.");
        // The request hash covers the target, the tokens the edit started from and every value, so
        // a repeat of the same operation is recognised and its reuse with other data refused.
        var requestHash = Hash(new { articleId, Token = original?.ConcurrencyToken, BudgetToken = original?.Budget.ConcurrencyToken, values, budget });
        // The operation id as text is the key under which the audit row is stored and later looked
        // up.
        var operation = values.OperationId.ToString("D");
        // Set just before the commit, it decides which DbException handler applies: a failure
        // before it guarantees nothing was saved.
        var committed = false;
        try
        {
            await using var cn = await factory.OpenConnectionAsync(cancellationToken);
            // This first grant read is unlocked and outside the transaction; VerifyGrant repeats
            // it under lock and compares the stamps.
            var grant = await ReadGrant(cn, null, false, cancellationToken);
            RequireView(grant);
            await using var tx = await cn.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken);
            // The audit lookup comes before VerifyGrant, so a repeat of a committed operation
            // returns after only the unlocked grant check above.
            var retry = await cn.QuerySingleOrDefaultAsync<AuditRetry>(Cmd("SELECT request_sha256 RequestHash,after_json SnapshotJson FROM zenvitor_article_audit WHERE operation_id=@operation", new { operation }, tx, cancellationToken));
            if (retry is not null)
            {
                if (retry.RequestHash != requestHash) return new(FinancialRubricSaveStatus.ValidationFailed, "A identificação desta operação já foi utilizada com outros dados. Reabra a ficha.");
                // The earlier attempt committed: its result is handed back and nothing is written again.
                var saved = JsonSerializer.Deserialize<FinancialRubricSnapshot>(retry.SnapshotJson)!;
                // Committing here only ends the transaction; nothing has been written on this
                // path.
                await tx.CommitAsync(cancellationToken);
                return new(FinancialRubricSaveStatus.Saved, "A gravação já tinha sido concluída; não foi repetida.", saved.Id, saved);
            }
            await VerifyGrant(cn, tx, grant, cancellationToken);
            // Reading the catalog inside the transaction makes ValidateValues check ids against
            // the same snapshot the writes use.
            var catalog = await Catalog(cn, tx, grant, cancellationToken);
            HeaderRead? current = null;
            if (articleId is int existing)
            {
                // The header is locked FOR UPDATE; ReadHeader also returns null when the article's
                // type is no longer a treasury type, so such a rubric is reported as gone.
                current = await ReadHeader(cn, tx, existing, true, grant, cancellationToken);
                if (current is null) return new(FinancialRubricSaveStatus.Conflict, "A rubrica deixou de existir. Actualize a listagem antes de continuar.");
                // original cannot be null here, because the check above rejects an existing id
                // whose snapshot is missing or has another Id.
                if (current.Token != original!.ConcurrencyToken) return new(FinancialRubricSaveStatus.Conflict, "A rubrica foi alterada noutro posto. Reabra a ficha antes de voltar a guardar.");
            }
            ValidateValues(current?.Values, values, catalog);
            // For a new rubric the code must be unused; FOR UPDATE locks the matching row when one
            // exists, and any hit stops the save.
            if (current is null && await cn.ExecuteScalarAsync<int?>(Cmd("SELECT ID FROM produtos WHERE CODIGO=@Code LIMIT 1 FOR UPDATE", new { values.Code }, tx, cancellationToken)) is not null)
                throw new RubricRuleException("Já existe um artigo com este código.");
            // Existing rubrics keep their id; new ones take the next id from the allocator, which
            // never goes below MAX(ID)+1.
            var id = articleId ?? await Allocate(cn, tx, "article", "produtos", cancellationToken);
            var header = new { id, values.Code, values.Name, values.TypeId, values.FamilyId, values.SubfamilyId, values.IsDiscontinued };
            // A new rubric is open to every authorisation level; an existing one is written only
            // when a field differs, so an unchanged header keeps its token.
            if (current is null)
                await cn.ExecuteAsync(Cmd("INSERT INTO produtos(ID,CODIGO,NOME,TIPO_ID,GRUPO_ID,SUB_GRUPO_ID,DESCONTINUADO,NivelAutorizacao,updated_at) VALUES(@id,@Code,@Name,@TypeId,@FamilyId,@SubfamilyId,@IsDiscontinued,0,NOW(6))", header, tx, cancellationToken));
            else if (current.Values with { OperationId = values.OperationId } != values)
                await cn.ExecuteAsync(Cmd("UPDATE produtos SET NOME=@Name,TIPO_ID=@TypeId,GRUPO_ID=@FamilyId,SUB_GRUPO_ID=@SubfamilyId,DESCONTINUADO=@IsDiscontinued,updated_at=NOW(6) WHERE ID=@id", header, tx, cancellationToken));
            // A new rubric has no original budget, so SaveBudget treats an existing row for the
            // code and year as a conflict.
            if (budget is not null) await SaveBudget(cn, tx, id, values.Code, original?.Budget, budget, cancellationToken);
            // The header is re-read under lock so the returned token reflects what was actually
            // stored, including updated_at; a null here leaves the transaction uncommitted.
            var stored = await ReadHeader(cn, tx, id, true, grant, cancellationToken) ?? throw new RubricRuleException("A rubrica gravada não pôde ser relida. A transacção foi revertida.");
            // The snapshot's year is the saved budget year, else the year the edit started from,
            // else today's year; a header-only save opened on 2021 returns the 2021 budget.
            var year = budget?.Year ?? original?.Budget.Year ?? DateTime.Today.Year;
            var snapshot = Snapshot(stored, await ReadBudget(cn, tx, id, values.Code, year, false, cancellationToken), grant);
            // before_json is null on create; login and terminal are cut to 50 and 128 characters
            // before insertion.
            await cn.ExecuteAsync(Cmd("INSERT INTO zenvitor_article_audit(operation_id,article_id,action,request_sha256,before_json,after_json,actor_operator_id,actor_login,terminal,recorded_at_utc)\nVALUES(@operation,@id,@action,@requestHash,@before,@after,@actorId,@login,@terminal,UTC_TIMESTAMP(6))",
                new { operation, id, action = current is null ? "create" : "update", requestHash, before = original is null ? null : JsonSerializer.Serialize(original), after = JsonSerializer.Serialize(snapshot), actorId = grant.Actor.Id, login = Limit(grant.Actor.Login, 50), terminal = Limit(Environment.MachineName, 128) }, tx, cancellationToken));
            // Once the commit is sent its outcome may be unknown; cancellation no longer applies.
            committed = true;
            await tx.CommitAsync(CancellationToken.None);
            // The id is returned so a caller creating a rubric learns the allocated identifier.
            return new(FinancialRubricSaveStatus.Saved, current is null ? "Rubrica criada com sucesso." : "Alterações guardadas com sucesso.", id, snapshot);
        }
        catch (RubricAccessException ex) { return new(FinancialRubricSaveStatus.NotAuthorized, ex.Message); }
        catch (RubricConflictException ex) { return new(FinancialRubricSaveStatus.Conflict, ex.Message); }
        catch (RubricRuleException ex) { return new(FinancialRubricSaveStatus.ValidationFailed, ex.Message); }
        catch (DbException) when (!committed) { return new(FinancialRubricSaveStatus.Unavailable, "Não foi possível gravar a rubrica; nenhuma alteração foi guardada. Tente novamente."); }
        // The failure came with or after the commit, so whether the save applied is unknown; the
        // same operation repeated finds its audit row and settles it.
        catch (DbException) { return new(FinancialRubricSaveStatus.ReconciliationRequired, "Não foi possível confirmar a gravação. Repita para recuperar o resultado da mesma operação."); }
    }
    /// <summary>
    /// Validates the twelve months, locks the version row and the legacy rows, compares the token
    /// the edit started from, writes only the months that differ, bumps the version and re-reads to
    /// confirm exact storage. Every rule or conflict throws, and the caller's handlers turn the
    /// exception into a status while the transaction stays uncommitted.
    /// </summary>
    private static async Task SaveBudget(DbConnection cn, DbTransaction tx, int articleId, string code, FinancialRubricBudgetSnapshot? original, FinancialRubricBudgetValues values, CancellationToken ct)
    {
        ValidateYear(values.Year);
        if (values.Months is null || values.Months.Count != 12) throw new RubricRuleException("O orçamento deve conter exactamente os 12 meses do ano.");
        // INSERT IGNORE ensures a version row exists even for a year with no budget, so the FOR
        // UPDATE in ReadBudget always has a row to lock and concurrent savers of the same article
        // and year run one after the other.
        await cn.ExecuteAsync(Cmd("INSERT IGNORE INTO zenvitor_financial_rubric_budget_versions(article_id,budget_year,row_version) VALUES(@id,@year,0)", new { id = articleId, year = values.Year }, tx, ct));
        var current = await ReadBudget(cn, tx, articleId, code, values.Year, true, ct);
        if (current.Snapshot.IsAmbiguous) throw new RubricRuleException("Existem orçamentos duplicados para esta rubrica e ano. Confirme os registos no Administrador antes de alterar o orçamento.");
        // A snapshot from another year, or a token that no longer matches the locked read, is
        // refused rather than overwriting another terminal's changes.
        if (original is not null && (original.Year != values.Year || original.ConcurrencyToken != current.Snapshot.ConcurrencyToken))
            throw new RubricConflictException("O orçamento foi alterado noutro posto. Actualize o ano antes de guardar.");
        if (original is null && current.Snapshot.Exists) throw new RubricConflictException("Já existe um orçamento para o código e ano indicados. Actualize a ficha.");
        // When no row exists all twelve months count as changed; otherwise only differing months
        // do. For example, stored Mes3=100 and new Mes3=120 give index 2 alone.
        var changed = Enumerable.Range(0, 12).Where(index => !current.Snapshot.Exists || current.Snapshot.Months[index] != values.Months[index]).ToArray();
        foreach (var index in changed)
        {
            var value = values.Months[index];
            // decimal.Round uses banker's rounding, but any value with a third decimal differs
            // from its rounded form; 10.005 rounds to 10.00 and is rejected.
            if (value is not null && (value.Value < -999999999 || value.Value > 999999999 || decimal.Round(value.Value, 2) != value.Value))
                throw new RubricRuleException("Cada mês admite de −999999999 a 999999999 e até 2 casas decimais, conforme a ficha de orçamento.");
            // Amounts are stored as double, so each value must survive a round trip through double
            // and Amount unchanged; 0.1 becomes double 0.1, prints as "0.1" and parses back to
            // 0.1.
            if (value is not null && Amount((double)value.Value) != value)
                throw new RubricRuleException("Um montante não pode ser preservado com exactidão no modelo actual. Nenhum valor foi arredondado silenciosamente.");
        }
        // With nothing changed no write or version bump happens, so the budget token stays as it
        // was.
        if (changed.Length == 0) return;
        var parameters = new DynamicParameters();
        // Parameter names follow the column numbers: index 2 becomes @month3 for Mes3, and a null
        // month is written as NULL.
        foreach (var index in changed) parameters.Add("month" + (index + 1), values.Months[index] is { } value ? (double)value : null);
        // The INSERT lists ID, code, year and the changed months; every other column of orcamentos
        // gets its table default.
        if (!current.Snapshot.Exists)
        {
            var id = await Allocate(cn, tx, "financial-budget", "orcamentos", ct);
            parameters.Add("id", id); parameters.Add("code", code); parameters.Add("year", values.Year);
            await cn.ExecuteAsync(Cmd("INSERT INTO orcamentos(ID,P_Codigo,Ano," + string.Join(",", changed.Select(index => "Mes" + (index + 1))) + ") VALUES(@id,@code,@year," + string.Join(",", changed.Select(index => "@month" + (index + 1))) + ")", parameters, tx, ct));
        }
        else
        {
            // The row id comes from the locked read, which at this point holds exactly one row.
            parameters.Add("id", Int(current.Rows[0]["ID"]));
            await cn.ExecuteAsync(Cmd("UPDATE orcamentos SET " + string.Join(",", changed.Select(index => "Mes" + (index + 1) + "=@month" + (index + 1))) + " WHERE ID=@id", parameters, tx, ct));
        }
        // The version increment changes the token, so a terminal still holding the old token gets
        // a conflict.
        await cn.ExecuteAsync(Cmd("UPDATE zenvitor_financial_rubric_budget_versions SET row_version=row_version+1 WHERE article_id=@id AND budget_year=@year", new { id = articleId, year = values.Year }, tx, ct));
        // SequenceEqual compares decimal? values numerically, so 1.10 and 1.1 match; a row count
        // other than one or any differing month throws.
        var saved = await ReadBudget(cn, tx, articleId, code, values.Year, true, ct);
        if (saved.Snapshot.LegacyRowCount != 1 || !values.Months.SequenceEqual(saved.Snapshot.Months))
            throw new RubricRuleException("O orçamento não conservou os montantes exactos. A transacção foi revertida.");
    }
    /// <summary>
    /// Returns the next free id for a table, kept in a per-key counter row that is locked for the
    /// rest of the transaction so parallel saves cannot take the same id.
    /// </summary>
    private static async Task<int> Allocate(DbConnection cn, DbTransaction tx, string allocator, string table, CancellationToken ct)
    {
        // The table name is concatenated into SQL, so only these two names are accepted.
        if (table is not ("produtos" or "orcamentos")) throw new InvalidOperationException("Unsupported identifier scope.");
        await cn.ExecuteAsync(Cmd("INSERT IGNORE INTO zenvitor_article_id_allocator(allocator_key,next_id) VALUES(@allocator,1)", new { allocator }, tx, ct));
        var next = await cn.ExecuteScalarAsync<long?>(Cmd("SELECT next_id FROM zenvitor_article_id_allocator WHERE allocator_key=@allocator FOR UPDATE", new { allocator }, tx, ct));
        var highest = await cn.ExecuteScalarAsync<long>(Cmd("SELECT COALESCE(MAX(ID),0) FROM " + table, null, tx, ct));
        // The larger of the counter and MAX(ID)+1 wins: counter 50 and highest ID 72 give 73, and
        // the counter becomes 74. checked makes an overflow throw instead of wrapping.
        var id = Math.Max(next ?? 1, checked(highest + 1));
        // Ids must fit in int because every caller and column uses int identifiers.
        if (id is <= 0 or > int.MaxValue) throw new RubricRuleException("O intervalo de identificadores está esgotado.");
        await cn.ExecuteAsync(Cmd("UPDATE zenvitor_article_id_allocator SET next_id=@next WHERE allocator_key=@allocator", new { next = id + 1, allocator }, tx, ct));
        return (int)id;
    }
    /// <summary>
    /// Reads one article, optionally locked, and returns null when it is missing or its type is not
    /// a treasury type. The operator's level must reach the article's NivelAutorizacao, else
    /// RubricAccessException. The token hashes every raw column plus the type's permission flag.
    /// </summary>
    private async Task<HeaderRead?> ReadHeader(DbConnection cn, DbTransaction tx, int id, bool @lock, Grant grant, CancellationToken ct)
    {
        // DESCONTINUADO is cast to SIGNED so it arrives as a number that Convert.ToInt64 can read.
        var raw = (IDictionary<string, object?>?)await cn.QuerySingleOrDefaultAsync<object>(Cmd("SELECT p.ID,p.CODIGO,p.NOME,p.TIPO_ID,p.GRUPO_ID,p.SUB_GRUPO_ID,CAST(p.DESCONTINUADO AS SIGNED) DESCONTINUADO,p.updated_at,p.NivelAutorizacao FROM produtos p WHERE p.ID=@id" + (@lock ? " FOR UPDATE" : ""), new { id }, tx, ct));
        if (raw is null) return null;
        var typeId = Int(raw["TIPO_ID"]);
        // Under lock the type row is read FOR SHARE, so its permission flag cannot change before
        // the transaction ends.
        var type = typeId is null ? null : await cn.ExecuteScalarAsync<int?>(Cmd("SELECT COD_Permissao FROM produtos_tipo WHERE ID=@type" + (@lock ? " FOR SHARE" : ""), new { type = typeId }, tx, ct));
        if (type is not 1) return null;
        var itemLevel = Int(raw["NivelAutorizacao"]);
        // A null item level denies access; with item level 3 and operator level 2 the read throws.
        if (itemLevel is not { } required || required > grant.Level) throw new RubricAccessException("O nível do operador não permite consultar esta rubrica.");
        // Storing the treasury flag in the raw row puts it into the token hash below.
        raw["__TreasuryPermission"] = type.Value;
        var values = new FinancialRubricValues
        {
            Code = raw["CODIGO"] as string ?? "",
            Name = raw["NOME"] as string ?? "",
            TypeId = typeId, FamilyId = Int(raw["GRUPO_ID"]), SubfamilyId = Int(raw["SUB_GRUPO_ID"]),
            IsDiscontinued = raw["DESCONTINUADO"] is null or DBNull ? null : Convert.ToInt64(raw["DESCONTINUADO"], CultureInfo.InvariantCulture) != 0
        };
        return new(id, values, Hash(new { Server = cn.DataSource, cn.Database, id, Header = Raw(raw) }), raw);
    }
    /// <summary>
    /// Budget editing is withheld when the legacy rows are ambiguous even if the operator may edit;
    /// the budget's CanEdit from ReadBudget is replaced by the same rule.
    /// </summary>
    private FinancialRubricSnapshot Snapshot(HeaderRead header, BudgetRead budget, Grant grant) =>
        new(header.Id, header.Values, header.Token, budget.Snapshot with { CanEdit = CanEditFinancialRubrics && grant.Allowed && !budget.Snapshot.IsAmbiguous })
        {
            CanEdit = CanEditFinancialRubrics && grant.Allowed,
            CanBudget = CanEditFinancialRubrics && grant.Allowed && !budget.Snapshot.IsAmbiguous,
            PermissionMessage = CanEditFinancialRubrics ? "" : "A gravação de rubricas não está autorizada neste posto."
        };
    /// <summary>
    /// Both bounds are inclusive: 1900 and 3000 are accepted, 1899 and 3001 are not.
    /// </summary>
    private static void ValidateYear(int year) { if (year is < 1900 or > 3000) throw new RubricRuleException("Seleccione um ano entre 1900 e 3000, conforme a ficha de orçamento."); }
    /// <summary>
    /// Convert.ToInt32 throws rather than truncating when a value is out of range or not numeric.
    /// </summary>
    private static int? Int(object? value) => value is null or DBNull ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts a stored amount to decimal, or null when absent or not representable. Doubles and
    /// floats go through their round-trip "R" text, so a double 0.1 becomes 0.1 rather than its
    /// longer binary expansion. Non-finite values, and failures such as overflow from 1e30, give
    /// null.
    /// </summary>
    private static decimal? Amount(object? value)
    {
        try
        {
            return value switch
            {
                null or DBNull => null,
                double number => double.IsFinite(number) ? decimal.Parse(number.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture) : null,
                float number => float.IsFinite(number) ? decimal.Parse(number.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture) : null,
                _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture)
            };
        }
        catch (Exception ex) when (ex is OverflowException or FormatException or InvalidCastException) { return null; }
    }
    /// <summary>
    /// Builds a stable representation of a raw row for hashing: keys in ordinal order, doubles and
    /// floats as exact bit patterns, dates in round-trip format. Bit patterns tell 0.0 from -0.0
    /// and catch differences that text might hide.
    /// </summary>
    private static object Raw(IDictionary<string, object?> values) => values.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new
    {
        p.Key,
        Value = p.Value switch
        {
            double number => "double:" + BitConverter.DoubleToInt64Bits(number).ToString("X16", CultureInfo.InvariantCulture),
            float number => "float:" + BitConverter.SingleToInt32Bits(number).ToString("X8", CultureInfo.InvariantCulture),
            DateTime value => value.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset value => value.ToString("O", CultureInfo.InvariantCulture),
            null or DBNull => null,
            _ => Convert.ToString(p.Value, CultureInfo.InvariantCulture)
        }
    }).ToArray();
    /// <summary>
    /// JSON-serialises the value, hashes the UTF-8 bytes with SHA-256 and returns uppercase hex;
    /// the same input always gives the same token.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    private async Task<Grant> ReadGrant(DbConnection cn, DbTransaction? tx, bool @lock, CancellationToken ct)
    {
        var actor = operatorProvider is null ? null : await operatorProvider(ct);
        if (actor is null || actor.Id <= 0 || string.IsNullOrWhiteSpace(actor.Login)) throw new RubricAccessException("Entre com um operador autorizado para consultar as rubricas financeiras.");
        var suffix = @lock ? " FOR SHARE" : "";
        var account = await cn.QuerySingleOrDefaultAsync<Account>(Cmd("SELECT u.ID Id,u.LOGIN_NOME Login,u.LOGIN_TIPO LoginType,u.OPTACESSO AccessMode,p.ID ProfileId,u.NIVEL_ID Level FROM utilizador u LEFT JOIN utilizador_perfil p ON p.ID=u.PERFIL WHERE u.ID=@id" + suffix, new { id = actor.Id }, tx, ct));
        // Rejects a login that differs beyond case and outer spaces, a LoginType other than 0, an
        // AccessMode outside 0–2 or fractional, a null, zero or fractional profile id, or a null
        // or negative level; an AccessMode of 1.5 fails.
        if (account is null || !account.Login.Trim().Equals(actor.Login.Trim(), StringComparison.OrdinalIgnoreCase) ||
            account.LoginType != 0 || account.AccessMode is null or < 0 or > 2 || account.AccessMode != decimal.Truncate(account.AccessMode.Value) ||
            account.ProfileId is null or 0 || account.ProfileId != decimal.Truncate(account.ProfileId.Value) || account.Level is null or < 0) throw new RubricAccessException("A sessão ou o perfil do operador não autoriza esta operação.");
        var profiles = await LegacyProfileAssignments.ReadEffectiveAsync(cn, tx, actor.Id, account.ProfileId.Value, @lock, ct);
        // Dapper expands IN @profiles into one parameter per element; LIMIT 10001 bounds the read
        // while still showing an excess.
        var keys = (await cn.QueryAsync<string>(Cmd("SELECT CHAVE FROM navegador_permissoes WHERE UTILIZADOR_PERFIL IN @profiles AND CHAVE=@key ORDER BY CHAVE LIMIT 10001" + suffix, new { profiles, key = PermissionKey }, tx, ct))).ToArray();
        if (keys.Length > 10000) throw new RubricAccessException("O perfil contém demasiadas chaves para ser validado com segurança.");
        var allowed = keys.Any(k => k.Equals(PermissionKey, StringComparison.OrdinalIgnoreCase));
        return new(actor, account.Level.Value, allowed, Hash(new { account.Id, account.Login, account.LoginType, account.AccessMode, account.ProfileId, profiles, account.Level, keys }));
    }
    private static void RequireView(Grant grant)
    {
        if (!grant.Allowed) throw new RubricAccessException("O operador não tem a permissão Tesouraria — Despesas — Rubricas. Confirme o perfil no Administrador.");
    }
    /// <summary>
    /// Re-reads the grant inside the transaction with FOR SHARE and requires the same actor id,
    /// login and stamp, so a permission or profile change between the first read and the writes
    /// aborts the save.
    /// </summary>
    private async Task VerifyGrant(DbConnection cn, DbTransaction tx, Grant initial, CancellationToken ct)
    {
        var current = await ReadGrant(cn, tx, true, ct);
        RequireView(current);
        if (current.Actor.Id != initial.Actor.Id || !current.Actor.Login.Equals(initial.Actor.Login, StringComparison.OrdinalIgnoreCase) || current.Stamp != initial.Stamp)
            throw new RubricAccessException("A sessão ou as permissões mudaram durante a gravação. Nenhum dado foi guardado.");
    }
    /// <summary>
    /// Checks a rubric's fields against the catalog. Family and subfamily ids are checked only when
    /// they change, so an existing rubric keeps a legacy id missing from the catalog. A subfamily
    /// must belong to the selected family: family 4 with a subfamily whose parent is 5 fails.
    /// </summary>
    private static void ValidateValues(FinancialRubricValues? previous, FinancialRubricValues values, FinancialRubricCatalog catalog)
    {
        // Outer spaces are refused only for new codes; an existing code with spaces passes because
        // it must stay exactly as stored.
        if (string.IsNullOrWhiteSpace(values.Code) || values.Code.Length > 20 || values.Code.Any(char.IsControl) || previous is null && values.Code != values.Code.Trim()) throw new RubricRuleException("Indique um código de rubrica até 20 caracteres, sem espaços externos.");
        if (previous is not null && !values.Code.Equals(previous.Code, StringComparison.Ordinal)) throw new RubricRuleException("O código de uma rubrica existente é imutável porque identifica movimentos e orçamentos históricos.");
        if (string.IsNullOrWhiteSpace(values.Name) || values.Name.Length > 200) throw new RubricRuleException("Indique uma designação até 200 caracteres.");
        if (values.TypeId is null || !catalog.Types.Any(type => type.Id == values.TypeId.Value)) throw new RubricRuleException("Seleccione um tipo financeiro existente.");
        if (values.FamilyId != previous?.FamilyId && values.FamilyId is { } family && !catalog.Families.Any(item => item.Id == family)) throw new RubricRuleException("Seleccione uma família existente.");
        if ((values.SubfamilyId != previous?.SubfamilyId || values.FamilyId != previous?.FamilyId) && values.SubfamilyId is { } subfamily && !catalog.Subfamilies.Any(item => item.Id == subfamily && item.ParentId == values.FamilyId)) throw new RubricRuleException("A subfamília não pertence à família seleccionada.");
    }
    /// <summary>
    /// Truncation counts UTF-16 code units.
    /// </summary>
    private static string Limit(string value, int max) => value.Length > max ? value[..max] : value;

    /// <summary>
    /// Rows and Version are kept beside the snapshot so SaveBudget can take the legacy row id from
    /// the same locked read.
    /// </summary>
    private sealed record BudgetRead(FinancialRubricBudgetSnapshot Snapshot, IDictionary<string, object?>[] Rows, long Version);

    /// <summary>
    /// Raw holds the dictionary the token was computed from, including the added treasury flag.
    /// </summary>
    private sealed record HeaderRead(int Id, FinancialRubricValues Values, string Token, IDictionary<string, object?> Raw);

    /// <summary>
    /// Stamp is the hash VerifyGrant compares; Level is the ceiling for an article's
    /// NivelAutorizacao.
    /// </summary>
    private sealed record Grant(OperatorProfile Actor, int Level, bool Allowed, string Stamp);

    /// <summary>
    /// AccessMode and ProfileId are decimal so ReadGrant can reject fractional values instead of
    /// losing them in a conversion.
    /// </summary>
    private sealed class Account
    {
        public int Id { get; set; }
        public int? LoginType { get; set; }
        public decimal? AccessMode { get; set; }
        public decimal? ProfileId { get; set; }
        public int? Level { get; set; }
        public string Login { get; set; } = "";
    }

    /// <summary>
    /// SaveFinancialRubricAsync maps this to NotAuthorized; the read methods let it propagate.
    /// </summary>
    private sealed class RubricAccessException(string message) : InvalidOperationException(message);

    /// <summary>
    /// Mapped to ValidationFailed in SaveFinancialRubricAsync.
    /// </summary>
    private sealed class RubricRuleException(string message) : InvalidOperationException(message);

    /// <summary>
    /// Mapped to Conflict in SaveFinancialRubricAsync.
    /// </summary>
    private sealed class RubricConflictException(string message) : InvalidOperationException(message);

    /// <summary>
    /// Filled from the request_sha256 and after_json aliases of the audit lookup.
    /// </summary>
    private sealed class AuditRetry
    {
        public string RequestHash { get; set; } = "";
        public string SnapshotJson { get; set; } = "";
    }
}
