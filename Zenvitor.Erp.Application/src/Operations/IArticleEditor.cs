namespace Zenvitor.Erp.Application.Operations;

public interface IArticleEditor
{
    bool CanEditArticles { get; }
    /// <summary>
    /// Whether the operator may correct articles from the card (search and open another one to
    /// fix it); it follows CanEditArticles.
    /// </summary>
    bool CanCorrectArticles => CanEditArticles;
    Task<ArticleEditCatalogs> GetArticleEditCatalogsAsync(CancellationToken cancellationToken = default);
    Task<ArticleEditSnapshot?> GetArticleForEditAsync(int articleId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pass the snapshot from GetArticleForEditAsync as original; for a new article articleId and
    /// original are null.
    /// </summary>
    Task<ArticleSaveResult> SaveArticleAsync(
        int? articleId,
        ArticleEditSnapshot? original,
        ArticleEditValues values,
        CancellationToken cancellationToken = default);
}
