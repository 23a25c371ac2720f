/*
 * Runs a window that searches legacy VB6 employee records, lets the user tick records across
 * several searches, and imports them one at a time through IHumanResourcesService under a chosen
 * seller policy. Search results become Candidate rows, which are cached by legacy id so a ticked
 * record stays ticked when later searches show it again. Each import call's result is shown as an
 * Outcome row and kept by legacy id. A revision counter and linked cancellation sources keep stale
 * searches and interrupted imports from overwriting newer state. UpdateState recomputes every
 * button and panel after each change and must run after any change to the selection or the busy
 * flags.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class HrLegacyEmployeeImportWindow : Window
{
    /// <summary>
    /// One entry of the seller-policy combo box: the enum value sent to the service, the label
    /// shown, and the help text copied into the help line under the combo.
    /// </summary>
    private sealed record PolicyChoice(HrLegacySellerPolicy Value, string Label, string Description);

    /// <summary>
    /// One search-result row bound to the candidates grid. Ticking the row goes through the changed
    /// callback, which can reject the change.
    /// </summary>
    private sealed class Candidate(HrLegacyEmployee source, Func<Candidate, bool, bool> changed) : System.ComponentModel.INotifyPropertyChanged
    {
        private HrLegacyEmployee _source = source;
        private bool _selected;
        public int Id => _source.Id;
        public string Code => _source.Code;
        public string Name => _source.Name;
        public string TaxId => _source.TaxId;
        /// <summary>
        /// Uses SellerId when it is set and non-zero, otherwise falls back to a positive
        /// LegacyEntityId. For example, SellerId null and LegacyEntityId 42 give "#42
        /// (indisponível)", and neither set gives "Sem referência".
        /// </summary>
        public string Seller => _source.SellerId is { } id and not 0 ? $"#{id} (disponível)" : _source.LegacyEntityId is > 0 ? $"#{_source.LegacyEntityId} (indisponível)" : "Sem referência";
        public string State => _source.ImportedEmployeeId is > 0 ? "Já importado" : "Por importar";
        public string SelectionName => "Seleccionar " + Code + ", " + Name;
        public bool IsSelected
        {
            get => _selected;
            set
            {
                // Re-asserting the current value is ignored, so a binding echo does not call the
                // callback twice.
                if (value == _selected) return;
                // When the callback refuses, _selected keeps its old value, but Notify still runs
                // so the bound CheckBox re-reads it and shows the tick removed again.
                if (changed(this, value)) _selected = value;
                Notify();
            }
        }
        /// <summary>
        /// Swaps in fresh data from a newer search and raises a change with an empty property name,
        /// so every bound column is re-read.
        /// </summary>
        public void Refresh(HrLegacyEmployee value) { _source = value; Notify(""); }
        /// <summary>
        /// Records the new employee id locally so the State column switches to "Já importado"
        /// without another search.
        /// </summary>
        public void Imported(long? employee) { _source = _source with { ImportedEmployeeId = employee }; Notify(""); }
        /// <summary>
        /// Clears the tick directly, without the callback. The caller has already removed the row
        /// from the window's selection.
        /// </summary>
        public void ClearSelection() { _selected = false; Notify(); }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string name = "IsSelected") => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One row of the results grid for a legacy id. Its State text is also the state that the
    /// window checks, so the literal strings such as "A aguardar" and "Por confirmar" must stay
    /// identical wherever they are compared.
    /// </summary>
    private sealed class Outcome : System.ComponentModel.INotifyPropertyChanged
    {
        public Outcome(int id, string code, string name)
        {
            Id = id;
            Code = code;
            Name = name;
            State = "A aguardar";
            Message = "";
            Employee = "—";
            Seller = "—";
        }
        public int Id { get; }
        public string Code { get; private set; }
        public string Name { get; private set; }
        public string State { get; private set; }
        public string Message { get; private set; }
        public string Employee { get; private set; }
        public string Seller { get; private set; }
        public bool CanRetry { get; private set; }
        /// <summary>
        /// Used for the window's own states (waiting, running, unconfirmed, not processed). retry
        /// marks the row as one that "select failed" will pick up.
        /// </summary>
        public void Set(string state, string message, bool retry)
        {
            State = state; Message = message; CanRetry = retry; Notify();
        }
        /// <summary>
        /// Copies a service result into the row. Any status other than Imported or AlreadyImported
        /// shows as "Falhou", and only Failed stays retryable.
        /// </summary>
        public void Apply(HrLegacyEmployeeImportItem item)
        {
            Code = item.Code; Name = item.Name;
            State = item.Status switch
            {
                HrLegacyEmployeeImportStatus.Imported => "Importado",
                HrLegacyEmployeeImportStatus.AlreadyImported => "Já importado",
                _ => "Falhou"
            };
            Message = item.Message;
            Employee = item.EmployeeId?.ToString(OperationsUi.Culture) ?? "—";
            // Example: SellerId 7 with SellerCreated true shows "#7 (criado)". A null SellerId
            // shows "Sem vendedor".
            Seller = item.SellerId is { } id ? $"#{id}{(item.SellerCreated ? " (criado)" : "")}" : "Sem vendedor";
            CanRetry = item.Status == HrLegacyEmployeeImportStatus.Failed;
            Notify();
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Notify() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(""));
    }

    private readonly IHumanResourcesService _service;
    private readonly Func<string, bool> _confirm;
    /// <summary>
    /// Linked to the host token and cancelled on Closed. Search and import sources are linked to
    /// it, so closing the window stops both.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    private CancellationTokenSource? _searchCancellation, _importCancellation;
    /// <summary>
    /// _selected holds the ticked rows across all searches. _known caches one Candidate per legacy
    /// id, so the same object is reused and refreshed when a record reappears in a later search.
    /// </summary>
    private readonly Dictionary<int, Candidate> _selected = [], _known = [];
    /// <summary>
    /// The latest service result per legacy id. An entry is removed when its record is re-imported,
    /// so stale results never count twice.
    /// </summary>
    private readonly Dictionary<int, HrLegacyEmployeeImportItem> _completed = [];
    private readonly ObservableCollection<Candidate> _rows = [];
    private readonly ObservableCollection<Outcome> _outcomes = [];
    private readonly TextBox _search;
    private readonly DataGrid _candidates, _results;
    private readonly ComboBox _sellerPolicy;
    private readonly TextBlock _status = OperationsUi.Text("", 13), _count = OperationsUi.Text("", 13), _policyHelp = OperationsUi.Text("", 12), _summary = OperationsUi.Text("", 13);
    private readonly System.Windows.Controls.ProgressBar _progress = new() { Height = 7, Minimum = 0, Maximum = 1, Value = 0, Visibility = Visibility.Collapsed };
    private readonly System.Windows.Controls.Button _searchButton, _selectAll, _clear, _import, _cancel, _retry;
    private readonly System.Windows.Controls.TabControl _tabs = new();
    private readonly StackPanel _selectionControls;
    /// <summary>
    /// Incremented by each search and by typing during a search. A search applies its results or
    /// status only while its captured revision still matches.
    /// </summary>
    private int _searchRevision;
    private bool _searching, _canImport, _closed, _initialised;
    /// <summary>
    /// Set while select-all or clear loops run, so ChangeSelection skips UpdateState for each row
    /// and the loop runs it once at the end.
    /// </summary>
    private bool _bulkSelection;
    public bool IsImporting { get; private set; }
    public bool NeedsEmployeeRefresh { get; private set; }
    public int SelectionCount => _selected.Count;
    /// <summary>
    /// Sorted copies, so callers get a stable order and cannot change the window's dictionaries.
    /// </summary>
    public IReadOnlyList<int> SelectedLegacyIds => _selected.Keys.Order().ToArray();
    public IReadOnlyList<HrLegacyEmployeeImportItem> Results => _completed.Values.OrderBy(item => item.LegacyId).ToArray();
    /// <summary>
    /// True while any result row was interrupted mid-call: the record may or may not exist on the
    /// server.
    /// </summary>
    private bool OutcomeUncertain => _outcomes.Any(row => row.State == "Por confirmar");
    public bool HasFailuresOrUnconfirmed => OutcomeUncertain || _completed.Values.Any(item => item.Status == HrLegacyEmployeeImportStatus.Failed);
    public string ResultSummary => $"Importados: {_completed.Values.Count(item => item.Status == HrLegacyEmployeeImportStatus.Imported)}; já existentes: {_completed.Values.Count(item => item.Status == HrLegacyEmployeeImportStatus.AlreadyImported)}; falhados: {_completed.Values.Count(item => item.Status == HrLegacyEmployeeImportStatus.Failed)}" + (OutcomeUncertain ? "; existe uma ficha com resultado por confirmar." : ".");
    public HrLegacySellerPolicy SellerPolicy
    {
        get => (_sellerPolicy.SelectedItem as PolicyChoice)?.Value ?? HrLegacySellerPolicy.RequireValid;
        // Changes are ignored during an import and for values outside the enum. The combo matches
        // the value through SelectedValuePath.
        set { if (!IsImporting && Enum.IsDefined(value)) _sellerPolicy.SelectedValue = value; }
    }

    public HrLegacyEmployeeImportWindow(Window owner, IHumanResourcesService service, CancellationToken hostToken = default, Func<string, bool>? confirm = null)
    {
        Owner = owner; _service = service; _lifetime = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
        // The default prompt is a Yes/No box whose default answer is No, so only an explicit Yes
        // confirms. Tests or hosts can pass their own delegate instead.
        _confirm = confirm ?? (message => ZenvitorMessageBox.Show(this, message, "Importar funcionários VB6", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes);
        Title = "Zenvitor ERP · Importar funcionários VB6"; Icon = ZenvitorWindowIcon.Source;
        Width = Math.Min(1280, SystemParameters.WorkArea.Width); Height = Math.Min(820, SystemParameters.WorkArea.Height);
        MinWidth = 800; MinHeight = 580; WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 14; Background = OperationsUi.Brush("#F3F6FA"); OperationsUi.Style(this);
        WindowPlacement.Attach(this, "HrLegacyEmployeeImport");
        var root = new DockPanel(); Content = root;
        var header = new StackPanel { Margin = new Thickness(24, 16, 24, 16) };
        header.Children.Add(OperationsUi.Text("Importar funcionários do VB6", 25, Brushes.White));
        header.Children.Add(OperationsUi.Text("Seleccione as fichas de origem e confira o resultado de cada importação.", 13, OperationsUi.Brush("#C6D5DF")));
        var headerBorder = new Border { Background = OperationsUi.Brush("#082330"), Child = header };
        DockPanel.SetDock(headerBorder, Dock.Top); root.Children.Add(headerBorder);
        var actions = new StackPanel { Margin = new Thickness(20, 12, 20, 16) };
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        _progress.Margin = new Thickness(0, 0, 0, 10); actions.Children.Add(_progress);
        var actionButtons = new WrapPanel();
        _import = OperationsUi.Button(this, "Importar seleccionados", async () => await ImportSelectedAsync(), primary: true);
        _cancel = OperationsUi.Button(this, "Parar importação", CancelImport);
        // Fechar goes through the Closing handler below, so the import and uncertain-result checks
        // apply to it as well.
        var close = OperationsUi.Button(this, "Fechar", Close);
        AutomationProperties.SetName(_import, "Importar funcionários seleccionados"); AutomationProperties.SetName(_cancel, "Parar importação de funcionários");
        actionButtons.Children.Add(_import); actionButtons.Children.Add(_cancel); actionButtons.Children.Add(close);
        actions.Children.Add(actionButtons);
        _summary.Margin = new Thickness(0, 10, 0, 3); actions.Children.Add(_summary);
        actions.Children.Add(_status);
        AutomationProperties.SetName(_status, "Estado da importação de funcionários");
        // A polite live region, so screen readers announce status changes without interrupting.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);

        var content = new DockPanel { Margin = new Thickness(20, 14, 20, 0) };
        root.Children.Add(content);
        _selectionControls = new StackPanel();
        DockPanel.SetDock(_selectionControls, Dock.Top); content.Children.Add(_selectionControls);
        var searchRow = new DockPanel();
        _searchButton = OperationsUi.Button(this, "Pesquisar", async () => await SearchAsync());
        DockPanel.SetDock(_searchButton, Dock.Right); searchRow.Children.Add(_searchButton);
        _search = new TextBox { Style = (Style)FindResource("AssetInput"), MaxLength = 150, ToolTip = "Número, nome ou NIF. Prima Enter para pesquisar." };
        AutomationProperties.SetName(_search, "Pesquisar funcionários VB6"); searchRow.Children.Add(_search);
        _selectionControls.Children.Add(searchRow);
        var selectionActions = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
        _selectAll = OperationsUi.Button(this, "Marcar todos visíveis", SelectAllVisible);
        _clear = OperationsUi.Button(this, "Desmarcar todos", ClearSelection);
        selectionActions.Children.Add(_selectAll); selectionActions.Children.Add(_clear);
        _count.Margin = new Thickness(6, 0, 0, 0); selectionActions.Children.Add(_count);
        _selectionControls.Children.Add(selectionActions);
        PolicyChoice[] policies =
        [
            new(HrLegacySellerPolicy.RequireValid, "Validar associações de vendedor", "Uma referência de vendedor inválida impede a importação dessa ficha. As restantes fichas podem ser importadas."),
            new(HrLegacySellerPolicy.IgnoreAssociationErrors, "Ignorar erros de associação", "Uma associação de vendedor inválida importa a ficha sem vendedor e gera um aviso. Outros erros continuam a impedir a importação."),
            new(HrLegacySellerPolicy.CreateIfMissing, "Criar vendedor se não localizar", "Permite criar o vendedor em falta, com autorização de criação de entidades. Não resolve associações ambíguas ou já utilizadas por outro funcionário.")
        ];
        _sellerPolicy = new ComboBox { Style = (Style)FindResource("AssetCombo"), DisplayMemberPath = nameof(PolicyChoice.Label), SelectedValuePath = nameof(PolicyChoice.Value), ItemsSource = policies, SelectedIndex = 0, MinWidth = 300 };
        AutomationProperties.SetName(_sellerPolicy, "Tratamento da associação ao vendedor");
        _selectionControls.Children.Add(OperationsUi.Field("Associação ao vendedor", _sellerPolicy));
        _policyHelp.Text = policies[0].Description; _policyHelp.Margin = new Thickness(0, 0, 0, 12); _selectionControls.Children.Add(_policyHelp);
        // Keeps the help line in step with the chosen policy. The same text is repeated in the
        // import confirmation prompt.
        _sellerPolicy.SelectionChanged += (_, _) => _policyHelp.Text = (_sellerPolicy.SelectedItem as PolicyChoice)?.Description ?? "";
        content.Children.Add(_tabs);

        _candidates = OperationsUi.Grid(this); _candidates.IsReadOnly = true; _candidates.MinColumnWidth = 65;
        _candidates.FontWeight = FontWeights.Normal;
        var checkColumn = new FrameworkElementFactory(typeof(CheckBox));
        checkColumn.SetValue(ToggleButton.IsThreeStateProperty, false);
        checkColumn.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        // TwoWay with PropertyChanged trigger pushes each click straight into
        // Candidate.IsSelected, and through it into ChangeSelection.
        checkColumn.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(Candidate.IsSelected)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        checkColumn.SetBinding(AutomationProperties.NameProperty, new Binding(nameof(Candidate.SelectionName)));
        _candidates.Columns.Add(new DataGridTemplateColumn { Header = "Seleccionar", CellTemplate = new DataTemplate { VisualTree = checkColumn }, Width = 90, MinWidth = 90, CanUserSort = false });
        OperationsUi.Column(_candidates, "Número VB6", nameof(Candidate.Code), width: 115); OperationsUi.Column(_candidates, "Funcionário", nameof(Candidate.Name), width: 300);
        OperationsUi.Column(_candidates, "NIF", nameof(Candidate.TaxId), width: 165); OperationsUi.Column(_candidates, "Vendedor na origem", nameof(Candidate.Seller), width: 160); OperationsUi.Column(_candidates, "Estado", nameof(Candidate.State), width: 160);
        _candidates.ItemsSource = _rows;
        _tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Escolher fichas VB6", Content = _candidates });

        var results = new DockPanel();
        var failedActions = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        _retry = OperationsUi.Button(this, "Seleccionar falhados para repetir", SelectFailed); failedActions.Children.Add(_retry);
        DockPanel.SetDock(failedActions, Dock.Top); results.Children.Add(failedActions);
        _results = OperationsUi.Grid(this); _results.IsReadOnly = true; _results.RowHeight = double.NaN; _results.MinColumnWidth = 65;
        _results.FontWeight = FontWeights.Normal;
        OperationsUi.Column(_results, "Número VB6", nameof(Outcome.Code), width: 110); OperationsUi.Column(_results, "Funcionário", nameof(Outcome.Name), width: 225); OperationsUi.Column(_results, "Estado", nameof(Outcome.State), width: 155); OperationsUi.Column(_results, "Ficha RH", nameof(Outcome.Employee), true, width: 90); OperationsUi.Column(_results, "Vendedor", nameof(Outcome.Seller), width: 135);
        // The message column takes the remaining width as a star column. The wrapping style below
        // lets long service messages grow the row, which works because RowHeight is NaN.
        OperationsUi.Column(_results, "Mensagem", nameof(Outcome.Message), width: 350); _results.Columns[^1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        var wrap = new Style(typeof(TextBlock)); wrap.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)); wrap.Setters.Add(new Setter(MarginProperty, new Thickness(8, 5, 8, 5))); wrap.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(Outcome.Message))));
        ((DataGridTextColumn)_results.Columns[^1]).ElementStyle = wrap;
        _results.ItemsSource = _outcomes; results.Children.Add(_results);
        _tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Resultados", Content = results });

        // Enter runs a search and is marked handled so the key goes no further.
        _search.KeyDown += async (_, args) => { if (args.Key == Key.Enter) { args.Handled = true; await SearchAsync(); } };
        _search.TextChanged += (_, _) =>
        {
            // Only matters while a search is running. Editing the text then makes that search
            // stale: bumping the revision discards its results, and cancelling stops its calls.
            // The user must search again.
            if (!_searching) return;
            _searchRevision++;
            _searchCancellation?.Cancel();
            _searching = false;
            UpdateState();
        };
        _candidates.PreviewKeyDown += (_, args) =>
        {
            // Ctrl+A ticks all visible rows instead of only highlighting grid rows.
            if (args.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                args.Handled = true;
                SelectAllVisible();
                return;
            }
            // Space toggles every highlighted row together. If any is unticked, all become ticked,
            // otherwise all are unticked. Example: three highlighted rows with one unticked all
            // end up ticked. A focused CheckBox keeps its own Space handling.
            if (args.Key == Key.Space && Keyboard.FocusedElement is not CheckBox)
            {
                args.Handled = true;
                var rows = _candidates.SelectedItems.Cast<Candidate>().ToArray();
                var select = rows.Any(row => !row.IsSelected);
                foreach (var row in rows) row.IsSelected = select;
            }
        };
        // _initialised stops the first search from running again if Loaded fires again. Focus is
        // only taken when the window is active.
        Loaded += async (_, _) => { if (!_initialised) { _initialised = true; await SearchAsync(); } if (IsActive) _search.Focus(); };
        Closing += (_, args) =>
        {
            // Closing during an import is refused and turns into a cancel request. The user closes
            // again once the current record is confirmed.
            if (IsImporting) { args.Cancel = true; CancelImport(); return; }
            if (OutcomeUncertain && !_confirm("Uma ficha ficou com resultado não confirmado. Pode já ter sido importada; repetir a selecção identifica as fichas existentes. Fechar a janela mesmo assim?")) args.Cancel = true;
        };
        // _closed is set first so pending continuations and UpdateState/SetStatus become no-ops
        // after the controls are gone.
        Closed += (_, _) => { _closed = true; _lifetime.Cancel(); _searchCancellation?.Dispose(); _importCancellation?.Dispose(); _lifetime.Dispose(); };
        UpdateState();
    }

    /// <summary>
    /// Public so a host can refresh. Ignored while importing, because rows and _canImport must not
    /// change under a running import.
    /// </summary>
    public async Task SearchAsync()
    {
        if (_closed || IsImporting) return;
        // The previous search is cancelled and replaced. Its catch and finally blocks see a newer
        // revision and leave state alone.
        var revision = ++_searchRevision; _searchCancellation?.Cancel(); _searchCancellation?.Dispose(); _searchCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _searchCancellation.Token; _searching = true; _rows.Clear(); SetStatus("A pesquisar as fichas VB6…"); UpdateState();
        try
        {
            var access = await _service.GetAccessAsync(token);
            if (_closed || revision != _searchRevision) return;
            // Import rights are re-read on every search. Without both flags the rows are read-only
            // and ticking is refused in ChangeSelection.
            _canImport = access.Employees && access.EditEmployees;
            var found = await _service.FindLegacyEmployeesAsync(_search.Text.Trim(), token);
            if (_closed || revision != _searchRevision) return;
            // Drops non-positive ids and duplicates, and caps the list at 1000 rows as the status
            // message states. Already-ticked rows outside the results stay in _selected.
            foreach (var item in found.Where(item => item.Id > 0).DistinctBy(item => item.Id).Take(1000))
            {
                // Reusing the cached Candidate keeps its tick. Refresh only replaces the shown
                // data.
                if (!_known.TryGetValue(item.Id, out var row)) _known[item.Id] = row = new(item, ChangeSelection); else row.Refresh(item);
                _rows.Add(row);
            }
            SetStatus(_canImport ? $"{_rows.Count} fichas visíveis. Máximo de 1 000 resultados por pesquisa; refine o número, nome ou NIF quando necessário." : "O perfil actual não permite importar funcionários. As fichas são apenas de consulta.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Only the current search reports an error. A failed search also turns off import
            // rights until a later search succeeds.
            if (!_closed && revision == _searchRevision) { _canImport = false; SetStatus(ex is HrException ? ex.Message : "Não foi possível pesquisar. Confirme a ligação e os acessos.", true); }
        }
        finally { if (!_closed && revision == _searchRevision) { _searching = false; UpdateState(); } }
    }

    /// <summary>
    /// Backs Candidate.IsSelected. Returning false keeps the row's previous tick. Unticking is
    /// allowed even without import rights, so a selection can still be cleared.
    /// </summary>
    private bool ChangeSelection(Candidate row, bool value)
    {
        if (_closed || IsImporting || value && !_canImport) return false;
        // At most 1000 ids. Re-ticking an id already selected is allowed, but a 1001st new id is
        // refused with a status message.
        if (value && !_selected.ContainsKey(row.Id) && _selected.Count >= 1000)
        {
            SetStatus("Seleccione até 1 000 fichas. Importe a selecção actual antes de acrescentar mais.", true);
            return false;
        }
        if (value) _selected[row.Id] = row; else _selected.Remove(row.Id);
        if (!_bulkSelection) UpdateState();
        return true;
    }

    public void SelectAllVisible()
    {
        // Rows beyond the 1000 limit are refused one by one by ChangeSelection, which leaves its
        // limit message in the status line.
        if (IsImporting || _searching || !_canImport) return;
        _bulkSelection = true;
        try { foreach (var row in _rows) row.IsSelected = true; }
        finally
        {
            _bulkSelection = false;
            UpdateState();
        }
    }
    public void ClearSelection()
    {
        if (IsImporting) return;
        _bulkSelection = true;
        // Iterates a copy because each unticked row removes itself from _selected through
        // ChangeSelection.
        try { foreach (var row in _selected.Values.ToArray()) row.IsSelected = false; }
        finally
        {
            _bulkSelection = false;
            UpdateState();
        }
    }
    /// <summary>
    /// Re-ticks every retryable result that still has a cached candidate and switches back to the
    /// selection tab. Rights and the 1000 limit still apply per row.
    /// </summary>
    private void SelectFailed()
    {
        if (IsImporting) return;
        foreach (var row in _outcomes.Where(row => row.CanRetry)) if (_known.TryGetValue(row.Id, out var candidate)) candidate.IsSelected = true;
        _tabs.SelectedIndex = 0; UpdateState();
    }

    public async Task ImportSelectedAsync()
    {
        // Every guard here matches the conditions for enabling the import button in UpdateState,
        // so calls from code follow the same rules.
        if (_closed || IsImporting || _searching || !_canImport || _selected.Count == 0) return;
        // Processing order is by code, case-insensitive in the current culture, then by id, so the
        // progress text follows the order the user sees.
        var chosen = _selected.Values.OrderBy(row => row.Code, StringComparer.CurrentCultureIgnoreCase).ThenBy(row => row.Id).ToArray();
        // The policy is read once before the prompt and used for every record, even if the combo
        // changes later.
        var policy = SellerPolicy;
        var policyName = (_sellerPolicy.SelectedItem as PolicyChoice)?.Label ?? "Validar associações de vendedor";
        if (!_confirm($"Importar {chosen.Length} fichas seleccionadas do VB6?\n\nTratamento do vendedor: {policyName}.\n{_policyHelp.Text}\n\nCada ficha é gravada de forma independente. Fichas já importadas são identificadas e não são duplicadas.")) return;
        IsImporting = true; _importCancellation?.Dispose(); _importCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        foreach (var candidate in chosen)
        {
            var previous = _outcomes.FirstOrDefault(row => row.Id == candidate.Id);
            if (previous is null) { previous = new Outcome(candidate.Id, candidate.Code, candidate.Name); _outcomes.Add(previous); }
            // Rows already marked "Por confirmar" keep that state until they are reprocessed, so
            // the uncertain flag and close warning stay accurate.
            if (previous.State != "Por confirmar") previous.Set("A aguardar", "Seleccionado; esta ficha ainda não foi processada.", true);
        }
        var token = _importCancellation.Token;
        _progress.Value = 0; _progress.Maximum = chosen.Length; _progress.Visibility = Visibility.Visible; _tabs.SelectedIndex = 1;
        UpdateState();
        var processed = 0;
        Outcome? current = null;
        try
        {
            var access = await _service.GetAccessAsync(token);
            // A lost right ends the import before any record is sent. The finally block then marks
            // the waiting rows as not processed, and the selection is kept.
            if (!access.Employees || !access.EditEmployees) { _canImport = false; SetStatus("A permissão de importação deixou de estar disponível. A selecção foi preservada.", true); return; }
            foreach (var candidate in chosen)
            {
                // Cancellation is checked between records, so a stop request never cuts off a
                // record already confirmed.
                token.ThrowIfCancellationRequested();
                current = _outcomes.FirstOrDefault(row => row.Id == candidate.Id);
                if (current is null) { current = new Outcome(candidate.Id, candidate.Code, candidate.Name); _outcomes.Add(current); }
                // The old result is dropped before the call, so a record whose call fails is not
                // counted under its previous status.
                _completed.Remove(candidate.Id); current.Set("Em curso", "A aguardar confirmação do serviço.", true);
                _progress.IsIndeterminate = true; SetStatus($"A importar {processed + 1} de {chosen.Length}: {candidate.Name}.");
                // Set before the call, since the server may create the employee even if the reply
                // never arrives.
                NeedsEmployeeRefresh = true;
                // One record per call, so each record succeeds or fails on its own and progress
                // can be shown after each.
                var one = await _service.ImportLegacyEmployeesAsync([candidate.Id], policy, token);
                var item = one.Items.SingleOrDefault(item => item.LegacyId == candidate.Id)
                    ?? throw new InvalidOperationException("Resultado da ficha não confirmado.");
                _completed[item.LegacyId] = item; current.Apply(item); processed++;
                _progress.IsIndeterminate = false; _progress.Value = processed;
                // Imported and already-imported records leave the selection. Failed ones stay
                // ticked so the user can change the policy and repeat.
                if (item.Status is HrLegacyEmployeeImportStatus.Imported or HrLegacyEmployeeImportStatus.AlreadyImported)
                {
                    candidate.Imported(item.EmployeeId);
                    _selected.Remove(candidate.Id);
                    candidate.ClearSelection();
                }
                // Clearing current after each confirmed record stops the catch blocks from marking
                // a finished row as unconfirmed.
                current = null; UpdateState();
            }
            // The completion message uses the error brush when any kept result is a failure.
            SetStatus("Importação concluída. Os falhados mantêm-se seleccionados para corrigir a opção de vendedor e repetir.", _completed.Values.Any(item => item.Status == HrLegacyEmployeeImportStatus.Failed));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only the record in flight is marked unconfirmed. Later records stay waiting and
            // become not processed in finally.
            if (current is not null) current.Set("Por confirmar", "A operação foi interrompida enquanto esta ficha era processada. Pode já existir; repetir não duplica a ficha.", true);
            SetStatus("Importação interrompida. As fichas confirmadas foram mantidas; as restantes continuam seleccionadas para repetir.", true);
        }
        catch (Exception ex)
        {
            if (current is not null) current.Set("Por confirmar", ex is HrException ? ex.Message : "A ligação não confirmou o resultado. Pode já ter sido importada; repita para identificar o registo existente.", true);
            SetStatus(ex is HrException ? ex.Message : "Não foi possível confirmar a operação. As fichas confirmadas foram mantidas e a selecção restante foi preservada.", true);
        }
        finally
        {
            // Rows never reached lose the "A aguardar" state, so no row keeps looking queued after
            // the import stops. They stay selected.
            foreach (var pending in _outcomes.Where(row => row.State == "A aguardar")) pending.Set("Não processado", "A importação parou antes desta ficha. Manteve-se seleccionada para repetir.", true);
            // The bar shows only the confirmed count. A record interrupted mid-call is not
            // counted.
            IsImporting = false; _progress.IsIndeterminate = false; _progress.Value = processed;
            if (!_closed) UpdateState();
        }
    }
    /// <summary>
    /// Does nothing when no import is running or a stop was already requested. The running record
    /// finishes or is cancelled through the token passed to the service.
    /// </summary>
    public void CancelImport()
    {
        if (!IsImporting || _importCancellation?.IsCancellationRequested != false) return;
        _importCancellation.Cancel(); SetStatus("A parar. Aguarde a confirmação da ficha actual; as fichas já importadas não são desfeitas.", true); UpdateState();
    }
    private void UpdateState()
    {
        // Skipped after Closed, because the window is being torn down.
        if (_closed) return;
        // Search, selection and policy controls are all locked during an import, so the captured
        // selection and policy cannot change underneath it.
        _selectionControls.IsEnabled = !IsImporting;
        _candidates.IsEnabled = !IsImporting && _canImport && !_searching;
        _count.Text = $"Seleccionadas: {_selected.Count} em todas as pesquisas; visíveis: {_rows.Count}.";
        _selectAll.IsEnabled = !IsImporting && !_searching && _canImport && _rows.Count > 0; _clear.IsEnabled = !IsImporting && _selected.Count > 0; _searchButton.IsEnabled = !IsImporting;
        _import.IsEnabled = !IsImporting && !_searching && _canImport && _selected.Count > 0;
        ((ContentControl)_import).Content = $"Importar seleccionados ({_selected.Count})"; _cancel.IsEnabled = IsImporting && _importCancellation?.IsCancellationRequested == false;
        _retry.IsEnabled = !IsImporting && _canImport && _outcomes.Any(row => row.CanRetry); _summary.Text = ResultSummary;
    }
    /// <summary>
    /// error picks the error brush instead of the normal text brush. Ignored after close.
    /// </summary>
    private void SetStatus(string message, bool error = false)
    {
        if (_closed) return;
        _status.Text = message; _status.Foreground = OperationsUi.Brush(error ? "#A11D39" : "#405C70");
    }
}
