using System;
using System.Collections.Generic;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Linha da proposta de preenchimento automático de fornecimento.
/// </summary>
/// <param name="ArticleId">Artigo</param>
/// <param name="Code">Código do artigo</param>
/// <param name="Description">Nome do artigo</param>
/// <param name="Unit">Unidade</param>
/// <param name="Sold">Quantidade vendida controlada no intervalo</param>
/// <param name="Stock">Existência atual</param>
/// <param name="Expired">Existência já expirada</param>
/// <param name="Expiring">Existência com vencimento no intervalo</param>
/// <param name="UnverifiedExpiry">Existência com validade por confirmar no intervalo</param>
/// <param name="Available">Existência disponível efetiva</param>
/// <param name="Minimum">Ponto mínimo operacional</param>
/// <param name="Ideal">Nível ideal</param>
/// <param name="Suggested">Quantidade sugerida</param>
public sealed record PurchasePlanItem(
    int ArticleId,
    string Code,
    string Description,
    string Unit,
    decimal? Sold,
    decimal? Stock,
    decimal Expired,
    decimal Expiring,
    decimal UnverifiedExpiry,
    decimal? Available,
    decimal? Minimum,
    decimal? Ideal,
    decimal? Suggested
);

/// <summary>
/// Linha da tabela ABC com o valor monetário real antes da classificação.
/// </summary>
/// <param name="ArticleId">Artigo</param>
/// <param name="Code">Código do artigo</param>
/// <param name="Description">Nome do artigo</param>
/// <param name="Currency">Moeda do valor</param>
/// <param name="NetValue">Base líquida</param>
/// <param name="Share">Peso percentual do artigo na base total</param>
/// <param name="CumulativeShare">Peso acumulado até este artigo</param>
/// <param name="Class">Classe A/B/C</param>
public sealed record PurchaseAbcItem(
    int ArticleId,
    string Code,
    string Description,
    string Currency,
    decimal NetValue,
    decimal Share,
    decimal CumulativeShare,
    PurchaseAbcClass Class
);

/// <summary>
/// Contrato de leitura do plano de encomenda.
/// </summary>
public sealed record PurchasePlan(
    IReadOnlyList<PurchasePlanItem> Items,
    IReadOnlyList<PurchaseAbcItem> Abc,
    IReadOnlyList<PurchaseStockLot> Lots,
    IReadOnlyList<PurchaseOffer> Offers,
    DateOnly StockDate,
    DateOnly ExpiryThrough
);

/// <summary>
/// Error raised when a purchase-planning rule is broken, carrying only a message and no inner
/// exception. Because it derives from InvalidOperationException, any handler catching that base
/// type also catches this one, so a handler meant for planning-rule errors must come before such a
/// general handler. Being sealed, no subtype can narrow it further, so callers can tell
/// planning-rule failures apart only by this type or its message.
/// </summary>
public sealed class PurchasePlanningRuleException(string message) : InvalidOperationException(message);
