/*
 * Models each accounting operation as a nested record subtype of one abstract command. A caller
 * can read the permission a command needs and then run it against an AccountingBook. Both
 * Permission and Apply choose their branch by pattern matching on the concrete subtype. Any
 * subtype not listed in a switch makes that switch throw an AccountingException.
 */
using System;


namespace Zenvitor.Erp.Application.Accounting;

public abstract record AccountingCommand
{
    /// <summary>
    /// Several commands share one permission: Prepare, Manual and Discard all map to Prepare, and
    /// AddAccount, AddJournal, AddCenter and Map all map to Configure.
    /// </summary>
    public AccountingPermission Permission => this switch
    {
        Prepare or Manual or Discard => AccountingPermission.Prepare,
        Confirm => AccountingPermission.Post,
        Reverse => AccountingPermission.Reverse,
        AddAccount or AddJournal or AddCenter or Map => AccountingPermission.Configure,
        Close => AccountingPermission.Close,
        Reopen => AccountingPermission.Reopen,
        _ => throw new AccountingException("Operação contabilística desconhecida.")
    };

    /// <summary>
    /// Prepare, Manual, Confirm and Reverse return the Id of the object their book call returns.
    /// Every other command runs only for its side effect and yields null, so a null result does not
    /// signal failure.
    /// </summary>
    public int? Apply(AccountingBook book) => this switch
    {
        Prepare p => book.Prepare(p.Input).Id,
        Manual m => book.PrepareManual(m.Date, m.Journal, m.Reference, m.Description, m.Party, m.CostCenter, m.Lines).Id,
        Confirm p => book.Confirm(p.Id).Id,
        Discard p => WithoutResult(() => book.Discard(p.Id)),
        Reverse r => book.Reverse(r.Id, r.Date, r.Reason).Id,
        AddAccount a => WithoutResult(() => book.AddAccount(a.Code, a.Name, a.Type)),
        AddJournal j => WithoutResult(() => book.AddJournal(j.Code, j.Name)),
        AddCenter c => WithoutResult(() => book.AddCostCenter(c.Name)),
        Map m => WithoutResult(() => book.MapAccount(m.Role, m.Code)),
        Close c => WithoutResult(() => book.Close(c.Month)),
        Reopen r => WithoutResult(() => book.Reopen(r.Month, r.Reason)),
        _ => throw new AccountingException("Operação contabilística desconhecida.")
    };

    /// <summary>
    /// Lets a void book call sit in the switch expression, whose arms must all produce an int?.
    /// </summary>
    private static int? WithoutResult(Action action)
    {
        action();
        return null;
    }

    /// <summary>
    /// Each nested record holds the values its Apply branch passes to the book.
    /// </summary>
    public sealed record Prepare(AccountingOperationInput Input) : AccountingCommand;
    public sealed record Manual(DateOnly Date, string Journal, string Reference, string Description,
        string? Party, string? CostCenter, AccountingLine[] Lines) : AccountingCommand;
    public sealed record Confirm(int Id) : AccountingCommand;
    public sealed record Discard(int Id) : AccountingCommand;
    public sealed record Reverse(int Id, DateOnly Date, string Reason) : AccountingCommand;
    public sealed record AddAccount(string Code, string Name, AccountingAccountType Type) : AccountingCommand;
    public sealed record AddJournal(string Code, string Name) : AccountingCommand;
    public sealed record AddCenter(string Name) : AccountingCommand;
    public sealed record Map(AccountingAccountRole Role, string Code) : AccountingCommand;
    public sealed record Close(int Year, int Month) : AccountingCommand;
    public sealed record Reopen(int Year, int Month, string Reason) : AccountingCommand;
}
