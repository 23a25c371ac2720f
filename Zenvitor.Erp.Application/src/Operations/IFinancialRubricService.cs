/*
 * GetRubricKindAsync classifies an article id as NotFound, Article or FinancialRubric. The rubric
 * and its budget are read per year, and a save sends the original snapshot along with the new
 * values and an optional budget.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IFinancialRubricService
{
    bool CanEditFinancialRubrics { get; }
    Task<FinancialRubricKind> GetRubricKindAsync(int articleId, CancellationToken cancellationToken = default);
    Task<FinancialRubricCatalog> GetFinancialRubricCatalogAsync(CancellationToken cancellationToken = default);
    Task<FinancialRubricSnapshot> GetFinancialRubricAsync(int articleId, int year, CancellationToken cancellationToken = default);
    Task<FinancialRubricBudgetSnapshot> GetFinancialRubricBudgetAsync(int articleId, int year, CancellationToken cancellationToken = default);
    /// <summary>
    /// articleId is nullable but original is not, and budget defaults to null.
    /// </summary>
    Task<FinancialRubricSaveResult> SaveFinancialRubricAsync(
        int? articleId,
        FinancialRubricSnapshot original,
        FinancialRubricValues values,
        FinancialRubricBudgetValues budget = null,
        CancellationToken cancellationToken = default);
}
