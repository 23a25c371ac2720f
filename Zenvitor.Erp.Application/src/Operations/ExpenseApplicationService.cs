using Zenvitor.Fiscal.Core;
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// IsValid checks only Errors, so a preview that has warnings but no errors still counts as valid.
/// </summary>
public sealed record ExpensePreview(
    decimal? NetAmount,
    decimal? TaxAmount,
    decimal? TotalAmount,
    decimal? WithholdingAmount,
    decimal? PayableAmount,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings)
{ public bool IsValid => Errors.Count == 0; }

public sealed record ExpenseRecord(
    ExpenseKey Key,
    long? Version,
    string State,
    ExpenseDraft Draft,
    ExpensePreview Totals)
{
    public bool CanEdit { get; init; }
    public bool CanCancel { get; init; }
    public DocumentKey? LegacyDocument { get; init; }
    public string Author { get; init; } = "";
    public DateTime? RecordedAtUtc { get; init; }
    public string CancellationReason { get; init; } = "";
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed record ExpenseFilter
{
    /// <summary>
    /// Defaults come from the local date when the filter is created, so an unset filter covers the
    /// current month to date. For example, a filter created on 17 March spans 1 March to 17 March.
    /// </summary>
    public DateOnly From { get; init; } = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    public DateOnly To { get; init; } = DateOnly.FromDateTime(DateTime.Today);
    public int? DocumentTypeId { get; init; }
    public string Search { get; init; } = "";
    /// <summary>
    /// By default, legacy documents are listed and cancelled ones are not.
    /// </summary>
    public bool IncludeLegacy { get; init; } = true;
    public bool IncludeCancelled { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; } = 100;
}
