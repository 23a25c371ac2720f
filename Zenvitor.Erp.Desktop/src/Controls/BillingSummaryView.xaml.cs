/*
 * A WPF control that shows billing totals per currency and source, per month and per document
 * type, plus a capped document list, for the filters the user applies. The constructor seeds every
 * filter with an unrestricted first entry, and the first time the control is loaded or becomes
 * visible it calls RefreshAsync. RefreshAsync validates the filter, loads the catalogs once, then
 * loads the summary, using a revision counter to discard results that arrive after Dispose.
 * Editing a filter only marks the view dirty and disables printing until the next successful
 * refresh. The flags _loading, _finding and _filterDirty are shared state that UpdateState turns
 * into enabled or disabled controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public partial class BillingSummaryView : UserControl, IDisposable
{
    /// <summary>
    /// Culture used for money, counts and dates in the metrics, grids and printed report.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-AO");
    private readonly IBillingSummaryReader _reader;
    /// <summary>
    /// Passed unchanged to ReportPrinting.Preview; it can only be set in an object initializer.
    /// </summary>
    internal DocumentPrintStore PrintStore { get; init; }
    /// <summary>
    /// Stays false until the constructor finishes, so FilterChanged and UpdateState ignore the
    /// selection events raised while the constructor seeds the filters.
    /// </summary>
    private bool _ready;
    private bool _loading;
    /// <summary>
    /// False until a refresh succeeds; the Loaded and IsVisibleChanged handlers refresh only while
    /// it is false.
    /// </summary>
    private bool _loaded;
    private bool _disposed;
    /// <summary>
    /// Suppresses FilterChanged while the code itself changes selections, in PopulateCatalogs and
    /// ResetClick.
    /// </summary>
    private bool _populating;
    /// <summary>
    /// True when the controls differ from the applied filter; printing stays disabled until a
    /// successful refresh clears it.
    /// </summary>
    private bool _filterDirty;
    private bool _finding;
    /// <summary>
    /// Incremented only by RefreshAsync, which cannot run twice at once because of _loading, and by
    /// Dispose, so a mismatch after an await means the control was disposed.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Its token is passed to every reader call, and Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// _result and _appliedFilter are assigned together, only on success, so a printout always
    /// pairs the numbers with the filter that produced them.
    /// </summary>
    private BillingSummaryResult _result;
    private BillingSummaryFilter _appliedFilter;
    /// <summary>
    /// Catalogs are fetched once, on the first refresh that gets past validation; later refreshes
    /// reuse the populated lists.
    /// </summary>
    private bool _loadedCatalogs;

    public BillingSummaryView(IBillingSummaryReader reader)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        InitializeComponent();

        // Fixed module choices; index 0 means all modules, and ResetClick returns to it.
        ModuleFilter.ItemsSource = new[]
        {
            new Choice<BillingModule>(BillingModule.All, "Todos"),
            new Choice<BillingModule>(BillingModule.Sales, "Vendas"),
            new Choice<BillingModule>(BillingModule.Purchases, "Compras"),
            new Choice<BillingModule>(BillingModule.Treasury, "Tesouraria"),
            new Choice<BillingModule>(BillingModule.Inventory, "Inventário")
        };
        ModuleFilter.SelectedIndex = 0;
        // Year, type, currency and entity start with only a null-valued entry meaning no
        // restriction. Real values arrive from PopulateCatalogs or FindEntitiesAsync.
        YearFilter.ItemsSource = new[] { new Choice<int?>(null, "Todos") };
        YearFilter.SelectedIndex = 0;
        TypeFilter.ItemsSource = new[] { new EntityCatalogOption(null, "", "Todos", null) };
        TypeFilter.SelectedIndex = 0;
        CurrencyFilter.ItemsSource = new[] { new Choice<string>(null, "Todas") };
        CurrencyFilter.SelectedIndex = 0;
        EntityFilter.ItemsSource = new[] { new EntityCatalogOption(null, "", "Todas", null) };
        EntityFilter.SelectedIndex = 0;
        // The default range runs from 1 January of the current year to today, and ResetClick
        // restores the same range.
        FromDate.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
        ToDate.SelectedDate = DateTime.Today;
        _ready = true;

        // Loaded can fire while the control is hidden, and RefreshAsync then returns without
        // loading, so the visibility handler retries when the control is shown.
        Loaded += async (_, _) => { if (!_loaded) { await RefreshAsync(); } };
        IsVisibleChanged += async (_, _) => { if (IsVisible && !_loaded) { await RefreshAsync(); } };
        UpdateState();
    }

    public event Action<DocumentKey>? OpenRequested;

    /// <summary>
    /// Returns early without querying if the control is disposed, hidden or already loading, if no
    /// source is checked, or if validation fails. Otherwise it queries and fills every grid, the
    /// metric selector, the scope text, the status and the warnings.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_disposed) return;
        // Cleared before the visibility check so that a refresh skipped because the control is
        // hidden is retried by the IsVisibleChanged handler.
        _loaded = false;
        if (!IsVisible || _loading) return;
        if (HistoricalSource.IsChecked != true && DraftSource.IsChecked != true)
        {
            BillingStatus.Text = "Seleccione pelo menos uma origem.";
            return;
        }
        var filter = ReadFilter();
        var validationError = BillingSummaryValidation.Validate(filter);
        if (validationError is not null)
        {
            BillingStatus.Text = validationError;
            return;
        }
        // Captured before the first await; each later step compares it with _revision to detect
        // that Dispose ran meanwhile.
        var revision = ++_revision;
        _loading = true;
        UpdateState();
        BillingStatus.Text = "A consultar os documentos e os totais…";
        try
        {
            if (!_loadedCatalogs)
            {
                var catalog = await _reader.GetBillingCatalogsAsync(_lifetime.Token);
                // If disposed, returning here skips both the summary query and the finally block's
                // reset, because the revision no longer matches.
                if (_disposed || revision != _revision) return;
                PopulateCatalogs(catalog);
                _loadedCatalogs = true;
            }
            var result = await _reader.GetBillingSummaryAsync(filter, _lifetime.Token);
            if (_disposed || revision != _revision) return;
            _result = result;
            _appliedFilter = filter;
            _loaded = true;
            _filterDirty = false;
            CurrencyRows.ItemsSource = result.Currencies;
            MonthRows.ItemsSource = result.Months;
            TypeRows.ItemsSource = result.Types;
            DocumentRows.ItemsSource = result.Documents;
            // The previously chosen metric row is matched again by source and currency. Otherwise
            // the first row is used, or none when there are no currency rows, which makes every
            // metric show a dash.
            var previousMetric = (MetricGroup.SelectedItem as MetricChoice)?.Row;
            MetricGroup.ItemsSource = result.Currencies.Select(row => new MetricChoice(row)).ToArray();
            MetricGroup.SelectedItem = MetricGroup.Items.OfType<MetricChoice>()
                .FirstOrDefault(choice => previousMetric is not null
                    && choice.Row.Source == previousMetric.Source
                    && choice.Row.Currency == previousMetric.Currency)
                ?? MetricGroup.Items.OfType<MetricChoice>().FirstOrDefault();
            UpdateMetrics();
            // Shows "incomplete" only when nothing matched and at least one source could not be
            // read; otherwise it shows the matched count and the read time.
            AppliedScope.Text = result.MatchedDocuments == 0 && result.UnavailableSources.Count > 0
                ? $"Leitura incompleta · {result.CapturedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm}"
                : $"{result.MatchedDocuments:N0} documentos disponíveis · leitura {result.CapturedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm}";
            // Three cases: nothing matched because of unavailable sources, nothing matched at all,
            // or matches found. Totals cover every matched document, while the list holds only
            // result.Documents.
            BillingStatus.Text = result.MatchedDocuments == 0
                ? result.UnavailableSources.Count > 0
                    ? "Não foi possível consultar todas as origens seleccionadas. Consulte os avisos."
                    : "Não existem documentos para os filtros seleccionados."
                : $"Totais de todos os {result.MatchedDocuments:N0} documentos disponíveis seleccionados. Lista limitada a {result.Documents.Count:N0} documentos (até 200).";
            BillingWarnings.Text = string.Join(" · ", result.Warnings);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Other failures leave the earlier grids in place; the message says whether any
            // earlier values are on screen.
            if (!_disposed)
                BillingStatus.Text = _result is null
                    ? "Não foi possível consultar o resumo. Confirme a ligação e tente novamente."
                    : "Não foi possível actualizar. Os valores apresentados pertencem à leitura anterior.";
        }
        finally
        {
            // Skipped after Dispose, since then the revision differs and the controls may be gone.
            if (!_disposed && revision == _revision)
            {
                _loading = false;
                UpdateState();
            }
        }
    }

    /// <summary>
    /// Rebuilds the type, year and currency lists with the unrestricted entry first. Each list
    /// keeps its previous selection when that value is still in the catalog, else it falls back to
    /// index 0. Entities are not part of the catalogs; FindEntitiesAsync fills that list.
    /// </summary>
    private void PopulateCatalogs(BillingSummaryCatalogs catalog)
    {
        _populating = true;
        try
        {
            var previousType = (TypeFilter.SelectedItem as EntityCatalogOption)?.Id;
            var previousYear = (YearFilter.SelectedItem as Choice<int?>)?.Value;
            var previousCurrency = (CurrencyFilter.SelectedItem as Choice<string>)?.Value;

            TypeFilter.ItemsSource = new[] { new EntityCatalogOption(null, "", "Todos", null) }
                .Concat(catalog.DocumentTypes).ToArray();
            TypeFilter.SelectedItem = TypeFilter.Items.OfType<EntityCatalogOption>()
                .FirstOrDefault(item => item.Id == previousType) ?? TypeFilter.Items[0];

            YearFilter.ItemsSource = new[] { new Choice<int?>(null, "Todos") }
                .Concat(catalog.Years.Select(value => new Choice<int?>(value, value.ToString(CultureInfo.InvariantCulture)))).ToArray();
            YearFilter.SelectedItem = YearFilter.Items.OfType<Choice<int?>>().FirstOrDefault(item => item.Value == previousYear) ?? YearFilter.Items[0];
            CurrencyFilter.ItemsSource = new[] { new Choice<string>(null, "Todas") }
                .Concat(catalog.Currencies.Select(value => new Choice<string>(
                    value, value.Length == 0 ? "Sem moeda" : value))).ToArray();
            CurrencyFilter.SelectedItem = CurrencyFilter.Items.OfType<Choice<string>>()
                .FirstOrDefault(item => item.Value == previousCurrency) ?? CurrencyFilter.Items[0];
        }
        finally
        {
            _populating = false;
        }
    }

    /// <summary>
    /// Source mapping: both boxes checked gives All, only historical gives Historical, and
    /// historical unchecked gives Drafts. RefreshAsync rejects the case where neither box is
    /// checked before calling this method.
    /// </summary>
    private BillingSummaryFilter ReadFilter() => new()
    {
        From = FromDate.SelectedDate,
        To = ToDate.SelectedDate,
        FiscalYear = (YearFilter.SelectedItem as Choice<int?>)?.Value,
        EntityId = (EntityFilter.SelectedItem as EntityCatalogOption)?.Id,
        DocumentTypeId = (TypeFilter.SelectedItem as EntityCatalogOption)?.Id,
        CurrencyCode = (CurrencyFilter.SelectedItem as Choice<string>)?.Value,
        Search = DocumentSearch.Text,
        IncludeVoided = IncludeVoided.IsChecked == true,
        OnlyOutstanding = OnlyOutstanding.IsChecked == true,
        Source = HistoricalSource.IsChecked != true ? BillingSource.Drafts
            : DraftSource.IsChecked == true ? BillingSource.All : BillingSource.Historical,
        Module = (ModuleFilter.SelectedItem as Choice<BillingModule>)?.Value ?? BillingModule.All
    };

    /// <summary>
    /// Does not query; it only marks the view dirty, replaces the status text and disables printing
    /// through UpdateState.
    /// </summary>
    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _populating) return;
        _filterDirty = true;
        BillingStatus.Text = "Filtros alterados. Clique em Aplicar filtros para actualizar os valores.";
        UpdateState();
    }

    /// <summary>
    /// Printing needs a loaded result, no pending filter edits and no refresh in progress. Entity
    /// search is also blocked while one is already running.
    /// </summary>
    private void UpdateState()
    {
        if (!_ready) return;
        BillingFilters.IsEnabled = !_loading;
        ApplyFilters.IsEnabled = ResetFilters.IsEnabled = !_loading;
        FindEntity.IsEnabled = !_loading && !_finding;
        PrintSummary.IsEnabled = !_loading && !_filterDirty && _result is not null;
    }

    private void GroupChanged(object sender, RoutedEventArgs e) => UpdateMetrics();

    /// <summary>
    /// Shows the four amounts of the selected currency and source row. For draft rows the tax label
    /// reads as a preview instead of recorded tax.
    /// </summary>
    private void UpdateMetrics()
    {
        var row = (MetricGroup.SelectedItem as MetricChoice)?.Row;
        TotalMetric.Text = Money(row?.Total);
        PaidMetric.Text = Money(row?.Paid);
        OutstandingMetric.Text = Money(row?.Outstanding);
        TaxMetric.Text = Money(row?.Tax);
        TaxMetricLabel.Text = row?.Source == BillingSource.Drafts ? "Prévia do imposto" : "Imposto registado";
    }

    /// <summary>
    /// A null amount renders as an em dash; otherwise it uses two decimals in the pt-AO format.
    /// </summary>
    private static string Money(decimal? value) => value?.ToString("N2", Culture) ?? "—";

    private async void RefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void SearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so Enter is not processed further by the text box or its parents.
            e.Handled = true;
            await RefreshAsync();
        }
    }

    private async void FindEntityClick(object sender, RoutedEventArgs e) => await FindEntitiesAsync();

    private async void EntitySearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await FindEntitiesAsync();
        }
    }

    /// <summary>
    /// Skipped while a summary load or another entity search runs. It rebuilds the entity list as
    /// the unrestricted entry, then the results, then the current selection when that selection is
    /// not among the results, so a new search never drops the chosen entity.
    /// </summary>
    private async Task FindEntitiesAsync()
    {
        if (_loading || _finding || _disposed) return;
        _finding = true;
        UpdateState();
        try
        {
            var entities = await _reader.SearchBillingEntitiesAsync(EntitySearch.Text, _lifetime.Token);
            if (_disposed) return;
            var selected = EntityFilter.SelectedItem as EntityCatalogOption;
            EntityFilter.ItemsSource = new[] { new EntityCatalogOption(null, "", "Todas", null) }
                .Concat(entities)
                .Concat(selected?.Id is null || entities.Any(row => row.Id == selected.Id) ? Array.Empty<EntityCatalogOption>() : new[] { selected })
                .ToArray();
            EntityFilter.SelectedItem = EntityFilter.Items.OfType<EntityCatalogOption>()
                .FirstOrDefault(row => row.Id == selected?.Id) ?? EntityFilter.Items[0];
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!_disposed) BillingStatus.Text = "Não foi possível pesquisar entidades.";
        }
        finally
        {
            // Cleared even after Dispose so the flag never stays set; only the control update is
            // skipped.
            _finding = false;
            if (!_disposed) UpdateState();
        }
    }

    /// <summary>
    /// Restores every filter default under _populating so FilterChanged does not overwrite the
    /// status. The view is then marked dirty and refreshed. If the refresh is skipped because the
    /// control is hidden or already loading, the dirty flag keeps printing disabled.
    /// </summary>
    private async void ResetClick(object sender, RoutedEventArgs e)
    {
        _populating = true;
        try
        {
            FromDate.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            ToDate.SelectedDate = DateTime.Today;
            // Setting EntityFilter to index 0 selects "Todas" but keeps any entities found earlier
            // in the list.
            YearFilter.SelectedIndex = TypeFilter.SelectedIndex = CurrencyFilter.SelectedIndex = EntityFilter.SelectedIndex = ModuleFilter.SelectedIndex = 0;
            DocumentSearch.Clear();
            EntitySearch.Clear();
            HistoricalSource.IsChecked = DraftSource.IsChecked = true;
            IncludeVoided.IsChecked = OnlyOutstanding.IsChecked = false;
        }
        finally
        {
            _populating = false;
        }
        _filterDirty = true;
        await RefreshAsync();
    }

    /// <summary>
    /// Hides key columns in all three aggregate grids and hides grouping columns that do not belong
    /// to a grid: the currency grid drops Period and TypeCode, the month grid drops TypeCode, and
    /// the type grid drops Period. Remaining columns get labels, numeric padding, and a two-decimal
    /// format for decimals, with a dash for null.
    /// </summary>
    private void GenerateAggregateColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.PropertyName is "Source" or "Currency" or "Year" or "Month" or "DocumentTypeId"
            || (sender == CurrencyRows && e.PropertyName is "Period" or "TypeCode")
            || (sender == MonthRows && e.PropertyName == "TypeCode")
            || (sender == TypeRows && e.PropertyName == "Period"))
        {
            e.Cancel = true;
            return;
        }
        LabelColumn(e);
        if (sender is DataGrid grid && OperationalGridFormatting.ApplyNumeric(grid, e)
            && e.Column is DataGridTextColumn numeric && numeric.ElementStyle is { } style)
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(7, 0, 7, 0)));
        // Nullable.GetUnderlyingType lets both decimal and decimal? columns get the same format.
        if (e.Column is DataGridTextColumn text
            && (Nullable.GetUnderlyingType(e.PropertyType) ?? e.PropertyType) == typeof(decimal))
            text.Binding = new System.Windows.Data.Binding(e.PropertyName)
                { StringFormat = "N2", TargetNullValue = "—", ConverterCulture = Culture };
    }

    private void GenerateDocumentColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Hides the key, flags and tooltip fields of the document rows. State is not hidden; it
        // gets a dedicated column just below.
        if (e.PropertyName is "Key" or "Source" or "IsVoided" or "AgtState" or "IsCancelled"
            or "IsCancelledByCreditNote" or "AgtMessage" or "IsElectronicInvoice" or "DisplayState"
            or "Origins" or "OriginTooltip")
        {
            e.Cancel = true;
            return;
        }
        if (e.PropertyName == "State")
        {
            e.Column = DocumentListColumns.State();
            return;
        }
        LabelColumn(e);
        if (OperationalGridFormatting.ApplyNumeric(DocumentRows, e)
            && e.Column is DataGridTextColumn numeric
            && numeric.ElementStyle is { } style)
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(7, 0, 7, 0)));
        // Applied after LabelColumn, so this header replaces the generic "Origem" label for
        // SourceName.
        if (e.PropertyName == "SourceName") e.Column.Header = "Histórico / rascunho";
        if (e.PropertyName == "OriginSummary" && e.Column is DataGridTextColumn origin)
        {
            origin.Header = "Origem";
            origin.Width = 245;
            DocumentListColumns.StyleOrigins(origin);
        }
        if (e.PropertyName == "Total" && e.Column is DataGridTextColumn total)
            DocumentListColumns.StyleTotal(total);
        // Dates use a day/month/year format, and a missing date shows a dash.
        if (e.PropertyName == "Date" && e.Column is DataGridTextColumn date)
            date.Binding = new System.Windows.Data.Binding("Date") { StringFormat = "dd/MM/yyyy", TargetNullValue = "—", ConverterCulture = Culture };
        if (e.Column is DataGridTextColumn text
            && (Nullable.GetUnderlyingType(e.PropertyType) ?? e.PropertyType) == typeof(decimal))
            text.Binding = new System.Windows.Data.Binding(e.PropertyName)
                { StringFormat = "N2", TargetNullValue = "—", ConverterCulture = Culture };
    }

    /// <summary>
    /// Properties missing from the map keep the header the DataGrid generated.
    /// </summary>
    private static void LabelColumn(DataGridAutoGeneratingColumnEventArgs e)
    {
        if (new Dictionary<string, string>
            {
                ["SourceName"] = "Origem", ["CurrencyName"] = "Moeda", ["Currency"] = "Moeda", ["Documents"] = "Documentos",
                ["Voided"] = "Anulados", ["OutstandingDocuments"] = "Com saldo", ["SettledDocuments"] = "Liquidados",
                ["IncompleteDocuments"] = "Incompletos",
                ["Total"] = "Total", ["Paid"] = "Liquidado registado", ["Outstanding"] = "Saldo por liquidar",
                ["Tax"] = "Imposto", ["Discount"] = "Descontos", ["TypeCode"] = "Tipo",
                ["Period"] = "Mês", ["Id"] = "ID", ["Date"] = "Data", ["Number"] = "Número",
                ["EntityName"] = "Entidade", ["TaxId"] = "NIF", ["State"] = "Estado"
            }.TryGetValue(e.PropertyName, out var label))
            e.Column.Header = label;
    }

    /// <summary>
    /// Raises OpenRequested with the selected row's key; nothing happens when no document row is
    /// selected.
    /// </summary>
    private void OpenDocumentClick(object sender, RoutedEventArgs e)
    {
        if (DocumentRows.SelectedItem is BillingDocumentRow row)
            OpenRequested?.Invoke(row.Key);
    }

    private void DocumentDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element, so double-clicks on headers or empty
        // grid space do not open a document.
        var element = e.OriginalSource as DependencyObject;
        while (element is not null && element is not DataGridRow)
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        if (element is DataGridRow)
            OpenDocumentClick(sender, e);
    }

    /// <summary>
    /// Copies the fields into locals so the report callback uses the same result and filter pair
    /// even if a later refresh replaces them.
    /// </summary>
    private void PrintClick(object sender, RoutedEventArgs e)
    {
        if (_disposed || !PrintSummary.IsEnabled || _result is null || _appliedFilter is null)
            return;
        var result = _result;
        var filter = _appliedFilter;
        ReportPrinting.Preview(Window.GetWindow(this), PrintStore, "Resumo de facturação", report => AddSummary(report, result, filter));
    }

    /// <summary>
    /// Writes a header line with the read time, scope and date range, an explanatory note, one
    /// table row per currency and source aggregate, then each warning.
    /// </summary>
    private static void AddSummary(System.Windows.Documents.FlowDocument report, BillingSummaryResult result, BillingSummaryFilter filter)
    {
        var scope = result.MatchedDocuments == 0 && result.UnavailableSources.Count > 0
            ? "Leitura incompleta" : $"{result.MatchedDocuments:N0} documentos disponíveis";
        // Open ends of the range print as text instead of a date.
        var from = filter.From?.ToString("dd/MM/yyyy", Culture) ?? "sem data inicial";
        var to = filter.To?.ToString("dd/MM/yyyy", Culture) ?? "sem data final";
        report.Blocks.Add(ReportPrinting.Paragraph(
            $"Leitura {result.CapturedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm} · {scope} · {from} a {to}", false));
        report.Blocks.Add(ReportPrinting.Paragraph(
            "Totais por moeda e origem. Anulados não entram nos valores. Rascunhos são previsões e permanecem separados dos históricos.", false));
        var currencies = result.Currencies.Select(row => new[]
        {
            row.SourceName, row.CurrencyName, row.Documents.ToString("N0", Culture),
            Money(row.Total), Money(row.Paid), Money(row.Outstanding), Money(row.Tax)
        });
        // The relative column widths add up to 1.00.
        ReportPrinting.AddTable(report, ["Origem", "Moeda", "Documentos", "Total", "Liquidado", "Saldo", "Imposto"], currencies,
            [0.14, 0.10, 0.14, 0.16, 0.16, 0.16, 0.14], 2);
        foreach (var warning in result.Warnings)
            report.Blocks.Add(ReportPrinting.Paragraph(warning, false));
    }

    /// <summary>
    /// Repeated calls do nothing. Incrementing the revision makes pending refreshes drop their
    /// results and skip their finally block. Cancelling before disposing the token source ends the
    /// reader calls still in flight.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _revision++;
        _lifetime.Cancel();
        _lifetime.Dispose();
        // Clears the subscribers so the host's handlers are no longer referenced.
        OpenRequested = null;
    }

    /// <summary>
    /// A display label paired with a filter value; a null value means the filter is unrestricted.
    /// </summary>
    private sealed record Choice<T>(T Value, string Label);

    /// <summary>
    /// Wraps one currency and source aggregate for the metric selector; Label combines the source
    /// and currency names.
    /// </summary>
    private sealed record MetricChoice(BillingAggregate Row)
    {
        public string Label => Row.SourceName + " · " + Row.CurrencyName;
    }
}
