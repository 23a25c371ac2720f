/*
 * Immutable row for one stock movement line of an article, carrying its document, warehouse,
 * quantity, balance and price values, all set through init properties. DateText is the only
 * computed member and formats OccurredAt for display.
 */
using System.Globalization;

namespace Zenvitor.Erp.Application.Operations;

public sealed record ArticleMovementRow
{
    public int LineId { get; init; }
    public DocumentKey Document { get; init; }
    public DateTime? OccurredAt { get; init; }
    /// <summary>
    /// Uses the pt-AO culture with a day/month/year and 24-hour time pattern. A null OccurredAt
    /// shows an em dash. The culture lookup runs each time the property is read.
    /// </summary>
    public string DateText => OccurredAt?.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-AO")) ?? "—";
    public int DocumentTypeId { get; init; }
    /// <summary>
    /// The non-nullable string fields default to empty, so an unset field reads as an empty string,
    /// not null.
    /// </summary>
    public string DocumentType { get; init; } = "";
    public string DocumentNumber { get; init; } = "";
    public int? EntityId { get; init; }
    public string EntityName { get; init; } = "";
    public int WarehouseId { get; init; }
    public string Warehouse { get; init; } = "";
    public string? Lot { get; init; }
    public string? Color { get; init; }
    public string OriginalUnit { get; init; } = "";
    public decimal? OriginalQuantity { get; init; }
    public decimal? PackageCount { get; init; }
    public decimal? OriginalFactor { get; init; }
    public decimal? BaseQuantity { get; init; }
    public decimal? Entries { get; init; }
    public decimal? Exits { get; init; }
    public decimal? RunningBalance { get; init; }
    public string Unit { get; init; } = "";
    public bool IsInitialStock { get; init; }
    public bool IsVoided { get; init; }
    public bool MovesStock { get; init; }
    public string State { get; init; } = "";
    public string Explanation { get; init; } = "";
    public string? CurrencyCode { get; init; }
    public decimal? RecordedUnitPrice { get; init; }
    public decimal? RecordedLineTotal { get; init; }
}
