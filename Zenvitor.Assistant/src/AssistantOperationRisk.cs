namespace Zenvitor.Assistant;

/// <summary>Operational risk classification applied before a tool can prepare an effect.</summary>
public enum AssistantOperationRisk
{
    /// <summary>
    /// DraftOnly can still require approval when the estimated cost passes the office threshold.
    /// </summary>
    DraftOnly,
    RequiresApproval,
    Prohibited,
}
