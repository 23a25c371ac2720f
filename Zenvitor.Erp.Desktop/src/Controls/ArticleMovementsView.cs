/*
 * Shows one article's stock movements as a paged, filterable extract with balance totals, built
 * entirely in code as a header (identity, commands, filters, metrics, grouping), a read-only grid
 * and a pager footer. Every search goes through QueryAsync, which reloads the catalog of
 * warehouses, document types and units, refills the combos, reads the filter and then fetches one
 * page of rows. A revision counter and a per-query CancellationTokenSource linked to a lifetime
 * source make sure only the latest query writes to the screen. Editing any filter cancels the
 * running query, marks the filters dirty and disables paging until the next search. Dispose
 * cancels everything and drops event subscribers.
 */
using Zenvitor.Erp.Application.Operations;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Read-only extract of the stock movements of one article.
/// </summary>
public sealed class ArticleMovementsView : UserControl, IDisposable
{
    /// <summary>
    /// Raised with the selected row's document key, only when that key's Id is above zero and the
    /// view is not disposed; Dispose clears all subscribers.
    /// </summary>
    public event Action<DocumentKey>? OpenDocumentRequested;
    /// <summary>
    /// Raised with ArticleId by the "Ficha do artigo" button, unless the view has been disposed.
    /// </summary>
    public event Action<int>? ArticleRequested;

    private readonly IArticleMovementsReader _reader;
    /// <summary>
    /// Cancelled and disposed by Dispose; every query's token source is linked to it, so disposing
    /// the view cancels any query still running.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The token source of the query in flight; each new query replaces it, and only the query that
    /// owns it sets it back to null.
    /// </summary>
    private CancellationTokenSource? _request;
    private readonly DataGrid _grid;
    private readonly DatePicker _from, _to;
    private readonly ComboBox _warehouse, _type, _unit, _group;
    private readonly TextBox _search, _lot, _color;
    private readonly CheckBox _voided;
    private readonly Button _previous, _next, _open;
    private readonly TextBlock _identity, _subtitle, _status, _range, _warnings, _scope, _unitLabel;
    private readonly TextBlock _opening, _entries, _exits, _closing, _current;
    /// <summary>
    /// Last successful result, kept when a later query fails so the error text can say the data
    /// shown is older; its Page drives Previous, Next and Refresh.
    /// </summary>
    private ArticleMovementsResult? _result;
    /// <summary>
    /// _populating silences FilterChanged while code refills the filters; _filterDirty sends
    /// Refresh back to page 0 and disables paging; _busy stops Loaded from starting a second load.
    /// </summary>
    private bool _disposed, _loaded, _populating, _filterDirty, _busy = false;
    /// <summary>
    /// Raised by each query, each filter change and by Dispose; a query applies its results only
    /// while its own revision is still the latest.
    /// </summary>
    private int _revision;

    public int ArticleId { get; }
    /// <summary>
    /// The view is read-only, so there is never anything to save and ConfirmClose always allows
    /// closing.
    /// </summary>
    public bool IsSaving => false;
    public bool HasUnsavedChanges => false;

    public ArticleMovementsView(IArticleMovementsReader reader, int articleId)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        // Ids of zero or below are rejected up front, so every query runs against a positive
        // article id.
        if (articleId <= 0) throw new ArgumentOutOfRangeException(nameof(articleId));
        ArticleId = articleId;
        OperationsUi.Style(this);
        // Supplies the DocumentButton, DocumentInput, DocumentCombo and DocumentDate styles that
        // the helper methods get through FindResource. It must be merged before those helpers run,
        // because FindResource throws when a key is missing.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Zenvitor.Erp.Desktop;component/Controls/DocumentEditorStyles.xaml", UriKind.Relative)
        });
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        FontWeight = FontWeights.Normal;
        Background = OperationsUi.Brush("#F5F7FB");

        Grid workArea = new()
        {
            Margin = new Thickness(20, 16, 20, 14)
        };
        workArea.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // The grid row takes all remaining height but never shrinks below 90.
        workArea.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star), MinHeight = 90 });
        workArea.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Content = workArea;

        StackPanel headerContent = new();
        ScrollViewer headerScroll = new()
        {
            Content = headerContent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 420
        };
        workArea.Children.Add(headerScroll);
        // Caps the scrolling header relative to the control. For example, at 600 high it gets 420,
        // and at 300 high it gets the floor of 160 instead of 120.
        SizeChanged += (_, _) => headerScroll.MaxHeight = Math.Max(160, ActualHeight - 180);

        _identity = OperationsUi.Text("Extracto do artigo", 25, Brushes.White);
        _subtitle = OperationsUi.Text("A consultar a identificação do artigo…", 13, OperationsUi.Brush("#D5E0E8"));
        headerContent.Children.Add(new Border
        {
            Background = OperationsUi.Brush("#06212D"),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(18, 13, 18, 13),
            Child = new StackPanel { Children = { _identity, _subtitle } }
        });

        WrapPanel commands = new() { Margin = new Thickness(0, 12, 0, 10) };
        // Pesquisar always starts again from the first page.
        commands.Children.Add(Button("Pesquisar", async () => await QueryAsync(0), primary: true));
        // Actualizar keeps the current page unless the filters have changed since the last search.
        commands.Children.Add(Button("Actualizar", async () => await RefreshAsync()));
        commands.Children.Add(Button("Limpar filtros", async () => await ResetAsync()));
        _open = Button("Abrir documento", OpenSelected);
        commands.Children.Add(_open);
        commands.Children.Add(Button("Ficha do artigo", () => { if (!_disposed) ArticleRequested?.Invoke(ArticleId); }));
        headerContent.Children.Add(commands);

        _from = Date("Desde"); _to = Date("Até");
        // The default period runs from the first day of the current month to today.
        _from.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _to.SelectedDate = DateTime.Today;
        _warehouse = Combo("Armazém"); _type = Combo("Tipo de documento"); _unit = Combo("Unidade do extracto");
        // Placeholder lists holding only the "all" option (Id 0) until the first catalog arrives.
        _warehouse.ItemsSource = new[] { new ArticleMovementOption(0, "Todos os armazéns") };
        _warehouse.SelectedIndex = 0;
        _type.ItemsSource = new[] { new ArticleMovementOption(0, "Todos os tipos") };
        _type.SelectedIndex = 0;
        _unit.DisplayMemberPath = nameof(ArticleMovementUnitOption.Name);
        _unit.ItemContainerStyle = new Style(typeof(ComboBoxItem));
        // Unit options that are not available stay listed but disabled; ReadFilter also refuses
        // such a choice.
        _unit.ItemContainerStyle.Setters.Add(new Setter(IsEnabledProperty, new System.Windows.Data.Binding(nameof(ArticleMovementUnitOption.IsAvailable))));
        _group = Combo("Agrupar nesta página");
        _group.Width = 175;
        // This combo holds plain strings, so the Name display path set by Combo is cleared.
        // ApplyGrouping maps the selected index to a row property.
        _group.DisplayMemberPath = string.Empty;
        _group.ItemsSource = new[] { "Sem agrupamento", "Armazém", "Tipo de documento", "Mês", "Estado" };
        _group.SelectedIndex = 0;

        _search = Input("Pesquisa de documento ou entidade", 150);
        _lot = Input("Lote", 100);
        _color = Input("Cor", 100);
        WrapPanel filters = new();
        filters.Children.Add(OperationsUi.Field("Desde", _from, 145));
        filters.Children.Add(OperationsUi.Field("Até", _to, 145));
        filters.Children.Add(OperationsUi.Field("Armazém", _warehouse, 220));
        filters.Children.Add(OperationsUi.Field("Tipo de documento", _type, 235));
        filters.Children.Add(OperationsUi.Field("Unidade do extracto", _unit, 235));
        filters.Children.Add(OperationsUi.Field("Lote", _lot, 135));
        filters.Children.Add(OperationsUi.Field("Cor", _color, 135));
        filters.Children.Add(OperationsUi.Field("Pesquisa de documento / entidade", _search, 310));
        _voided = new CheckBox { Content = "Incluir documentos anulados", Margin = new Thickness(0, 8, 15, 6), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_voided, "Incluir documentos anulados");
        filters.Children.Add(_voided);
        headerContent.Children.Add(OperationsUi.Card(filters));

        _unitLabel = OperationsUi.Text("Os saldos serão apresentados na unidade seleccionada.", 12);
        _unitLabel.Margin = new Thickness(0, 11, 0, 6);
        headerContent.Children.Add(_unitLabel);
        WrapPanel metrics = new();
        _opening = Metric(metrics, "Saldo anterior");
        _entries = Metric(metrics, "Entradas no período");
        _exits = Metric(metrics, "Saídas no período");
        _closing = Metric(metrics, "Saldo final do período");
        _current = Metric(metrics, "Stock actual");
        headerContent.Children.Add(metrics);
        _scope = OperationsUi.Text(string.Empty, 12, OperationsUi.Brush("#526C82"));
        _scope.Margin = new Thickness(0, 2, 0, 5);
        headerContent.Children.Add(_scope);
        _warnings = OperationsUi.Text(string.Empty, 12, OperationsUi.Brush("#915700"));
        _warnings.Margin = new Thickness(0, 0, 0, 6);
        headerContent.Children.Add(_warnings);
        WrapPanel grouping = new() { Margin = new Thickness(0, 4, 0, 8), VerticalAlignment = VerticalAlignment.Center };
        grouping.Children.Add(OperationsUi.Text("Agrupar nesta página: ", 12));
        grouping.Children.Add(_group);
        TextBlock sortNote = OperationsUi.Text("Clique nos cabeçalhos para ordenar. O saldo de cada linha mantém a ordem cronológica do extracto.", 12, OperationsUi.Brush("#526C82"));
        sortNote.Margin = new Thickness(12, 0, 0, 0);
        grouping.Children.Add(sortNote);
        headerContent.Children.Add(grouping);

        _grid = OperationsUi.Grid(this);
        _grid.IsReadOnly = true;
        _grid.SelectionMode = DataGridSelectionMode.Single;
        // Keeps Data, Documento and Número visible while scrolling sideways.
        _grid.FrozenColumnCount = 3;
        _grid.CanUserSortColumns = true;
        _grid.CanUserReorderColumns = true;
        _grid.Margin = new Thickness(0, 0, 0, 2);
        AutomationProperties.SetName(_grid, "Movimentos do artigo");
        Column("Data", nameof(ArticleMovementRow.OccurredAt), width: 145, format: "dd/MM/yyyy HH:mm");
        Column("Documento", nameof(ArticleMovementRow.DocumentType), width: 130);
        Column("Número", nameof(ArticleMovementRow.DocumentNumber), width: 115);
        Column("Entidade", nameof(ArticleMovementRow.EntityName), width: 260);
        Column("Armazém", nameof(ArticleMovementRow.Warehouse), width: 175);
        Column("Entradas", nameof(ArticleMovementRow.Entries), true, 130);
        Column("Saídas", nameof(ArticleMovementRow.Exits), true, 130);
        Column("Saldo", nameof(ArticleMovementRow.RunningBalance), true, 130);
        Column("Un. extracto", nameof(ArticleMovementRow.Unit), width: 115);
        Column("Estado", nameof(ArticleMovementRow.State), width: 155);
        Column("Lote", nameof(ArticleMovementRow.Lot), width: 130);
        Column("Cor", nameof(ArticleMovementRow.Color), width: 110);
        Column("Qtd. documento", nameof(ArticleMovementRow.OriginalQuantity), true, width: 145);
        Column("Un. documento", nameof(ArticleMovementRow.OriginalUnit), width: 135);
        Column("Pacotes", nameof(ArticleMovementRow.PackageCount), true, width: 130);
        Column("Factor registado", nameof(ArticleMovementRow.OriginalFactor), true, width: 145);
        Column("Qtd. base registada", nameof(ArticleMovementRow.BaseQuantity), true, width: 165);
        Column("Preço registado", nameof(ArticleMovementRow.RecordedUnitPrice), true, width: 145);
        Column("Total registado", nameof(ArticleMovementRow.RecordedLineTotal), true, width: 150);
        Column("Moeda", nameof(ArticleMovementRow.CurrencyCode), width: 90);
        Column("Observação", nameof(ArticleMovementRow.Explanation), width: 330);
        Style rowStyle = new(typeof(DataGridRow));
        // Each row shows its Explanation as a tooltip.
        rowStyle.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding(nameof(ArticleMovementRow.Explanation))));
        _grid.RowStyle = rowStyle;
        // Each group is drawn as an Expander, open by default, whose header is the group's key,
        // such as a month as yyyy-MM when grouping by month.
        ControlTemplate groupTemplate = new(typeof(GroupItem));
        FrameworkElementFactory expander = new(typeof(Expander));
        expander.SetValue(Expander.IsExpandedProperty, true);
        expander.SetBinding(HeaderedContentControl.HeaderProperty, new System.Windows.Data.Binding("Name"));
        expander.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        groupTemplate.VisualTree = expander;
        Style groupStyle = new(typeof(GroupItem));
        groupStyle.Setters.Add(new Setter(Control.TemplateProperty, groupTemplate));
        _grid.GroupStyle.Add(new GroupStyle { ContainerStyle = groupStyle });
        Grid.SetRow(_grid, 1);
        workArea.Children.Add(_grid);
        _grid.SelectionChanged += (_, _) => UpdateActions();
        // Opens a document only when the double-click landed inside a row; clicks on headers or
        // scrollbars have no DataGridRow ancestor.
        _grid.MouseDoubleClick += (_, e) => { if (Ancestor<DataGridRow>(e.OriginalSource as DependencyObject) is not null) OpenSelected(); };
        // Enter is marked handled so the grid's own Enter handling does not run; it opens the
        // selected document instead.
        _grid.PreviewKeyDown += (_, e) => { if (e.Key != Key.Enter) return; e.Handled = true; OpenSelected(); };

        _group.SelectionChanged += (_, _) => ApplyGrouping();
        StackPanel footer = new() { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(footer, 2);
        workArea.Children.Add(footer);
        WrapPanel pager = new() { HorizontalAlignment = HorizontalAlignment.Right };
        // Moves back only from a page above 0. Next relies on UpdateActions to disable it past the
        // last page.
        _previous = Button("◀ Anterior", async () => { var current = _result; if (current is not null && current.Page > 0) await QueryAsync(current.Page - 1); });
        _next = Button("Seguinte ▶", async () => { var current = _result; if (current is not null) await QueryAsync(current.Page + 1); });
        _range = OperationsUi.Text(string.Empty, 12);
        _range.Margin = new Thickness(0, 0, 14, 0);
        pager.Children.Add(_range); pager.Children.Add(_previous); pager.Children.Add(_next);
        footer.Children.Add(pager);
        _status = OperationsUi.Text("Seleccione os filtros e pesquise os movimentos.", 12);
        _status.Margin = new Thickness(0, 5, 0, 0);
        footer.Children.Add(_status);

        // From here on, every change to any filter input goes through FilterChanged.
        foreach (var combo in new[] { _warehouse, _type, _unit })
            combo.SelectionChanged += (_, _) => FilterChanged();
        foreach (var textBox in new[] { _search, _lot, _color })
        {
            textBox.TextChanged += (_, _) => FilterChanged();
            textBox.KeyDown += SearchKey;
        }
        foreach (var picker in new[] { _from, _to })
        {
            picker.SelectedDateChanged += (_, _) => FilterChanged();
            // Typed text in the picker's box counts as a change even before it becomes a valid
            // SelectedDate.
            picker.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => FilterChanged()));
            picker.DateValidationError += (_, e) =>
            {
                // Invalid typed dates do not throw here; ReadDate reports them when the next query
                // reads the filter.
                e.ThrowException = false;
                FilterChanged();
            };
        }
        _voided.Checked += (_, _) => FilterChanged();
        _voided.Unchecked += (_, _) => FilterChanged();
        // Loaded can fire more than once, so the first load runs only if nothing has loaded yet
        // and no query is running.
        Loaded += async (_, _) => { if (!_loaded && !_busy) await LoadAsync(); };
        // Sets the initial button states: nothing selected, no result, so Open, Previous and Next
        // start disabled.
        UpdateActions();
    }

    private Button Button(string text, Action action, bool primary = false)
    {
        // Wraps OperationsUi.Button with the shared style, spacing and an automation name equal to
        // its caption.
        Button button = OperationsUi.Button(this, text, action, primary);
        button.Style = (Style)FindResource("DocumentButton");
        button.Margin = new Thickness(0, 0, 8, 6);
        AutomationProperties.SetName(button, text);
        return button;
    }
    private TextBox Input(string name, int length)
    {
        // MaxLength caps what can be typed, for example 100 characters for lot and colour.
        TextBox input = new()
        {
            Style = (Style)FindResource("DocumentInput"),
            MaxLength = length
        };
        AutomationProperties.SetName(input, name);
        return input;
    }
    private ComboBox Combo(string name)
    {
        // Defaults for combos that list ArticleMovementOption items: the Name is shown and the Id
        // is the value.
        ComboBox combo = new()
        {
            Style = (Style)FindResource("DocumentCombo"),
            DisplayMemberPath = nameof(ArticleMovementOption.Name),
            SelectedValuePath = nameof(ArticleMovementOption.Id)
        };
        AutomationProperties.SetName(combo, name);
        return combo;
    }
    private DatePicker Date(string name)
    {
        // Copies the control's Language so the picker formats dates the same way.
        DatePicker picker = new()
        {
            Style = (Style)FindResource("DocumentDate"),
            Language = Language
        };
        AutomationProperties.SetName(picker, name);
        return picker;
    }
    /// <summary>
    /// Adds a caption-and-value card to the panel and returns the value text, which QueryAsync
    /// overwrites. It shows "—" until then.
    /// </summary>
    private static TextBlock Metric(Panel parent, string caption)
    {
        TextBlock value = OperationsUi.Text("—", 21);
        value.FontWeight = FontWeights.SemiBold;
        value.TextAlignment = TextAlignment.Right;
        value.HorizontalAlignment = HorizontalAlignment.Stretch;
        Border box = OperationsUi.Card(new StackPanel { Children = { OperationsUi.Text(caption, 12, OperationsUi.Brush("#526C82")), value } });
        box.Width = 186;
        box.Margin = new Thickness(0, 0, 10, 8);
        box.Padding = new Thickness(13, 9, 13, 9);
        parent.Children.Add(box);
        return value;
    }
    private void Column(string title, string path, bool numeric = false, double width = 130, string? format = null)
    {
        // Numeric columns default to "0.##########": up to ten decimals with trailing zeros
        // dropped, so 12.50 shows as 12.5 in the culture's separator.
        OperationsUi.Column(_grid, title, path, numeric, true, width, format ?? (numeric ? "0.##########" : null));
        if (_grid.Columns[^1] is DataGridTextColumn textColumn && textColumn.Binding is System.Windows.Data.Binding binding)
            binding.TargetNullValue = "—";
    }
    /// <summary>
    /// Walks up the visual tree from the source and returns the first element of type T, or null
    /// when it reaches the root without finding one.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T target) return target;
            source = VisualTreeHelper.GetParent(source);
        }
        return null;
    }
    public Task LoadAsync() => QueryAsync(0);
    /// <summary>
    /// If the view is on page 3 and the filters are unchanged, it reloads page 3; after any filter
    /// edit it goes back to page 0.
    /// </summary>
    public Task RefreshAsync() => QueryAsync(_filterDirty ? 0 : _result?.Page ?? 0);
    public Task RequestRefreshAsync() => RefreshAsync();
    public bool ConfirmClose() => true;

    private async Task QueryAsync(int page)
    {
        if (_disposed) return;
        // Cancels any earlier query, takes a new revision and links the new token to the view's
        // lifetime, so both supersession and Dispose stop it.
        _request?.Cancel();
        int revision = ++_revision;
        CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _request = request;
        _busy = true;
        UpdateActions();
        _status.Text = "A consultar os movimentos e os saldos…";
        try
        {
            // The catalog is fetched on every query, so the combos follow the current warehouses,
            // document types and units.
            ArticleMovementCatalog catalog = await _reader.GetArticleMovementCatalogAsync(ArticleId, request.Token);
            // After each await, a stale or cancelled query returns without touching the screen.
            if (!Current(revision, request)) return;
            // A missing or different article becomes a rule exception, whose message the catch
            // shows as it is.
            if (catalog.Article is null || catalog.Article.Id != ArticleId)
                throw new ArticleMovementRuleException("O artigo não está disponível nesta empresa.");
            // Filling the combos must come before ReadFilter so the filter reads the refreshed
            // selections. ReadFilter may throw a rule exception for bad dates or units, which ends
            // up in the status line.
            PopulateCatalog(catalog);
            ArticleMovementFilter filter = ReadFilter(page);
            ArticleMovementsResult result = await _reader.GetArticleMovementsAsync(ArticleId, filter, request.Token);
            if (!Current(revision, request)) return;
            if (result.Article is null || result.Article.Id != ArticleId)
                throw new ArticleMovementRuleException("A consulta não devolveu o artigo desta empresa.");
            _result = result;
            _loaded = true;
            _filterDirty = false;
            _identity.Text = "Extracto do artigo · " + result.Article.Code;
            _subtitle.Text = result.Article.Name;
            // Rows go into a new ListCollectionView each time, and ApplyGrouping then puts back
            // the chosen grouping on it.
            _grid.ItemsSource = new System.Windows.Data.ListCollectionView(result.Rows.ToList());
            ApplyGrouping();
            _unitLabel.Text = "Unidade dos saldos e movimentos: " + Label(result.Unit)
                + (result.UnitFactor is { } factor ? " · factor absoluto " + Number(factor) : string.Empty);
            _opening.Text = Number(result.OpeningBalance);
            _entries.Text = Number(result.Entries);
            _exits.Text = Number(result.Exits);
            _closing.Text = Number(result.ClosingBalance);
            _current.Text = Number(result.CurrentStock);
            _scope.Text = result.ScopeExplanation;
            // Warnings from the catalog and the result are merged, blanks are removed and exact
            // duplicates are kept once, one per line.
            _warnings.Text = string.Join("\n",
                catalog.Warnings.Concat(result.Warnings).Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.Ordinal));
            // Page range with a page size of at least 1. For example, page 2 with size 100 and 37
            // rows gives 201–237. An empty page shows 0–0. The long math avoids int overflow.
            int pageSize = Math.Max(1, result.PageSize);
            long first = result.Rows.Count == 0 ? 0 : ((long)result.Page * pageSize) + 1;
            long last = result.Rows.Count == 0 ? 0 : first + result.Rows.Count - 1;
            _range.Text = $"{first:N0}–{last:N0} de {result.TotalRows:N0} movimentos · página {result.Page + 1:N0}";
            _status.Text = $"{result.Filter.From:dd/MM/yyyy} a {result.Filter.To:dd/MM/yyyy} · {result.Rows.Count:N0} linhas nesta página · leitura {result.CapturedAt:dd/MM/yyyy HH:mm}" +
                (result.Rows.Count == 0 ? " · Não existem movimentos para os filtros seleccionados." : " · Valores monetários registados por linha, na moeda indicada.");
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested || _disposed) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Errors are shown only for the current query. Rule exceptions show their own message;
            // otherwise the text depends on whether any earlier result is still on screen.
            if (Current(revision, request))
                _status.Text = exception is ArticleMovementRuleException ? exception.Message
                    : _result is null ? "Não foi possível consultar o extracto. Confirme a ligação e os acessos e volte a pesquisar."
                    : "Não foi possível actualizar. Os movimentos e os saldos apresentados pertencem à consulta anterior.";
        }
        finally
        {
            // Only the owning query clears _request and _busy, so a superseded query does not
            // unlock the buttons while a newer one runs. Its own token source is always disposed.
            if (ReferenceEquals(_request, request))
            {
                _request = null;
                _busy = false;
                if (!_disposed) UpdateActions();
            }
            request.Dispose();
        }
    }

    /// <summary>
    /// A query is current only if the view is alive, its token is not cancelled and no later query,
    /// filter change or Dispose has raised the revision.
    /// </summary>
    private bool Current(int revision, CancellationTokenSource request)
        => !_disposed && !request.IsCancellationRequested && revision == _revision;

    private void PopulateCatalog(ArticleMovementCatalog catalog)
    {
        // Current selections are remembered before the lists are replaced so they survive the
        // refill; the unit defaults to RecordedBase.
        int warehouse = (_warehouse.SelectedItem as ArticleMovementOption)?.Id ?? 0;
        int documentType = (_type.SelectedItem as ArticleMovementOption)?.Id ?? 0;
        ArticleMovementUnit unit = (_unit.SelectedItem as ArticleMovementUnitOption)?.Kind ?? ArticleMovementUnit.RecordedBase;
        // Without this flag, the SelectionChanged handlers would call FilterChanged, which cancels
        // the very query doing the refill and marks the filters dirty.
        _populating = true;
        try
        {
            Populate(_warehouse, catalog.Warehouses, warehouse, "Todos os armazéns");
            Populate(_type, catalog.DocumentTypes, documentType, "Todos os tipos");
            _unit.ItemsSource = catalog.Units;
            // If the chosen unit kind is no longer in the catalog, the selection becomes null and
            // ReadFilter then rejects the query.
            _unit.SelectedItem = catalog.Units.FirstOrDefault(row => row.Kind == unit);
            _identity.Text = "Extracto do artigo · " + catalog.Article.Code;
            _subtitle.Text = catalog.Article.Name;
        }
        finally { _populating = false; }
    }

    private static void Populate(ComboBox combo, IReadOnlyList<ArticleMovementOption> options, int selected, string all)
    {
        // Id 0 is the "all" entry, so catalog entries with Id 0 are dropped to avoid listing it
        // twice.
        var values = new List<ArticleMovementOption> { new(0, all) };
        values.AddRange(options.Where(row => row.Id != 0));
        // A selected id no longer in the catalog is kept as a "Referência anterior" entry, for
        // example "Referência anterior · 17", so the active filter does not change silently. This
        // also makes the First call below always find a match.
        if (selected != 0 && values.All(row => row.Id != selected))
            values.Add(new(selected, "Referência anterior · " + selected.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        combo.ItemsSource = values;
        combo.SelectedItem = values.First(row => row.Id == selected);
    }

    private ArticleMovementFilter ReadFilter(int page)
    {
        DateOnly from = ReadDate(_from, "inicial");
        DateOnly to = ReadDate(_to, "final");
        if (from > to) throw new ArticleMovementRuleException("A data inicial não pode ser posterior à data final.");
        // The unit must be selected and available; an unavailable or missing unit stops the query
        // with a message.
        if (_unit.SelectedItem is not ArticleMovementUnitOption choice || !choice.IsAvailable)
            throw new ArticleMovementRuleException("Escolha uma unidade configurada para o extracto deste artigo.");
        return new()
        {
            From = from,
            To = to,
            WarehouseId = (_warehouse.SelectedItem as ArticleMovementOption)?.Id is > 0 and var id ? id : null,
            DocumentTypeId = (_type.SelectedItem as ArticleMovementOption)?.Id is > 0 and var typeId ? typeId : null,
            Lot = _lot.Text.Trim(),
            Color = _color.Text.Trim(),
            Search = _search.Text.Trim(),
            IncludeVoided = _voided.IsChecked == true,
            Unit = choice.Kind,
            Page = Math.Max(0, page),
            PageSize = 100
        };
    }

    private static DateOnly ReadDate(DatePicker picker, string label)
    {
        // Reads the raw text from the template's text box, because typed text can be newer than
        // SelectedDate. It falls back to picker.Text when no template part is found.
        TextBox? text = picker.Template?.FindName("PART_TextBox", picker) as System.Windows.Controls.Primitives.DatePickerTextBox;
        string value = (text?.Text ?? picker.Text)?.Trim() ?? string.Empty;
        // Empty text or text that does not match day/month/year (with or without leading zeros) or
        // ISO year-month-day, in OperationsUi.Culture, stops the query with a message naming the
        // start or end date.
        if (string.IsNullOrWhiteSpace(value)
            || !DateTime.TryParseExact(value, new[] { "d/M/yyyy", "dd/MM/yyyy", "yyyy-MM-dd" }, OperationsUi.Culture, System.Globalization.DateTimeStyles.None, out DateTime parsed))
            throw new ArticleMovementRuleException("Indique uma data " + label + " válida no formato dia/mês/ano.");
        return DateOnly.FromDateTime(parsed);
    }

    private void FilterChanged()
    {
        // Changes made by code while refilling or resetting are ignored.
        if (_disposed || _populating) return;
        _filterDirty = true;
        // Raising the revision makes the query in flight stale, and cancelling stops it, so old
        // results never show up under new filters.
        ++_revision;
        _request?.Cancel();
        _status.Text = "Filtros alterados. Clique em Pesquisar para actualizar o extracto e os saldos.";
        UpdateActions();
    }

    /// <summary>
    /// Enter in any filter text box runs a new search from page 0; async void because it is an
    /// event handler.
    /// </summary>
    private async void SearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await QueryAsync(0);
    }

    private async Task ResetAsync()
    {
        if (_disposed) return;
        // Defaults are restored with _populating set, so each assignment does not cancel and mark
        // the filters dirty one by one.
        _populating = true;
        try
        {
            _from.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _to.SelectedDate = DateTime.Today;
            _warehouse.SelectedIndex = _type.SelectedIndex = 0;
            // Picks RecordedBase from the current unit list, or clears the selection if that kind
            // is not there.
            _unit.SelectedItem = _unit.Items.OfType<ArticleMovementUnitOption>().FirstOrDefault(row => row.Kind == ArticleMovementUnit.RecordedBase);
            _lot.Clear(); _color.Clear(); _search.Clear(); _voided.IsChecked = false;
        }
        finally { _populating = false; }
        // Set by hand because the assignments above were kept from calling FilterChanged.
        _filterDirty = true;
        await QueryAsync(0);
    }

    private void ApplyGrouping()
    {
        // Does nothing before the first result has set a ListCollectionView.
        if (_grid.ItemsSource is not System.Windows.Data.ListCollectionView view) return;
        // Deferring refresh makes clearing and re-adding the group description cost one refresh
        // instead of two.
        using (view.DeferRefresh())
        {
            view.GroupDescriptions.Clear();
            // Maps the combo index to a row property; index 3 groups OccurredAt through
            // MonthConverter, and index 0 leaves the rows ungrouped.
            string? property = _group.SelectedIndex switch
            {
                1 => nameof(ArticleMovementRow.Warehouse),
                2 => nameof(ArticleMovementRow.DocumentType),
                3 => nameof(ArticleMovementRow.OccurredAt),
                4 => nameof(ArticleMovementRow.State),
                _ => null
            };
            if (property is not null)
                view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(property, _group.SelectedIndex == 3 ? new MonthConverter() : null));
        }
    }

    /// <summary>
    /// Turns a DateTime into an invariant yyyy-MM key, so all movements of one month share a group;
    /// values that are not a DateTime go to "Sem data". Converting back is not supported.
    /// </summary>
    private sealed class MonthConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is DateTime date ? date.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) : "Sem data";
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    private void UpdateActions()
    {
        // Returns early while any of the three buttons has not been created yet.
        if (_open is null || _previous is null || _next is null) return;
        // Opening needs a selected row whose document Id is positive; it does not wait for a
        // running query.
        _open.IsEnabled = !_disposed && _grid.SelectedItem is ArticleMovementRow row && row.Document.Id > 0;
        _previous.IsEnabled = !_disposed && !_busy && !_filterDirty && (_result?.Page ?? 0) > 0;
        // Next is enabled only while rows remain. For example, page 1, size 100, total 250:
        // (1+1)×100 = 200 < 250, so enabled. On page 2, 300 < 250 is false, so disabled.
        _next.IsEnabled = !_disposed && !_busy && !_filterDirty && _result is { } result && ((long)result.Page + 1) * Math.Max(1, result.PageSize) < result.TotalRows;
    }

    private void OpenSelected()
    {
        // Nothing happens when disposed, with no selection or with a document Id of zero or below.
        if (_disposed || (_grid.SelectedItem as ArticleMovementRow)?.Document is not { Id: > 0 } document) return;
        OpenDocumentRequested?.Invoke(document);
    }

    private static string Label(string text) => string.IsNullOrWhiteSpace(text) ? "não identificada" : text;
    /// <summary>
    /// Up to ten decimals with trailing zeros dropped; null shows "—".
    /// </summary>
    private static string Number(decimal? value) => value?.ToString("0.##########", OperationsUi.Culture) ?? "—";

    /// <summary>
    /// Same as Dispose.
    /// </summary>
    public void Release() => Dispose();

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Raising the revision and cancelling make any running query stale; its finally still
        // disposes its own linked token source.
        ++_revision;
        _request?.Cancel();
        _lifetime.Cancel();
        _lifetime.Dispose();
        // Dropping the handlers releases the subscribers' references, so nothing more is raised.
        OpenDocumentRequested = null;
        ArticleRequested = null;
        // Disables every action button, since each check requires the view not to be disposed.
        UpdateActions();
    }
}
