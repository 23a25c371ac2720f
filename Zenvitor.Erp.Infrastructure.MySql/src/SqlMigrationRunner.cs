/*
 * Applies SQL migration scripts embedded in this assembly to a MySQL database in version order,
 * and reports their state. LoadScripts reads each script and takes its version and description
 * from the resource name and a SHA-256 checksum from its text. InspectAsync compares the scripts
 * with migration_history and changes nothing. ApplyAsync creates that table and takes a named
 * server lock. It stops if any applied script's checksum has changed, then runs each missing
 * script and records it.
 */
using System.Data;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Zenvitor.Erp.Application.Abstractions;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>
/// Returned by ApplyAsync for each script recorded in that call, and carries the same UTC time that
/// was written to the history row.
/// </summary>
public sealed record AppliedMigration(
    string Version,
    string Description,
    string Checksum,
    DateTime AppliedAtUtc);

/// <summary>
/// ChecksumMatches is true for scripts not yet applied, so false only marks an applied script whose
/// text now differs.
/// </summary>
public sealed record MigrationStatus(
    string Version,
    string Description,
    bool Applied,
    bool ChecksumMatches);

public sealed class SqlMigrationRunner
{
    /// <summary>
    /// Passed to both GET_LOCK and RELEASE_LOCK so concurrent ApplyAsync calls against the same
    /// server run one at a time.
    /// </summary>
    private const string MigrationLockName = "zenvitor_erp_schema_migrations";
    /// <summary>
    /// Version is the primary key, so each version can be recorded once, and CHAR(64) fits the 64
    /// hex characters of a SHA-256 hash.
    /// </summary>
    private const string MigrationHistoryTableSql =
        """
        CREATE TABLE IF NOT EXISTS migration_history (
            version VARCHAR(32) NOT NULL,
            description VARCHAR(255) NOT NULL,
            checksum CHAR(64) NOT NULL,
            applied_at_utc DATETIME(6) NOT NULL,
            PRIMARY KEY (version)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
        """;

    private readonly IDbConnectionFactory connectionFactory;
    private readonly ILogger<SqlMigrationRunner> logger;

    public SqlMigrationRunner(IDbConnectionFactory connectionFactory, ILogger<SqlMigrationRunner> logger)
    {
        this.connectionFactory = connectionFactory;
        this.logger = logger;
    }

    public async ValueTask<IReadOnlyList<MigrationStatus>> InspectAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Looks the table up in information_schema rather than creating it, so inspection writes
        // nothing; with no table every script reads as not applied.
        var hasHistory = await connection.ExecuteScalarAsync<int>(
                new CommandDefinition(
                    "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME='migration_history'",
                    cancellationToken: cancellationToken))
            .ConfigureAwait(false) == 1;

        var applied = new Dictionary<string, string>(StringComparer.Ordinal);
        if (hasHistory)
        {
            var rows = await connection.QueryAsync<MigrationHistoryRow>(
                    new CommandDefinition(
                        "SELECT version AS Version, checksum AS Checksum FROM migration_history",
                        cancellationToken: cancellationToken))
                .ConfigureAwait(false);
            applied = rows.ToDictionary(row => row.Version, row => row.Checksum, StringComparer.Ordinal);
        }

        return LoadScripts()
            .Select(script =>
            {
                // Case is ignored because Convert.ToHexString yields uppercase hex, and a stored
                // lowercase checksum should still match.
                var wasApplied = applied.TryGetValue(script.Version, out var checksum);
                return new MigrationStatus(
                    script.Version,
                    script.Description,
                    wasApplied,
                    !wasApplied || string.Equals(checksum, script.Checksum, StringComparison.OrdinalIgnoreCase));
            })
            .ToArray();
    }

    public async ValueTask<IReadOnlyList<AppliedMigration>> ApplyAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        // IF NOT EXISTS makes this harmless when several runners reach it before the lock is
        // taken.
        await connection.ExecuteAsync(
                new CommandDefinition(MigrationHistoryTableSql, cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // GET_LOCK waits up to 30 seconds; any result other than 1 is treated as failure to lock.
        var locked = await connection.ExecuteScalarAsync<int>(
                new CommandDefinition(
                    "SELECT GET_LOCK(@LockName, 30);",
                    new { LockName = MigrationLockName },
                    cancellationToken: cancellationToken))
            .ConfigureAwait(false) == 1;
        if (!locked)
        {
            throw new TimeoutException("Não foi possível obter o bloqueio exclusivo das migrations.");
        }

        try
        {
            // History is read only after the lock is held, so work finished by another runner is
            // seen and not repeated.
            var rows = await connection.QueryAsync<MigrationHistoryRow>(
                    new CommandDefinition(
                        "SELECT version AS Version, checksum AS Checksum FROM migration_history;",
                        cancellationToken: cancellationToken))
                .ConfigureAwait(false);

            var applied = rows.ToDictionary(row => row.Version, StringComparer.Ordinal);
            var result = new List<AppliedMigration>();
            var scripts = LoadScripts();

            // All applied scripts are checked before anything runs. For example, if 0003 was
            // applied with another checksum and 0005 is pending, 0005 is not run.
            var mismatch = scripts.FirstOrDefault(script =>
                applied.TryGetValue(script.Version, out var history) &&
                !string.Equals(history.Checksum, script.Checksum, StringComparison.OrdinalIgnoreCase));
            if (mismatch is not null)
            {
                throw new InvalidOperationException($"A migration {mismatch.Version} foi alterada depois de aplicada.");
            }

            foreach (var script in scripts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (applied.ContainsKey(script.Version))
                {
                    continue;
                }

                logger.LogInformation("A aplicar migration {Version}: {Description}", script.Version, script.Description);

                // For version 0024 the script's SQL is skipped when
                // LegacyProfileAssignments.HasSchemaAsync returns true, yet the version is still
                // recorded below, so it is not tried again.
                var skipStructuralChange =
                    script.Version == "0024"
                    && await LegacyProfileAssignments.HasSchemaAsync(connection, cancellationToken, null).ConfigureAwait(false);

                if (!skipStructuralChange)
                {
                    // The script and its history insert are separate commands with no transaction;
                    // a script that throws is not recorded, and the exception ends the run while
                    // earlier scripts stay recorded.
                    await connection.ExecuteAsync(
                            new CommandDefinition(script.Sql, cancellationToken: cancellationToken, commandTimeout: 300))
                        .ConfigureAwait(false);
                }

                var appliedAtUtc = DateTime.UtcNow;
                await connection.ExecuteAsync(
                        new CommandDefinition(
                            """
                            INSERT INTO migration_history (version, description, checksum, applied_at_utc)
                            VALUES (@Version, @Description, @Checksum, @AppliedAtUtc);
                            """,
                            new { script.Version, script.Description, script.Checksum, AppliedAtUtc = appliedAtUtc },
                            cancellationToken: cancellationToken))
                    .ConfigureAwait(false);

                result.Add(new AppliedMigration(script.Version, script.Description, script.Checksum, appliedAtUtc));
            }

            return result;
        }
        finally
        {
            // Runs in finally so the lock is freed after a mismatch, a failure or a cancellation;
            // no token is passed, so a cancelled token cannot stop the release.
            await connection.ExecuteScalarAsync<int>(
                    new CommandDefinition(
                        "SELECT RELEASE_LOCK(@LockName);",
                        new { LockName = MigrationLockName }))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads resources whose names contain ".Migrations." and end in ".sql". For example,
    /// "X.Migrations.0003_add_users.sql" gives the file name "0003_add_users.sql", the version
    /// "0003" and the description "add users". Versions are ordered as ordinal strings, so
    /// zero-padded versions of equal width keep numeric order, while "10" would sort before "9".
    /// </summary>
    private static IReadOnlyList<MigrationScript> LoadScripts()
    {
        var assembly = typeof(SqlMigrationRunner).Assembly;
        return assembly.GetManifestResourceNames()
            .Where(name => name.Contains(".Migrations.", StringComparison.Ordinal) &&
                name.EndsWith(".sql", StringComparison.Ordinal))
            .Select(name =>
            {
                var fileName = name[(name.IndexOf(".Migrations.", StringComparison.Ordinal) + ".Migrations.".Length)..];
                var separatorIndex = fileName.IndexOf('_');
                // A missing underscore gives -1 and a leading underscore gives 0; both would leave
                // an empty version, so both are rejected.
                if (separatorIndex <= 0)
                {
                    throw new InvalidOperationException($"Nome de migration inválido: {fileName}.");
                }

                using var stream = assembly.GetManifestResourceStream(name)
                    ?? throw new InvalidOperationException($"Recurso não encontrado: {name}.");
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                var sql = reader.ReadToEnd();
                var version = fileName[..separatorIndex];
                // The ^4 end index drops the ".sql" suffix before underscores become spaces.
                var description = fileName[(separatorIndex + 1)..^4].Replace('_', ' ');
                // The hash is taken over the decoded text re-encoded as UTF-8, so a byte order
                // mark removed by the reader does not change it.
                var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql)));
                return new MigrationScript(version, description, checksum, sql);
            })
            .OrderBy(script => script.Version, StringComparer.Ordinal)
            .ToArray();
    }

    private sealed record MigrationScript(string Version, string Description, string Checksum, string Sql);

    private sealed record MigrationHistoryRow(string Version, string Checksum);
}
