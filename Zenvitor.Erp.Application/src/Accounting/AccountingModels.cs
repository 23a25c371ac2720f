/*
 * Immutable account and journal records, each showing its code and name joined by a middle dot.
 */
namespace Zenvitor.Erp.Application.Accounting;

public sealed record AccountingAccount(string Code, string Name, AccountingAccountType Type) { public string Display => $"{Code} · {Name}"; }
public sealed record AccountingJournal(string Code, string Name) { public string Display => $"{Code} · {Name}"; }
