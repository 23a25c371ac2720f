/*
 * Lists the user databases on the MySQL server as companies, pairing each schema name with a
 * display name read from that schema's own settings table. One connection is opened and reused,
 * first for the schema query and then for one lookup per schema, run one after another.
 */
using System.Data;
using System.Data.Common;
using Zenvitor.Erp.Application.Abstractions;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed record MySqlCompany(string Database, string Name);

public sealed class MySqlCompanyDiscovery
{
    private readonly IDbConnectionFactory connections;

    public MySqlCompanyDiscovery(IDbConnectionFactory connections)
    {
        this.connections = connections;
    }

    public async Task<IReadOnlyList<MySqlCompany>> ListAsync(CancellationToken token = default)
    {
        var companies = new List<MySqlCompany>();
        await using var connection = await connections.OpenConnectionAsync(token).ConfigureAwait(false);

        // Only schemas that start with a letter and continue with letters, digits or underscores,
        // up to 191 characters, are kept, and the four MySQL system schemas are left out.
        const string sql = """
            SELECT SCHEMA_NAME
            FROM INFORMATION_SCHEMA.SCHEMATA
            WHERE SCHEMA_NAME REGEXP '^[A-Za-z][A-Za-z0-9_]{0,190}$'
              AND SCHEMA_NAME NOT IN ('information_schema', 'mysql', 'performance_schema', 'sys')
            """;

        var names = await connection
            .QueryAsync<string>(new CommandDefinition(sql, cancellationToken: token))
            .ConfigureAwait(false);

        foreach (var database in names)
        {
            token.ThrowIfCancellationRequested();

            var name = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                $"SELECT `value` FROM `{database}`.`application_settings` WHERE `key` = @key;",
                new { key = "company.name" },
                cancellationToken: token)).ConfigureAwait(false);

            // A missing or blank company.name falls back to the schema name, so schema acme_01
            // without that row becomes Name "acme_01".
            companies.Add(new MySqlCompany(database, string.IsNullOrWhiteSpace(name) ? database : name));
        }

        // Ordinal order compares by code point and is case-sensitive, so "Zeta" sorts before
        // "alpha".
        return companies.OrderBy(company => company.Database, StringComparer.Ordinal).ToArray();
    }
}
