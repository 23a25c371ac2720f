/*
 * Startup contract with two asynchronous, cancellable calls: probe a MySQL connection profile, or
 * try to start a local server.
 */
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop.Startup;

public interface IMySqlStartupHost
{
    Task<MySqlProbeResult> ProbeAsync(OperationalConnectionProfile profile, CancellationToken cancellationToken);

    Task<MySqlStartResult> TryStartLocalAsync(OperationalConnectionProfile profile, CancellationToken cancellationToken);
}
