/*
 * Holds an id, code and name, formatted for display as "Code — Name".
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentReturnTarget(int Id, string Code, string Name)
{
    public string DisplayName => $"{Code} — {Name}";
}
