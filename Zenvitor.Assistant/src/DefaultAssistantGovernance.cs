/*
 * Decides whether an assistant tool may prepare an effect, running checks in a fixed order and
 * returning a denial with a Portuguese message at the first failure. Permissions come from the
 * injected authorizer, and cost ceilings come from the limits record kept for the instance's
 * lifetime. A request that passes is marked as needing approval when the tool's risk or the
 * estimated cost calls for it.
 */
using Zenvitor.Erp.Application.Abstractions;

namespace Zenvitor.Assistant;

/// <summary>Enforces permissions, strict operation ceilings, cost limits and approval class.</summary>
public sealed class DefaultAssistantGovernance : IAssistantGovernance
{
    readonly IPermissionAuthorizer permissionAuthorizer;
    readonly AssistantGovernanceLimits limits;

    public DefaultAssistantGovernance(
        IPermissionAuthorizer permissionAuthorizer,
        AssistantGovernanceLimits limits)
    {
        this.permissionAuthorizer = permissionAuthorizer;
        this.limits = limits;
    }

    public async ValueTask<AssistantGovernanceDecision> EvaluateAsync(
        AssistantRequestContext context,
        AssistantToolDescriptor tool,
        int requestedRecords,
        decimal? estimatedCost,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(tool);

        // Both the general assistant permission and the tool's own permission must hold; the tool
        // permission is queried only when the general one passes.
        if (!await permissionAuthorizer.IsAllowedAsync(
                context.ErpContext,
                AssistantPermissions.Use,
                cancellationToken).ConfigureAwait(false)
            || !await permissionAuthorizer.IsAllowedAsync(
                context.ErpContext,
                tool.RequiredPermission,
                cancellationToken).ConfigureAwait(false))
        {
            return new AssistantGovernanceDecision(false, false, "Permissão insuficiente.");
        }

        if (tool.Risk is AssistantOperationRisk.Prohibited)
        {
            return new AssistantGovernanceDecision(
                false,
                false,
                "A operação está proibida para execução por IA.");
        }

        // Zero records is accepted, and a count equal to the tool's maximum passes.
        if (requestedRecords < 0 || requestedRecords > tool.MaximumRecords)
        {
            return new AssistantGovernanceDecision(false, false, "O lote ultrapassa o limite da ferramenta.");
        }

        if (estimatedCost is { } cost && cost > limits.MaximumCostPerOperation)
        {
            return new AssistantGovernanceDecision(
                false,
                false,
                "O custo estimado ultrapassa o limite da operação.");
        }

        // With a null cost both cost checks are skipped. With limits of 50 and 200, a cost of 120
        // on a draft-only tool allows preparation but requires approval, while 250 is already
        // denied above.
        var requiresApproval = tool.Risk is AssistantOperationRisk.RequiresApproval
            || estimatedCost is { } currentCost && currentCost > limits.MaximumCostWithoutApproval;

        return new AssistantGovernanceDecision(
            true,
            requiresApproval,
            requiresApproval
                ? "A preparação é permitida, mas a execução requer aprovação."
                : "A preparação é permitida dentro dos limites definidos.");
    }
}
