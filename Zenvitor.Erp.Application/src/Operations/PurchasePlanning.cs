using System;
using System.Collections.Generic;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>Catálogo necessário para preparar uma encomenda: armazéns e moeda por omissão.</summary>
public sealed record PurchasePlanningCatalog(IReadOnlyList<PurchaseWarehouse> Warehouses, string DefaultCurrency);

/// <summary>Dados de um artigo relevantes para a encomenda.</summary>
public sealed record PurchasePlanningArticle(
    int Id,
    string Code,
    string Description,
    string Unit,
    bool TracksStock,
    bool TracksExpiry,
    decimal? Minimum,
    decimal? Ideal);

/// <summary>Sinal de venda de um artigo.</summary>
public sealed record PurchaseSales(int ArticleId, string Currency, bool HasSale, decimal? Quantity, decimal? NetValue);

/// <summary>Saldo de um lote de um artigo no armazém indicado.</summary>
public sealed record PurchaseStockLot(int ArticleId, string Warehouse, string Lot, string Color, decimal Balance, DateTime? ExpiryDate);

/// <summary>Compra de um artigo a um fornecedor, com o custo unitário e o documento de origem.</summary>
public sealed record PurchaseOffer(int ArticleId, int SupplierId, string Supplier, string Currency, decimal UnitCost, DateTime PurchasedOn, int DocumentId);
