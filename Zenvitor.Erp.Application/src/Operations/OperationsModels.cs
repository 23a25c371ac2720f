/*
 * Declares the read contract and result shapes for the operational view: summary counts, paged
 * master listings, article and entity detail reads, and management indicators. IOperationsReader
 * has three members with no default body, and every implementer must provide them. Each of the
 * others either throws NotSupportedException or returns an empty value (null barcodes, an empty
 * country list). Callers therefore have to handle both forms for any reader that leaves a member
 * unimplemented.
 */
using System.Data;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>Total de existência reportado pelo motor para um artigo.</summary>
public sealed record ArticleStockBalance
{
    /// <summary>
    /// Nullable, so a balance whose reader never set this stays distinguishable from an explicit
    /// false.
    /// </summary>
    public bool? TracksStock { get; init; }

    public decimal? Total { get; init; }
}

public sealed record OperationalSummary(
    long Articles,
    long Entities,
    long Customers,
    long Suppliers,
    long Warehouses,
    long Documents,
    string Database,
    DateTime LoadedAt);

/// <summary>
/// Total is carried apart from the number of rows in Rows, so it need not match them. With Total 95
/// and PageSize 20, a caller would derive 5 pages.
/// </summary>
public sealed record MasterPage(DataTable Rows, long Total, int Page, int PageSize);

/// <summary>Indicadores de gestão: vendas por moeda no período pedido.</summary>
public sealed record ManagementIndicatorsResult(
    IndicatorPeriod Period,
    IReadOnlyList<IndicatorCurrencySales> Sales,
    IReadOnlyList<int> AvailableYears,
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Defaults to true, so results built through the positional constructor count as available.
    /// Unavailable is the only member here that sets it to false.
    /// </summary>
    public bool IsAvailable { get; init; } = true;

    /// <summary>
    /// Keeps the requested period but leaves the sales and years lists empty and stamps the current
    /// UTC time. It adds a single warning, so a caller can still render the period without data.
    /// </summary>
    public static ManagementIndicatorsResult Unavailable(IndicatorPeriod period)
        => new(
            period,
            [],
            [],
            DateTimeOffset.UtcNow,
            ["A leitura dos indicadores não está disponível neste contexto."])
        {
            IsAvailable = false
        };
}

/// <summary>
/// Leitura para a vista operacional.
/// </summary>
public interface IOperationsReader
{
    /// <summary>
    /// These three members have no default body and are the only ones every implementer must
    /// supply.
    /// </summary>
    Task<OperationalSummary> GetSummaryAsync(CancellationToken cancellationToken = default);
    Task<MasterPage> GetPageAsync(MasterKind kind, string? search, int page, CancellationToken cancellationToken = default);
    Task<DataTable> GetArticlePricesAsync(int articleId, CancellationToken cancellationToken = default);

    /// <summary>Relê os campos essenciais de um registo já carregado, só pela chave.</summary>
    Task<DataRow?> GetMasterRecordAsync(MasterKind kind, int recordId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("A releitura desta ficha não está disponível nesta ligação.");

    /// <summary>
    /// Unlike most optional members, this one returns null instead of throwing, so a missing
    /// implementation looks the same as an article with no barcodes.
    /// </summary>
    Task<ArticleBarcodes?> GetArticleBarcodesAsync(int articleId, CancellationToken cancellationToken = default)
        => Task.FromResult<ArticleBarcodes?>(null);

    /// <summary>
    /// Throws rather than returning an empty catalog, so callers must catch NotSupportedException
    /// to fall back.
    /// </summary>
    Task<FamilyCatalog> GetFamilyCatalogAsync(CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Este leitor ainda não disponibiliza a árvore de famílias.");

    Task<ArticleStockBalance> GetArticleStockAsync(int articleId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Este leitor ainda não disponibiliza o stock geral do artigo.");

    /// <summary>Dados complementares do artigo.</summary>
    Task<ArticleDetail> GetArticleDetailAsync(int articleId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Este leitor ainda não disponibiliza os dados complementares do artigo.");

    Task<DataTable> GetArticlePurchasesAsync(int articleId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Este leitor ainda não disponibiliza as compras do artigo.");

    /// <summary>Ficha dedicada de cliente/fornecedor.</summary>
    Task<EntityDetail> GetEntityDetailAsync(int entityId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Este leitor ainda não disponibiliza a ficha detalhada de entidades.");

    Task<DataTable> GetEntityDocumentsAsync(int entityId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Este leitor ainda não disponibiliza os documentos da entidade.");

    /// <summary>Países disponíveis para o motor tratar moeda, impostos e localização. Lista vazia significa leitura indisponível.</summary>
    Task<IReadOnlyList<TaxCountry>> GetTaxCountriesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<TaxCountry>>(Array.Empty<TaxCountry>());
}

/// <summary>Códigos de barras do artigo.</summary>
public sealed record ArticleBarcodes(string? StockBarcode, string? WholesaleBarcode, string? RetailBarcode)
{
    /// <summary>
    /// One shared instance with all three codes null. Because records compare by value, any
    /// all-null ArticleBarcodes equals it.
    /// </summary>
    public static ArticleBarcodes Empty { get; } = new(null, null, null);
}
