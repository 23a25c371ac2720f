/*
 * Holds one snapshot of an article's editable values as an immutable record, so two snapshots can
 * be compared, for example an original against an edited copy made with a with-expression. The
 * generated equality covers every property, including OperationId and the Prices list.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Valores editáveis do domínio Artigos, na igualdade por valor.
/// </summary>
public sealed record ArticleEditValues
{
    /// <summary>
    /// Each new instance gets a fresh Guid, so two records built separately never compare equal
    /// even with identical fields. A with-expression copies the Guid, which keeps copies
    /// comparable.
    /// </summary>
    public Guid OperationId { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Code and Designation default to empty strings rather than null.
    /// </summary>
    public string Code { get; init; } = "";

    public string Designation { get; init; } = "";

    public int? FamilyId { get; init; }

    public int? SubfamilyId { get; init; }

    public int? BrandId { get; init; }

    public int? CategoryId { get; init; }

    public int? ArticleTypeId { get; init; }

    public int? TaxId { get; init; }

    public int? BaseUnitId { get; init; }

    public int? WholesaleUnitId { get; init; }

    public int? RetailUnitId { get; init; }

    public string? Ean { get; init; }

    public string? Description { get; init; }

    public string? References { get; init; }

    public string? ManufacturerReference { get; init; }

    public string? Model { get; init; }

    public string? ShortDescription { get; init; }

    public string? Message { get; init; }

    public string? StockBarcode { get; init; }

    public string? WholesaleBarcode { get; init; }

    public string? RetailBarcode { get; init; }

    public decimal? MinimumStock { get; init; }

    public decimal? IdealStock { get; init; }

    public decimal? Length { get; init; }

    public decimal? Width { get; init; }

    public decimal? Height { get; init; }

    public decimal? Area { get; init; }

    public decimal? Volume { get; init; }

    public decimal? GrossWeight { get; init; }

    public int? WarrantyDays { get; init; }

    public int? ReturnDays { get; init; }

    public decimal? Withholding { get; init; }

    public decimal? MaximumDiscount { get; init; }

    public decimal? Points { get; init; }

    /// <summary>
    /// The flag properties are nullable but start as false, so null appears only when a caller sets
    /// it explicitly.
    /// </summary>
    public bool? TracksStock { get; init; } = false;

    public bool? TracksLot { get; init; } = false;

    public bool? TracksExpiry { get; init; } = false;

    public bool? IsDiscontinued { get; init; } = false;

    public bool? BlocksSale { get; init; } = false;

    public bool? RequiresSerialNumber { get; init; } = false;

    public bool? IdentifiesSalesperson { get; init; } = false;

    public bool? OpensNotes { get; init; } = false;

    public bool? IsReturnableContainer { get; init; } = false;

    public bool? IsFeatured { get; init; } = false;

    public bool? IsFavourite { get; init; } = false;

    public string? PreparationTime { get; init; }

    public bool? Print1 { get; init; } = false;

    public bool? Print2 { get; init; } = false;

    public bool? Print3 { get; init; } = false;

    public bool? Print4 { get; init; } = false;

    public bool? Monitor1 { get; init; } = false;

    public bool? Monitor2 { get; init; } = false;

    public bool? Monitor3 { get; init; } = false;

    public bool? Monitor4 { get; init; } = false;

    /// <summary>
    /// Defaults to an empty collection. Record equality compares this list by reference, not item
    /// by item. A with-expression copy shares the same list and stays equal, while a new list
    /// holding the same rows does not.
    /// </summary>
    public IReadOnlyList<ArticlePriceEditRow> Prices { get; init; } = [];
}
