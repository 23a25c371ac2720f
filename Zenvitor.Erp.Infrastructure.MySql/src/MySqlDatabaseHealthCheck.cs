/*
 * Probes the database by opening a connection and reading the server version and the server's UTC
 * time. It reports the result as a status record instead of throwing. Cancellation still
 * propagates, and any other failure becomes an unhealthy status.
 */
using Zenvitor.Erp.Application.Abstractions;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed record DatabaseHealthStatus(
    bool IsHealthy,
    string? ServerVersion,
    DateTime CheckedAtUtc,
    string? FailureCode);

public sealed class MySqlDatabaseHealthCheck
{
    private readonly IDbConnectionFactory _connectionFactory;

    public MySqlDatabaseHealthCheck(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async ValueTask<DatabaseHealthStatus> CheckAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = await _connectionFactory
                .OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);

            // The column aliases must match ServerHealthRow's property names for Dapper to map
            // them. UTC_TIMESTAMP(6) gives microsecond precision from the server clock.
            const string sql = "SELECT VERSION() AS ServerVersion, UTC_TIMESTAMP(6) AS CheckedAtUtc;";
            var row = await connection.QuerySingleAsync<ServerHealthRow>(
                new CommandDefinition(sql, cancellationToken: cancellationToken))
                .ConfigureAwait(false);

            return new DatabaseHealthStatus(true, row.ServerVersion, row.CheckedAtUtc, null);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a cancelled check is not reported as an outage.
            throw;
        }
        catch
        {
            // A failure carries only a fixed code and the local UTC time, since no server clock
            // was read.
            return new DatabaseHealthStatus(
                false,
                null,
                DateTime.UtcNow,
                "database.unavailable");
        }
    }

    private sealed record ServerHealthRow(string ServerVersion, DateTime CheckedAtUtc);
}
