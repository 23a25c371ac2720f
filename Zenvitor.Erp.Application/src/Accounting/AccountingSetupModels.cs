
namespace Zenvitor.Erp.Application.Accounting;

/// <summary>The set of actions a user may take over bookkeeping.</summary>
public sealed record AccountingAccess(IReadOnlySet<AccountingPermission> Permissions)
{
    /// <summary>
    /// Any permission also needs View, so a set holding only Post allows nothing, not even Post.
    /// </summary>
    public bool Allows(AccountingPermission permission) =>
        Permissions.Contains(AccountingPermission.View) && Permissions.Contains(permission);
}

/// <summary>Binds a business role to an account code.</summary>
public sealed record AccountingMapping(AccountingAccountRole Role, string Code);

/// <summary>An opening balance of an account for a party.</summary>
public sealed record AccountingOpeningBalance(string Code, string Party, decimal Amount);
