using System.Data.Common;
using System.Text.RegularExpressions;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Migration.Core;
using MySqlConnector;

namespace Zenvitor.Erp.Administrator;

/// <summary>Connections of the Administrator to the selected database of a target.</summary>
internal sealed class AdministrationConnection(MigrationTarget target) : IDbConnectionFactory
{
    /// <summary>
    /// Database names are written between backticks, so only names the desktop's company discovery
    /// lists are accepted: a letter, then up to 63 letters, digits or underscores.
    /// </summary>
    internal static void ValidateDatabase(string database)
    {
        if (!Regex.IsMatch(database ?? "", @"\A[A-Za-z][A-Za-z0-9_]{0,63}\z"))
        {
            throw new InvalidOperationException("Indique um nome de base válido (letras, dígitos e _).");
        }
    }

    internal async Task<MySqlConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        ValidateDatabase(target.Database);
        var cn = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = target.Host, Port = target.Port, Database = target.Database, UserID = target.User, Password = target.Password,
            SslMode = target.VerifyServerIdentity ? MySqlSslMode.VerifyFull : MySqlSslMode.Required,
            SslCa = target.CertificateAuthorityFile ?? "", TreatTinyAsBoolean = false
        }.ConnectionString);
        try { await cn.OpenAsync(cancellationToken); return cn; }
        catch { await cn.DisposeAsync(); throw; }
    }

    public async ValueTask<DbConnection> OpenConnectionAsync(CancellationToken cancellationToken = default) =>
        await OpenAsync(cancellationToken);
}
