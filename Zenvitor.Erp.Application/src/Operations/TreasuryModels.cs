using System;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Account a money can move through.
/// </summary>
public sealed record TreasuryAccount(
    int Id,
    string Name,
    string Number,
    string Currency,
    TreasuryAccountKind Kind,
    int? BankId)
{
    /// <summary>
    /// Blank instance: Kind takes the enum's zero value and BankId is null.
    /// </summary>
    public TreasuryAccount() : this(0, "", "", "", default, default)
    {
    }

    /// <summary>
    /// Empty fields keep their separators, e.g. Name "Main", Number "", Currency "EUR" gives "Main
    /// ·  · EUR".
    /// </summary>
    public string Label => $"{Name} · {Number} · {Currency}";
}

/// <summary>The bank behind an account.</summary>
public sealed record TreasuryBank(int Id, string Code, string Name)
{
    public TreasuryBank() : this(0, "", "")
    {
    }

    /// <summary>
    /// Falls back to Code only when Name is empty; a null Name throws here.
    /// </summary>
    public string Label => Name.Length > 0 ? Name : Code;
}

/// <summary>One value on a movement's analytic axis.</summary>
public sealed record TreasuryDimension(
    int Id,
    TreasuryDimensionKind Kind,
    string Name,
    string Description)
{
    public TreasuryDimension() : this(0, default, "", "")
    {
    }
}

/// <summary>Treasury balance of one account, in one currency.</summary>
public sealed record TreasuryAccountBalance(int AccountId, string Currency, decimal Balance)
{
    public TreasuryAccountBalance() : this(0, "", 0)
    {
    }
}

/// <summary>One movement of the ledger — a flow on a treasury account.</summary>
/// <remarks>
/// OperationId ties the flow back to the operation that produced it, if any.
/// </remarks>
public sealed record TreasuryMovement(
    int Id,
    int AccountId,
    string Account,
    DateTime Date,
    string Description,
    string Currency,
    decimal Amount,
    long? OperationId)
{
    /// <summary>
    /// Blank instance: Date is DateTime.MinValue and no operation is linked.
    /// </summary>
    public TreasuryMovement() : this(0, 0, "", default, "", "", 0, null)
    {
    }
}
