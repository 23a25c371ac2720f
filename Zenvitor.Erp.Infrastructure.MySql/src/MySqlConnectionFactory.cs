/*
 * Turns validated connection options into a pooled MySqlConnector connection string once, then
 * hands out opened connections. If the first open fails with a transient server error, it pauses
 * briefly and tries one more time. Every connection returned is already open and belongs to the
 * caller, who must dispose it.
 */
using System.Data.Common;
using Zenvitor.Erp.Application.Abstractions;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed record MySqlConnectionOptions(
    string Host,
    int Port,
    string Database,
    string User,
    string Password,
    int ConnectionTimeoutSeconds = 15,
    MySqlSslMode SslMode = MySqlSslMode.Required,
    string? CertificateAuthorityFile = null);

public sealed class MySqlConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;

    public MySqlConnectionFactory(MySqlConnectionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Host);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Database);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.User);

        // Ports outside 1 to 65535, such as 0 or 70000, are rejected here, before the unsigned
        // cast below.
        if (options.Port is < 1 or > 65_535)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "A porta MySQL é inválida.");
        }

        // The checked casts throw OverflowException for a negative timeout, and a null certificate
        // file becomes an empty SslCa.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = options.Host,
            Port = checked((uint)options.Port),
            Database = options.Database,
            UserID = options.User,
            Password = options.Password,
            ConnectionTimeout = checked((uint)options.ConnectionTimeoutSeconds),
            DefaultCommandTimeout = 30,
            SslMode = options.SslMode,
            SslCa = options.CertificateAuthorityFile ?? "",
            Pooling = true,
            MinimumPoolSize = 0,
            MaximumPoolSize = 100,
            Keepalive = 60,
            PersistSecurityInfo = false,
            AllowLoadLocalInfile = false,
            AllowUserVariables = false,
            IgnoreCommandTransaction = false,
            ConnectionReset = true
        };

        // The string is built only once, so every open reuses the same string and therefore the
        // same connection pool.
        _connectionString = builder.ConnectionString;
    }

    public async ValueTask<DbConnection> OpenConnectionAsync(
        CancellationToken cancellationToken = default)
    {
        // At most two attempts are made. The retry is skipped if the token is already cancelled,
        // and the delay itself throws if cancellation arrives during the pause. Non-transient
        // errors and a failed second attempt propagate unchanged.
        try
        {
            return await ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (MySqlException exception) when (exception.IsTransient && !cancellationToken.IsCancellationRequested)
        {
            // Erros temporários reaproveitam o mesmo pedido. O pool devolve uma
            // ligação nova; o limite pequeno evita uma cascata de retentativas.
            await Task.Delay(TimeSpan.FromMilliseconds(300), cancellationToken).ConfigureAwait(false);
            return await ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask<DbConnection> ConnectAsync(CancellationToken cancellationToken)
    {
        var connection = new MySqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // A failed open disposes the connection before rethrowing, so callers never receive,
            // or have to clean up, a connection that did not open.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
