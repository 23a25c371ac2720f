/*
 * Holds one article's identity, unit and pricing data as an immutable record; the init-only extras
 * can be set with an object initializer or a with-expression.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentArticleOption(
    int Id,
    string Code,
    string Name,
    string Unit,
    decimal? Price,
    string? TaxDefinitionId,
    decimal? TaxRate,
    int? WarehouseId,
    decimal DiscountPercent)
{
    public decimal? NetPrice { get; init; }

    public int? PriceListId { get; init; }

    /// <summary>
    /// Starts at 1 when not set, unlike the other optional properties.
    /// </summary>
    public int PriceTier { get; init; } = 1;

    public int? UnitId { get; init; }

    public decimal? UnitFactor { get; init; }

    public bool PricesIncludeTax { get; init; }

    /// <summary>
    /// Empty rather than null when no warning is given.
    /// </summary>
    public string PriceWarning { get; init; } = string.Empty;
}
