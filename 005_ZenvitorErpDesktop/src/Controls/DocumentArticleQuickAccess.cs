namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Explicit values stay stable when entries are added or reordered.
/// </summary>
public enum DocumentArticleQuickAccess
{
    Card = 0,
    Movements = 1,
    Prices = 2,
    Purchases = 3,
}
