/*
 * Bundles a rubric's id, values, budget and concurrency token with permission flags, which stay
 * false unless set at initialization.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record FinancialRubricSnapshot(
    int Id,
    FinancialRubricValues Values,
    string ConcurrencyToken,
    FinancialRubricBudgetSnapshot Budget)
{
    public bool CanEdit { get; init; }

    public bool CanBudget { get; init; }

    public string PermissionMessage { get; init; } = "";
}
