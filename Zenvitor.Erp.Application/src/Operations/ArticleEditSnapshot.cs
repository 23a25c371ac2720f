/*
 * Pairs an article's edit values and concurrency token with permission flags; only unit editing
 * defaults to allowed.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record ArticleEditSnapshot(
    int Id,
    ArticleEditValues Values,
    string ConcurrencyToken)
{
    public bool CanEdit { get; init; }
    public bool CanEditPrices { get; init; }
    public bool CanEditUnits { get; init; } = true;
    public string PermissionMessage { get; init; } = string.Empty;
}
