namespace Zenvitor.Erp.Administrator.Startup;

public enum AdministratorMySqlStartReasonCode
{
    AdapterNotLocal,
    StartupProbeFailed,
    StartupTimedOut,
    LocalInstanceNotConfigured,
    StartDenied,
    StartFailed
}

/// <summary>Whether retrying later may help (a server still coming up) or an administrator must act.</summary>
public enum AdministratorMySqlStartOutcomeKind
{
    RepairableTransient,
    NotRecoverable
}

/// <summary>Transient: nothing answers yet. Permanent: a server answered and refused the probe.</summary>
public enum AdministratorMySqlProbeOutcomeKind
{
    Transient,
    Permanent
}

/// <summary>What the host did when asked to start the local server.</summary>
public enum AdministratorMySqlStartAttemptKind
{
    Started,
    AlreadyStarting,
    TimedOut,
    NotConfigured,
    Denied,
    Failed
}

public sealed record AdministratorMySqlProbeResult(AdministratorMySqlProbeStatus Status, AdministratorMySqlProbeOutcomeKind OutcomeKind)
{
    public bool IsReady => Status == AdministratorMySqlProbeStatus.Ready;
}

public sealed record AdministratorMySqlStartResult(
    bool IsReady,
    AdministratorMySqlStartReasonCode? ReasonCode,
    AdministratorMySqlStartOutcomeKind? OutcomeKind,
    string Message)
{
    public static AdministratorMySqlStartResult Ready() => new(true, null, null, "O MySQL está pronto.");

    public static AdministratorMySqlStartResult Fail(
        AdministratorMySqlStartReasonCode reasonCode, AdministratorMySqlStartOutcomeKind outcomeKind, string message) =>
        new(false, reasonCode, outcomeKind, message);
}

public sealed partial class AdministratorMySqlStarter
{
    /// <summary>
    /// Probes every poll interval until the server is ready (true) or refuses the probe (false); the
    /// caller's token bounds the wait, and its cancellation reaches the caller.
    /// </summary>
    private async Task<bool> WaitForReadyAsync(string host, int port, CancellationToken cancellationToken)
    {
        while (true)
        {
            var probe = await _host.ProbeAsync(host, port, cancellationToken).ConfigureAwait(false);
            if (probe.IsReady) return true;
            if (probe.OutcomeKind != AdministratorMySqlProbeOutcomeKind.Transient) return false;
            await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static AdministratorMySqlStartReasonCode ToReasonCode(AdministratorMySqlStartAttemptKind attempt) => attempt switch
    {
        AdministratorMySqlStartAttemptKind.TimedOut => AdministratorMySqlStartReasonCode.StartupTimedOut,
        AdministratorMySqlStartAttemptKind.NotConfigured => AdministratorMySqlStartReasonCode.LocalInstanceNotConfigured,
        AdministratorMySqlStartAttemptKind.Denied => AdministratorMySqlStartReasonCode.StartDenied,
        _ => AdministratorMySqlStartReasonCode.StartFailed
    };
}
