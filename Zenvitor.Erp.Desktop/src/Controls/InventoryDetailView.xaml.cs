/*
 * Runs one stock inventory through preparation, counting, cloud exchange, closing and adjustment
 * drafts in a single WPF control. Data comes from IInventoryService: the catalog fills the wizard
 * combos, and the detail fills the header and summaries and wraps each saved line in a CountLine
 * whose edits are compared with the saved line. Every server call runs inside BusyAsync, which
 * lets one operation run at a time, reports failures in the status bar and keeps unsaved input.
 * Successful writes reload the detail through ReloadDetailCoreAsync, and UpdateState then works
 * out every button from the inventory state, the busy flag, unsaved input and the cloud status.
 * Each operation Guid stays the same until its operation succeeds or input is reset, so a repeated
 * attempt sends the same id.
 */
using Zenvitor.Erp.Application.Operations;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Inventory preparation, counting, cloud synchronization, reconciliation and adjustment-draft review.
/// </summary>
public partial class InventoryDetailView : UserControl, IDisposable
{
    /// <summary>
    /// Formats every displayed number: the header summaries, the cloud and adjustment grid bindings
    /// and the printed count sheet.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-AO");
    readonly IInventoryService _service;
    /// <summary>
    /// Null when no cloud counting is wired in; LoadCloudStatusAsync then reports an unconfigured
    /// status without making any call, and every cloud button stays disabled.
    /// </summary>
    readonly IInventoryCloudService? _cloud;
    /// <summary>
    /// Null keeps CreateAdjustmentDrafts disabled, because UpdateState requires this service.
    /// </summary>
    readonly IInventoryAdjustmentDraftService? _adjustments;
    /// <summary>
    /// Its token goes to every service call. Dispose cancels it, and each catch filter on
    /// `_lifetime.IsCancellationRequested` swallows the cancellation that results.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One CountLine per saved detail line. It is rebuilt on reload and on discard, and the grid
    /// shows it through its default collection view so filtering works.
    /// </summary>
    readonly ObservableCollection<CountLine> _counts = [];
    /// <summary>
    /// Loaded once with `??=` and kept across refreshes, so RequestRefreshAsync does not fetch the
    /// catalog again.
    /// </summary>
    InventoryCatalog? _catalog;
    /// <summary>
    /// Last saved snapshot. Its header RowVersion goes into every count, close, export and draft
    /// command, and its lines are the saved values that edits are compared with.
    /// </summary>
    InventoryDetail? _detail;
    /// <summary>
    /// Server preview of adjustments. Null when it is unavailable or failed to load, which keeps
    /// draft creation disabled.
    /// </summary>
    InventoryAdjustmentPreview? _adjustment;
    /// <summary>
    /// Cloud preview waiting for confirmation. Cleared on every reload and whenever the cloud code
    /// text changes.
    /// </summary>
    InventoryCloudPreview? _cloudPreview;
    InventoryCloudStatus? _cloudStatus;
    /// <summary>
    /// _ready turns true only after the choice lists exist, and handlers that fire before then
    /// return early. _populating silences change handlers while code fills controls. _loaded stops
    /// Loaded and IsVisibleChanged from loading twice.
    /// </summary>
    bool _ready, _busy, _loaded, _disposed, _populating;
    /// <summary>
    /// _preparationDirty marks wizard input on a new inventory. _gridInputDirty marks keyboard
    /// typing in a count cell that may not have reached the CountLine yet.
    /// </summary>
    bool _preparationDirty, _gridInputDirty;
    /// <summary>
    /// The prepare id changes after a successful preparation and in ResetPreparation. The counts id
    /// changes on every reload and discard, the close and export ids after success, and the merge
    /// id with each new cloud preview.
    /// </summary>
    Guid _prepareOperation = Guid.NewGuid();
    Guid _countsOperation = Guid.NewGuid();
    Guid _closeOperation = Guid.NewGuid();
    Guid _exportOperation = Guid.NewGuid();
    Guid _mergeOperation = Guid.NewGuid();

    /// <summary>
    /// Creates a new inventory view or opens an existing snapshot for review.
    /// </summary>
    /// <param name="service">Required service.</param>
    /// <param name="id">Existing inventory, when specified.</param>
    /// <param name="cloud">Optional cloud counting service.</param>
    /// <param name="adjustments">Optional reviewable adjustment-draft service.</param>
    public InventoryDetailView(IInventoryService service, long? id, IInventoryCloudService? cloud = null,
        IInventoryAdjustmentDraftService? adjustments = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _cloud = cloud;
        _adjustments = adjustments;
        // A missing or non-positive id opens the preparation wizard; for example 0 gives a null
        // InventoryId.
        InventoryId = id is > 0 ? id : null;
        InitializeComponent();
        // Binds the save, cancel and confirm shortcuts to these buttons.
        DesktopShortcuts.SetAction(SaveInventory, ShortcutAction.Save);
        DesktopShortcuts.SetAction(CancelInventory, ShortcutAction.Cancel);
        DesktopShortcuts.SetAction(CloseInventory, ShortcutAction.Confirm);
        // Each Choice pairs an enum value with its label. Reloads select the item by Value, and
        // ReadPreparation falls back to the first value when nothing is selected.
        ValuationInput.ItemsSource = new[]
        {
            new Choice<InventoryValuation>(InventoryValuation.AverageCost, "Preço de custo médio (PCM)"),
            new Choice<InventoryValuation>(InventoryValuation.LastCost, "Preço do último custo (PCU)"),
            new Choice<InventoryValuation>(InventoryValuation.SellingPrice, "Preço de venda (PVP)")
        };
        CountingUnitInput.ItemsSource = new[]
        {
            new Choice<InventoryCountingUnit>(InventoryCountingUnit.Stock, "Unidade de stock"),
            new Choice<InventoryCountingUnit>(InventoryCountingUnit.Wholesale, "Unidade de grosso"),
            new Choice<InventoryCountingUnit>(InventoryCountingUnit.Retail, "Unidade de retalho")
        };
        StockFilterInput.ItemsSource = new[]
        {
            new Choice<InventoryStockFilter>(InventoryStockFilter.All, "Todos"),
            new Choice<InventoryStockFilter>(InventoryStockFilter.NonZero, "Com stock"),
            new Choice<InventoryStockFilter>(InventoryStockFilter.Positive, "Stock positivo"),
            new Choice<InventoryStockFilter>(InventoryStockFilter.Negative, "Stock negativo"),
            new Choice<InventoryStockFilter>(InventoryStockFilter.BelowMinimum, "Abaixo do mínimo"),
            new Choice<InventoryStockFilter>(InventoryStockFilter.BelowIdeal, "Abaixo do ideal")
        };
        // ApplyCountFilter reads these values: 0 all lines, 1 uncounted, 2 counted, 3 counted with
        // a non-zero difference.
        LineStateFilter.ItemsSource = new[]
        {
            new Choice<int>(0, "Todas as linhas"), new Choice<int>(1, "Por contar"),
            new Choice<int>(2, "Contadas"), new Choice<int>(3, "Com diferenças")
        };
        LineStateFilter.SelectedIndex = 0;
        // Set before ResetPreparation and UpdateState, which both depend on it, or UpdateState
        // would return without doing anything.
        _ready = true;
        ResetPreparation();
        // Selects the columns that share the CountNumber cell style, matched by reference to the
        // resource, and gives their headers right alignment, padding and a light background.
        foreach (var column in CountRows.Columns.OfType<DataGridTextColumn>()
            .Where(column => ((DataGridBoundColumn)column).ElementStyle == Resources["CountNumber"]))
        {
            var header = new Style(typeof(DataGridColumnHeader));
            header.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            header.Setters.Add(new Setter(PaddingProperty, new Thickness(10, 7, 10, 7)));
            header.Setters.Add(new Setter(BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(0xED, 0xF2, 0xF7))));
            column.HeaderStyle = header;
        }
        // Registered on the grid so the TextChanged events that bubble up from editing text boxes
        // in any cell reach CountTextChanged.
        CountRows.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(CountTextChanged));
        // Both hooks are needed because LoadAsync returns when the control is not visible. A view
        // created in a hidden tab loads the first time it is shown.
        Loaded += async (_, _) => { if (!_loaded) await LoadAsync(); };
        IsVisibleChanged += async (_, _) => { if (IsVisible && !_loaded) await LoadAsync(); };
        UpdateState();
    }

    /// <summary>
    /// Persisted inventory identifier.
    /// </summary>
    public long? InventoryId { get; private set; }

    /// <summary>
    /// Current title.
    /// </summary>
    public string DisplayName => _detail?.Header.Name ?? "Novo inventário";

    /// <summary>
    /// True while a save operation is running.
    /// </summary>
    public bool IsSaving => _busy;

    /// <summary>
    /// True when the preparation wizard or any count row has unsaved input.
    /// </summary>
    public bool HasUnsavedChanges => _preparationDirty || _gridInputDirty || _counts.Any(row => row.IsChanged);

    /// <summary>
    /// Raised when the tab should close.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Raised with the saved InventoryId and display name.
    /// </summary>
    public event Action<long, string>? Saved;

    /// <summary>Requests opening a linked draft document.</summary>
    public event Action<DocumentKey>? OpenDocumentRequested;

    async Task LoadAsync()
    {
        // Does nothing while another operation runs, after disposal, or while hidden; _loaded
        // stays false so a later hook tries again.
        if (_disposed || _busy || !IsVisible) return;
        await BusyAsync(async () =>
        {
            // Only the first load fetches the catalog. PopulateCatalogs then resets the combos
            // before any saved selection is applied to them.
            _catalog ??= await _service.GetCatalogAsync(_lifetime.Token);
            if (_disposed) return;
            PopulateCatalogs();
            // For an existing inventory, ReloadDetailCoreAsync sets _loaded. A new inventory has
            // nothing to fetch and is marked loaded here.
            if (InventoryId is { } id) await ReloadDetailCoreAsync(id);
            else
            {
                _loaded = true;
                InventoryStatus.Text = _service.CanEdit
                    ? "Defina a preparação e guarde para iniciar a contagem."
                    : "Esta ligação permite apenas consultar inventários.";
            }
            // Inside the same busy operation, so the cloud buttons appear when BusyAsync's final
            // UpdateState runs; the method handles its own failures.
            await LoadCloudStatusAsync();
        }, "A consultar o inventário…");
    }

    async Task ReloadDetailCoreAsync(long id)
    {
        var detail = await _service.GetAsync(id, _lifetime.Token);
        if (_disposed) return;
        // Leaves _loaded false, so a later visibility change or refresh tries the load again.
        if (detail is null)
        {
            InventoryStatus.Text = "O inventário não foi encontrado nesta empresa.";
            _loaded = false;
            return;
        }

        _detail = detail;
        InventoryId = detail.Header.Id;
        _loaded = true;
        // Filling the inputs below would otherwise mark the preparation dirty and fire
        // CountChanged for every row.
        _populating = true;
        try
        {
            NameInput.Text = detail.Header.Name;
            // Adds an entry when the saved warehouse is not in the catalog, so the header still
            // shows it.
            Select(WarehouseInput, detail.Header.WarehouseId, detail.Header.Warehouse);
            SnapshotDate.SelectedDate = detail.Header.SnapshotAt.Date;
            // Invariant "HH:mm" matches the format ReadPreparation parses.
            SnapshotTime.Text = detail.Header.SnapshotAt.ToString("HH:mm", CultureInfo.InvariantCulture);
            ValuationInput.SelectedItem = ValuationInput.Items.OfType<Choice<InventoryValuation>>()
                .FirstOrDefault(row => row.Value == detail.Valuation);
            CountingUnitInput.SelectedItem = CountingUnitInput.Items.OfType<Choice<InventoryCountingUnit>>()
                .FirstOrDefault(row => row.Value == detail.CountingUnit);
            SelectDocumentType(PositiveTypeInput, detail.PositiveDocumentTypeId);
            SelectDocumentType(NegativeTypeInput, detail.NegativeDocumentTypeId);
            PreparationNote.Text = detail.Note;

            _counts.Clear();
            foreach (var line in detail.Lines)
            {
                // Each wrapper starts equal to the saved line, so IsChanged is false until the
                // user edits it.
                var editable = new CountLine(line);
                editable.PropertyChanged += CountChanged;
                _counts.Add(editable);
            }
            // ApplyCountFilter, further down, replaces this source with the filtered default view.
            CountRows.ItemsSource = _counts;
            // The rows now hold saved values, so both dirty flags clear, and later saves get a new
            // counts operation id.
            _gridInputDirty = _preparationDirty = false;
            _countsOperation = Guid.NewGuid();
            ShowAllUnits.IsChecked = detail.Lines.Any(line => line.IsCounted && line.HasValuationPrice);
            InventoryHeading.Text = detail.Header.Name;
            InventoryIdentity.Text =
                $"{detail.Header.Code} · {detail.Header.Warehouse} · preparado em {detail.Header.SnapshotAt:dd/MM/yyyy HH:mm}" +
                (string.IsNullOrWhiteSpace(detail.SourceNotice) ? "" : "\n" + detail.SourceNotice);
            LinesSummary.Text = detail.Header.Lines.ToString("N0", Culture);
            CountedSummary.Text = detail.Header.CountedLines.ToString("N0", Culture);
            // The total value difference appears only when every line is counted and priced. With
            // ten lines and one uncounted it shows "—". An inventory without lines passes All and
            // shows the total.
            DifferenceSummary.Text = detail.Lines.All(line => line.IsCounted && line.HasValuationPrice)
                ? detail.Header.DifferenceValue.ToString("N2", Culture) +
                (detail.Currency.Length == 0 ? "" : " " + detail.Currency)
                : "—";
            StateSummary.Text = detail.Header.StateText;
            // A QR code needs both the company tax id and the inventory code; otherwise the text
            // below says the identifier is unavailable.
            InventoryQr.Source = string.IsNullOrWhiteSpace(detail.CompanyTaxId) ||
                string.IsNullOrWhiteSpace(detail.Header.Code)
                ? null
                : InventoryQrCode.Create(detail.QrPayload);
            QrPayload.Text = InventoryQr.Source is null
                ? "Identificador indisponível nesta empresa."
                : detail.QrPayload;
            AdjustmentLinks.ItemsSource = detail.AdjustmentLinks;
            // Any cloud preview belongs to the snapshot that was replaced, so it is dropped; a
            // reload after a merge also clears the merged preview here.
            ClearCloudPreview();
            ApplyCountFilter();
            UpdateUnitColumns();
        }
        finally { _populating = false; }

        // Cleared before fetching, so a failed fetch leaves no old rows behind. Failures only
        // change the notice and do not fail the reload.
        _adjustment = null;
        PositiveRows.ItemsSource = NegativeRows.ItemsSource = null;
        try
        {
            _adjustment = await _service.GetAdjustmentPreviewAsync(id, _lifetime.Token);
            if (_disposed) return;
            PositiveRows.ItemsSource = _adjustment?.Positive;
            NegativeRows.ItemsSource = _adjustment?.Negative;
            AdjustmentNotice.Text = _adjustment?.Notice ?? "A pré-visualização dos acertos ainda não está disponível.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!_disposed) AdjustmentNotice.Text =
                "Não foi possível actualizar os acertos. Actualize a ficha antes de continuar.";
        }
        // Any state other than Counting gets the closed-inventory text.
        InventoryStatus.Text = detail.Header.State == InventoryState.Counting
            ? "Contagens por preencher são diferentes de zero. Guarde antes de conferir ou encerrar."
            : "Inventário encerrado. As contagens estão preservadas; os acertos permanecem separados da emissão e do stock.";
    }

    void PopulateCatalogs()
    {
        if (_catalog is null) return;
        _populating = true;
        try
        {
            // The first entry has id 0 as a placeholder, which ReadPreparation rejects as "no
            // warehouse".
            WarehouseInput.ItemsSource = new[] { new InventoryOption(0, "Seleccione o armazém", null) }
                .Concat(_catalog.Warehouses).ToArray();
            WarehouseInput.SelectedIndex = 0;
            FillOptions(FamilyInput, _catalog.Families);
            FillOptions(SubfamilyInput, _catalog.Subfamilies);
            FillOptions(CategoryInput, _catalog.Categories);
            FillOptions(ArticleTypeInput, _catalog.ArticleTypes);
            // The placeholder document type with id 0 fails the positive and negative type checks
            // in ReadPreparation.
            PositiveTypeInput.ItemsSource = new[] { new InventoryDocumentType(0, "Sem tipo definido", 0) }
                .Concat(_catalog.PositiveDocumentTypes).ToArray();
            PositiveTypeInput.SelectedIndex = 0;
            NegativeTypeInput.ItemsSource = new[] { new InventoryDocumentType(0, "Sem tipo definido", 0) }
                .Concat(_catalog.NegativeDocumentTypes).ToArray();
            NegativeTypeInput.SelectedIndex = 0;
        }
        finally { _populating = false; }
    }

    static void FillOptions(ComboBox box, IEnumerable<InventoryOption> options)
    {
        box.ItemsSource = new[] { new InventoryOption(0, "Todos", null) }.Concat(options).ToArray();
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// When the id is not listed, a synthetic option is appended and ItemsSource is replaced. For
    /// example, id 7 with a blank name shows "ID 7".
    /// </summary>
    static void Select(ComboBox box, int id, string name)
    {
        var option = box.Items.OfType<InventoryOption>().FirstOrDefault(item => item.Id == id);
        if (option is null)
        {
            option = new InventoryOption(id, string.IsNullOrWhiteSpace(name) ? $"ID {id}" : name, null);
            box.ItemsSource = box.Items.OfType<InventoryOption>().Append(option).ToArray();
        }
        box.SelectedItem = option;
    }

    /// <summary>
    /// A null id maps to 0, the placeholder. An id that is not listed falls back to the first item,
    /// also the placeholder.
    /// </summary>
    static void SelectDocumentType(ComboBox box, int? id) =>
        box.SelectedItem = box.Items.OfType<InventoryDocumentType>().FirstOrDefault(item => item.Id == (id ?? 0))
            ?? box.Items.OfType<InventoryDocumentType>().FirstOrDefault();

    /// <summary>
    /// Restores wizard defaults: empty name and note, today's date, the current time, the first
    /// item in every combo, stock articles only and no discontinued articles.
    /// </summary>
    void ResetPreparation()
    {
        _populating = true;
        try
        {
            NameInput.Clear();
            PreparationNote.Clear();
            SnapshotDate.SelectedDate = DateTime.Today;
            SnapshotTime.Text = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            ValuationInput.SelectedIndex = CountingUnitInput.SelectedIndex =
                StockFilterInput.SelectedIndex = WarehouseInput.SelectedIndex =
                FamilyInput.SelectedIndex = SubfamilyInput.SelectedIndex =
                CategoryInput.SelectedIndex = ArticleTypeInput.SelectedIndex =
                PositiveTypeInput.SelectedIndex = NegativeTypeInput.SelectedIndex = 0;
            StockArticlesOnly.IsChecked = true;
            IncludeDiscontinued.IsChecked = false;
        }
        finally { _populating = false; }
        // Cleared after the try block because the _populating guard already stopped these
        // assignments from setting the flag.
        _preparationDirty = false;
        // A fresh preparation id, so a reset wizard is never sent under an earlier attempt's id.
        _prepareOperation = Guid.NewGuid();
    }

    void PreparationChanged(object sender, RoutedEventArgs e)
    {
        // Only a new inventory has an editable wizard; once an id exists, input here no longer
        // counts as unsaved.
        if (!_ready || _populating || InventoryId is not null) return;
        _preparationDirty = true;
        UpdateState();
    }

    void FamilyChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _populating) return;
        var family = (FamilyInput.SelectedItem as InventoryOption)?.Id;
        FillOptions(SubfamilyInput, _catalog?.Subfamilies.Where(
            row => family is null or 0 || row.ParentId == family) ?? []);
        PreparationChanged(sender, e);
    }

    /// <summary>
    /// Checks the inputs in order and stops at the first failure, writing its message to the status
    /// bar and returning null: name, warehouse, both adjustment document types, then date and time.
    /// </summary>
    InventoryPreparation? ReadPreparation()
    {
        if (string.IsNullOrWhiteSpace(NameInput.Text))
        {
            InventoryStatus.Text = "Indique o nome do inventário.";
            return null;
        }
        if ((WarehouseInput.SelectedItem as InventoryOption) is not { Id: > 0 } warehouse)
        {
            InventoryStatus.Text = "Seleccione um armazém existente.";
            return null;
        }
        if (((PositiveTypeInput.SelectedItem as InventoryDocumentType)?.Id ?? 0) <= 0
            || ((NegativeTypeInput.SelectedItem as InventoryDocumentType)?.Id ?? 0) <= 0)
        {
            InventoryStatus.Text = "Seleccione os tipos de acerto positivo e negativo antes de preparar o inventário.";
            return null;
        }
        // The time must match "HH:mm" under invariant culture, so a value such as "14h30" is
        // rejected.
        if (SnapshotDate.SelectedDate is not { } date
            || !TimeOnly.TryParseExact(SnapshotTime.Text, "HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var time))
        {
            InventoryStatus.Text = "Indique a data e a hora de preparação (HH:mm).";
            return null;
        }

        return new InventoryPreparation
        {
            Name = NameInput.Text,
            WarehouseId = warehouse.Id,
            SnapshotAt = DateTime.SpecifyKind(date.Date + time.ToTimeSpan(), DateTimeKind.Unspecified),
            Valuation = (ValuationInput.SelectedItem as Choice<InventoryValuation>)?.Value ??
                InventoryValuation.AverageCost,
            CountingUnit = (CountingUnitInput.SelectedItem as Choice<InventoryCountingUnit>)?.Value ??
                InventoryCountingUnit.Stock,
            FamilyId = SelectedId(FamilyInput),
            SubfamilyId = SelectedId(SubfamilyInput),
            CategoryId = SelectedId(CategoryInput),
            ArticleTypeId = SelectedId(ArticleTypeInput),
            StockFilter = (StockFilterInput.SelectedItem as Choice<InventoryStockFilter>)?.Value ??
                InventoryStockFilter.All,
            StockArticlesOnly = StockArticlesOnly.IsChecked == true,
            IncludeDiscontinued = IncludeDiscontinued.IsChecked == true,
            PositiveDocumentTypeId = (PositiveTypeInput.SelectedItem as InventoryDocumentType)?.Id is > 0
                ? ((InventoryDocumentType)PositiveTypeInput.SelectedItem).Id : null,
            NegativeDocumentTypeId = (NegativeTypeInput.SelectedItem as InventoryDocumentType)?.Id is > 0
                ? ((InventoryDocumentType)NegativeTypeInput.SelectedItem).Id : null,
            Note = PreparationNote.Text,
            OperationId = _prepareOperation
        };
    }

    static int? SelectedId(ComboBox box) =>
        (box.SelectedItem as InventoryOption)?.Id is > 0 ? ((InventoryOption)box.SelectedItem).Id : null;

    /// <summary>Saves the preparation or the visible count inputs.</summary>
    /// <returns>A task that completes when the current operation has been handled.</returns>
    public async Task SaveCurrentAsync()
    {
        // Read-only connections and overlapping calls return silently.
        if (_busy || _disposed || !_service.CanEdit) return;
        // With no id yet, the save prepares a new inventory; with an id, it saves counts.
        if (InventoryId is null)
        {
            if (ReadPreparation() is not { } draft) return;
            await BusyAsync(async () =>
            {
                var result = await _service.PrepareAsync(draft, _lifetime.Token);
                if (_disposed) return;
                InventoryStatus.Text = result.Message;
                // Only a Saved result with a positive id switches the view to the new inventory.
                // Any other result leaves the wizard and its prepare id unchanged for another try.
                if (result.Status == InventoryResultStatus.Saved && result.Id is > 0)
                {
                    InventoryId = result.Id;
                    _prepareOperation = Guid.NewGuid();
                    // Reloading fills the count grid, and UpdateState then disables the wizard
                    // because InventoryId is now set.
                    await ReloadDetailCoreAsync(result.Id.Value);
                    InventoryTabs.SelectedItem = CountTab;
                    Saved?.Invoke(result.Id.Value, DisplayName);
                    await LoadCloudStatusAsync();
                }
            }, "A preparar o inventário…");
            return;
        }

        // Counts are saved only while the inventory is Counting, and only after pending grid edits
        // commit without validation errors.
        if (_detail?.Header.State != InventoryState.Counting || !CommitCounts()) return;
        var edits = _counts.Where(row => row.IsChanged).Select(row => row.Edit()).ToArray();
        // Typing can set _gridInputDirty without changing any value, for example by retyping the
        // same number, so the flag clears here instead of sending an empty command.
        if (edits.Length == 0)
        {
            _gridInputDirty = false;
            InventoryStatus.Text = "Não existem alterações de contagem para guardar.";
            UpdateState();
            return;
        }
        // Carries the header RowVersion loaded with the detail and the current counts id. The id
        // stays the same across failed saves until the next reload or discard.
        var command = new InventoryCountsCommand(InventoryId.Value, _detail.Header.RowVersion, edits,
            _countsOperation);
        await BusyAsync(async () =>
        {
            var result = await _service.SaveCountsAsync(command, _lifetime.Token);
            if (_disposed) return;
            InventoryStatus.Text = result.Message;
            if (result.Status == InventoryResultStatus.Saved)
            {
                // The reload writes its own state text to the status bar, so the save message is
                // shown again afterwards.
                await ReloadDetailCoreAsync(InventoryId.Value);
                InventoryStatus.Text = result.Message;
                Saved?.Invoke(InventoryId.Value, DisplayName);
            }
        }, "A guardar as contagens…");
    }

    bool CommitCounts()
    {
        // Commits the cell, then the row, then searches the whole visual tree of the grid for
        // validation errors. The message repeats the limits that CountLine enforces.
        if (!CountRows.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !CountRows.CommitEdit(DataGridEditingUnit.Row, true) ||
            Descendants(CountRows).Any(Validation.GetHasError))
        {
            InventoryStatus.Text = "Corrija os valores da contagem: números não negativos com até 8 casas decimais e observações até 500 caracteres.";
            return false;
        }
        return true;
    }

    async Task FinishAsync()
    {
        // Closing is possible only for a loaded Counting inventory on an editable connection.
        if (_busy || _detail is null || InventoryId is null || _detail.Header.State != InventoryState.Counting ||
            !_service.CanEdit) return;
        // Checked before the uncounted test, because _detail.Lines holds saved values only and
        // unsaved counts would not be seen there.
        if (HasUnsavedChanges)
        {
            InventoryStatus.Text = "Guarde ou cancele as alterações antes de encerrar a contagem.";
            return;
        }
        // Every line needs a saved count; an explicit zero counts as counted, while an empty field
        // does not.
        if (_detail.Lines.Any(line => !line.IsCounted))
        {
            InventoryStatus.Text = "Existem linhas por contar. Indique também os zeros explícitos antes de encerrar.";
            return;
        }
        if (ZenvitorMessageBox.Show(Window.GetWindow(this),
                "Confirma o encerramento da contagem? As contagens ficam definitivas. Os acertos serão preparados separadamente e este passo não movimenta stock nem emite documentos.",
                "Encerrar inventário", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var command = new InventoryCloseCommand(InventoryId.Value, _detail.Header.RowVersion, _closeOperation);
        await BusyAsync(async () =>
        {
            var result = await _service.CloseAsync(command, _lifetime.Token);
            if (_disposed) return;
            InventoryStatus.Text = result.Message;
            if (result.Status == InventoryResultStatus.Saved)
            {
                // A new close id only after success; a failed close keeps its id for another
                // attempt.
                _closeOperation = Guid.NewGuid();
                await ReloadDetailCoreAsync(InventoryId.Value);
                // Opens the results tab so the adjustment preview loaded by the reload is shown.
                InventoryTabs.SelectedItem = ResultsTab;
                Saved?.Invoke(InventoryId.Value, DisplayName);
            }
        }, "A encerrar a contagem…");
    }

    async Task LoadCloudStatusAsync()
    {
        try
        {
            // With no cloud service the status is set locally as unconfigured and no call is made.
            _cloudStatus = _cloud is null
                ? new InventoryCloudStatus(false, "A ligação à contagem cloud não está configurada neste posto.")
                : await _cloud.GetStatusAsync(_lifetime.Token);
            if (!_disposed) CloudStatus.Text = _cloudStatus.Message;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The local count service remains usable when the separate counting endpoint is unavailable.
            _cloudStatus = new InventoryCloudStatus(false, "Não foi possível confirmar a ligação cloud. Tente actualizar a ficha.");
            // The fallback status reports the service as unconfigured, so UpdateState disables the
            // cloud buttons until the next refresh.
            if (!_disposed) CloudStatus.Text = _cloudStatus.Message;
        }
    }

    /// <summary>
    /// Needs saved counts, a loaded inventory and a configured cloud service. Only unsaved input
    /// produces a message; the other failures return false silently.
    /// </summary>
    bool CanUseSavedCounts()
    {
        if (HasUnsavedChanges)
        {
            InventoryStatus.Text = "Guarde ou cancele as alterações antes de utilizar a contagem cloud.";
            return false;
        }
        return _detail is not null && InventoryId is not null && _cloud is not null &&
            _cloudStatus?.Configured == true;
    }

    async void ExportCloudClick(object sender, RoutedEventArgs e)
    {
        // Export requires a Counting inventory on an editable connection; failures inside are
        // reported by BusyAsync, since this handler is async void.
        if (_busy || _detail is null || InventoryId is null || _cloud is null ||
            _detail.Header.State != InventoryState.Counting || !CanUseSavedCounts() || !_service.CanEdit) return;
        if (ZenvitorMessageBox.Show(Window.GetWindow(this),
                $"Publicar o inventário local {_detail.Header.Code}, do armazém {_detail.Header.Warehouse}, no serviço de contagem configurado?",
                "Contagem cloud", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await BusyAsync(async () =>
        {
            // Sends the saved header RowVersion with the export id, which changes only after a
            // successful export.
            var result = await _cloud.ExportAsync(InventoryId.Value, _detail.Header.RowVersion,
                _exportOperation, _lifetime.Token);
            if (_disposed) return;
            InventoryStatus.Text = result.Message;
            CloudStatus.Text = result.Message;
            if (result.Status == InventoryResultStatus.Saved)
            {
                _exportOperation = Guid.NewGuid();
                // Clearing the code box also raises LegacyCloudCodeChanged, which clears the
                // preview again and updates state.
                LegacyCloudCode.Clear();
                ClearCloudPreview();
            }
        }, "A enviar o inventário para contagem…");
    }

    async void PreviewCloudClick(object sender, RoutedEventArgs e) => await PreviewCloudAsync();

    /// <summary>Obtains the cloud inventory for review without applying it.</summary>
    /// <returns>A task that completes when the preview has been displayed.</returns>
    public async Task PreviewCloudAsync()
    {
        if (_busy || !CanUseSavedCounts()) return;
        await BusyAsync(async () =>
        {
            // An empty code asks for the cloud copy of this inventory. Otherwise the code must be
            // exactly eight hexadecimal characters: "0A1B2C3D" passes, while a seven-character
            // code or one containing "G" is rejected before any call.
            var legacyCode = LegacyCloudCode.Text.Trim();
            if (legacyCode.Length > 0 && (legacyCode.Length != 8 ||
                legacyCode.Any(character => !Uri.IsHexDigit(character))))
            {
                CloudStatus.Text = "O código cloud deve conter oito caracteres hexadecimais.";
                return;
            }
            var preview = legacyCode.Length == 0
                ? await _cloud!.PreviewImportAsync(InventoryId!.Value, _lifetime.Token)
                : await _cloud!.PreviewLegacyAsync(InventoryId!.Value, legacyCode, _lifetime.Token);
            if (_disposed) return;
            // The preview is dropped when it belongs to another inventory or was built from a
            // different RowVersion than the loaded one, because it would be merged onto counts
            // that changed.
            if (preview.InventoryId != InventoryId!.Value || preview.LocalVersion != _detail!.Header.RowVersion)
            {
                CloudStatus.Text = "A ficha mudou. Actualize antes de conferir a contagem cloud.";
                ClearCloudPreview();
                return;
            }
            _cloudPreview = preview;
            // Each preview gets its own merge id, so a merge always refers to the preview it was
            // confirmed on.
            _mergeOperation = Guid.NewGuid();
            CloudRows.ItemsSource = preview.Rows;
            // Unticked on every new preview, so each preview needs its own explicit confirmation.
            ConfirmCloudMerge.IsChecked = false;
            // The QR code shows the preview's tax id and code until ClearCloudPreview restores the
            // local ones.
            SetQr(preview.CompanyTaxId, preview.Code);
            RemoteInventoryId.Text = preview.RemoteInventoryId > 0
                ? preview.RemoteInventoryId.ToString(CultureInfo.InvariantCulture) : "—";
            // The row count comes first, then the warnings joined with " · ".
            CloudStatus.Text = $"{preview.Rows.Count:N0} linhas recebidas para conferência. " +
                string.Join(" · ", preview.Warnings);
            InventoryStatus.Text = preview.CanMerge
                ? "Contagem recebida para conferência. Ainda não foi aplicada."
                : "Contagem recebida apenas para consulta. Não pode ser aplicada sem validação e um mapa seguro.";
        }, "A obter a contagem para conferência…");
    }

    async void MergeCloudClick(object sender, RoutedEventArgs e) => await ApplyCloudPreviewAsync();

    /// <summary>Applies the currently obtained cloud counts after explicit confirmation.</summary>
    /// <returns>A task that completes when the apply operation has been handled.</returns>
    public async Task ApplyCloudPreviewAsync()
    {
        // Applying requires a preview that allows merging, the confirmation tick, a Counting
        // inventory and no unsaved input.
        if (_busy || _detail?.Header.State != InventoryState.Counting || _cloudPreview is not { CanMerge: true } preview ||
            ConfirmCloudMerge.IsChecked != true || !CanUseSavedCounts() || !_service.CanEdit) return;
        await BusyAsync(async () =>
        {
            // Sends the stored preview object with its merge id, not the rows currently shown in
            // the grid.
            var result = await _cloud!.MergeAsync(preview, _mergeOperation, _lifetime.Token);
            if (_disposed) return;
            InventoryStatus.Text = result.Message;
            if (result.Status == InventoryResultStatus.Saved)
            {
                // The reload clears the merged preview and replaces the status text, so the merge
                // message is shown again afterwards.
                await ReloadDetailCoreAsync(InventoryId!.Value);
                InventoryStatus.Text = result.Message;
                Saved?.Invoke(InventoryId.Value, DisplayName);
            }
        }, "A aplicar a contagem conferida…");
    }

    void ClearCloudPreview()
    {
        _cloudPreview = null;
        CloudRows.ItemsSource = null;
        ConfirmCloudMerge.IsChecked = false;
        RemoteInventoryId.Text = "—";
        // Puts the QR code back to the local inventory's identity when a detail is loaded.
        if (_detail is not null) SetQr(_detail.CompanyTaxId, _detail.Header.Code);
    }

    void SetQr(string? taxId, string? code)
    {
        // The payload is the tax id, "/", then the code; either value blank clears the image.
        InventoryQr.Source = string.IsNullOrWhiteSpace(taxId) || string.IsNullOrWhiteSpace(code)
            ? null
            : InventoryQrCode.Create(taxId + "/" + code);
        QrPayload.Text = InventoryQr.Source is null
            ? "Identificador indisponível nesta empresa."
            : taxId + "/" + code;
    }

    void LegacyCloudCodeChanged(object sender, RoutedEventArgs e)
    {
        // Any change to the cloud code makes the current preview invalid, so it is discarded.
        if (!_ready || _populating) return;
        ClearCloudPreview();
        UpdateState();
    }

    /// <summary>
    /// Lets one operation run at a time: a second call while _busy is set returns at once.
    /// ReloadDetailCoreAsync and LoadCloudStatusAsync do not check _busy and can therefore run
    /// inside an action. An error other than cancellation after disposal, or running out of memory,
    /// becomes a generic message; the fields and unsaved input stay as they were.
    /// </summary>
    async Task BusyAsync(Func<Task> action, string status)
    {
        if (_busy || _disposed) return;
        _busy = true;
        UpdateState();
        InventoryStatus.Text = status;
        try { await action.Invoke(); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!_disposed)
                InventoryStatus.Text = "Não foi possível confirmar a operação. As alterações por guardar foram mantidas. Verifique a ligação e tente novamente.";
        }
        finally
        {
            // After disposal the flag stays set and controls are not touched.
            if (!_disposed) { _busy = false; UpdateState(); }
        }
    }

    void UpdateState()
    {
        // Does nothing before construction finishes or after disposal.
        if (!_ready || _disposed) return;
        // preparing is true while no inventory exists yet, that is while the preparation wizard is
        // active.
        var preparing = InventoryId is null;
        var counting = _detail?.Header.State == InventoryState.Counting;
        PreparationEditor.IsEnabled = PreparationFilters.IsEnabled = preparing && _service.CanEdit && !_busy;
        PreparationFilters.Visibility = preparing ? Visibility.Visible : Visibility.Collapsed;
        CountTab.IsEnabled = CloudTab.IsEnabled = ResultsTab.IsEnabled = InventoryId is not null;
        // The grid accepts input only on an editable connection, while the inventory is Counting
        // and nothing is running.
        CountRows.IsReadOnly = !_service.CanEdit || !counting || _busy;
        SaveInventory.Content = preparing ? "Preparar inventário" : "Guardar contagens";
        // In the wizard, Save stays enabled and ReadPreparation reports missing fields. While
        // counting it needs unsaved changes.
        SaveInventory.IsEnabled = !_busy && _service.CanEdit && (preparing || counting && HasUnsavedChanges);
        CancelInventory.IsEnabled = !_busy && HasUnsavedChanges;
        ReloadInventory.IsEnabled = !_busy;
        PrintInventory.IsEnabled = !_busy && _detail is not null && !HasUnsavedChanges;
        // Closing additionally requires every saved line to be counted, matching the checks in
        // FinishAsync.
        CloseInventory.IsEnabled = !_busy && _service.CanEdit && counting &&
            !HasUnsavedChanges && _detail?.Lines.All(line => line.IsCounted) == true;
        ExportCloud.IsEnabled = !_busy && _service.CanEdit && counting && _cloudStatus?.Configured == true &&
            !HasUnsavedChanges;
        // Previews are allowed in any state, even without edit rights, since they only read;
        // merging still needs a Counting inventory.
        PreviewCloud.IsEnabled = !_busy && _cloudStatus?.Configured == true && InventoryId is not null &&
            !HasUnsavedChanges;
        MergeCloud.IsEnabled = !_busy && _service.CanEdit && counting && _cloudPreview?.CanMerge == true &&
            ConfirmCloudMerge.IsChecked == true && !HasUnsavedChanges;
        ConfirmCloudMerge.IsEnabled = !_busy && _cloudPreview?.CanMerge == true;
        // Drafts can be created only after closing, while the state is ClosedPendingAdjustments
        // and an adjustment preview was loaded.
        CreateAdjustmentDrafts.IsEnabled = !_busy && !HasUnsavedChanges &&
            _service.CanEdit && _adjustments is not null &&
            _detail?.Header.State == InventoryState.ClosedPendingAdjustments && _adjustment is not null;
    }

    /// <summary>
    /// Each edit raises several notifications, one for the field and four for the derived
    /// properties; every one refreshes the buttons and status.
    /// </summary>
    void CountChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_populating) return;
        UpdateState();
        InventoryStatus.Text = "Contagens alteradas. Guarde para actualizar as diferenças.";
    }

    void CountTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only text typed into the focused editor counts. Text that code writes into unfocused
        // boxes while cells are built or reformatted is ignored.
        if (_populating || e.OriginalSource is not TextBox { IsKeyboardFocusWithin: true }) return;
        // Cell validation and RowEditEnding can create additional internal TextChanged notifications after
        // the business input has already been applied to the count model.
        _gridInputDirty = true;
        // The flag stays set until a save with no edits, a reload or a discard clears it.
        UpdateState();
    }

    void CountBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Blocks editing even when IsReadOnly has not been refreshed yet, for example during an
        // operation.
        if (_busy || _detail?.Header.State != InventoryState.Counting || !_service.CanEdit) e.Cancel = true;
    }

    /// <summary>
    /// Runs after the cell commits, when the new value is already in the CountLine, so IsChanged
    /// and the buttons reflect it.
    /// </summary>
    void CountCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(UpdateState));

    void CountFilterChanged(object sender, RoutedEventArgs e) => ApplyCountFilter();

    void ApplyCountFilter()
    {
        if (!_ready) return;
        var search = CountSearch.Text;
        var state = (LineStateFilter.SelectedItem as Choice<int>)?.Value ?? 0;
        var view = CollectionViewSource.GetDefaultView(_counts);
        // A row being edited is committed first; if the commit fails, the filter is left unchanged
        // and the error message stays.
        if (view is IEditableCollectionView editable && editable.IsEditingItem && !CommitCounts()) return;
        // Search is case-insensitive on code, description, lot and barcode, and empty search
        // matches every row. The state filter reads the saved Original line, so a row just typed
        // into stays under "Por contar" until it is saved.
        view.Filter = item => item is CountLine row &&
            (search.Length == 0 ||
                row.ArticleCode.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                row.Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                row.Lot.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                row.Barcode.Contains(search, StringComparison.OrdinalIgnoreCase)) &&
            (state == 0 ||
                state == 1 && !row.Original.IsCounted ||
                state == 2 && row.Original.IsCounted ||
                state == 3 && row.Original.Difference is { } difference && difference != 0);
        CountRows.ItemsSource = view;
    }

    void UnitColumnsChanged(object sender, RoutedEventArgs e) => UpdateUnitColumns();

    /// <summary>
    /// Shows the column group of the chosen counting unit, or all three groups when ShowAllUnits is
    /// ticked. For example, Wholesale with the box unticked hides the stock count and the retail
    /// unit, factor and count columns.
    /// </summary>
    void UpdateUnitColumns()
    {
        if (!_ready) return;
        var all = ShowAllUnits.IsChecked == true;
        var unit = _detail?.CountingUnit ?? InventoryCountingUnit.Stock;
        StockCountColumn.Visibility = all || unit == InventoryCountingUnit.Stock ? Visibility.Visible : Visibility.Collapsed;
        var wholesaleVisibility = all || unit == InventoryCountingUnit.Wholesale ? Visibility.Visible : Visibility.Collapsed;
        WholesaleUnitColumn.Visibility = WholesaleFactorColumn.Visibility = WholesaleCountColumn.Visibility = wholesaleVisibility;
        var retailVisibility = all || unit == InventoryCountingUnit.Retail ? Visibility.Visible : Visibility.Collapsed;
        RetailUnitColumn.Visibility = RetailFactorColumn.Visibility = RetailCountColumn.Visibility = retailVisibility;
    }

    void CloudConfirmationChanged(object sender, RoutedEventArgs e) => UpdateState();

    async void CreateAdjustmentDraftsClick(object sender, RoutedEventArgs e) =>
        await CreateAdjustmentDraftsAsync();

    /// <summary>Creates missing reviewable adjustment drafts without issuing or touching stock.</summary>
    /// <returns>A task that completes when creation or recovery has finished.</returns>
    public async Task CreateAdjustmentDraftsAsync()
    {
        // Re-checks the button's enabled state, so callers of this public method get the same
        // conditions that UpdateState applies.
        if (_busy || !CreateAdjustmentDrafts.IsEnabled || _detail is null || InventoryId is null ||
            _adjustments is null) return;
        await BusyAsync(async () =>
        {
            var result = await _adjustments.CreateAsync(InventoryId.Value, _detail.Header.RowVersion, _lifetime.Token);
            if (_disposed) return;
            // Only positive, distinct draft ids are used; the first ten of them are opened.
            var ids = result.DraftIds.Where(id => id > 0).Distinct().ToArray();
            foreach (var id in ids.Take(10)) OpenDocumentRequested?.Invoke(DocumentKey.Draft(id));
            // A result that is not Saved but still returned drafts gets extra text saying those
            // drafts are available and the rest can be resumed.
            var message = result.Message + (ids.Length > 0 && result.Status != InventoryResultStatus.Saved
                ? " Os rascunhos já criados foram disponibilizados para conferência. A preparação restante pode ser retomada sem os duplicar."
                : "");
            // A failed reload here is handled locally, so the creation message survives instead of
            // being replaced by BusyAsync's generic text.
            try
            {
                await ReloadDetailCoreAsync(InventoryId.Value);
                // Saved is raised when any draft exists or the result succeeded, so the host can
                // refresh its links.
                if (ids.Length > 0 || result.Status == InventoryResultStatus.Saved) Saved?.Invoke(InventoryId.Value, DisplayName);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                message += " Não foi possível actualizar os vínculos. Actualize a ficha antes de continuar.";
            }
            // Written after the reload because the reload replaces the status text.
            InventoryStatus.Text = message;
        }, "A preparar os rascunhos de acerto…");
    }

    void OpenAdjustmentClick(object sender, RoutedEventArgs e)
    {
        // The link comes from the clicked element's data context. A draft id takes precedence over
        // a legacy document id.
        if (sender is not FrameworkElement { DataContext: InventoryAdjustmentLink link }) return;
        if (link.DraftDocumentId is { } draft) OpenDocumentRequested?.Invoke(DocumentKey.Draft(draft));
        else if (link.LegacyDocumentId is { } legacy) OpenDocumentRequested?.Invoke(DocumentKey.Legacy(legacy));
    }

    /// <summary>Confirms whether the host may close this dirty inventory view.</summary>
    /// <returns>True when the view may be closed.</returns>
    public bool ConfirmClose()
    {
        // Refuses while an operation runs, so the view is not closed while a service call is still
        // running.
        if (_busy)
        {
            ZenvitorMessageBox.Show(Window.GetWindow(this), "Aguarde a conclusão da operação antes de fechar o inventário.", "Inventário");
            return false;
        }
        // A view without unsaved changes closes without a prompt.
        return !HasUnsavedChanges || ZenvitorMessageBox.Show(Window.GetWindow(this),
            "Existem alterações por guardar. Pretende sair sem as guardar?",
            "Inventário", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>Discards unsaved input and reloads the saved inventory after confirmation.</summary>
    /// <returns>A task that completes after any reload.</returns>
    public async Task RequestRefreshAsync()
    {
        // Uses the close confirmation as the discard confirmation, then clears _loaded so
        // LoadAsync fetches the detail again.
        if (_busy || !ConfirmClose()) return;
        DiscardChanges();
        _loaded = false;
        await LoadAsync();
    }

    void DiscardChanges()
    {
        // Pending grid edits are cancelled first, so they are not committed after the rows are
        // replaced.
        CountRows.CancelEdit(DataGridEditingUnit.Cell);
        CountRows.CancelEdit(DataGridEditingUnit.Row);
        // A new inventory gets default wizard values; an existing one gets its rows rebuilt from
        // the last saved detail.
        if (InventoryId is null) ResetPreparation();
        else if (_detail is not null)
        {
            _populating = true;
            try
            {
                _counts.Clear();
                foreach (var line in _detail.Lines)
                {
                    var editable = new CountLine(line);
                    editable.PropertyChanged += CountChanged;
                    _counts.Add(editable);
                }
                ApplyCountFilter();
            }
            finally { _populating = false; }
        }
        _gridInputDirty = false;
        _preparationDirty = false;
        // Discarded input gets a new counts id, so the next save is a new operation.
        _countsOperation = Guid.NewGuid();
        UpdateState();
    }

    async void SaveClick(object sender, RoutedEventArgs e) => await SaveCurrentAsync();

    async void ReloadClick(object sender, RoutedEventArgs e) => await RequestRefreshAsync();

    async void FinishClick(object sender, RoutedEventArgs e) => await FinishAsync();

    void CancelClick(object sender, RoutedEventArgs e)
    {
        // Discards without confirmation, unlike refresh and close.
        if (_busy) return;
        DiscardChanges();
        InventoryStatus.Text = "Alterações por guardar canceladas.";
    }

    void CloseClick(object sender, RoutedEventArgs e)
    {
        if (ConfirmClose()) CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    void GenerateCloudColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Known cloud properties get Portuguese headers; others keep the property name.
        if (new Dictionary<string, string>
        {
            ["RemoteLineId"] = "ID cloud", ["ArticleCode"] = "Código",
            ["Barcode"] = "Código de barras", ["Description"] = "Descrição",
            ["Unit"] = "Unidade", ["Stock"] = "Stock", ["Count"] = "Contagem",
            ["Counted"] = "Contado", ["Group"] = "Grupo"
        }.TryGetValue(e.PropertyName, out var header)) e.Column.Header = header;
        OperationalGridFormatting.ApplyNumeric(CloudRows, e);
        // Stock and Count show up to eight decimals with no trailing zeros in the view culture,
        // and null shows "—": 2 shows as "2", 1.5 keeps one decimal.
        if (e.PropertyName is "Stock" or "Count" && e.Column is DataGridTextColumn count)
            count.Binding = new Binding(e.PropertyName)
            {
                StringFormat = "#,0.########", TargetNullValue = "—", ConverterCulture = Culture
            };
    }

    void GenerateAdjustmentColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Internal ids are not shown as columns.
        if (e.PropertyName is "InventoryLineId" or "ArticleId")
        {
            e.Cancel = true;
            return;
        }
        if (new Dictionary<string, string>
        {
            ["ArticleCode"] = "Código", ["Description"] = "Descrição", ["Lot"] = "Lote",
            ["Color"] = "Cor", ["Unit"] = "Unidade", ["Quantity"] = "Quantidade",
            ["UnitPrice"] = "Preço unitário", ["Value"] = "Valor"
        }.TryGetValue(e.PropertyName, out var header)) e.Column.Header = header;
        if (sender is DataGrid grid) OperationalGridFormatting.ApplyNumeric(grid, e);
        // Quantity and UnitPrice use the same eight-decimal format and dash for null as the cloud
        // grid.
        if (e.PropertyName is "Quantity" or "UnitPrice" && e.Column is DataGridTextColumn numeric)
            numeric.Binding = new Binding(e.PropertyName)
            {
                StringFormat = "#,0.########", TargetNullValue = "—", ConverterCulture = Culture
            };
    }

    /// <summary>
    /// Depth-first, starting with the element itself. CommitCounts uses it to find any element with
    /// a validation error.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject item)
    {
        yield return item;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
            foreach (var child in Descendants(VisualTreeHelper.GetChild(item, i))) yield return child;
    }

    void PrintClick(object sender, RoutedEventArgs e)
    {
        // The Print button is disabled while input is unsaved, so the sheet always matches the
        // saved detail it prints.
        if (_disposed || !PrintInventory.IsEnabled ||
            _detail is not { } detail) return;
        ReportPrinting.Preview(Window.GetWindow(this), PrintStore,
            "Folha de contagem",
            report => AddCountSheet(report, detail));
    }

    /// <summary>
    /// Set by the host when the view is created and passed through to ReportPrinting.
    /// </summary>
    internal DocumentPrintStore? PrintStore { get; init; }

    static void AddCountSheet(FlowDocument report, InventoryDetail detail)
    {
        report.Blocks.Add(ReportPrinting.Paragraph(
            $"{detail.Header.Code} · {detail.Header.Name}\n{detail.Header.Warehouse} · {detail.Header.SnapshotAt:dd/MM/yyyy HH:mm}"));
        // Unlike the screen, the printed QR code depends only on the tax id.
        var qr = string.IsNullOrWhiteSpace(detail.CompanyTaxId) ? null
            : InventoryQrCode.Create(detail.QrPayload);
        if (qr is not null) report.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Image
            { Source = qr, Width = 100, Height = 100, HorizontalAlignment = HorizontalAlignment.Left }));
        report.Blocks.Add(ReportPrinting.Paragraph(
            "Stock, grosso e retalho são parcelas da mesma contagem. Campos vazios não são zeros."));
        // Each row gives the three count parts separately; an empty cell means not counted, not
        // zero.
        var rows = detail.Lines.Select(row => new[]
        {
            row.ArticleCode, row.Description, row.Lot, row.StockUnit,
            CountText(row.StockCount), CountText(row.WholesaleCount), CountText(row.RetailCount)
        });
        // The column widths are fractions that add up to 1.0.
        ReportPrinting.AddTable(report,
            ["Código", "Descrição", "Lote", "Unidade", "Stock", "Grosso", "Retalho"], rows,
            [0.13, 0.25, 0.13, 0.10, 0.13, 0.13, 0.13], 4);
    }

    /// <summary>
    /// Null becomes empty text, so uncounted fields stay blank on paper.
    /// </summary>
    static string CountText(decimal? value) =>
        value?.ToString("#,0.########", Culture) ?? "";

    /// <summary>
    /// Releases lifetime and event hooks.
    /// </summary>
    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        // Cancelling before disposing ends pending service calls with a cancellation that the
        // catch filters swallow.
        _lifetime.Cancel();
        _lifetime.Dispose();
        // Unhooks the rows and clears the events, so the view no longer calls handlers of the
        // host.
        foreach (var row in _counts) row.PropertyChanged -= CountChanged;
        CloseRequested = null;
        Saved = null;
        OpenDocumentRequested = null;
    }

    /// <summary>
    /// Pairs a combo value with its display label.
    /// </summary>
    sealed record Choice<T>(T Value, string Label);

    /// <summary>
    /// Editable copy of one saved line. It keeps the original for comparison and holds pending
    /// values for the three count parts and the note.
    /// </summary>
    sealed class CountLine : INotifyPropertyChanged
    {
        InventoryLine _original;
        decimal? _stock;
        decimal? _wholesale;
        decimal? _retail;
        string _note;

        public CountLine(InventoryLine original)
        {
            _original = original;
            _stock = _original.StockCount;
            _wholesale = _original.WholesaleCount;
            _retail = _original.RetailCount;
            _note = _original.Note;
        }

        public InventoryLine Original => _original;
        public string ArticleCode => _original.ArticleCode;
        public string Description => _original.Description;
        public string Barcode => _original.Barcode;
        public string Lot => _original.Lot;
        public string StockUnit => _original.StockUnit;
        public string WholesaleUnit => _original.WholesaleUnit;
        public string RetailUnit => _original.RetailUnit;
        public decimal WholesaleFactor => _original.WholesaleFactor;
        public decimal RetailFactor => _original.RetailFactor;
        public decimal SnapshotQuantity => _original.SnapshotQuantity;

        public decimal? StockCount
        {
            get => _stock;
            set
            {
                // Validation throws before assignment, so an invalid value is never stored; an
                // equal value raises no notification.
                Validate(value);
                if (_stock == value) return;
                _stock = value;
                Changed();
            }
        }

        public decimal? WholesaleCount
        {
            get => _wholesale;
            set
            {
                Validate(value);
                if (_wholesale == value) return;
                _wholesale = value;
                Changed();
            }
        }

        public decimal? RetailCount
        {
            get => _retail;
            set
            {
                Validate(value);
                if (_retail == value) return;
                _retail = value;
                Changed();
            }
        }

        public string Note
        {
            get => _note;
            set
            {
                // Notes longer than 500 characters are rejected by throwing, and the stored value
                // stays as it was.
                if (value.Length > 500) throw new ArgumentException("As observações admitem até 500 caracteres.");
                if (_note == value) return;
                _note = value;
                Changed();
            }
        }

        /// <summary>
        /// Compares each editable field with the saved line, so typing a value back to its original
        /// makes the row unchanged again.
        /// </summary>
        public bool IsChanged => _stock != _original.StockCount || _wholesale != _original.WholesaleCount ||
            _retail != _original.RetailCount || _note != _original.Note;
        /// <summary>
        /// Server values describe the saved counts, so they are hidden while a row is edited. For
        /// example, changing a stock count from 5 to 6 shows no difference until the save reloads
        /// the line.
        /// </summary>
        public decimal? CountedQuantity => IsChanged ? null : _original.CountedQuantity;
        public decimal? Difference => IsChanged ? null : _original.Difference;
        public decimal? DifferenceValue => IsChanged ? null : _original.DifferenceValue;
        /// <summary>
        /// Hidden when the saved line has no valuation price.
        /// </summary>
        public decimal? DisplayValuationPrice => _original.HasValuationPrice ? _original.ValuationPrice : null;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises the edited property, then the four derived ones, which all depend on IsChanged.
        /// </summary>
        void Changed([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            foreach (var derived in new[] { nameof(IsChanged), nameof(CountedQuantity), nameof(Difference), nameof(DifferenceValue) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(derived));
        }

        static void Validate(decimal? value)
        {
            // Null is allowed and means uncounted. Negatives and values with more than eight
            // decimals are rejected: 1.5 passes, and 1.123456789 rounds to 1.12345679, differs,
            // and throws.
            if (value < 0 || value is not null && decimal.Round(value.Value, 8) != value.Value)
                throw new ArgumentException("A contagem deve ser não negativa e admitir até 8 casas decimais.");
        }

        /// <summary>
        /// Pairs the saved line id and row version with the current values for
        /// InventoryCountsCommand.
        /// </summary>
        public InventoryCountEdit Edit() =>
            new(_original.Id, _original.RowVersion, _stock, _wholesale, _retail, _note);
    }
}
