
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Resultado de uma operação de entrega local.
/// </summary>
public sealed record DocumentDeliveryResult(
    DocumentDeliveryStatus Status,
    string Message,
    long? DeliveryId = null,
    long? RowVersion = null);

/// <summary>
/// Destinatário de localização (armazém) normalizado.
/// </summary>
public sealed record DocumentDeliveryRecipient(
    DeliveryRecipientRole Role,
    int? EntityId,
    string Name,
    string Address = "",
    string Phone = "");

/// <summary>
/// Catálogos para o ecrã de entrega.
/// </summary>
public sealed record DocumentDeliveryCatalogs(
    IReadOnlyList<EntityCatalogOption> Warehouses,
    IReadOnlyList<DocumentDeliveryRecipient> Recipients);

/// <summary>
/// Linha da grelha líquida de entregas do MOD.
/// Separa explicitamente quantidade do documento (nível da caixa) e quantidade base
/// (nível de armazenamento: QUANT × QuantCaixa).
/// </summary>
public sealed record DocumentDeliveryLine
{
    /// <summary>
    /// Text fields default to an empty string, so they read as null only when a caller sets null
    /// explicitly.
    /// </summary>
    public string LineKey { get; init; } = "";
    public int? LegacyLineId { get; init; }
    public string Code { get; init; } = "";
    public string Description { get; init; } = "";
    public string Unit { get; init; } = "";
    public string Lot { get; init; } = "";
    public string Color { get; init; } = "";
    public int? WarehouseId { get; init; }

    /// <summary>Quantidade do documento (espelho histórico do QUANT visto pelo operador).</summary>
    public decimal? DocumentQuantity { get; init; }

    /// <summary>Fator QuantCaixa para converter para unidades individuais.</summary>
    public decimal? QuantityFactor { get; init; }

    /// <summary>Quantidade encomendada em unidades individuais (QUANT × QuantCaixa).</summary>
    public decimal? OrderedQuantity { get; init; }

    /// <summary>Quantidade histórica Move0 (ArmazemID != 0) — espelho do QTTRANSF.</summary>
    public decimal? LegacyDeliveredQuantity { get; init; }

    /// <summary>Quantidade das entregas locais do novo módulo (MOD).</summary>
    public decimal OwnDeliveredQuantity { get; init; }

    /// <summary>Total entregue (histórico Move0 + entregas locais) em unidades individuais.</summary>
    public decimal? DeliveredQuantity { get; init; }

    /// <summary>Saldo em falta em unidades individuais.</summary>
    public decimal? RemainingQuantity { get; init; }

    /// <summary>
    /// These flags are plain inputs; nothing in this record derives CanRecord or Warning from the
    /// quantities or from IsRemoved.
    /// </summary>
    public bool TracksStock { get; init; }
    public bool IsRemoved { get; init; }
    public bool CanRecord { get; init; }
    public string Warning { get; init; } = "";

    /// <summary>Nomenclaturas explícitas por campo mandatório em qualquer leitura/exportação.</summary>
    public decimal? OriginalQuantity => DocumentQuantity;
    /// <summary>
    /// The aliases below are computed from the stored properties, so they always match them and add
    /// no state of their own. Record equality and with-copies only see the underlying properties.
    /// </summary>
    public string OriginalUnit => Unit;
    public decimal? BaseFactor => QuantityFactor;
    /// <summary>
    /// This label is the same constant text on every line and does not follow Unit or
    /// QuantityFactor.
    /// </summary>
    public string QuantityUnit => "Quantidade base (QUANT × QuantCaixa)";
    /// <summary>
    /// A null ordered, delivered or remaining value passes through unchanged, while
    /// OwnDeliveredQuantity is never null and defaults to zero.
    /// </summary>
    public decimal? OrderedBase => OrderedQuantity;
    public decimal? DeliveredBase => DeliveredQuantity;
    public decimal? RemainingBase => RemainingQuantity;

    public bool RequiresSerialNumbers { get; init; }
}
