
/*
 * Immutable read models for legacy employees and for the outcome of importing them.
 * HrLegacyEmployee describes a source row, with optional init-only links to a legacy entity and an
 * imported employee. Each import attempt yields an HrLegacyEmployeeImportItem, and
 * HrLegacyEmployeeImportResult wraps the list of items.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrLegacyEmployee(
    int Id,
    string Code,
    string Name,
    string TaxId,
    string IdentityNumber,
    DateTime? BirthDate,
    string SocialSecurityNumber,
    string Address,
    int? SellerId)
{
    public int? LegacyEntityId { get; init; }
    public long? ImportedEmployeeId { get; init; }
}

public sealed record HrLegacyEmployeeImportItem(
    int LegacyId,
    string Code,
    string Name,
    HrLegacyEmployeeImportStatus Status,
    long? EmployeeId,
    int? SellerId,
    string Message)
{
    public bool SellerCreated { get; init; }
}

public sealed record HrLegacyEmployeeImportResult(
    IReadOnlyList<HrLegacyEmployeeImportItem> Items)
{
    /// <summary>
    /// Each count rescans Items on every read and is never stored, so the totals always match the
    /// current list.
    /// </summary>
    public int Imported => Items.Count(item => item.Status == HrLegacyEmployeeImportStatus.Imported);
    public int Existing => Items.Count(item => item.Status == HrLegacyEmployeeImportStatus.AlreadyImported);
    public int Failed => Items.Count(item => item.Status == HrLegacyEmployeeImportStatus.Failed);
}
