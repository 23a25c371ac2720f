
/*
 * Describes what a user may view, create or edit among financial rubrics, with the company
 * currency and option lists for type, family and subfamily.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record FinancialRubricCatalog
{
    public bool CanView { get; init; }
    public bool CanCreate { get; init; }
    public bool CanEdit { get; init; }
    /// <summary>
    /// Text and list members default to empty values, not null.
    /// </summary>
    public string PermissionMessage { get; init; } = "";
    public string CompanyCurrencyCode { get; init; } = "";
    public IReadOnlyList<FinancialRubricOption> Types { get; init; } = [];
    public IReadOnlyList<FinancialRubricOption> Families { get; init; } = [];
    public IReadOnlyList<FinancialRubricOption> Subfamilies { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
