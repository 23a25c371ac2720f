namespace Zenvitor.Assistant;

/// <summary>Redacted assistant operational state.</summary>
public enum AssistantAvailability
{
    /// <summary>
    /// Disabled is the default value of this enum, so an unset field reads as Disabled.
    /// </summary>
    Disabled,
    Unavailable,
    Limited,
    Available,
}
