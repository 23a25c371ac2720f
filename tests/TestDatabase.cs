using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Erp.Infrastructure.MySql.Identity;
using Zenvitor.Migration.Core;

namespace Zenvitor.Tests;

/// <summary>
/// A fresh company database per test class (IClassFixture), made as the Administrator makes one:
/// PlatformProvisioning, then every migration. The server is ZENVITOR_TEST_MYSQL (host:port, root
/// without a password); the database is dropped afterwards.
/// </summary>
public sealed class TestDatabase : IAsyncLifetime
{
    public const string AdminLogin = "ADMIN", AdminPin = "1234", TaxNumber = "5417000001";

    public MigrationTarget Target { get; }

    /// <summary>The operator's connection factory, with the options 005 OperatorConnectionFactory gives it.</summary>
    public MySqlConnectionFactory Connections { get; }

    public TestDatabase()
    {
        var server = Environment.GetEnvironmentVariable("ZENVITOR_TEST_MYSQL") ?? throw new InvalidOperationException("ZENVITOR_TEST_MYSQL is not set.");
        var (host, port) = (server.Split(':')[0], int.Parse(server.Split(':')[1]));
        Target = new(host, (uint)port, "zt_" + Guid.NewGuid().ToString("N")[..16], "root", "");
        Connections = new(Options());
    }

    public MySqlConnectionOptions Options(string? database = null) =>
        new(Target.Host, (int)Target.Port, database ?? Target.Database, Target.User, Target.Password, 15, MySqlSslMode.Required);

    /// <summary>A root connection to the database, for seeding legacy rows that no product path writes.</summary>
    public Task<MySqlConnection> OpenRootAsync() => new AdministrationConnection(Target).OpenAsync();

    /// <summary>An identity service over <see cref="Connections"/>, signed in (the administrator by default).</summary>
    public async Task<MySqlLegacyOperatorService> SignInAsync(string login = AdminLogin, string pin = AdminPin)
    {
        var identity = new MySqlLegacyOperatorService(Connections);
        var result = await identity.AuthenticateAsync(login, pin);
        Assert.True(result.Succeeded, result.Message);
        return identity;
    }

    public async Task InitializeAsync()
    {
        await PlatformProvisioning.InitializeAsync(Target,
            new NewPlatform("Empresa de Teste", TaxNumber, "Armazém Central", "AOA", "Administrador", AdminLogin), AdminPin);
        await new SqlMigrationRunner(Connections, NullLogger<SqlMigrationRunner>.Instance).ApplyAsync();
    }

    public async Task DisposeAsync()
    {
        await using var cn = await new MySqlConnectionFactory(Options("mysql")).OpenConnectionAsync();
        await cn.ExecuteAsync($"DROP DATABASE IF EXISTS `{Target.Database}`");
    }
}
