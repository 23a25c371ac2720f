
/*
 * Immutable record bundling an article movement report: balances, totals, one page of rows with
 * paging data, capture time, warnings and a scope note.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record ArticleMovementsResult
{
    public ArticleMovementArticle? Article { get; init; }
    public ArticleMovementFilter Filter { get; init; } = new();
    public string Unit { get; init; } = "";
    public decimal? UnitFactor { get; init; }
    /// <summary>
    /// The balance and total figures are nullable and stay null unless the producer sets them.
    /// </summary>
    public decimal? OpeningBalance { get; init; }
    public decimal? Entries { get; init; }
    public decimal? Exits { get; init; }
    public decimal? ClosingBalance { get; init; }
    public decimal? CurrentStock { get; init; }
    public IReadOnlyList<ArticleMovementRow> Rows { get; init; } = Array.Empty<ArticleMovementRow>();
    public long TotalRows { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    public DateTime CapturedAt { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The default text says balances and totals cover article, warehouse, lot and colour in the
    /// period, while type and search only filter the shown rows.
    /// </summary>
    public string ScopeExplanation { get; init; } =
        "Saldos e totais consideram o artigo, armazém, lote e cor no período; tipo e pesquisa filtram apenas as linhas apresentadas.";
}
