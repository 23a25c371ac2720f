/*
 * Immutable records for listing article stock movements: a catalog of selectable lookup values and
 * warnings, and a filter carrying date range, optional criteria, unit and paging. Unset
 * collections default to empty lists.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record ArticleMovementArticle(
    int Id,
    string Code,
    string Name,
    bool TracksStock);

public sealed record ArticleMovementOption(int Id, string Name)
{
    /// <summary>
    /// A parameterless instance gets Id 0 and an empty name.
    /// </summary>
    public ArticleMovementOption() : this(0, "")
    {
    }
}

public sealed record ArticleMovementUnitOption(
    ArticleMovementUnit Kind,
    string Name,
    decimal? AbsoluteFactor)
{
    /// <summary>
    /// True only when the factor is non-null and above zero, so a null, zero or negative factor
    /// marks the unit unavailable.
    /// </summary>
    public bool IsAvailable => AbsoluteFactor is > 0;
}

public sealed record ArticleMovementCatalog
{
    public ArticleMovementArticle? Article { get; init; }
    public IReadOnlyList<ArticleMovementOption> Warehouses { get; init; }
        = [];
    public IReadOnlyList<ArticleMovementOption> DocumentTypes { get; init; }
        = [];
    public IReadOnlyList<ArticleMovementUnitOption> Units { get; init; }
        = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed record ArticleMovementFilter
{
    /// <summary>
    /// Both defaults are read from the local clock when each instance is created, so on the 17th,
    /// From is the 1st of that month and To is the 17th.
    /// </summary>
    public DateOnly From { get; init; } =
        new(
            DateTime.Today.Year,
            DateTime.Today.Month,
            1);
    public DateOnly To { get; init; } =
        DateOnly.FromDateTime(DateTime.Today);
    public int? WarehouseId { get; init; }
    public int? DocumentTypeId { get; init; }
    public string? Lot { get; init; }
    public string? Color { get; init; }
    public string Search { get; init; } = "";
    public bool IncludeVoided { get; init; }
    public ArticleMovementUnit Unit { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; } = 100;
}
