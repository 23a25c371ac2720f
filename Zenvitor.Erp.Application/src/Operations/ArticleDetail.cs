/*
 * Holds one article's details as an immutable record whose properties are all nullable and
 * settable only in object initializers, so a caller can fill any subset and leave the rest null.
 * Two instances compare equal when every property value matches, and a with-expression yields a
 * modified copy.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Sealed, so no derived record can add members that take part in equality.
/// </summary>
public sealed record ArticleDetail
{
    public string? Code { get; init; }

    public string? Designation { get; init; }

    public string? Family { get; init; }

    public string? Brand { get; init; }

    public string? Ean { get; init; }

    public string? Description { get; init; }

    public string? References { get; init; }

    public string? ManufacturerReference { get; init; }

    public string? ArticleType { get; init; }

    public string? Subfamily { get; init; }

    public string? Category { get; init; }

    public string? BaseUnit { get; init; }

    public string? WholesaleUnit { get; init; }

    public string? RetailUnit { get; init; }

    public string? Model { get; init; }

    public string? ShortDescription { get; init; }

    public string? Message { get; init; }

    public string? StockBarcode { get; init; }

    public string? WholesaleBarcode { get; init; }

    public string? RetailBarcode { get; init; }

    /// <summary>
    /// Stock and dimension figures use nullable decimals, so an absent value stays distinct from
    /// zero.
    /// </summary>
    public decimal? MinimumStock { get; init; }

    public decimal? IdealStock { get; init; }

    public decimal? Length { get; init; }

    public decimal? Width { get; init; }

    public decimal? Height { get; init; }

    public decimal? Area { get; init; }

    public decimal? Volume { get; init; }

    public decimal? GrossWeight { get; init; }

    /// <summary>
    /// Nothing here restricts day counts to non-negative values.
    /// </summary>
    public int? WarrantyDays { get; init; }

    public int? ReturnDays { get; init; }

    public decimal? Withholding { get; init; }

    public decimal? MaximumDiscount { get; init; }

    public decimal? Points { get; init; }

    /// <summary>
    /// The nullable flags have three states: true, false, or null when unset.
    /// </summary>
    public bool? TracksStock { get; init; }

    public bool? TracksLot { get; init; }

    public bool? TracksExpiry { get; init; }

    public bool? IsDiscontinued { get; init; }

    public bool? BlocksSale { get; init; }

    public bool? RequiresSerialNumber { get; init; }

    public bool? IdentifiesSalesperson { get; init; }

    public bool? OpensNotes { get; init; }

    public bool? IsReturnableContainer { get; init; }

    public bool? IsFeatured { get; init; }

    public bool? IsFavourite { get; init; }

    /// <summary>
    /// Kept as free text rather than a time type, so no format is checked.
    /// </summary>
    public string? PreparationTime { get; init; }

    /// <summary>
    /// Each numbered Print and Monitor flag is independent of the others.
    /// </summary>
    public bool? Print1 { get; init; }

    public bool? Print2 { get; init; }

    public bool? Print3 { get; init; }

    public bool? Print4 { get; init; }

    public bool? Monitor1 { get; init; }

    public bool? Monitor2 { get; init; }

    public bool? Monitor3 { get; init; }

    public bool? Monitor4 { get; init; }
}
