/*
 * Bundles a company profile, workspace connection, operator profile and operational summary into
 * one immutable record.
 */
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop;

public sealed record OperatorLoginSession(
    OperationalCompanyProfile Company,
    OperatorWorkspaceConnection Connection,
    OperatorProfile Profile,
    OperationalSummary Summary)
{
    /// <summary>
    /// Starts empty unless set in an object initializer.
    /// </summary>
    public IReadOnlyList<OperationalCompanyProfile> Companies { get; init; } = [];
}
