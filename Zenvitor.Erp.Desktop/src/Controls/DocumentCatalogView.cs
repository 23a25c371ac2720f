/*
 * Shows a filtered, paged list of documents from IDocumentOperationsService in a WPF grid, with
 * grouping applied only to the loaded page, and raises events so a host can open, create,
 * transform or summarise documents. The constructor builds the whole visual tree in code. On the
 * first Loaded, InitializeAsync loads the filter catalogs and then runs the first search. Every
 * async path checks _disposed after each await and compares a revision counter, so replies that
 * arrive after Dispose or after a newer request are dropped. Filter lets a host read the on-screen
 * criteria, build a summary and pass it back to ShowSeriesSummary.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class DocumentCatalogView : UserControl, IDisposable
{
    private readonly IDocumentOperationsService _service;
    /// <summary>
    /// Every service call passes this token, so Dispose cancels pending calls and their awaits end
    /// in OperationCanceledException, which each caller catches and ignores.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DataGrid _grid;
    private readonly Button _create;
    private readonly TextBox _search;
    private readonly DatePicker _from = new() { Height = 34 };
    private readonly DatePicker _to = new() { Height = 34 };
    private readonly ComboBox _type;
    private readonly ComboBox _currency;
    private readonly ComboBox _warehouse;
    private readonly ComboBox _group;
    private readonly CheckBox _historical = new() { Content = "Documentos históricos", IsChecked = true, Margin = new Thickness(0, 8, 18, 5) };
    private readonly CheckBox _drafts = new() { Content = "Rascunhos", IsChecked = true, Margin = new Thickness(0, 8, 18, 5) };
    private readonly CheckBox _voided = new() { Content = "Incluir anulados", Margin = new Thickness(0, 8, 18, 5) };
    private readonly TextBlock _status = OperationsUi.Text("");
    private readonly TextBlock _entity = OperationsUi.Text("Todas as entidades");
    private readonly TextBlock _pageLabel = OperationsUi.Text("");
    /// <summary>
    /// _page is zero-based. _revision is incremented by each search and _catalogRevision by each
    /// catalog load; a reply is applied only if its captured number still equals the counter, so an
    /// older reply arriving after a newer request is discarded.
    /// </summary>
    private int _page, _revision, _catalogRevision;
    private bool _disposed;
    private bool _initialized;
    /// <summary>
    /// Null means no entity filter; ChooseEntity sets it and the clear button resets it. Neither
    /// action runs a search.
    /// </summary>
    private int? _entityId;

    /// <summary>
    /// A null key asks the host for a new document; a non-null key asks it to open that existing
    /// document.
    /// </summary>
    public event Action<DocumentKey?>? OpenRequested;
    public event Action<IReadOnlyList<DocumentKey>>? TransformRequested;
    public event Action? SummaryRequested;

    public DocumentCatalogView(IDocumentOperationsService service)
    {
        _service = service;
        OperationsUi.Style(this); Background = OperationsUi.Brush("#F5F7FB");
        DockPanel root = new() { Margin = new Thickness(20, 16, 20, 14) }; Content = root;
        StackPanel header = new();
        header.Children.Add(OperationsUi.Text("Documentos", 27));
        header.Children.Add(OperationsUi.Text("Consulta, rascunhos e transformação · valores históricos preservados", 12));
        WrapPanel actions = new() { Margin = new Thickness(0, 13, 0, 10) }; header.Children.Add(actions);
        // The button starts disabled. It is enabled only after a catalog load confirms draft
        // rights and a creatable type, because OpenNewAsync returns early while it is disabled.
        _create = DesktopShortcuts.WithShortcut(OperationsUi.Button(this, "＋ Novo documento", async () => await OpenNewAsync(), true), ShortcutAction.New);
        _create.IsEnabled = false;
        actions.Children.Add(_create);
        actions.Children.Add(OperationsUi.Button(this, "Abrir", OpenSelected));
        actions.Children.Add(OperationsUi.Button(this, "Transformar seleccionados", TransformSelected));
        actions.Children.Add(OperationsUi.Button(this, "Resumo de facturação", () => SummaryRequested?.Invoke()));
        actions.Children.Add(OperationsUi.Button(this, "Actualizar", async () => await RefreshAsync()));

        WrapPanel filters = new();
        _search = new TextBox { Style = (Style)FindResource("AssetInput") };
        // Combo calls FindResource, so the style resources must be resolvable from this control
        // while the constructor runs. Combo gives each box DisplayName and Id paths; _currency
        // later switches to Code.
        _type = Combo(); _currency = Combo(); _warehouse = Combo(); _group = Combo();
        filters.Children.Add(OperationsUi.Field("Pesquisa / referência / NIF", _search, 300));
        filters.Children.Add(OperationsUi.Field("Desde", _from, 150));
        filters.Children.Add(OperationsUi.Field("Até", _to, 150));
        filters.Children.Add(OperationsUi.Field("Tipo", _type, 260));
        filters.Children.Add(OperationsUi.Field("Moeda", _currency, 135));
        filters.Children.Add(OperationsUi.Field("Armazém", _warehouse, 210));
        WrapPanel check = new();
        check.Children.Add(_historical); check.Children.Add(_drafts); check.Children.Add(_voided);
        check.Children.Add(OperationsUi.Button(this, "Escolher entidade", ChooseEntity));
        check.Children.Add(OperationsUi.Button(this, "Limpar entidade", () => { _entityId = null; _entity.Text = "Todas as entidades"; }));
        check.Children.Add(_entity); filters.Children.Add(check);
        header.Children.Add(OperationsUi.Card(filters));
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

        DockPanel footer = new() { Margin = new Thickness(0, 10, 0, 0) };
        StackPanel pages = new() { Orientation = Orientation.Horizontal };
        // Both page buttons search with reset false so _page is kept; going back stops at zero.
        pages.Children.Add(OperationsUi.Button(this, "◀ Anterior", async () => { if (_page > 0) { _page--; await SearchAsync(false); } }));
        pages.Children.Add(_pageLabel);
        pages.Children.Add(OperationsUi.Button(this, "Seguinte ▶", async () => { _page++; await SearchAsync(false); }));
        DockPanel.SetDock(pages, Dock.Right); footer.Children.Add(pages); footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);

        DockPanel gallery = new() { Margin = new Thickness(0, 10, 0, 8) };
        gallery.Children.Add(OperationsUi.Text("Agrupar nesta página: ", 12));
        _group.Width = 190;
        // Combo set DisplayMemberPath to DisplayName, but these items are plain strings, so the
        // path is cleared. ApplyGrouping reads the selected index, not the text, so this order
        // must match its switch.
        _group.DisplayMemberPath = "";
        _group.ItemsSource = new[] { "Sem agrupamento", "Tipo", "Entidade", "Moeda", "Estado", "Mês" };
        _group.SelectedIndex = 0;
        gallery.Children.Add(_group);
        CheckBox showCommercial = new() { Content = "Mostrar entidade comercial", Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        gallery.Children.Add(showCommercial);
        TextBlock hint = OperationsUi.Text("Clique nos cabeçalhos para ordenar · Ctrl / Shift para seleccionar vários", 12);
        hint.Margin = new Thickness(20, 0, 0, 0);
        gallery.Children.Add(hint);
        DockPanel.SetDock(gallery, Dock.Top); root.Children.Add(gallery);

        _grid = OperationsUi.Grid(this);
        _grid.EnableColumnVirtualization = false;
        OperationsUi.Column(_grid, "Data", "Date", false, true, 110, "d");
        OperationsUi.Column(_grid, "Tipo", "TypeCode", false, true, 140);
        OperationsUi.Column(_grid, "Número", "Number", false, true, 115);
        OperationsUi.Column(_grid, "Entidade", "EntityName", false, true, 360);
        OperationsUi.Column(_grid, "Entidade comercial", "CommercialEntityName", false, true, 270);
        // Columns[^1] is the column just added. Its visibility follows the checkbox: unchecked
        // collapses the column.
        var commercialColumn = _grid.Columns[^1];
        BindingOperations.SetBinding(commercialColumn, DataGridColumn.VisibilityProperty, new Binding("IsChecked") { Source = showCommercial, Converter = new BooleanToVisibilityConverter() });
        OperationsUi.Column(_grid, "Origem", "OriginSummary", false, true, 260);
        DocumentListColumns.StyleOrigins((DataGridTextColumn)_grid.Columns[^1]);
        OperationsUi.Column(_grid, "NIF", "EntityTaxId", false, true, 160);
        OperationsUi.Column(_grid, "Moeda", "CurrencyCode", false, true, 80);
        OperationsUi.Column(_grid, "Total", "Total", true, true, 160, "N2");
        DocumentListColumns.StyleTotal((DataGridTextColumn)_grid.Columns[^1]);
        _grid.Columns.Add(DocumentListColumns.State());
        // Each group is drawn as an Expander that starts expanded. Its header binds to the group
        // Name, which is the grouped value, or the month text when grouping by month.
        GroupStyle style = new()
        {
            ContainerStyle = new Style(typeof(GroupItem))
        };
        FrameworkElementFactory expander = new(typeof(Expander));
        expander.SetValue(Expander.IsExpandedProperty, true);
        expander.SetBinding(HeaderedContentControl.HeaderProperty, new Binding("Name"));
        FrameworkElementFactory content = new(typeof(ItemsPresenter));
        expander.AppendChild(content);
        style.ContainerStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(GroupItem)) { VisualTree = expander }));
        _grid.GroupStyle.Add(style);
        root.Children.Add(_grid);
        // The handler opens only when the click lands inside a row, so double-clicking a header or
        // an empty area does nothing.
        _grid.MouseDoubleClick += (_, e) => { if (e.OriginalSource is DependencyObject source && FindAncestor<DataGridRow>(source) is not null) OpenSelected(); };
        _group.SelectionChanged += (_, _) => ApplyGrouping();
        // Enter searches from the first page. Other filter changes take effect only on Enter or a
        // page or refresh action.
        _search.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await SearchAsync(true); } };
        // Loaded can fire again when the control is re-attached. _initialized stays false until
        // catalogs have loaded, so a failed first load is retried on the next Loaded.
        Loaded += async (_, _) => { if (!_initialized) await InitializeAsync(); };
    }

    private ComboBox Combo() => new() { Style = (Style)FindResource("AssetCombo"), DisplayMemberPath = "DisplayName", SelectedValuePath = "Id" };
    private static T? FindAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        // The walk starts at the source itself and climbs visual parents, returning null once it
        // passes the root.
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current)) if (current is T target) return target;
        return null;
    }

    private async Task InitializeAsync()
    {
        try
        {
            await RefreshCatalogsAsync();
            // The catalogs may arrive after Dispose; in that case the view does nothing more.
            if (_disposed) return;
            _initialized = true;
            await SearchAsync(true);
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_disposed)
            {
                _create.IsEnabled = false;
                _status.Text = "Não foi possível carregar os catálogos de documentos.";
            }
        }
    }

    private async Task RefreshCatalogsAsync()
    {
        // The revision is taken before any await, so the later comparison detects a newer refresh
        // that started meanwhile.
        int revision = ++_catalogRevision;
        _create.IsEnabled = false;
        // The current selections are captured so a refresh restores them. If a value is no longer
        // in the new list, SelectedIndex becomes -1 and the code falls back to index 0, the
        // leading catch-all entry.
        object? previousType = _type.SelectedValue, previousCurrency = _currency.SelectedValue, previousWarehouse = _warehouse.SelectedValue;
        DocumentCatalogs c = await _service.GetCatalogsAsync(_lifetime.Token);
        IReadOnlyList<DocumentTypeOption> creationTypes = await _service.GetCreationTypesAsync(_lifetime.Token);
        if (_disposed || revision != _catalogRevision) return;
        // ViewTypes is used when it has entries; otherwise the full Types list is shown.
        IReadOnlyList<DocumentTypeOption> listTypes = c.ViewTypes.Count > 0 ? c.ViewTypes : c.Types;
        // Filter reads this box with "as int?", so any selected value that is not an int,
        // including the catch-all entry's, yields no type filter.
        _type.ItemsSource = new object[] { new EntityCatalogOption(null, "", "Todos os tipos", null) }.Concat<object>(listTypes);
        _type.SelectedValue = previousType;
        if (_type.SelectedIndex < 0) _type.SelectedIndex = 0;
        // For currencies the selected value is the Code, which Filter reads as a string.
        _currency.SelectedValuePath = "Code"; _currency.ItemsSource = new[] { new EntityCatalogOption(null, "", "Todas", null) }.Concat(c.Currencies);
        _currency.SelectedValue = previousCurrency;
        if (_currency.SelectedIndex < 0) _currency.SelectedIndex = 0;
        _warehouse.ItemsSource = new[] { new EntityCatalogOption(null, "", "Todos os armazéns", null) }.Concat(c.Warehouses);
        _warehouse.SelectedValue = previousWarehouse;
        if (_warehouse.SelectedIndex < 0) _warehouse.SelectedIndex = 0;
        // Creation needs draft-editing rights and at least one creation type with a positive Id
        // that allows creation.
        _create.IsEnabled = _service.CanEditDrafts && creationTypes.Any(option => option.Id > 0 && option.CanCreate);
        _create.ToolTip = _create.IsEnabled ? null : "Não existe autorização de criação com uma série válida nesta empresa.";
    }

    private async Task OpenNewAsync()
    {
        if (_disposed || !_create.IsEnabled) return;
        // Disabling before the await blocks repeated clicks. The rights are fetched again because
        // they may have changed since the last catalog load. If this call fails, the button stays
        // disabled until a later catalog refresh re-enables it.
        _create.IsEnabled = false;
        try
        {
            IReadOnlyList<DocumentTypeOption> types = await _service.GetCreationTypesAsync(_lifetime.Token);
            if (_disposed) return;
            _create.IsEnabled = _service.CanEditDrafts && types.Any(option => option.Id > 0 && option.CanCreate);
            if (_create.IsEnabled) OpenRequested?.Invoke(null);
            else _status.Text = "A autorização de criação ou a validade da série mudou. Actualize os tipos de documento.";
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_disposed) _status.Text = "Não foi possível confirmar a autorização de criação. Tente novamente.";
        }
    }

    private void OpenSelected()
    {
        if (_grid.SelectedItem is DocumentListItem item) OpenRequested?.Invoke(item.Key);
    }

    private void TransformSelected()
    {
        // All selected rows are collected for multi-selection; with nothing selected, no event is
        // raised.
        DocumentKey[] selected = _grid.SelectedItems.Cast<DocumentListItem>().Select(i => i.Key).ToArray();
        if (selected.Length > 0) TransformRequested?.Invoke(selected);
    }

    public async Task RefreshAsync()
    {
        if (_disposed) return;
        try
        {
            await RefreshCatalogsAsync();
            // After a refresh the search keeps the current page rather than resetting it.
            if (!_disposed) await SearchAsync(false);
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_disposed)
            {
                _create.IsEnabled = false;
                _status.Text = "Não foi possível actualizar os tipos de documento e as permissões.";
            }
        }
    }

    private async Task SearchAsync(bool reset)
    {
        if (_disposed) return;
        if (reset) _page = 0;
        // The revision is captured before the await so that only the latest search updates the
        // grid, labels or error text.
        int revision = ++_revision;
        _status.Text = "A consultar…";
        try
        {
            // The screen filter is copied with a with-expression to add the page and a fixed page
            // size of 100.
            DocumentPage page = await _service.SearchDocumentsAsync(Filter() with { Page = _page, PageSize = 100 }, _lifetime.Token);
            if (_disposed || revision != _revision) return;
            // Each search builds a new collection view, so grouping must be applied again to it;
            // grouping therefore covers only the rows of this page.
            _grid.ItemsSource = new ListCollectionView(page.Items.ToList());
            ApplyGrouping();
            // The page count is a ceiling division. For example, Total 250 with PageSize 100 gives
            // (250 + 99) / 100 = 3. Total 0 gives 0, which Math.Max raises to 1, so the label
            // reads "1 / 1".
            long pages = Math.Max(1L, (page.Total + page.PageSize - 1L) / page.PageSize);
            _pageLabel.Text = $"{page.Page + 1} / {pages}   ";
            _status.Text = $"{page.Total:N0} documentos · {page.Items.Count} nesta página";
        }
        catch (OperationCanceledException) { }
        catch
        {
            // A failure from a search that has since been superseded leaves the status text alone.
            if (!_disposed && revision == _revision) _status.Text = "Não foi possível consultar. Reveja os filtros e a ligação.";
        }
    }

    /// <summary>
    /// The filters as they stand on screen, without a page: the search and the series summary
    /// select the same documents.
    /// </summary>
    public DocumentSearchFilter Filter() => new()
    {
        Search = _search.Text.Trim(), DateFrom = _from.SelectedDate, DateTo = _to.SelectedDate,
        DocumentTypeId = _type.SelectedValue as int?, WarehouseId = _warehouse.SelectedValue as int?, CurrencyCode = _currency.SelectedValue as string, EntityId = _entityId,
        IncludeLegacy = _historical.IsChecked == true, IncludeDrafts = _drafts.IsChecked == true, IncludeVoided = _voided.IsChecked == true
    };

    private void ChooseEntity()
    {
        // The picker runs the service's entity search and shows code, name and tax id columns.
        OperationsPicker<DocumentEntityOption> picker = new(Window.GetWindow(this), "Escolher entidade", _service.SearchEntitiesAsync,
            ("Código", nameof(DocumentEntityOption.Code), false),
            ("Nome", nameof(DocumentEntityOption.Name), false),
            ("NIF", nameof(DocumentEntityOption.TaxId), false));
        // Cancelling, or closing with no selection, keeps the current entity filter.
        if (picker.ShowDialog() != true || picker.Selected is not { } entity) return;
        _entityId = entity.Id;
        _entity.Text = entity.Name;
    }

    /// <summary>
    /// One row per document type and currency; currencies are never added together.
    /// </summary>
    public void ShowSeriesSummary(DocumentCatalogSummary summary)
    {
        if (_disposed) return;
        Window window = new();
        // The summary opens in a modal window owned by this control's window, and its rows are
        // bound directly as read-only data.
        DocumentPrintWindows.Prepare(window, Window.GetWindow(this), "Resumo por série", 900, 520);
        DockPanel root = new() { Margin = new Thickness(18) };
        TextBlock total = OperationsUi.Text($"{summary.Documents:N0} documentos com os filtros actuais · os anulados contam mas não somam ao total", 13);
        total.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(total, Dock.Top);
        root.Children.Add(total);
        DataGrid grid = OperationsUi.Grid(window);
        grid.IsReadOnly = true;
        OperationsUi.Column(grid, "Tipo", nameof(DocumentCatalogSummaryRow.TypeCode), false, true, 90);
        OperationsUi.Column(grid, "Designação", nameof(DocumentCatalogSummaryRow.TypeName), false, true, 260);
        OperationsUi.Column(grid, "Moeda", nameof(DocumentCatalogSummaryRow.CurrencyCode), false, true, 80);
        OperationsUi.Column(grid, "Documentos", nameof(DocumentCatalogSummaryRow.Documents), true, true, 105, "N0");
        OperationsUi.Column(grid, "Rascunhos", nameof(DocumentCatalogSummaryRow.Drafts), true, true, 95, "N0");
        OperationsUi.Column(grid, "Anulados", nameof(DocumentCatalogSummaryRow.Voided), true, true, 90, "N0");
        OperationsUi.Column(grid, "Total", nameof(DocumentCatalogSummaryRow.Total), true, true, 150, "N2");
        grid.ItemsSource = summary.Rows;
        root.Children.Add(grid);
        window.Content = root;
        window.ShowDialog();
    }

    private void ApplyGrouping()
    {
        if (_grid.ItemsSource is not ListCollectionView view) return;
        using (view.DeferRefresh())
        {
            view.GroupDescriptions.Clear();
            // The indexes follow the order of the grouping items: 1 type, 2 entity, 3 currency, 4
            // state, 5 month. Index 0 or any other value means no grouping.
            string? property = _group.SelectedIndex switch { 1 => nameof(DocumentListItem.TypeCode), 2 => nameof(DocumentListItem.EntityName), 3 => nameof(DocumentListItem.CurrencyCode), 4 => nameof(DocumentListItem.DisplayState), 5 => nameof(DocumentListItem.Date), _ => null };
            // Month grouping passes Date through MonthConverter, so rows from the same calendar
            // month share one yyyy-MM group name.
            if (property is not null) view.GroupDescriptions.Add(new PropertyGroupDescription(property, _group.SelectedIndex == 5 ? new MonthConverter() : null));
        }
    }

    private sealed class MonthConverter : IValueConverter
    {
        /// <summary>
        /// Values that are not DateTime pass through unchanged. The conversion is one-way only.
        /// </summary>
        public object Convert(object value, Type t, object? parameter, CultureInfo culture) => value is DateTime date ? date.ToString("yyyy-MM") : value;
        public object ConvertBack(object value, Type t, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public void Dispose()
    {
        // A repeated call returns at once. Cancel runs before Dispose so pending awaits end with
        // cancellation, which their callers ignore.
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel(); _lifetime.Dispose();
    }
}
