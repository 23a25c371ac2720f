using System.Net.Http;
using System.Text.Json;
using Zenvitor.Erp.Administrator.Saft;
using Zenvitor.Erp.Infrastructure.Configuration;
using MySqlConnector;
namespace Zenvitor.Erp.Administrator.Startup
{
    /// <summary>
    /// Result of probing a MySQL host and port.
    /// </summary>
    public enum AdministratorMySqlProbeStatus
    {
        Ready,
        Unreachable,
        Rejected
    }

    /// <summary>
    /// Outcome of trying to bring up a MySQL server.
    /// </summary>
    public enum AdministratorMySqlStartStatus
    {
        Ready,
        Started,
        NotLocal,
        Unavailable,
        Denied,
        Failed
    }

    public interface IAdministratorMySqlStarter
    {
        Task<AdministratorMySqlStartResult> StartAsync(string host, int port, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Only a port is passed to StartLocalMySql, and the host is not a parameter there.
    /// </summary>
    public interface IAdministratorMySqlStartupHost
    {
        Task<AdministratorMySqlProbeResult> ProbeAsync(string host, int port, CancellationToken cancellationToken);
        /// <summary>True when a start of the local server is already under way.</summary>
        bool HasAdministratorSignal();
        AdministratorMySqlStartAttemptKind StartLocalMySql(int port);
    }
}
