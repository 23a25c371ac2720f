/*
 * Records that carry what an article edit form works with: catalog options (each with an optional
 * parent id, currency and quantity per unit), editable price rows with three optional prices, and
 * a bundle of permission flags, a message and option lists.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record ArticleCatalogOption(
    int? Id,
    string Code,
    string Name,
    int? ParentId = null)
{
    /// <summary>
    /// Chains to the primary constructor with a null Id and empty Code and Name, so DisplayName is
    /// an empty string rather than null.
    /// </summary>
    public ArticleCatalogOption()
        : this(null, string.Empty, string.Empty)
    {
    }

    /// <summary>
    /// Returns Name alone and leaves Code out.
    /// </summary>
    public string DisplayName => Name;
    public string? CurrencyCode { get; init; }
    public decimal? QuantityPerUnit { get; init; }
}

public sealed record ArticlePriceEditRow
{
    public int? RowId { get; init; }
    public int? PriceListId { get; init; }
    public string? Lot { get; init; }
    public string? Color { get; init; }
    public string? CurrencyCode { get; init; }
    public decimal? Price1 { get; init; }
    public decimal? Price2 { get; init; }
    public decimal? Price3 { get; init; }
}

public sealed record ArticleEditCatalogs()
{
    public bool CanCreate { get; init; }
    public bool CanEditPrices { get; init; }
    public string PermissionMessage { get; init; } = string.Empty;
    /// <summary>
    /// Each list defaults to an empty collection when an initializer leaves it unset.
    /// </summary>
    public IReadOnlyList<ArticleCatalogOption> Families { get; init; } = [];
    public IReadOnlyList<ArticleCatalogOption> Subfamilies { get; init; } = [];
    public IReadOnlyList<ArticleCatalogOption> Brands { get; init; } = [];
    public IReadOnlyList<ArticleCatalogOption> Categories { get; init; } = [];
    public IReadOnlyList<ArticleCatalogOption> ArticleTypes { get; init; } = [];
    public IReadOnlyList<ArticleCatalogOption> Taxes { get; init; } = [];
    public IReadOnlyList<ArticleCatalogOption> Units { get; init; } = [];
    public IReadOnlyList<ArticleCatalogOption> PriceLists { get; init; } = [];
}
