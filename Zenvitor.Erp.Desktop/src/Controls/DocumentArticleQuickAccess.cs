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
    // No section: the card as it opens.
    None = 4,
}

/// <summary>A document line's article, captured for one of the quick accesses.</summary>
public sealed record DocumentArticleShortcut(Guid LineKey, int? ArticleId, string ArticleCode, DocumentArticleQuickAccess Target);
