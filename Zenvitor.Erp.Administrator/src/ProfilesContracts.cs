/*
 * Immutable record shapes for users, profiles, warehouses and permissions; the user, profile and
 * warehouse rows get parameterless constructors filling zero, empty or false defaults.
 */
namespace Zenvitor.Erp.Administrator;

internal sealed record UserRow(
    int Id,
    string Name,
    string Login,
    string Email,
    string Phone,
    int ProfileId,
    int Level,
    int Access,
    int LoginType,
    int WarehouseId,
    bool Pos,
    bool Drawer,
    double MaxDiscount)
{
    public UserRow() : this(0, "", "", "", "", 0, 0, 0, 0, 0, false, false, 0)
    {
    }

    public int AdditionalProfileCount { get; init; }

    /// <summary>
    /// Counts the primary profile only when ProfileId is nonzero: ProfileId 4 plus two additional
    /// gives 3; ProfileId 0 plus two gives 2.
    /// </summary>
    public int ProfileCount => AdditionalProfileCount + (ProfileId != 0 ? 1 : 0);
}

internal sealed record ProfileRow(int Id, string Name, string Description)
{
    public ProfileRow() : this(0, "", "")
    {
    }
}

internal sealed record WarehouseRow(int Id, string Name)
{
    public WarehouseRow() : this(0, "")
    {
    }
}

internal sealed record PermissionRow(string Key, string Name, string Module)
{
    internal PermissionLocation Location { get; init; } = null!;
    internal string? ActionLabel { get; init; }
    /// <summary>
    /// An unset order of int.MaxValue places the row after every ordered one in an ascending sort.
    /// </summary>
    internal int ActionOrder { get; init; } = int.MaxValue;
}

internal sealed record ProfilePermissions(
    ProfileRow Profile,
    IReadOnlyList<PermissionRow> Assigned,
    IReadOnlyList<PermissionRow> Available);
