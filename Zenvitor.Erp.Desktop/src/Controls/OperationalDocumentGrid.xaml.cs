/*
 * Shows a DataView of documents in a DataGrid with text search, type and state filters, a date
 * range, grouping and sorting. When Source is set or its rows change, RebuildSource projects the
 * data through OperationalDocumentData, refills the filter, group and sort combo boxes while
 * keeping earlier selections, then calls Apply. Apply filters the projection, builds a collection
 * view with group and sort descriptions, and updates the count, currency totals and date notice.
 * The _updating flag keeps selection changes made in code from calling Apply until a batch of
 * changes is complete. A click inside a row or the Enter key raises OpenRequested when a row is
 * selected.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Zenvitor.Erp.Desktop.Controls;

public partial class OperationalDocumentGrid : UserControl
{
    /// <summary>
    /// Changing Source drops the old ListChanged handler, subscribes to the new view only while
    /// loaded, and rebuilds everything.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(DataView), typeof(OperationalDocumentGrid),
        new PropertyMetadata(null, SourceChanged));
    public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register(
        nameof(Heading), typeof(string), typeof(OperationalDocumentGrid), new PropertyMetadata("Documentos"));
    /// <summary>
    /// Binds two-way by default; OpenRow and OpenKey only raise OpenRequested while it is non-null.
    /// </summary>
    public static readonly DependencyProperty SelectedRowProperty = DependencyProperty.Register(
        nameof(SelectedRow), typeof(DataRowView), typeof(OperationalDocumentGrid),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// pt-AO culture used to turn cell values into filter text, to format dates and numbers, and to
    /// read column headers as text.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-AO");
    /// <summary>
    /// The view whose ListChanged currently calls SourceRowsChanged, kept apart from Source so the
    /// handler can still be removed from the old view after Source has changed.
    /// </summary>
    private DataView? _subscribedSource;
    /// <summary>
    /// Projection of Source that every filter pass starts from; replaced on each rebuild.
    /// </summary>
    private DataTable _projection = new();
    /// <summary>
    /// False until InitializeComponent returns, so RebuildSource and Apply ignore calls made before
    /// the named controls exist.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while code sets several controls at once; Apply returns early so the view is rebuilt
    /// once, at the end.
    /// </summary>
    private bool _updating;
    private ICollectionView? _view;

    /// <summary>
    /// Building in the constructor fills the combo boxes even when Source is still null; Loaded
    /// subscribes again because Unloaded removes the subscription, and rebuilds to pick up changes
    /// made while unloaded.
    /// </summary>
    public OperationalDocumentGrid()
    {
        InitializeComponent();
        _ready = true;
        Loaded += (_, _) =>
        {
            Subscribe();
            RebuildSource();
        };
        Unloaded += (_, _) => Unsubscribe();
        RebuildSource();
    }

    public DataView? Source { get => (DataView?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public string Heading { get => (string)GetValue(HeadingProperty); set => SetValue(HeadingProperty, value); }
    public DataRowView? SelectedRow { get => (DataRowView?)GetValue(SelectedRowProperty); set => SetValue(SelectedRowProperty, value); }
    public event EventHandler? OpenRequested;
    public DataGrid Grid => DocumentRows;
    public ICollectionView? DocumentView => _view;
    public int DisplayedCount { get; private set; }

    /// <summary>
    /// Runs the same reset as the reset button, with an empty event argument.
    /// </summary>
    public void ResetWorkspaceFilters() => ResetClick(this, new RoutedEventArgs());

    private static void SourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var grid = (OperationalDocumentGrid)sender;
        grid.Unsubscribe();
        if (grid.IsLoaded) grid.Subscribe();
        if (grid._ready) grid.RebuildSource();
    }

    private void Subscribe()
    {
        // Returning when already attached to this view keeps the handler from being added twice,
        // which would rebuild twice per change.
        if (ReferenceEquals(_subscribedSource, Source)) return;
        Unsubscribe();
        _subscribedSource = Source;
        if (_subscribedSource is not null)
            _subscribedSource.ListChanged += SourceRowsChanged;
    }

    private void Unsubscribe()
    {
        if (_subscribedSource is not null)
            _subscribedSource.ListChanged -= SourceRowsChanged;
        _subscribedSource = null;
    }

    private void SourceRowsChanged(object? sender, ListChangedEventArgs e)
    {
        // ListChanged can arrive off the UI thread; the rebuild is queued on the dispatcher and
        // skipped if Source has since been replaced by another view.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(sender, Source)) RebuildSource();
            });
            return;
        }
        RebuildSource();
    }

    private void RebuildSource()
    {
        if (!_ready) return;
        // Selections are read before the combo boxes get new item lists, then matched again by
        // Value so a choice survives the new list.
        var previousType = (TypeFilter.SelectedItem as Choice)?.Value;
        var previousState = (StateFilter.SelectedItem as Choice)?.Value;
        var previousGroup = (GroupBy.SelectedItem as Choice)?.Value;
        var previousSort = (SortBy.SelectedItem as Choice)?.Value;
        var previousDirection = SortDirection.SelectedIndex;
        _updating = true;
        try
        {
            _projection = OperationalDocumentData.Project(Source);
            FillFilter(TypeFilter, "Tipo", previousType, "Todos os tipos");
            FillFilter(StateFilter, "Estado", previousState, "Todos os estados");
            var hasDate = OperationalDocumentData.Column(_projection, "Data") is not null;
            // Without a Data column the date pickers are disabled, and Apply then passes no dates
            // to the filter.
            FromDate.IsEnabled = ThroughDate.IsEnabled = hasDate;
            // Offers no grouping, then each of Tipo, Estado and Moeda under the column name Column
            // resolves, then a month key when a date column exists.
            var groups = new List<Choice> { new(null, "Sem agrupamento") };
            foreach (var name in new[] { "Tipo", "Estado", "Moeda" })
            {
                var actual = OperationalDocumentData.Column(_projection, name);
                if (actual is not null) groups.Add(new Choice(actual, name));
            }
            if (hasDate) groups.Add(new Choice(OperationalDocumentData.MonthKey, "Mês do documento"));
            GroupBy.ItemsSource = groups;
            GroupBy.SelectedItem = groups.FirstOrDefault(item => item.Value == previousGroup) ?? groups[0];
            var sort = new List<Choice>();
            foreach (var name in new[] { "Data", "Número", "Numero", "Total", "Tipo", "Estado", "Moeda", "Entidade", "NIF", "ID" })
            {
                var actual = OperationalDocumentData.Column(_projection, name);
                // If two names resolve to the same column, only the first is offered.
                if (actual is not null && !sort.Any(item => item.Value == actual)) sort.Add(new Choice(actual, name));
            }
            SortBy.ItemsSource = sort;
            // Falls back to the first available sort column, Data when present; null when no
            // listed column exists.
            SortBy.SelectedItem = sort.FirstOrDefault(item => item.Value == previousSort) ?? sort.FirstOrDefault();
            // Index 0 is ascending and 1 descending; anything else, such as -1 on the first build,
            // becomes descending.
            SortDirection.SelectedIndex = previousDirection is 0 or 1 ? previousDirection : 1;
        }
        finally { _updating = false; }
        Apply();
    }

    private void FillFilter(ComboBox combo, string name, string? selected, string all)
    {
        var values = new List<Choice> { new(null, all) };
        var column = OperationalDocumentData.Column(_projection, name);
        if (column is not null)
        {
            // Null values become empty text, labelled "Sem valor registado"; duplicates are
            // removed by exact text, then ordered ignoring case.
            values.AddRange(_projection.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[column], Culture) ?? "")
                .Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.CurrentCultureIgnoreCase)
                .Select(item => new Choice(item, item.Length == 0 ? "Sem valor registado" : item)));
        }
        // A previous choice that no longer occurs is kept as "X (sem registos)" and stays
        // selected, so a refresh does not silently clear the filter.
        if (selected is not null && !values.Any(choice => choice.Value == selected))
            values.Add(new Choice(selected, selected + " (sem registos)"));
        combo.ItemsSource = values;
        combo.SelectedItem = values.FirstOrDefault(choice => choice.Value == selected) ?? values[0];
        // With the column missing only the "all" entry remains and the box is disabled.
        combo.IsEnabled = column is not null;
    }

    private void Apply()
    {
        if (!_ready || _updating) return;
        var text = SearchBox.Text;
        var type = (TypeFilter.SelectedItem as Choice)?.Value;
        var state = (StateFilter.SelectedItem as Choice)?.Value;
        var filter = new OperationalDocumentFilter(text, type, state,
            FromDate.IsEnabled ? FromDate.SelectedDate : null,
            ThroughDate.IsEnabled ? ThroughDate.SelectedDate : null);
        var filtered = OperationalDocumentData.Filter(_projection, filter);
        DisplayedCount = filtered.Rows.Count;
        _view = CollectionViewSource.GetDefaultView(filtered.DefaultView);
        var sort = (SortBy.SelectedItem as Choice)?.Value;
        var group = (GroupBy.SelectedItem as Choice)?.Value;
        var direction = SortDirection.SelectedIndex == 0 ? ListSortDirection.Ascending : ListSortDirection.Descending;
        DocumentRows.ItemsSource = _view;
        // DeferRefresh makes the view sort and group once when the block ends instead of after
        // each description.
        using (_view.DeferRefresh())
        {
            if (group is not null)
            {
                _view.GroupDescriptions.Add(new PropertyGroupDescription(group));
                // Sorting by the group key first keeps each group's rows together; the chosen sort
                // then orders rows within groups.
                _view.SortDescriptions.Add(new SortDescription(group, ListSortDirection.Ascending));
            }
            if (sort is not null)
            {
                // The view sorts on the key SortKey returns for the column, while the header
                // arrows below compare against the chosen column name.
                var key = OperationalDocumentData.SortKey(filtered, sort);
                // When sorting by the grouping column, the ascending group sort is removed so the
                // chosen direction applies.
                if (key == group) _view.SortDescriptions.Clear();
                _view.SortDescriptions.Add(new SortDescription(key, direction));
            }
        }
        foreach (var column in DocumentRows.Columns)
            column.SortDirection = sort == Convert.ToString(column.Header, Culture)
                ? direction : (ListSortDirection?)null;
        CountSummary.Text = $"Mostrados {DisplayedCount:N0} de {_projection.Rows.Count:N0} documentos carregados";
        CurrencySummary.Text = OperationalDocumentData.Totals(filtered);
        // The notice is cleared on each pass unless the start date is after the end date;
        // filtering still runs either way.
        FilterNotice.Text = filter.From is DateTime from && filter.Through is DateTime through && from.Date > through.Date
            ? "A data inicial deve ser anterior ou igual à data final." : "";
    }

    private void FilterChanged(object sender, RoutedEventArgs e) => Apply();
    private void InvalidDate(object sender, DatePickerDateValidationErrorEventArgs e)
    {
        // Suppresses the DatePicker exception and shows a message instead.
        e.ThrowException = false;
        FilterNotice.Text = "Indique uma data válida no formato dia/mês/ano.";
    }

    private void ResetClick(object sender, RoutedEventArgs e)
    {
        // Resets every control under _updating so Apply runs once: no grouping, first sort column,
        // descending.
        _updating = true;
        try
        {
            SearchBox.Clear(); TypeFilter.SelectedIndex = StateFilter.SelectedIndex = 0;
            FromDate.SelectedDate = ThroughDate.SelectedDate = null; FromDate.Text = ThroughDate.Text = "";
            GroupBy.SelectedIndex = 0; SortBy.SelectedIndex = 0; SortDirection.SelectedIndex = 1;
        }
        finally { _updating = false; }
        Apply();
    }

    private void HeaderSort(object sender, DataGridSortingEventArgs e)
    {
        // Replaces the DataGrid's own sorting; headers that are not sort choices do nothing.
        // Clicking the current column while ascending gives descending; every other click gives
        // ascending.
        e.Handled = true;
        var name = Convert.ToString(e.Column.Header, Culture);
        if ((SortBy.ItemsSource as IEnumerable<Choice>)?.FirstOrDefault(item => item.Value == name) is not { } choice) return;
        _updating = true;
        try
        {
            SortDirection.SelectedIndex = Equals(SortBy.SelectedItem, choice) && SortDirection.SelectedIndex == 0 ? 1 : 0;
            SortBy.SelectedItem = choice;
        }
        finally { _updating = false; }
        Apply();
    }

    private void GenerateColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Internal columns are hidden; the Data column is rebound to the date key and keeps no
        // numeric formatting.
        if (OperationalDocumentData.IsInternal(e.PropertyName)) { e.Cancel = true; return; }
        if (e.PropertyName.Equals("Data", StringComparison.OrdinalIgnoreCase) && e.Column is DataGridTextColumn date)
        {
            // The column shows OperationalDocumentData.DateKey instead of the raw value, and a null
            // shows a dash.
            date.Binding = new Binding(OperationalDocumentData.DateKey) { StringFormat = "dd/MM/yyyy", ConverterCulture = Culture, TargetNullValue = "—" };
            date.MinWidth = 115;
            return;
        }
        OperationalGridFormatting.ApplyNumeric(DocumentRows, e);
        if (e.PropertyName is "Número" or "Numero" && e.Column is DataGridTextColumn numberColumn)
        {
            numberColumn.Binding = new Binding(e.PropertyName) { ConverterCulture = Culture };
            // The new styles are based on the existing ones, so their setters are kept and only
            // alignment is added.
            var element = new Style(typeof(TextBlock), numberColumn.ElementStyle);
            element.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            element.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            numberColumn.ElementStyle = element;
            // The header base style falls back from the column, to the grid, to the implicit
            // header style in resources.
            var header = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), numberColumn.HeaderStyle
                ?? DocumentRows.ColumnHeaderStyle ?? DocumentRows.TryFindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)) as Style);
            header.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            numberColumn.HeaderStyle = header;
        }
        if (e.PropertyName is "Entidade" or "NIF") e.Column.MinWidth = 155;
    }

    private void OpenRow(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow) source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        if (source is DataGridRow && SelectedRow is not null) OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SelectedRow is not null)
        {
            OpenRequested?.Invoke(this, EventArgs.Empty);
            // Marked handled so the DataGrid does not also act on Enter by moving to the next row.
            e.Handled = true;
        }
    }

    /// <summary>
    /// A null Value means no filter, no grouping or no sort; Label is the text shown.
    /// </summary>
    private sealed record Choice(string? Value, string Label);
}
