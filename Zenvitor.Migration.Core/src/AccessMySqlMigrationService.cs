/*
 * Copies an Access source into a workspace and validates it against a MySQL target, then imports
 * it in one transaction. AnalyzeAsync runs an external reader process that exports each table as a
 * JSON-lines file listed in a manifest. It checks the hashes of the copy and of every rows file,
 * and can first build the ERP model in a missing or empty database. It then matches tables and
 * columns, validates every cell and sums currency amounts. Only an analysis with no error is
 * stored under its RunId, with the schema hash and mappings, for MigrateAsync on the same
 * instance. That migration re-checks the schema, inserts, reads each table back to compare
 * fingerprints, counts foreign-key orphans and commits or rolls back, writing a text report either
 * way.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MySqlConnector;
using Zenvitor.Shared.Contracts.Migration;

namespace Zenvitor.Migration.Core;

/// <summary>
/// Moves a private copy of an Access database into MySQL through the Access reader: analysis first,
/// then one transactional write checked by fingerprints. Also builds the ERP model in an empty database.
/// </summary>
public sealed class AccessMySqlMigrationService
{
    /// <summary>
    /// Name of the embedded SQL script run by ModelAsync; if it is not in the assembly, building
    /// the model throws.
    /// </summary>
    const string ModelResource = "Zenvitor.Migration.Core.Model.ErpModel.sql";
    /// <summary>
    /// Compared case-insensitively in TestConnectionAsync, so these server schemas never appear
    /// among the offered databases.
    /// </summary>
    static readonly string[] SystemSchemas = ["information_schema", "mysql", "performance_schema", "sys"];
    /// <summary>
    /// What Migrate needs from its Analyze, by RunId: the target schema hash and the table mappings.
    /// </summary>
    readonly Dictionary<string, (string SchemaHash, List<TableMapping> Mappings)> _prepared = new();

    /// <summary>
    /// Only a MySqlException becomes a CONNECTION_FAILED result with an empty version and no
    /// databases; any other exception propagates to the caller.
    /// </summary>
    public async Task<MigrationConnectionTest> TestConnectionAsync(MigrationTarget target, CancellationToken token)
    {
        try
        {
            // No default database is given, so the test succeeds even when the target database
            // does not exist yet.
            await using var cn = await OpenAsync(target, "", token);
            var databases = new List<string>();
            await using (var c = new MySqlCommand("SELECT SCHEMA_NAME FROM information_schema.SCHEMATA ORDER BY SCHEMA_NAME", cn))
            await using (var r = await c.ExecuteReaderAsync(token))
                while (await r.ReadAsync(token)) if (!SystemSchemas.Contains(r.GetString(0), StringComparer.OrdinalIgnoreCase)) databases.Add(r.GetString(0));
            return new(cn.ServerVersion, databases);
        }
        catch (MySqlException ex) { return new("", [], new("CONNECTION_FAILED", MigrationSeverity.Error, ex.Message)); }
    }

    /// <summary>
    /// Creates the database when missing, requires it to hold no table, runs the embedded ERP model
    /// and returns the model's label.
    /// </summary>
    public Task<string> InitializeNewDatabaseAsync(MigrationTarget target, IProgress<MigrationProgress>? progress) => ModelAsync(target, progress, CancellationToken.None);

    /// <summary>
    /// The order matters: the script is read and the table count taken before anything is created,
    /// so a missing resource or a non-empty database changes nothing on the server.
    /// </summary>
    async Task<string> ModelAsync(MigrationTarget target, IProgress<MigrationProgress>? progress, CancellationToken token)
    {
        // The database name goes through the identifier check before it is quoted into CREATE
        // DATABASE below.
        MigrationMetadata.Identifier(target.Database);
        await using var stream = typeof(AccessMySqlMigrationService).Assembly.GetManifestResourceStream(ModelResource) ?? throw new InvalidOperationException("O modelo ERP não está incluído nesta instalação.");
        var sql = await new StreamReader(stream).ReadToEndAsync(token);
        var count = await TableCountAsync(target, token);
        // TableCountAsync returns -1 for a missing database, 0 for an empty one and the table
        // count otherwise, so only -1 and 0 get past this line.
        if (count > 0) throw new InvalidOperationException("A base de destino não está vazia.");
        await using var cn = await OpenAsync(target, "", token);
        // CREATE DATABASE runs only for -1; an existing empty database is reused as it is.
        if (count < 0)
            await using (var c = new MySqlCommand($"CREATE DATABASE {MigrationMetadata.Q(target.Database)} CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci", cn)) await c.ExecuteNonQueryAsync(token);
        // Switching database first makes the script's unqualified names land in the target
        // database.
        await cn.ChangeDatabaseAsync(target.Database, token);
        progress?.Report(new("model", "A criar o modelo ERP em " + target.Database + "…"));
        await using (var c = new MySqlCommand(sql, cn)) await c.ExecuteNonQueryAsync(token);
        // The label ends with the first 12 hex characters of the script's SHA-256, so the same
        // script text always gives the same label.
        return "ErpModel " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql)))[..12];
    }

    public async Task<MigrationAnalysis> AnalyzeAsync(MigrationRequest request, IProgress<MigrationProgress>? progress, CancellationToken token)
    {
        // Format "N" gives 32 hex digits with no hyphens; this id is the key MigrateAsync must
        // present.
        var runId = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(request.WorkspaceDirectory);
        var copy = Path.Combine(request.WorkspaceDirectory, "origem.mdb");
        var export = Path.Combine(request.WorkspaceDirectory, "exportacao");
        progress?.Report(new("copy", "A criar a cópia privada da origem…"));
        // File.Copy without overwrite throws when origem.mdb already exists, so a workspace folder
        // serves one analysis.
        File.Copy(request.SourcePath, copy);
        // This hash is compared again after export, to show the reader left the private copy
        // unchanged.
        var sourceHash = HashFile(copy);
        token.ThrowIfCancellationRequested();
        var manifest = await ExportAsync(request, copy, export, sourceHash, progress, token);
        var diagnostics = new List<MigrationDiagnostic>();
        var tables = new List<MigrationTableAnalysis>();
        var totals = new List<MigrationFinancialTotal>();
        var mappings = new List<TableMapping>();
        TargetSchema? schema = null;
        var count = await TableCountAsync(request.Target, token);
        // A missing (-1) or empty (0) database is modelled when asked; a database with tables is
        // left as it is and analysed.
        if (count <= 0 && request.CreateTargetIfMissing)
        {
            try { await ModelAsync(request.Target, progress, token); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The unfinished model must reach the caller even when cancelled, so the rest (local files only) runs to its end.
                diagnostics.Add(new("TARGET_MODEL_INCOMPLETE", MigrationSeverity.Error, "O modelo ERP não ficou completo no destino: " + ex.Message));
                // Once a model error is recorded, cancellation is dropped so the rest of the
                // analysis and the report still complete.
                token = CancellationToken.None;
            }
        }
        else if (count < 0) diagnostics.Add(new("TARGET_DATABASE_MISSING", MigrationSeverity.Error, "A base de destino não existe."));
        // Any earlier diagnostic leaves cn null; the await using declaration accepts null, and
        // schema then stays null.
        await using var cn = diagnostics.Count == 0 ? await OpenAsync(request.Target, request.Target.Database, token) : null;
        if (cn is not null)
        {
            progress?.Report(new("target", "A ler a estrutura do destino…"));
            // A validation failure here nulls the schema, so no table gets a target and canMigrate
            // ends false.
            try { schema = await MigrationMetadata.ReadAsync(cn, token); await MigrationMetadata.RequireTriggerVisibility(cn, schema, token); }
            catch (MigrationValidationException ex) { diagnostics.Add(new(ex.Code, MigrationSeverity.Error, ex.Message)); schema = null; }
        }
        foreach (var source in manifest.Tables)
        {
            progress?.Report(new("validate", "A validar " + source.Name + "…", tables.Count, manifest.Tables.Count));
            // Comparing against this count tells whether this table added any diagnostic.
            var diagnosticsBefore = diagnostics.Count;
            // Name matching ignores case and skips ledger tables, so a source table named like one
            // has no target.
            var target = schema?.Tables.FirstOrDefault(t => !MigrationMetadata.IsLedger(t) && t.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase));
            var columns = new List<TargetColumn>();
            // Holds (column index, code) pairs, so each kind of cell problem is reported once per
            // column of this table; later repeats are swallowed.
            var seen = new HashSet<(int, string)>();
            try
            {
                MigrationMetadata.Identifier(source.Name);
                // With no schema read, a missing target is not reported per table; the earlier
                // diagnostic already blocks migration.
                if (schema is not null && target is null) diagnostics.Add(new("TARGET_TABLE_MISSING", MigrationSeverity.Error, "Tabela sem correspondente no destino.", source.Name));
                foreach (var column in source.Columns)
                {
                    MigrationMetadata.Identifier(column.Name);
                    // Without a target, column names are still checked but not matched.
                    if (target is null) continue;
                    var match = target.Columns.FirstOrDefault(c => c.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase));
                    // columns follows source order, so columns[i] lines up with cells[i] whenever
                    // every column matched, which is the only case where cells are validated
                    // below.
                    if (match is null) diagnostics.Add(new("TARGET_COLUMN_MISSING", MigrationSeverity.Error, "Campo sem correspondente no destino: " + column.Name + ".", source.Name));
                    else { MigrationValueCodec.ValidateShape(column, match); columns.Add(match); }
                }
                if (target is not null)
                {
                    // TriggerTables is checked on schema, which is not null whenever a target was
                    // found.
                    if (schema!.TriggerTables.Contains(target.Name, StringComparer.OrdinalIgnoreCase))
                        diagnostics.Add(new("TARGET_TRIGGERS", MigrationSeverity.Error, "A tabela de destino tem triggers que alterariam a importação.", source.Name));
                    await using var c = new MySqlCommand("SELECT COUNT(*) FROM " + MigrationMetadata.Q(target.Name), cn);
                    // A target table holding any row blocks it; MigrateAsync later relies on these
                    // tables starting empty.
                    if (Convert.ToInt64(await c.ExecuteScalarAsync(token)) > 0) diagnostics.Add(new("TARGET_TABLE_NOT_EMPTY", MigrationSeverity.Error, "A tabela de destino já contém registos.", source.Name));
                }
                // Cells are validated only when the table has a target and added no diagnostic so
                // far.
                var check = target is not null && diagnostics.Count == diagnosticsBefore;
                // Rows are read even without validation, because Summarize enumerates them to
                // verify the rows file and compute the currency totals; the fingerprint is
                // discarded here.
                var (_, money) = Summarize(source, Rows(RowsPath(export, source), source).Select(cells =>
                {
                    for (var i = 0; check && i < cells.Length; i++)
                        try { MigrationValueCodec.Validate(cells[i], source.Columns[i], columns[i]); }
                        catch (MigrationValidationException ex) when (!seen.Add((i, ex.Code))) { }
                        catch (MigrationValidationException ex) { diagnostics.Add(new(ex.Code, MigrationSeverity.Error, ex.Message + " (" + source.Columns[i].Name + ")", source.Name)); }
                    // Cancellation is checked once per row while Summarize pulls rows through this
                    // lazy Select.
                    token.ThrowIfCancellationRequested();
                    return cells.Select(MigrationValueCodec.Canonical).ToArray();
                }));
                // These source totals are what MigrateAsync later compares with the target totals.
                totals.AddRange(money.Select(m => new MigrationFinancialTotal(source.Name, m.Key, m.Value.ToString())));
            }
            catch (MigrationValidationException ex) { diagnostics.Add(new(ex.Code, MigrationSeverity.Error, ex.Message, source.Name)); }
            // A cell error raised during enumeration also counts, so such a table gets no mapping.
            if (target is not null && diagnostics.Count == diagnosticsBefore) mappings.Add(new(source, target, columns, RowsPath(export, source)));
            // Status is "Sem destino" without a target, "Pronta" with no new diagnostic, else
            // "Bloqueada".
            tables.Add(new(source.Name, source.RowCount, target?.Name ?? "", target is null ? "Sem destino" : diagnostics.Count == diagnosticsBefore ? "Pronta" : "Bloqueada"));
        }
        // Migration also needs a schema and at least one table, and any Error diagnostic in any
        // table blocks the whole run.
        var canMigrate = schema is not null && manifest.Tables.Count > 0 && diagnostics.All(d => d.Severity != MigrationSeverity.Error);
        // Without this entry, MigrateAsync refuses the analysis.
        if (canMigrate) _prepared[runId] = (schema!.Hash, mappings);
        var report = Report(Path.Combine(request.WorkspaceDirectory, "analise.txt"), request, "Análise de migração Access → MySQL",
            [$"Execução: {runId}", "SHA-256 da origem: " + sourceHash, $"Tabelas: {manifest.Tables.Count} · Registos: {manifest.Tables.Sum(t => t.RowCount)}", .. tables.Select(t => $"  {t.Name} · {t.Rows} · {t.TargetTable} · {t.Status}"), "Objectos ignorados: " + string.Join(", ", manifest.SkippedObjects), canMigrate ? "Resultado: pronta para migrar." : "Resultado: migração bloqueada."],
            totals, diagnostics);
        return new(runId, canMigrate, sourceHash, manifest.Tables.Count, manifest.Tables.Sum(t => t.RowCount), tables, diagnostics, report, totals);
    }

    /// <summary>
    /// Every write happens inside one transaction opened on the target database.
    /// </summary>
    public async Task<MigrationResult> MigrateAsync(MigrationRequest request, MigrationAnalysis analysis, IProgress<MigrationProgress>? progress, CancellationToken token)
    {
        // Remove consumes the entry, so an analysis can be migrated at most once, even when that
        // migration fails, and another instance never holds it.
        if (!analysis.CanMigrate || !_prepared.Remove(analysis.RunId, out var prepared)) throw new InvalidOperationException("Esta análise já não é válida. Analise novamente antes de migrar.");
        var diagnostics = new List<MigrationDiagnostic>();
        var money = new Dictionary<(string, string), ExactNumber>();
        bool committed = false, rolledBack = false; long rows = 0; var done = 0; string? current = null;
        await using var cn = await OpenAsync(request.Target, request.Target.Database, token);
        await using var tx = await cn.BeginTransactionAsync(token);
        try
        {
            // The schema is re-read inside the transaction; any difference in its hash from the
            // analysis stops the run before any insert.
            var schema = await MigrationMetadata.ReadAsync(cn, token, tx);
            if (schema.Hash != prepared.SchemaHash) throw new MigrationValidationException("TARGET_SCHEMA_CHANGED", "A estrutura do destino mudou depois da análise.");
            // Foreign-key checks are off so tables load in mapping order whatever their
            // dependencies; the orphan count below replaces them before commit.
            await ExecuteAsync(cn, tx, "SET FOREIGN_KEY_CHECKS=0", token);
            foreach (var map in prepared.Mappings)
            {
                current = map.Source.Name;
                progress?.Report(new("write", "A importar " + current + "…", done, prepared.Mappings.Count, rows, analysis.RowCount));
                var names = string.Join(",", map.Columns.Select(c => MigrationMetadata.Q(c.Name)));
                var inserted = new List<string[]>();
                // One parameterised command per table, with @p0 to @pN-1 in column order; each row
                // has exactly as many cells as columns, as Rows checks.
                await using (var insert = new MySqlCommand($"INSERT INTO {MigrationMetadata.Q(map.Target.Name)} ({names}) VALUES ({string.Join(",", map.Columns.Select((_, i) => "@p" + i))})", cn, tx))
                    foreach (var cells in Rows(map.RowsPath!, map.Source))
                    {
                        // The command is reused, so each row's parameters are cleared before being
                        // added again.
                        insert.Parameters.Clear();
                        for (var i = 0; i < cells.Length; i++) insert.Parameters.AddWithValue("@p" + i, MigrationValueCodec.Decode(cells[i]));
                        await insert.ExecuteNonQueryAsync(token);
                        inserted.Add(cells.Select(MigrationValueCodec.Canonical).ToArray());
                        rows++;
                    }
                var stored = new List<string[]>();
                // Analysis required the table to be empty, so the read-back is expected to equal
                // exactly the rows inserted; any extra or changed row alters the fingerprint.
                await using (var read = new MySqlCommand($"SELECT {names} FROM {MigrationMetadata.Q(map.Target.Name)}", cn, tx))
                await using (var r = await read.ExecuteReaderAsync(token))
                    while (await r.ReadAsync(token))
                        stored.Add(map.Source.Columns.Select((c, i) => r.IsDBNull(i) ? "null" : MigrationValueCodec.ExpectedKind(c.DataType) + ":" + MigrationValueCodec.CanonicalValue(r.GetValue(i), MigrationValueCodec.ExpectedKind(c.DataType))).ToArray());
                var (actual, targetMoney) = Summarize(map.Source, stored);
                // Fingerprints hold the row count and a hash of the sorted rows, so they match
                // regardless of the order MySQL returns rows.
                if (Summarize(map.Source, inserted).Print != actual) throw new MigrationValidationException("FINGERPRINT_MISMATCH", "Os registos lidos do destino não coincidem com a origem.");
                // Currency totals are taken from what was read back, not from what was sent.
                foreach (var (currency, total) in targetMoney) money[(current, currency)] = total;
                done++;
            }
            // Cleared so a later failure is not attributed to the last imported table.
            current = null;
            var imported = prepared.Mappings.Select(m => m.Target.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var orphans = new List<ForeignOrphans>();
            // Keys are checked when the imported table is either the child or the parent.
            foreach (var key in schema.ForeignKeys.Where(k => imported.Contains(k.Table) || imported.Contains(k.ParentTable)))
            {
                // Child rows are counted only when all key columns are non-null and no parent row
                // has equal values in every key column.
                await using var c = new MySqlCommand($"SELECT COUNT(*) FROM {MigrationMetadata.Q(key.Table)} c WHERE {string.Join(" AND ", key.Columns.Select(k => "c." + MigrationMetadata.Q(k.Child) + " IS NOT NULL"))} AND NOT EXISTS (SELECT 1 FROM {MigrationMetadata.Q(key.ParentSchema ?? "")}.{MigrationMetadata.Q(key.ParentTable)} p WHERE {string.Join(" AND ", key.Columns.Select(k => "p." + MigrationMetadata.Q(k.Parent) + "=c." + MigrationMetadata.Q(k.Child)))})", cn, tx);
                var orphan = new ForeignOrphans(key.Name, key.Table, Convert.ToInt64(await c.ExecuteScalarAsync(token)));
                if (orphan.Count > 0) orphans.Add(orphan);
            }
            // Any orphan fails the whole run, listing each key with its table and count.
            if (orphans.Count > 0) throw new MigrationValidationException("FOREIGN_KEY_ORPHANS", "Registos sem correspondência: " + string.Join("; ", orphans.Select(o => $"{o.Table} · {o.Name} · {o.Count}")));
            await ExecuteAsync(cn, tx, "SET FOREIGN_KEY_CHECKS=1", token);
            // Last point where cancellation can stop the run; the commit itself takes no token, so
            // it is not interrupted midway.
            token.ThrowIfCancellationRequested();
            await tx.CommitAsync(CancellationToken.None);
            committed = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Codes: the validation code when there is one, MIGRATION_CANCELLED for cancellation,
            // else MIGRATION_FAILED.
            diagnostics.Add(new(ex is MigrationValidationException v ? v.Code : ex is OperationCanceledException ? "MIGRATION_CANCELLED" : "MIGRATION_FAILED", MigrationSeverity.Error, ex.Message, current));
            // Rollback also ignores the token; if it fails, rolledBack stays false and the report
            // says the target state is not confirmed.
            try { await tx.RollbackAsync(CancellationToken.None); rolledBack = true; }
            catch (Exception rollback) when (rollback is not OutOfMemoryException) { diagnostics.Add(new("ROLLBACK_FAILED", MigrationSeverity.Error, rollback.Message)); }
        }
        // After a commit each total gets its target sum and target minus source; a table and
        // currency with no target sum uses ExactNumber's default.
        var totals = committed ? analysis.FinancialTotals.Select(f => f with { TargetTotal = money.GetValueOrDefault((f.Table, f.Currency)).ToString(), Difference = (money.GetValueOrDefault((f.Table, f.Currency)) - ExactNumber.Parse(f.SourceTotal)).ToString() }).ToList() : analysis.FinancialTotals;
        var report = Report(Path.Combine(request.WorkspaceDirectory, "migracao.txt"), request, "Migração Access → MySQL",
            [$"Execução: {analysis.RunId}", "SHA-256 da origem: " + analysis.SourceSha256, committed ? $"Resultado: importadas {done} tabelas e {rows} registos." : rolledBack ? "Resultado: não concluída; alterações revertidas." : "Resultado: não concluída; estado do destino não confirmado."],
            totals, diagnostics);
        // Cancellation is reported only for an uncommitted run; row and table counts are zero
        // unless committed.
        return new(committed, !committed && token.IsCancellationRequested, rolledBack, committed ? done : 0, committed ? rows : 0, report, diagnostics, totals);
    }

    /// <summary>
    /// Runs the reader named in the request on the private copy and checks its manifest against the copy.
    /// </summary>
    static async Task<AccessExportManifest> ExportAsync(MigrationRequest request, string copy, string export, string sourceHash, IProgress<MigrationProgress>? progress, CancellationToken token)
    {
        // Standard input uses UTF-8 without a byte-order mark, so the JSON request starts at its
        // first brace.
        var start = new ProcessStartInfo(request.AccessReaderExecutable, "--export") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("O leitor Access não arrancou.");
        // Cancellation kills the reader and its child processes; the InvalidOperationException
        // raised once the process has exited is ignored.
        await using (token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } }))
        {
            // Standard error is drained from the start, so a reader writing much to it cannot
            // block while this method waits on standard output.
            var errors = process.StandardError.ReadToEndAsync();
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(new AccessExportRequest(1, copy, request.SourcePassword ?? "", export)));
            // Closing standard input tells the reader the request is complete.
            process.StandardInput.Close();
            // Each output line is one JSON event; only "table" events are reported, with completed
            // and total table counts.
            while (await process.StandardOutput.ReadLineAsync(token) is { } line)
            {
                using var json = JsonDocument.Parse(line);
                if (json.RootElement.GetProperty("eventKind").GetString() == "table")
                    progress?.Report(new("export", "Lida a tabela " + json.RootElement.GetProperty("table").GetString(), json.RootElement.GetProperty("completedTables").GetInt32(), json.RootElement.GetProperty("totalTables").GetInt32()));
            }
            await process.WaitForExitAsync(token);
            // A non-zero exit code fails with the reader's standard error text.
            if (process.ExitCode != 0) throw new InvalidOperationException($"O leitor Access terminou com o código {process.ExitCode}: " + (await errors).Trim());
        }
        var manifest = JsonSerializer.Deserialize<AccessExportManifest>(await File.ReadAllTextAsync(Path.Combine(export, "manifest.json"), token));
        // The manifest must use protocol 1 and report our hash, and the copy is re-hashed to prove
        // it is still unchanged.
        if (manifest is null || manifest.ProtocolVersion != 1 || manifest.SourceSha256 != sourceHash || HashFile(copy) != sourceHash) throw new InvalidOperationException("A exportação Access não corresponde à cópia privada.");
        return manifest;
    }

    static string RowsPath(string export, AccessTableExport table)
    {
        var path = Path.GetFullPath(Path.Combine(export, table.RowsFile));
        // Ordinal prefix check on full paths: a RowsFile such as ../x.jsonl resolves outside the
        // export folder and throws.
        return path.StartsWith(Path.GetFullPath(export) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : throw new InvalidOperationException("Ficheiro de registos fora da exportação: " + table.Name);
    }

    /// <summary>
    /// The rows of an exported table after its file hash is checked; the row count and the cells per row are checked as they are read.
    /// </summary>
    static IEnumerable<AccessCell[]> Rows(string path, AccessTableExport table)
    {
        // As an iterator, this hash check runs on the first MoveNext, before any row is yielded.
        if (HashFile(path) != table.RowsSha256) throw new InvalidOperationException("Ficheiro de registos alterado: " + table.Name);
        long count = 0;
        foreach (var line in File.ReadLines(path))
        {
            var cells = JsonSerializer.Deserialize<AccessCell[]>(line);
            // Every line must deserialize to exactly one cell per manifest column.
            if (cells is null || cells.Length != table.Columns.Count) throw new InvalidOperationException("Registo Access inválido: " + table.Name);
            count++;
            yield return cells;
        }
        // The count check runs only after the last row, so in MigrateAsync a mismatch surfaces
        // after the inserts and the transaction is rolled back.
        if (count != table.RowCount) throw new InvalidOperationException("Número de registos diferente do manifesto: " + table.Name);
    }

    /// <summary>
    /// Fingerprint of canonical rows in any order, and the sums of Currency (type 6) cells per currency, the
    /// currency read from the table's MOEDA* column ("—" without one).
    /// </summary>
    static (TableFingerprint Print, Dictionary<string, ExactNumber> Money) Summarize(AccessTableExport table, IEnumerable<string[]> rows)
    {
        // Indexes of the type-6 (Currency) columns whose values are summed.
        var money = table.Columns.Select((c, i) => c.DataType == 6 ? i : -1).Where(i => i >= 0).ToArray();
        // The first string-kind column whose name starts with MOEDA; -1 when there is none.
        var currency = table.Columns.ToList().FindIndex(c => c.Name.StartsWith("MOEDA", StringComparison.OrdinalIgnoreCase) && MigrationValueCodec.ExpectedKind(c.DataType) == "string");
        var lines = new List<string>();
        var totals = new Dictionary<string, ExactNumber>();
        foreach (var row in rows)
        {
            lines.Add(JsonSerializer.Serialize(row));
            // The key is the text after the first colon of the canonical cell, so a row whose
            // currency cell is string:EUR adds to "EUR"; a null currency or none goes under "—".
            var key = currency < 0 || row[currency] == "null" ? "—" : row[currency][(row[currency].IndexOf(':') + 1)..];
            // Null amounts are skipped; a cell whose canonical text ends in :12.50 adds 12.50 to
            // that currency's total.
            foreach (var i in money) if (row[i] != "null") totals[key] = totals.GetValueOrDefault(key) + ExactNumber.Parse(row[i][(row[i].IndexOf(':') + 1)..]);
        }
        // Ordinal sorting makes the hash independent of row order.
        lines.Sort(StringComparer.Ordinal);
        // Fingerprint is the row count with the uppercase hex SHA-256 of the sorted JSON rows
        // joined by newlines.
        return (new(lines.Count, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))))), totals);
    }

    /// <summary>
    /// -1 when the database does not exist, else its number of tables.
    /// </summary>
    static async Task<long> TableCountAsync(MigrationTarget target, CancellationToken token)
    {
        await using var cn = await OpenAsync(target, "", token);
        // One query answers both cases: -1 when the schema is absent, else its table count.
        await using var c = new MySqlCommand("SELECT IF(EXISTS(SELECT 1 FROM information_schema.SCHEMATA WHERE SCHEMA_NAME=@database),(SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=@database),-1)", cn);
        c.Parameters.AddWithValue("@database", target.Database);
        return Convert.ToInt64(await c.ExecuteScalarAsync(token));
    }

    static async Task<MySqlConnection> OpenAsync(MigrationTarget target, string database, CancellationToken token)
    {
        // TLS is always required and fully verified only on request; TINYINT stays numeric and
        // GUID-like columns stay raw, so read-back values keep their stored form.
        var cn = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = target.Host, Port = target.Port, Database = database, UserID = target.User, Password = target.Password,
            SslMode = target.VerifyServerIdentity ? MySqlSslMode.VerifyFull : MySqlSslMode.Required, SslCa = target.CertificateAuthorityFile ?? "",
            TreatTinyAsBoolean = false, GuidFormat = MySqlGuidFormat.None, AllowUserVariables = true
        }.ConnectionString);
        // A failed open disposes the connection before rethrowing, so no half-opened connection
        // escapes.
        try { await cn.OpenAsync(token); return cn; }
        catch { await cn.DisposeAsync(); throw; }
    }

    static async Task ExecuteAsync(MySqlConnection cn, MySqlTransaction tx, string sql, CancellationToken token)
    {
        // Statements join the given transaction.
        await using var c = new MySqlCommand(sql, cn, tx);
        await c.ExecuteNonQueryAsync(token);
    }

    static string Report(string path, MigrationRequest request, string title, string[] lines, IReadOnlyList<MigrationFinancialTotal> totals, IReadOnlyList<MigrationDiagnostic> diagnostics)
    {
        // File.WriteAllLines overwrites an earlier report of the same name; a missing target total
        // or difference prints as "-".
        File.WriteAllLines(path, [title, "Data (UTC): " + DateTime.UtcNow.ToString("O"), "Origem: " + request.SourcePath, $"Destino: {request.Target.Host}:{request.Target.Port} / {request.Target.Database}", .. lines,
            "Totais financeiros (tabela · moeda · origem · destino · diferença):", .. totals.Select(t => $"  {t.Table} · {t.Currency} · {t.SourceTotal} · {t.TargetTotal ?? "-"} · {t.Difference ?? "-"}"),
            "Diagnósticos:", .. diagnostics.Select(d => $"  {d.Severity} · {d.Code} · {(d.Table is null ? "" : d.Table + ": ")}{d.Message}")]);
        return path;
    }

    /// <summary>
    /// Uppercase hex, as compared by plain string equality with the manifest hashes.
    /// </summary>
    static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
