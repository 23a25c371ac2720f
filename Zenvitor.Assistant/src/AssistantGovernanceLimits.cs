namespace Zenvitor.Assistant;

/// <summary>Office-defined cost limits for assistant operations.</summary>
public sealed record AssistantGovernanceLimits(
    decimal MaximumCostWithoutApproval,
    decimal MaximumCostPerOperation);
