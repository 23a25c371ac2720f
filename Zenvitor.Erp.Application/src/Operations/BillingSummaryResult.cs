/*
 * Defines the billing summary result, the reader contract that supplies catalogs, entity search
 * and summaries, and a filter validator that returns a Portuguese error message or null when the
 * filter is acceptable.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record BillingSummaryResult(
    IReadOnlyList<BillingAggregate> Currencies,
    IReadOnlyList<BillingAggregate> Months,
    IReadOnlyList<BillingAggregate> Types,
    IReadOnlyList<BillingDocumentRow> Documents,
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Counts matched documents from the per-currency aggregates only; aggregates of 3 and 5
    /// documents give 8, and the Months and Types lists are not used.
    /// </summary>
    public long MatchedDocuments => Currencies.Sum(row => row.Documents);
    public IReadOnlyList<BillingSource> UnavailableSources { get; init; } = Array.Empty<BillingSource>();
}

/// <summary>
/// GetManagementIndicatorsAsync has a default body that returns an Unavailable result for the
/// period, so an implementer that does not override it reports indicators as unavailable.
/// </summary>
public interface IBillingSummaryReader
{
    Task<BillingSummaryCatalogs> GetBillingCatalogsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<EntityCatalogOption>> SearchBillingEntitiesAsync(string search, CancellationToken cancellationToken = default);
    Task<BillingSummaryResult> GetBillingSummaryAsync(BillingSummaryFilter filter, CancellationToken cancellationToken = default);

    /// <summary>Management indicators for the given period.</summary>
    Task<ManagementIndicatorsResult> GetManagementIndicatorsAsync(
        IndicatorPeriod period,
        CancellationToken cancellationToken = default)
        => Task.FromResult(ManagementIndicatorsResult.Unavailable(period));
}

public static class BillingSummaryValidation
{
    /// <summary>
    /// Checks run in order and the first failure's message is returned, so a filter with several
    /// problems reports only the earliest one.
    /// </summary>
    public static string? Validate(BillingSummaryFilter filter)
    {
        if (!Enum.IsDefined(filter.Source) || !Enum.IsDefined(filter.Module))
            return "Seleccione uma origem e um módulo válidos.";
        // A null date skips its check; a year such as 999 or 9999 is rejected.
        if (filter.From is { } from && (from.Year < 1000 || from.Year > 9998) ||
            filter.To is { } to && (to.Year < 1000 || to.Year > 9998))
            return "Indique datas entre os anos 1000 e 9998.";
        // Only the date parts are compared, so a start later in the day than the end on the same
        // date still passes.
        if (filter.From?.Date is { } start && filter.To?.Date is { } end && start > end)
            return "A data inicial não pode ser posterior à data final.";
        // A null fiscal year does not match the pattern and passes.
        if (filter.FiscalYear is < 1000 or > 9998) return "Seleccione um exercício válido.";
        // A null id means no filter, while zero or a negative id is rejected.
        if (filter.EntityId is <= 0 || filter.DocumentTypeId is <= 0)
            return "Seleccione uma entidade e um tipo existentes ou deixe a opção Todos.";
        // Search must be non-null but may be empty; a null currency passes, while a code such as
        // "EURO" fails.
        if (filter.CurrencyCode?.Length > 3 || filter.Search is null || filter.Search.Length > 150)
            return "A moeda admite até 3 caracteres e a pesquisa até 150.";
        return null;
    }
}
