namespace Zenvitor.Assistant;

/// <summary>Immutable persisted approval decision.</summary>
public sealed record AssistantApprovalDecision(
    bool Approved,
    UInt64 DecidedByUserId,
    DateTime DecidedAtUtc,
    string? Reason);
