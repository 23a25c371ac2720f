/*
 * Checks the assistant's governance decision on permission, tool risk, batch size and cost, and
 * checks the disabled status service. Governance is built once with limits of 100 and 500, and the
 * query tool allows batches of up to 50, so each case sits at one of those boundaries.
 */
using Zenvitor.Assistant;
using Zenvitor.Erp.Application.Context;
using Zenvitor.Erp.Security.Authorization;

namespace Zenvitor.Tests;

public class AssistantTests
{
    private static readonly DefaultAssistantGovernance Governance = new(new PermissionAuthorizer(), new AssistantGovernanceLimits(100m, 500m));

    private static AssistantRequestContext User(params string[] permissions) =>
        new(new ErpExecutionContext(1, 1, 1, 1, 1, "c", permissions.ToHashSet()));

    [Fact]
    public async Task Governance_checks_permission_risk_batch_and_cost()
    {
        var user = User(AssistantPermissions.Use, AssistantPermissions.QueryData);
        var query = new AssistantToolDescriptor(AssistantPermissions.QueryData, AssistantOperationRisk.DraftOnly, 50);

        var allowed = await Governance.EvaluateAsync(user, query, 50, 100m);
        Assert.True(allowed.IsAllowed && !allowed.RequiresApproval);
        // A cost of 200 is over the 100 limit but under 500, so it is allowed pending approval.
        var costly = await Governance.EvaluateAsync(user, query, 1, 200m);
        Assert.True(costly.IsAllowed && costly.RequiresApproval);
        var approval = await Governance.EvaluateAsync(user, query with { Risk = AssistantOperationRisk.RequiresApproval }, 1, null);
        Assert.True(approval.IsAllowed && approval.RequiresApproval);

        Assert.False((await Governance.EvaluateAsync(User(AssistantPermissions.Use), query, 1, null)).IsAllowed);
        Assert.False((await Governance.EvaluateAsync(user, query with { Risk = AssistantOperationRisk.Prohibited }, 1, null)).IsAllowed);
        // A batch of 51, one over the tool's 50, is refused outright, as is a cost past 500.
        Assert.False((await Governance.EvaluateAsync(user, query, 51, null)).IsAllowed);
        Assert.False((await Governance.EvaluateAsync(user, query, 1, 500.01m)).IsAllowed);
    }

    [Fact]
    public async Task Disabled_status_service_reports_disabled_and_honours_cancellation()
    {
        var service = new DisabledAssistantStatusService();
        Assert.Equal(AssistantAvailability.Disabled, (await service.GetStatusAsync()).Availability);
        // A token cancelled before the call makes GetStatusAsync throw instead of answering
        // Disabled.
        await Assert.ThrowsAsync<OperationCanceledException>(async () => await service.GetStatusAsync(new CancellationToken(true)));
    }
}
