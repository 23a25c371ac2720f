/*
 * Brings a local MySQL server to a ready state on demand. The host is first checked to be loopback
 * or this machine, then a per-port gate serializes callers while a probe decides among returning
 * at once, waiting on a start already under way, or launching MySQL and polling until it is ready.
 * One linked token bounds the gate wait and every probe. Failures come back as results with a
 * reason code and outcome kind, except cancellation while queued at the gate, which throws.
 */
using System.Collections.Concurrent;
using System.Net;

namespace Zenvitor.Erp.Administrator.Startup;

/// <summary>
/// Starts an explicitly configured local MySQL instance only, then waits until a startup
/// probe reports the server as ready.
/// </summary>
public sealed partial class AdministratorMySqlStarter : IAdministratorMySqlStarter
{
    /// <summary>
    /// Keyed by port only and shared by every instance, so all host spellings for one port share a
    /// single one-slot semaphore; entries are created on first use and kept.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> Gates = new();
    private readonly IAdministratorMySqlStartupHost _host;
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _pollInterval;

    public AdministratorMySqlStarter()
        : this(new WindowsAdministratorMySqlStartupHost())
    {
    }

    public AdministratorMySqlStarter(
        IAdministratorMySqlStartupHost host,
        TimeSpan? timeout = null,
        TimeSpan? pollInterval = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _timeout = timeout ?? TimeSpan.FromSeconds(60);
        _pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(400);
        // Timeout must lie in (0, 60] seconds and the poll interval must be positive; the default
        // 60 s passes, 61 s throws.
        if (_timeout <= TimeSpan.Zero || _timeout > TimeSpan.FromSeconds(60) || _pollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
    }

    public static bool IsLocalHost(string? host)
    {
        // Whitespace or control characters anywhere cause rejection rather than trimming, so "
        // localhost" returns false.
        if (string.IsNullOrWhiteSpace(host) || host != host.Trim() ||
            host.Any(char.IsControl) || host.Any(char.IsWhiteSpace))
        {
            return false;
        }
        var value = host.Trim('[', ']');
        if (value.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            value.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return IPAddress.TryParse(value, out var address) &&
            IPAddress.IsLoopback(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address);
    }

    public async Task<AdministratorMySqlStartResult> StartAsync(
        string host,
        int port,
        CancellationToken cancellationToken = default)
    {
        if (!IsLocalHost(host) || port is < 1 or > 65535)
        {
            return AdministratorMySqlStartResult.Fail(
                AdministratorMySqlStartReasonCode.AdapterNotLocal,
                AdministratorMySqlStartOutcomeKind.RepairableTransient,
                "MySQL can be started only for an explicitly configured local host.");
        }

        using var gateCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Armed before the gate wait, so time queued behind another caller counts against the same
        // window.
        gateCancellation.CancelAfter(_timeout);
        var gate = Gates.GetOrAdd(port, _ => new SemaphoreSlim(1, 1));
        // Sits outside the try, so a cancelled wait throws instead of returning a result, and the
        // finally never releases a slot it did not take.
        await gate.WaitAsync(gateCancellation.Token).ConfigureAwait(false);
        try
        {
            var probe = await _host.ProbeAsync(host, port, gateCancellation.Token).ConfigureAwait(false);
            if (probe.IsReady)
            {
                return AdministratorMySqlStartResult.Ready();
            }
            // A non-transient probe failure is final; no start is attempted.
            if (probe.OutcomeKind != AdministratorMySqlProbeOutcomeKind.Transient)
            {
                return AdministratorMySqlStartResult.Fail(
                    AdministratorMySqlStartReasonCode.StartupProbeFailed,
                    AdministratorMySqlStartOutcomeKind.NotRecoverable,
                    "MySQL rejected the configured read-only startup probe safely.");
            }

            // A start appears to be under way already, so only wait for it rather than launching a
            // second one.
            if (_host.HasAdministratorSignal())
            {
                var administratorReady = await WaitForReadyAsync(host, port, gateCancellation.Token)
                    .ConfigureAwait(false);
                return administratorReady
                    ? AdministratorMySqlStartResult.Ready()
                    : AdministratorMySqlStartResult.Fail(
                        AdministratorMySqlStartReasonCode.StartupProbeFailed,
                        AdministratorMySqlStartOutcomeKind.RepairableTransient,
                        "The MySQL administrator is already starting; keep the ERP offline and retry briefly.");
            }

            var start = _host.StartLocalMySql(port);
            // Started and AlreadyStarting both go on to polling; among the other attempt kinds,
            // only TimedOut is reported as retryable.
            if (start is not AdministratorMySqlStartAttemptKind.Started and
                not AdministratorMySqlStartAttemptKind.AlreadyStarting)
            {
                return AdministratorMySqlStartResult.Fail(
                    ToReasonCode(start),
                    start == AdministratorMySqlStartAttemptKind.TimedOut
                        ? AdministratorMySqlStartOutcomeKind.RepairableTransient
                        : AdministratorMySqlStartOutcomeKind.NotRecoverable,
                    "MySQL could not be started locally; keep the ERP offline for administrator follow-up.");
            }

            return await WaitForReadyAsync(host, port, gateCancellation.Token).ConfigureAwait(false)
                ? AdministratorMySqlStartResult.Ready()
                : AdministratorMySqlStartResult.Fail(
                    AdministratorMySqlStartReasonCode.StartupTimedOut,
                    AdministratorMySqlStartOutcomeKind.RepairableTransient,
                    "MySQL did not become ready in the bounded startup window; keep the ERP offline and retry briefly.");
        }
        catch (OperationCanceledException)
        {
            // Reached when the linked token fires during probing or polling, from either the
            // timeout or the caller's token; both report a retryable timeout.
            return AdministratorMySqlStartResult.Fail(
                AdministratorMySqlStartReasonCode.StartupTimedOut,
                AdministratorMySqlStartOutcomeKind.RepairableTransient,
                "MySQL startup reached its bounded wait; keep the ERP offline and retry briefly.");
        }
        finally
        {
            gate.Release();
        }
    }
}
