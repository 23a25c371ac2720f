/*
 * Resolves an article from an optional id or a code, and reads an article's movement catalog and
 * its filtered movements by the article's int id.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IArticleMovementsReader
{
    Task<ArticleMovementArticle> ResolveArticleAsync(
        int? articleId,
        string articleCode,
        CancellationToken cancellationToken = default);
    Task<ArticleMovementCatalog> GetArticleMovementCatalogAsync(
        int articleId,
        CancellationToken cancellationToken = default);

    Task<ArticleMovementsResult> GetArticleMovementsAsync(
        int articleId,
        ArticleMovementFilter filter,
        CancellationToken cancellationToken = default);
}
