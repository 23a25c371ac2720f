namespace Zenvitor.Erp.Application.Operations;

public interface IArticleEditor
{
    bool CanEditArticles { get; }
    Task<ArticleEditCatalogs> GetArticleEditCatalogsAsync(CancellationToken cancellationToken = default);
    Task<ArticleEditSnapshot> GetArticleForEditAsync(int articleId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pass the snapshot from GetArticleForEditAsync as original; articleId may be null.
    /// </summary>
    Task<ArticleSaveResult> SaveArticleAsync(
        int? articleId,
        ArticleEditSnapshot original,
        ArticleEditValues values,
        CancellationToken cancellationToken = default);
}
