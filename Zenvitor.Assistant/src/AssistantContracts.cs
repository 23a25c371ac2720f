using Zenvitor.Erp.Application.Context;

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

/// <summary>The ERP context a request runs in; permissions are checked against it.</summary>
public sealed record AssistantRequestContext(ErpExecutionContext ErpContext);

/// <summary>
/// What governance checks before a tool prepares anything: the tool's own permission, its risk
/// class and the most records one request may touch (inclusive).
/// </summary>
public sealed record AssistantToolDescriptor(
    string RequiredPermission,
    AssistantOperationRisk Risk,
    int MaximumRecords);

/// <summary>
/// The effect a tool prepared, held for preview, approval and execution. Nothing reads its
/// contents yet, so it declares none.
/// </summary>
public sealed record AssistantPreparedAction;

/// <summary>Redacted status shown to the user; provider and model are null while none is in use.</summary>
public sealed record AssistantStatus(
    AssistantAvailability Availability,
    string Message,
    string? ProviderCode,
    string? ModelCode);
