/*
 * Defines two immutable document records: a list row with identity, date, entity, currency, total,
 * row version and state, and a search filter whose properties default to an empty search, all
 * three include flags on, page 1 and 100 items per page.
 */
using System;

namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentDraftListItem(
    long Id,
    string TypeCode,
    DateTime Date,
    string EntityName,
    string CurrencyCode,
    decimal Total,
    long RowVersion,
    string State);

public sealed record DocumentSearchFilter
{
    public string Search { get; init; } = string.Empty;

    public DateTime? DateFrom { get; init; }

    public DateTime? DateTo { get; init; }

    public int? DocumentTypeId { get; init; }

    public int? EntityId { get; init; }

    public int? WarehouseId { get; init; }

    public string? CurrencyCode { get; init; }

    public bool IncludeVoided { get; init; } = true;

    public bool IncludeLegacy { get; init; } = true;

    public bool IncludeDrafts { get; init; } = true;

    /// <summary>
    /// Nullable, so an unset value stays distinct from both true and false.
    /// </summary>
    public bool? PurchasesOnly { get; init; }

    public int Page { get; init; } = 1;

    public int PageSize { get; init; } = 100;
}
