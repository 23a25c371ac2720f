/*
 * Immutable employee record that adds contact, identity and link fields to the Id and Version
 * inherited from HrRecord.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrEmployee(string Code, string Name) : HrRecord {
    /// <summary>
    /// Text fields default to empty strings rather than null, so unset values read as blank.
    /// </summary>
    public string TaxId { get; init; } = "";
    public string IdentityNumber { get; init; } = "";
    public DateOnly? BirthDate { get; init; }
    public string SocialSecurityNumber { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Address { get; init; } = "";
    public string Department { get; init; } = "";
    /// <summary>
    /// Optional numeric links stay null when absent.
    /// </summary>
    public int? SellerId { get; init; }
    public int? LegacyId { get; init; }
    public int? LegacyEntityId { get; init; }
    public int? LegacySourceEntityId { get; init; }
    /// <summary>
    /// Employees start active unless set otherwise.
    /// </summary>
    public bool Active { get; init; } = true;
}
