namespace Zenvitor.Assistant;

public sealed record AssistantProviderRequest(
    string TaskCode,
    string SanitizedInstructions,
    string InputJson,
    string OutputSchemaJson,
    int MaximumOutputTokens,
    string CorrelationId);

/// <summary>
/// Token counts and cost are nullable, so a missing figure stays distinct from a reported zero.
/// </summary>
public sealed record AssistantProviderResponse(
    string OutputJson,
    string ProviderCode,
    string ModelCode,
    long? InputTokens,
    long? OutputTokens,
    long? CachedTokens,
    decimal? EstimatedCost,
    TimeSpan Duration);

public sealed record AssistantGovernanceDecision(
    bool IsAllowed,
    bool RequiresApproval,
    string Reason);

/// <summary>
/// The cost amount is stored with its own currency code because the decimal alone carries no
/// currency.
/// </summary>
public sealed record AssistantTelemetryRecord(
    DateTime OccurredAtUtc,
    ulong CompanyId,
    ulong UserId,
    ulong TerminalId,
    string FeatureCode,
    string ProviderCode,
    string ModelCode,
    long? InputTokens,
    long? OutputTokens,
    long? CachedTokens,
    decimal? EstimatedCost,
    string CostCurrencyCode,
    long DurationMilliseconds,
    string Outcome,
    string CorrelationId);
