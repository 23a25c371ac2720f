/*
 * Runs the Access-to-MySQL migration service end to end against the MySQL server named by
 * ZENVITOR_TEST_MYSQL. Each test writes a JSON data file with an .mdb name and builds a request
 * whose reader is the Zenvitor.Stubs.AccessReaderStandIn program, then tests the connection,
 * analyses or migrates, and checks what reached the server. xUnit makes a new instance per test,
 * so the field initializers give every test its own database prefix and temporary work folder.
 * DisposeAsync lists the server's databases through the service, drops each one carrying that
 * prefix, then removes the work folder.
 */
using System.Text.Json;
using MySqlConnector;
using Zenvitor.Migration.Core;

namespace Zenvitor.Tests;

/// <summary>
/// The migration service against the test server, reading sources through the stand-in reader
/// (stubs/AccessReaderStandIn); every database it makes starts with this class's prefix.
/// </summary>
public sealed class MigrationServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Eight hex digits of a fresh GUID, for example zt_mig_1a2b3c4d; every target database name
    /// starts with it, which is how DisposeAsync finds what to drop.
    /// </summary>
    readonly string _prefix = "zt_mig_" + Guid.NewGuid().ToString("N")[..8];
    readonly string _work = Directory.CreateTempSubdirectory("zt-mig-").FullName;
    readonly AccessMySqlMigrationService _service = new();

    MigrationTarget Target(string database, string password = "")
    {
        var server = Environment.GetEnvironmentVariable("ZENVITOR_TEST_MYSQL") ?? throw new InvalidOperationException("ZENVITOR_TEST_MYSQL is not set.");
        return new(server.Split(':')[0], uint.Parse(server.Split(':')[1]), database, "root", password);
    }

    /// <summary>Writes the stand-in's data file (the .mdb) and a request for a fresh target database.</summary>
    MigrationRequest Request(string database, object tables, string password)
    {
        // Each database suffix gets its own folder, so one test's source file and service work
        // folder never meet another's.
        var run = Path.Combine(_work, database);
        var source = Path.Combine(run, "empresa.mdb");
        Directory.CreateDirectory(run);
        // The file holds JSON, not Access data: a password and the table list. The request's
        // password must match it, or the reader fails as the failing-reader test expects.
        File.WriteAllText(source, JsonSerializer.Serialize(new { Password = "segredo", Tables = tables }));
        // Only Windows needs the .exe suffix on the reader next to the test binaries.
        var reader = Path.Combine(AppContext.BaseDirectory, "Zenvitor.Stubs.AccessReaderStandIn" + (OperatingSystem.IsWindows() ? ".exe" : ""));
        // The target name carries the prefix so cleanup finds it, and CreateTargetIfMissing lets
        // the service create it.
        return new(source, password, Target(_prefix + "_" + database), Path.Combine(run, "work"), reader) { CreateTargetIfMissing = true };
    }

    /// <summary>
    /// Each column gets DataType plus zero DefinedSize, Precision and Scale; rows are positional
    /// and must follow the column order.
    /// </summary>
    static object Table(string name, (string Name, int Type)[] columns, params object?[][] rows) =>
        new { Name = name, Columns = columns.Select(c => new { c.Name, DataType = c.Type, DefinedSize = 0, Precision = 0, Scale = 0 }), Rows = rows };

    /// <summary>
    /// Two user tables of 2 and 3 rows make 5 rows; MSysObjects is marked SYSTEM TABLE and is not
    /// among the 2 counted tables. AOA invoices total 1250.50 + 100.25 = 1350.75, USD 10; code
    /// replaces the first currency code, and KWANZA is what the too-long-text test passes.
    /// </summary>
    static object Source(string code = "AOA") => new[]
    {
        Table("moedas", [("CODIGO", 202), ("MOEDA", 202)], [code, "Kwanza"], ["USD", "Dólar"]),
        Table("facturas", [("ID", 3), ("MOEDA_CODIGO", 202), ("TOTAL", 6), ("DATA", 7), ("ANULADA", 11)], [1, "AOA", 1250.50m, "2024-03-01T10:30:00", true], [2, "AOA", 100.25m, "2024-03-02T00:00:00", false], [3, "USD", 10m, null, 0]),
        new { Name = "MSysObjects", Type = "SYSTEM TABLE", Columns = Array.Empty<object>(), Rows = Array.Empty<object>() },
    };

    /// <summary>
    /// An empty database name connects to the server itself and yields the database list the
    /// service reports.
    /// </summary>
    async Task<IReadOnlyList<string>> DatabasesAsync() => (await _service.TestConnectionAsync(Target(""), default)).Databases;

    [Fact]
    public async Task Connection_lists_the_business_databases_and_reports_a_wrong_password()
    {
        var label = await _service.InitializeNewDatabaseAsync(Target(_prefix + "_c"), null);
        var test = await _service.TestConnectionAsync(Target(""), default);
        Assert.StartsWith("ErpModel ", label);
        Assert.Null(test.Error);
        Assert.Contains(_prefix + "_c", test.Databases);
        // The mysql system schema is left out of the list.
        Assert.DoesNotContain("mysql", test.Databases);
        // A refused login comes back as an error code with an empty list rather than as an
        // exception.
        var denied = await _service.TestConnectionAsync(Target("", "errada"), default);
        Assert.Equal("CONNECTION_FAILED", denied.Error?.Code);
        Assert.Empty(denied.Databases);
    }

    [Fact]
    public async Task Analysis_models_an_empty_target_maps_counts_and_totals_the_source()
    {
        var request = Request("a", Source(), "segredo");
        var analysis = await _service.AnalyzeAsync(request, null, default);
        Assert.True(analysis.CanMigrate, string.Join("; ", analysis.Diagnostics));
        Assert.Equal((2, 5L), (analysis.TableCount, analysis.RowCount));
        // Tables come sorted by name, each mapped to a same-named target with status Pronta.
        Assert.Equal(["facturas → facturas: Pronta", "moedas → moedas: Pronta"], analysis.Tables.Select(t => $"{t.Name} → {t.TargetTable}: {t.Status}"));
        Assert.Equal([new("facturas", "AOA", "1350.75"), new("facturas", "USD", "10")], analysis.FinancialTotals);
        // The written report records the source file's SHA-256.
        Assert.Contains("SHA-256 da origem: " + analysis.SourceSha256, File.ReadAllText(analysis.ReportPath));
    }

    [Fact]
    public async Task A_cell_that_does_not_fit_its_column_blocks_migration()
    {
        var request = Request("b", Source("KWANZA"), "segredo");
        var analysis = await _service.AnalyzeAsync(request, null, default);
        Assert.False(analysis.CanMigrate);
        // Exactly one diagnostic, an error on moedas, and MigrateAsync then refuses the blocked
        // analysis.
        Assert.Equal(("TEXT_TOO_LONG", MigrationSeverity.Error, "moedas"), analysis.Diagnostics.Select(d => (d.Code, d.Severity, d.Table)).Single());
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.MigrateAsync(request, analysis, null, default));
    }

    [Fact]
    public async Task Migration_writes_the_rows_and_reconciles_the_totals()
    {
        var request = Request("m", Source(), "segredo");
        var result = await _service.MigrateAsync(request, await _service.AnalyzeAsync(request, null, default), null, default);
        Assert.True(result.Success, string.Join("; ", result.Diagnostics));
        Assert.Equal((2, 5L), (result.ImportedTables, result.ImportedRows));
        // For every currency the target total equals the source total and the difference is the
        // string 0.
        Assert.All(result.FinancialTotals, total => Assert.Equal(("0", total.SourceTotal), (total.Difference, total.TargetTotal)));
        await using var cn = new MySqlConnection($"Server={request.Target.Host};Port={request.Target.Port};User ID=root;Database={request.Target.Database}");
        await cn.OpenAsync();
        // CONCAT_WS skips NULLs, so the third invoice's missing DATA drops out, leaving four
        // fields.
        await using var read = new MySqlCommand("SELECT CONCAT_WS('|', ID, MOEDA_CODIGO, TOTAL, DATA, ANULADA) FROM facturas ORDER BY ID", cn);
        await using var rows = await read.ExecuteReaderAsync();
        var lines = new List<string>();
        while (await rows.ReadAsync()) lines.Add(rows.GetString(0));
        // TOTAL reads back with four decimals; true becomes -1, and both false and 0 become 0.
        Assert.Equal(["1|AOA|1250.5000|2024-03-01 10:30:00|-1", "2|AOA|100.2500|2024-03-02 00:00:00|0", "3|USD|10.0000|0"], lines);
    }

    [Fact]
    public async Task A_failing_reader_is_reported_and_the_target_is_not_touched()
    {
        var request = Request("f", Source(), "errada");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.AnalyzeAsync(request, null, default));
        // The reader's JSON error, with phase open-read-only, is carried inside the exception
        // message.
        Assert.Contains("\"error\":\"access-read-failed\",\"phase\":\"open-read-only\"", error.Message);
        // No target database exists even though CreateTargetIfMissing is set.
        Assert.DoesNotContain(request.Target.Database, await DatabasesAsync());
    }

    [Fact]
    public async Task A_cancelled_analysis_stops_and_only_an_unfinished_model_is_reported()
    {
        var request = Request("x", Source(), "segredo");
        // A token already cancelled stops analysis before any database is made.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.AnalyzeAsync(request, null, new CancellationToken(true)));
        Assert.DoesNotContain(request.Target.Database, await DatabasesAsync());
        using var cancel = new CancellationTokenSource();
        // Here cancellation comes only when progress reports the model stage; analysis then
        // returns normally, unable to migrate, instead of throwing.
        var analysis = await _service.AnalyzeAsync(Request("y", Source(), "segredo"), new CancelAt("model", cancel), cancel.Token);
        Assert.False(analysis.CanMigrate);
        Assert.Contains(analysis.Diagnostics, d => d.Code == "TARGET_MODEL_INCOMPLETE");
    }

    sealed class CancelAt(string stage, CancellationTokenSource cancel) : IProgress<MigrationProgress>
    {
        /// <summary>
        /// Cancels the shared source whenever a report names the given stage; reports of other
        /// stages do nothing.
        /// </summary>
        public void Report(MigrationProgress value) { if (value.Stage == stage) cancel.Cancel(); }
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Only databases carrying this instance's prefix are dropped, so other databases on the
        // server stay.
        foreach (var database in (await DatabasesAsync()).Where(d => d.StartsWith(_prefix, StringComparison.Ordinal)))
        {
            // Root with an empty password, as in Target; a new connection is opened for each
            // database.
            await using var cn = new MySqlConnection($"Server={Target("").Host};Port={Target("").Port};User ID=root");
            await cn.OpenAsync();
            await new MySqlCommand($"DROP DATABASE `{database}`", cn).ExecuteNonQueryAsync();
        }
        Directory.Delete(_work, true);
    }
}
