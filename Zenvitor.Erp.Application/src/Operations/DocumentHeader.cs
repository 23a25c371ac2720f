/*
 * Holds the header of a commercial document draft as an immutable record: document type and
 * number, dates, the receiving entity with two separate address sets, supply and pricing settings,
 * document-level charges and several optional references. All properties are init-only, so
 * changing a header means creating a copy with a `with` expression. Strings default to empty and
 * optional references are nullable, so a freshly built header carries no null strings.
 */
using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Cabeçalho do rascunho de um documento comercial.
/// </summary>
public sealed record DocumentHeader
{
    // region Identificação e datas
    public int DocumentTypeId { get; init; }
    public string TypeCode { get; init; } = "";
    public string TypeName { get; init; } = "";
    public string Number { get; init; } = "";
    /// <summary>
    /// System.Text.Json leaves this property out of its output only when the list is null; an empty
    /// list is still written as []. Record equality compares the list by reference, so two headers
    /// holding equal ids in different list instances are not equal.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? ManualOriginIds { get; init; }
    /// <summary>
    /// DateTime.Today is read each time an instance is created, giving that day's local date at
    /// midnight; a value present in deserialized JSON replaces it.
    /// </summary>
    public DateTime Date { get; init; } = DateTime.Today;
    public DateTime? DueDate { get; init; }
    public DateTime? ValidUntil { get; init; }
    public int Installments { get; init; }

    // region Receptor e suprimento
    public int? EntityId { get; init; }
    public string EntityName { get; init; } = "";
    public string EntityTaxId { get; init; } = "";
    /// <summary>
    /// The Commercial-prefixed fields are a second set of identity and address values beside the
    /// Address group below; nothing in this record keeps the two sets in sync.
    /// </summary>
    public int? CommercialEntityId { get; init; }
    public string CommercialEntityName { get; init; } = "";
    public string CommercialEntityTaxId { get; init; } = "";
    public string CommercialAddress { get; init; } = "";
    public string CommercialAddressDistrict { get; init; } = "";
    public string CommercialPostalCode { get; init; } = "";
    public int? CommercialLocalityId { get; init; }
    public int? CommercialProvinceId { get; init; }
    public int? CommercialCountryId { get; init; }
    public string CommercialLocalityName { get; init; } = "";
    public string CommercialProvinceName { get; init; } = "";
    public string CommercialCountryName { get; init; } = "";
    public string CommercialPhone { get; init; } = "";
    public string CommercialEmail { get; init; } = "";
    public string CommercialSnapshotSource { get; init; } = "";
    public string Address { get; init; } = "";
    public string AddressDistrict { get; init; } = "";
    public string PostalCode { get; init; } = "";
    public int? LocalityId { get; init; }
    public int? ProvinceId { get; init; }
    public int? CountryId { get; init; }
    public string LocalityName { get; init; } = "";
    public string ProvinceName { get; init; } = "";
    public string CountryName { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public int? WarehouseId { get; init; }
    public int? PriceListId { get; init; }
    public string CurrencyCode { get; init; } = "";
    /// <summary>
    /// Starts at 1 rather than 0, unlike the other decimals here.
    /// </summary>
    public decimal ExchangeRate { get; init; } = 1m;
    public int? PaymentTermsId { get; init; }
    public int? LegacyPaymentDays { get; init; }
    public int? PaymentMethodId { get; init; }
    public int? ProjectId { get; init; }
    public int? SalespersonId { get; init; }
    public int? AssetId { get; init; }
    public int? LegacyVehicleId { get; init; }
    public string DeliveryAddress { get; init; } = "";
    public string OriginAddress { get; init; } = "";
    public DateTime? DeliveryDate { get; init; }
    public string ExternalReference { get; init; } = "";
    public string Notes { get; init; } = "";

    // region Financeiro do documento
    public decimal GlobalDiscountPercent { get; init; }
    public decimal Freight { get; init; }
    public decimal OtherCharges { get; init; }

    // region Preços e regras
    public bool PricesIncludeTax { get; init; }
    /// <summary>
    /// Starts at 1, while every other int in the record defaults to 0.
    /// </summary>
    public int PriceTier { get; init; } = 1;
    public bool IsVoided { get; init; }

    // region Moçambique
    public int? LegacyDestinationId { get; init; }
    public int? LegacyFiscalModeId { get; init; }
    public long? ReturnProposalId { get; init; }
    public int? HotelReceptionStayId { get; init; }
    public string CreditReason { get; init; } = "";
}
