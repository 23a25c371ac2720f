/*
 * Runs the migration runner, company discovery and health check against the live test server.
 * These tests run in a collection with parallelization disabled, and the migration test edits the
 * shared history table and restores it afterwards.
 */
using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using Zenvitor.Erp.Infrastructure.MySql;

namespace Zenvitor.Tests;

/// <summary>Company discovery reads every database on the server, so this class runs apart from the others.</summary>
[CollectionDefinition(nameof(DatabaseTests), DisableParallelization = true)]
public sealed class DatabaseTestsCollection;

[Collection(nameof(DatabaseTests))]
public sealed class DatabaseTests(TestDatabase db) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Every_migration_is_applied_once_and_an_edited_one_stops_the_run()
    {
        var runner = new SqlMigrationRunner(db.Connections, NullLogger<SqlMigrationRunner>.Instance);
        var status = await runner.InspectAsync();
        Assert.Contains(status, s => s.Version == "0024");
        Assert.All(status, s => Assert.True(s.Applied && s.ChecksumMatches, s.Version));
        // With everything already applied, a further run applies nothing.
        Assert.Empty(await runner.ApplyAsync());

        await using var cn = await db.OpenRootAsync();
        // Reversing the stored checksum breaks the match. Reversing it again in finally restores
        // the exact value, so other tests see matching checksums.
        await cn.ExecuteAsync("UPDATE migration_history SET checksum=REVERSE(checksum) WHERE version='0001'");
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => runner.ApplyAsync().AsTask());
            Assert.Contains("0001", error.Message);
            Assert.False((await runner.InspectAsync()).Single(s => s.Version == "0001").ChecksumMatches);
        }
        finally
        {
            await cn.ExecuteAsync("UPDATE migration_history SET checksum=REVERSE(checksum) WHERE version='0001'");
        }
    }

    [Fact]
    public async Task Discovery_lists_the_company_by_its_name()
    {
        // Discovery connects through information_schema and finds the test database under its
        // company name.
        var companies = await new MySqlCompanyDiscovery(new MySqlConnectionFactory(db.Options("information_schema"))).ListAsync();
        Assert.Contains(new MySqlCompany(db.Target.Database, "Empresa de Teste"), companies);
    }

    [Fact]
    public async Task Health_check_answers_for_the_server_and_fails_for_a_wrong_port()
    {
        var live = await new MySqlDatabaseHealthCheck(db.Connections).CheckAsync();
        // With port 1, the check returns an unhealthy result carrying database.unavailable rather
        // than throwing.
        var down = await new MySqlDatabaseHealthCheck(new MySqlConnectionFactory(db.Options() with { Port = 1 })).CheckAsync();
        Assert.True(live.IsHealthy);
        Assert.False(string.IsNullOrEmpty(live.ServerVersion));
        Assert.Equal((false, "database.unavailable"), (down.IsHealthy, down.FailureCode));
    }
}
