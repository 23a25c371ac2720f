namespace Zenvitor.Erp.Application.Context;

/// <summary>
/// Immutable context passed through ERP application workflows.
/// </summary>
public sealed record ErpExecutionContext(
    ulong UserId,
    ulong CompanyId,
    ulong BranchId,
    ulong FiscalYearId,
    ulong TerminalId,
    string CorrelationId,
    IReadOnlySet<string> Permissions)
{
    /// <summary>Returns true when a permission code exists in this execution context.</summary>
    public bool HasPermission(string permissionCode) => Permissions.Contains(permissionCode);
}
