/*
 * Holds one sale or purchase line as an init-only record, so changes are made by copying with
 * `with`, and record equality compares every property. Unset text fields default to empty strings
 * rather than null.
 */
using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>Linha existente ou ainda não persistida de uma venda ou compra.</summary>
public sealed record DocumentLine
{
    /// <summary>
    /// Each instance built without an explicit key gets a new Guid, so two otherwise identical new
    /// lines are not equal.
    /// </summary>
    public Guid Key { get; init; } = Guid.NewGuid();
    public DocumentLineKind Kind { get; init; }
    public DocumentRoundingSnapshot? RoundingSnapshot { get; init; }
    public int? LegacyLineId { get; init; }
    public int? ArticleId { get; init; }
    public string Code { get; init; } = "";
    public string Description { get; init; } = "";
    public string Unit { get; init; } = "";
    public int? UnitId { get; init; }
    public decimal? UnitFactor { get; init; }
    public int? CatalogPriceListId { get; init; }
    public int? CatalogPriceTier { get; init; }
    /// <summary>
    /// These flags make System.Text.Json write the price as a JSON string, such as "12.50", and
    /// read it from either a string or a number.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    public decimal? CatalogNetUnitPrice { get; init; }
    /// <summary>
    /// Quantity defaults to 1, not 0, when a line is created without setting it.
    /// </summary>
    public decimal Quantity { get; init; } = 1M;
    public decimal UnitPrice { get; init; }
    public decimal DiscountPercent { get; init; }
    public decimal? DiscountAmount { get; init; }
    public string? TaxDefinitionId { get; init; }
    public decimal? PreviewTaxRate { get; init; }
    public decimal WithholdingPercent { get; init; }
    public int? WarehouseId { get; init; }
    public int? SalespersonId { get; init; }
    public int? ProjectId { get; init; }
    public DateTime? DeliveryDate { get; init; }
    public string Notes { get; init; } = "";
    public string Lot { get; init; } = "";
    public string Color { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public bool IsRemoved { get; init; }
    public decimal? StoredLineTotal { get; init; }
    public decimal? StoredTaxAmount { get; init; }
    public decimal? StoredDiscountAmount { get; init; }
    /// <summary>Quantidade entregue por uma Nota de Crédito, em unidade documental/stock positiva.</summary>
    public decimal? DeliveredQuantity { get; init; }
    /// <summary>Origem factual de uma devolução mecânica do Tipo D.</summary>
    public long? ReturnSourceDocumentId { get; init; }
    public int? ReturnSourceLineId { get; init; }
    public decimal? ReturnSourceQuantityFactor { get; init; }
}
