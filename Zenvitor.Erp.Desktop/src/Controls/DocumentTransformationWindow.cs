/*
 * Loads the chosen source documents, lists their lines in an editable grid, and sends one request
 * that turns them into draft documents of a chosen target type. LoadAsync runs once the window has
 * loaded. It fills the source list, the line table and the combo boxes. Preview recounts included
 * and excluded lines whenever a table cell changes. TransformAsync rechecks the target, builds the
 * request from the table and the options, and on a saved result stores the draft ids and sets a
 * true dialog result. The _busy and _disposed flags and one lifetime token are shared by these
 * steps, so work does not overlap and controls are not touched after the window closes.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Zenvitor.Erp.Application.Operations;
using WButton = System.Windows.Controls.Button;
using WTextBox = System.Windows.Controls.TextBox;
using WOrientation = System.Windows.Controls.Orientation;
using WHorizontalAlignment = System.Windows.HorizontalAlignment;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>Guided explicit transformation of one or more commercial documents.</summary>
public sealed class DocumentTransformationWindow : Window
{
    private readonly IDocumentOperationsService _service;
    private readonly IReadOnlyList<DocumentKey> _sourceKeys;
    /// <summary>
    /// Cancelled and disposed in the Closed handler, so every pending service call made with its
    /// token is abandoned when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DataTable _lines;
    /// <summary>
    /// Filled in the same order as _sourceKeys during loading; one request source is later built
    /// from each entry.
    /// </summary>
    private readonly List<CommercialDocument> _sources = [];
    private readonly ComboBox _target, _warehouse, _project;
    private readonly DatePicker _date, _due;
    private readonly CheckBox _separate, _salespeople, _projects, _currentPrices, _remaining, _exclude;
    private readonly TextBlock _status, _preview;
    private readonly WButton _confirm;
    private readonly DataGrid _sourceGrid;
    /// <summary>
    /// Created once per window, so every confirm attempt from the same window sends the same
    /// OperationId.
    /// </summary>
    private readonly Guid _operation = Guid.NewGuid();
    /// <summary>
    /// _busy is true while loading or transforming; _disposed becomes true once the window has
    /// closed, after which no control is updated.
    /// </summary>
    private bool _busy, _disposed;
    private int? _entityId;
    /// <summary>
    /// Empty until a transformation returns a saved status; it then holds the ids reported by the
    /// service.
    /// </summary>
    public IReadOnlyList<long> CreatedDraftIds { get; private set; } = [];

    public DocumentTransformationWindow(Window owner, IDocumentOperationsService service, IReadOnlyList<DocumentKey> sources)
    {
        _service = service;
        _sourceKeys = sources;
        DocumentPrintWindows.Prepare(this, owner, "Transformar documentos", 1100, 720);
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var intro = OperationsUi.Text("Cria rascunhos do tipo de destino a partir das origens; as origens não são alteradas.", 13);
        intro.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = WOrientation.Horizontal };
        var cancel = OperationsUi.Button(this, "Cancelar", Close);
        cancel.IsCancel = true;
        // Stays disabled until loading finds at least one target and the service allows draft
        // editing.
        _confirm = OperationsUi.Button(this, "Criar rascunhos", async () => await TransformAsync(), true);
        _confirm.IsEnabled = false;
        buttons.Children.Add(cancel);
        buttons.Children.Add(_confirm);
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        _status = OperationsUi.Text("A carregar as origens…", 13);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var options = new StackPanel { Width = 320, Margin = new Thickness(0, 0, 14, 0) };
        _target = Combo(); _warehouse = Combo(); _project = Combo();
        _date = new DatePicker { SelectedDate = DateTime.Today, Height = 34 };
        _due = new DatePicker { Height = 34 };
        options.Children.Add(OperationsUi.Field("Tipo de destino *", _target, 300));
        options.Children.Add(OperationsUi.Field("Data *", _date, 300));
        options.Children.Add(OperationsUi.Field("Vencimento", _due, 300));
        options.Children.Add(OperationsUi.Field("Armazém", _warehouse, 300));
        options.Children.Add(OperationsUi.Field("Projecto", _project, 300));
        _separate = Option("Um rascunho por documento de origem", true);
        _projects = Option("Separar por projecto", true);
        _salespeople = Option("Separar por vendedor", true);
        _currentPrices = Option("Usar os preços actuais", false);
        _remaining = Option("Apenas quantidades pendentes", false);
        _exclude = Option("Excluir linhas já transformadas", true);
        foreach (var option in new[] { _separate, _projects, _salespeople, _currentPrices, _remaining, _exclude }) options.Children.Add(option);
        _preview = OperationsUi.Text("", 13);
        _preview.Margin = new Thickness(0, 8, 0, 0);
        options.Children.Add(_preview);
        DockPanel.SetDock(options, Dock.Left);
        root.Children.Add(new ScrollViewer { Content = options, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Exclude comes first: it is the only column the operator edits.
        _lines = new DataTable();
        _lines.Columns.Add("Exclude", typeof(bool));
        _lines.Columns.Add("Source", typeof(string));
        _lines.Columns.Add("Key", typeof(Guid));
        _lines.Columns.Add("Code", typeof(string));
        _lines.Columns.Add("Description", typeof(string));
        _lines.Columns.Add("Quantity", typeof(decimal));
        _lines.Columns.Add("UnitPrice", typeof(decimal));
        // Keeps the preview counts current whenever the operator ticks or clears an Exclude cell
        // in an existing row.
        _lines.ColumnChanged += (_, _) => Preview();
        _sourceGrid = OperationsUi.Grid(this);
        // The grid is made editable so the Exclude check box can be toggled; the other columns are
        // added through the shared column helper.
        _sourceGrid.IsReadOnly = false;
        _sourceGrid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Excluir", Width = 70,
            Binding = new System.Windows.Data.Binding("Exclude") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }
        });
        OperationsUi.Column(_sourceGrid, "Origem", "Source", false, true, 140);
        OperationsUi.Column(_sourceGrid, "Artigo", "Code", false, true, 110);
        OperationsUi.Column(_sourceGrid, "Designação", "Description", false, true, 280);
        OperationsUi.Column(_sourceGrid, "Quantidade", "Quantity", true, true, 110, "N3");
        OperationsUi.Column(_sourceGrid, "Preço", "UnitPrice", true, true, 120, "N4");
        _sourceGrid.ItemsSource = _lines.DefaultView;
        // Added last, so the DockPanel's remaining space, between the options on the left and the
        // top and bottom bars, goes to the grid.
        root.Children.Add(_sourceGrid);

        // A transformation being sent keeps the window open; closing during the load cancels it.
        Closing += (_, args) => args.Cancel = _busy && !IsEnabled;
        // Marks the window closed before cancelling the token, so the awaits that resume in the
        // loaders see _disposed and stop.
        Closed += (_, _) => { _disposed = true; _lifetime.Cancel(); _lifetime.Dispose(); };
        Loaded += async (_, _) => await LoadAsync();
    }

    ComboBox Combo()
    {
        // SelectedValuePath is Id, so SelectedValue yields an item's id, which TransformAsync
        // expects to be an int for the target type.
        var box = new ComboBox { Style = (Style)FindResource("AssetCombo"), DisplayMemberPath = "DisplayName", SelectedValuePath = "Id" };
        return box;
    }

    static CheckBox Option(string text, bool initial) => new()
    { Content = text, IsChecked = initial, Margin = new(0, 8, 0, 12) };

    /// <summary>
    /// Runs the service calls in sequence: catalogs, common targets, then one document fetch per
    /// key. A missing document aborts the whole load.
    /// </summary>
    async Task LoadAsync()
    {
        _busy = true;
        try
        {
            // For example, 0 keys or 101 keys throw here, and the message is shown in the status
            // bar by the catch below.
            if (_sourceKeys.Count is < 1 or > 100)
            {
                throw new InvalidOperationException("Seleccione entre 1 e 100 documentos.");
            }

            var catalogs = await _service.GetCatalogsAsync(_lifetime.Token);
            var targets = await _service.GetTransformationTargetsAsync(_sourceKeys, _lifetime.Token);
            foreach (var key in _sourceKeys)
            {
                var source = await _service.GetDocumentAsync(key, _lifetime.Token)
                    ?? throw new InvalidOperationException("Uma origem deixou de estar disponível.");
                _sources.Add(source);
                // Removed lines are skipped; each remaining line becomes one row, with the row's
                // Source set to the key's string form so it can be matched back to its document
                // later.
                foreach (var line in source.Lines.Where(line => !line.IsRemoved))
                {
                    _lines.Rows.Add(false, key.ToString(), line.Key, line.Code, line.Description, line.Quantity, line.UnitPrice);
                }
            }

            // Checked after all awaits and before touching any control, because the window may
            // have closed while the fetches ran.
            if (_disposed)
            {
                return;
            }

            _sourceGrid.Items.Refresh();
            _target.ItemsSource = targets;
            // Preselects the first common target; with no targets nothing is selected and confirm
            // stays disabled.
            _target.SelectedIndex = targets.Count > 0 ? 0 : -1;
            _warehouse.ItemsSource = catalogs.Warehouses;
            // Warehouse and project default to the first source's header values.
            _warehouse.SelectedValue = _sources.FirstOrDefault()?.Header.WarehouseId;
            _project.ItemsSource = catalogs.Projects;
            _project.SelectedValue = _sources.FirstOrDefault()?.Header.ProjectId;
            _confirm.IsEnabled = _service.CanEditDrafts && targets.Count > 0;
            _status.Text = targets.Count == 0
                ? "Não existe um destino comum configurado para estas origens."
                : "Reveja as linhas, as opções e o destino antes de confirmar.";
            Preview();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (!_disposed)
            {
                // Only InvalidOperationException messages, such as the range and availability
                // checks above, reach the operator verbatim; other failures get a generic message.
                _status.Text = exception is InvalidOperationException
                    ? exception.Message
                    : "Não foi possível preparar a transformação.";
            }
        }
        finally { _busy = false; }
    }

    void Preview()
    {
        // With no rows the preview text is left unchanged.
        if (_lines.Rows.Count == 0)
        {
            return;
        }

        // A row counts as included when its Exclude value is false; every other row is reported as
        // excluded.
        var included = _lines.Rows.Cast<DataRow>()
            .Count(r => r["Exclude"] is bool b && !b);
        _preview.Text =
            $"Pré-visualização\n" +
            $"{_sources.Count} documentos\n" +
            $"{included} linhas incluídas\n" +
            $"{_lines.Rows.Count - included} linhas excluídas\n\n" +
            "As condições serão novamente verificadas ao guardar. Os valores finais da prévia ficam disponíveis nos rascunhos criados.";
    }

    /// <summary>
    /// Guards against a second run, missing edit rights, no selected target or no date; in those
    /// cases nothing happens.
    /// </summary>
    async Task TransformAsync()
    {
        if (_busy || !_service.CanEditDrafts || _target.SelectedValue is not int targetType || _date.SelectedDate is not { } date)
        {
            return;
        }

        // Disabling the whole window also makes the Closing handler refuse to close while the
        // request is pending.
        _busy = true; _confirm.IsEnabled = false; IsEnabled = false;
        try
        {
            // Each source carries its key, its snapshot hash, the row version (null when the
            // document is read-only) and the keys of the rows whose Exclude box is ticked, matched
            // by the Source string.
            var request = new DocumentTransformationRequest
            {
                OperationId = _operation,
                Sources = _sources.Select(doc => new DocumentTransformSource(
                    doc.Key,
                    doc.IsReadOnly ? null : doc.RowVersion,
                    doc.SnapshotSha256,
                    _lines.Rows.Cast<DataRow>()
                        .Where(r => (string)r["Source"] == doc.Key.ToString() && r["Exclude"] is bool b && b)
                        .Select(r => (Guid)r["Key"]).ToArray())).ToArray(),
                TargetTypeId = targetType,
                Date = date,
                DueDate = _due.SelectedDate,
                WarehouseId = _warehouse.SelectedValue as int?,
                ProjectId = _project.SelectedValue as int?,
                EntityId = _entityId,
                SeparateDocuments = _separate.IsChecked ?? false,
                SeparateProjects = _projects.IsChecked ?? false,
                SeparateSalespeople = _salespeople.IsChecked ?? false,
                UseCurrentPrices = _currentPrices.IsChecked ?? false,
                RemainingQuantitiesOnly = _remaining.IsChecked ?? false,
                ExcludePreviouslyTransformed = _exclude.IsChecked ?? false,
            };

            // Targets and creation types are fetched again just before sending, because either may
            // have changed since the window loaded.
            var targets = await _service.GetTransformationTargetsAsync(_sourceKeys, _lifetime.Token);
            var creationTypes = await _service.GetCreationTypesAsync(request.WarehouseId, _lifetime.Token);
            if (_disposed)
            {
                return;
            }

            // For example, if target 5 is still a common target but is no longer among the
            // creation types for the chosen warehouse, the request is not sent; the table and the
            // options stay as they were.
            if (!targets.Any(target => target.Id == targetType) || !creationTypes.Any(target => target.Id == targetType))
            {
                _status.Text = "O destino, a autorização de criação ou a série deixaram de ser válidos. As linhas, exclusões e opções foram preservadas; reveja o destino.";
                return;
            }

            var result = await _service.TransformAsync(request, _lifetime.Token);
            if (_disposed)
            {
                return;
            }

            _status.Text = result.Message;
            // Any other status only shows the service message and leaves the window open for
            // another attempt.
            if (result.Status == DocumentSaveStatus.Saved)
            {
                CreatedDraftIds = result.DraftIds;
                _busy = false; // avoid the running-operation close guard.
                // _busy is cleared first so the Closing handler does not cancel the close that
                // setting DialogResult triggers.
                DialogResult = true;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (!_disposed)
            {
                _status.Text = "Não foi possível concluir. As origens permanecem intactas. Pode repetir a operação.";
            }
        }
        finally
        {
            // Runs on every path, including the early returns, so the window is re-enabled after a
            // failed or rejected attempt unless it has already closed.
            _busy = false;
            if (!_disposed)
            {
                IsEnabled = true;
                // Confirm is re-enabled only while a target is still selected and drafts can still
                // be edited.
                _confirm.IsEnabled = _service.CanEditDrafts && _target.SelectedValue is int;
            }
        }
    }
}
