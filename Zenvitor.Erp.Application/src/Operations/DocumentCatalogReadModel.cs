/*
 * Declares two immutable record shapes that carry read-only data: a bundle of option lists for
 * document forms, and one selectable entity with contact, currency, payment and location fields.
 * No logic runs here. Each collection starts empty, so callers can enumerate it without null
 * checks unless an initializer assigns null.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Record equality compares these lists and the dictionary by reference, so two instances holding
/// equal contents in separate collections are not equal.
/// </summary>
public sealed record DocumentCatalogs
{
    public IReadOnlyList<DocumentTypeOption> Types { get; init; } = Array.Empty<DocumentTypeOption>();
    public IReadOnlyList<DocumentTypeOption> ViewTypes { get; init; } = Array.Empty<DocumentTypeOption>();
    public IReadOnlyList<DocumentTypeOption> CreationTypes { get; init; } = Array.Empty<DocumentTypeOption>();
    public IReadOnlyList<EntityCatalogOption> Warehouses { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> PriceLists { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> Currencies { get; init; } = Array.Empty<EntityCatalogOption>();
    /// <summary>
    /// The default dictionary compares string keys ordinally and case-sensitively, so keys must
    /// match exactly. Its indexer throws on a missing key, while TryGetValue does not.
    /// </summary>
    public IReadOnlyDictionary<string, int> CurrencyDecimals { get; init; } = new Dictionary<string, int>();
    public IReadOnlyList<EntityCatalogOption> PaymentTerms { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> PaymentMethods { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> Projects { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> Salespeople { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> Assets { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<EntityCatalogOption> Units { get; init; } = Array.Empty<EntityCatalogOption>();
    public IReadOnlyList<DocumentTaxOption> Taxes { get; init; } = Array.Empty<DocumentTaxOption>();
}

public sealed record DocumentEntityOption(
    int Id,
    string Code,
    string Name,
    string TaxId,
    string Address,
    string Phone,
    string Email,
    string CurrencyCode,
    int? PaymentTermsId,
    int? PaymentMethodId,
    decimal DiscountPercent)
{
    /// <summary>
    /// The location fields sit outside the positional constructor, so deconstruction leaves them
    /// out. Unless an initializer sets them, the strings stay empty and the ids stay null.
    /// </summary>
    public string AddressDistrict { get; init; } = "";
    public string PostalCode { get; init; } = "";
    public int? LocalityId { get; init; }
    public int? ProvinceId { get; init; }
    public int? CountryId { get; init; }
    public string LocalityName { get; init; } = "";
    public string ProvinceName { get; init; } = "";
    public string CountryName { get; init; } = "";
}
