/*
 * Data carriers for editing a business entity: a record of editable field values, catalog options
 * for its lookup fields, the set of catalogs offered to the editor, and the outcome of a save.
 * Each is an immutable record set through init accessors, so a change means creating a new
 * instance.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record EntityEditValues
{
    public string Name { get; init; } = "";
    public string Nif { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Address { get; init; } = "";
    public string Reference { get; init; } = "";
    /// <summary>
    /// The nullable ids, amounts and flags start as null, so an unset value stays distinct from
    /// zero or false; the strings start empty instead.
    /// </summary>
    public int? TaxCountryId { get; init; }
    public int? LocalityId { get; init; }
    public int? ProvinceId { get; init; }
    public int? CountryId { get; init; }
    public int? PaymentTermsId { get; init; }
    public int? PaymentMethodId { get; init; }
    public int? PriceTier { get; init; }
    public string CurrencyCode { get; init; } = "";
    public decimal? DiscountPercent { get; init; }
    public bool? ShowBalance { get; init; }
    public bool? LimitCredit { get; init; }
    public bool? ConsumptionCard { get; init; }
    public decimal? CreditLimit { get; init; }
    public bool IsCustomer { get; init; }
    public bool IsSupplier { get; init; }
    /// <summary>
    /// Defaults to true, while IsCustomer and IsSupplier default to false.
    /// </summary>
    public bool IsThirdParty { get; init; } = true;
}
public sealed record EntityCatalogOption(int? Id, string Code, string Name, int? ParentId = null)
{
    /// <summary>
    /// Gives a null Id and empty Code and Name, so DisplayName is empty.
    /// </summary>
    public EntityCatalogOption() : this(null, "", "", null)
    {
    }

    /// <summary>
    /// Falls back to Code when Name is null, empty or whitespace; with Name "  " and Code "EUR" it
    /// yields "EUR".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Code : Name;
}
public sealed record EntityEditCatalogs
{
    /// <summary>
    /// Each list starts as an empty array, so a catalog left unset is never null.
    /// </summary>
    public IReadOnlyList<EntityCatalogOption> Countries { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> Provinces { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> Localities { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> Currencies { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> PaymentTerms { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> PaymentMethods { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> PriceTiers { get; init; } = Array.Empty<EntityCatalogOption>();
}
/// <summary>
/// Pairs the save status with a message.
/// </summary>
public sealed record EntitySaveResult(EntitySaveStatus Status, string Message);
