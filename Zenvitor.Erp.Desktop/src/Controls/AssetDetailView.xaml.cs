/*
 * Shows one asset in a WPF control, and lets the user edit its data, record meter readings and
 * record maintenance entries on separate tabs; a null id means a new, unsaved asset. Loading is
 * lazy: the first time the control is visible it fetches the record, then fetches the rows for
 * whichever tab is selected. The state flags (_saving, _loading, _editing, _loaded) feed
 * UpdateState, which enables controls and raises StateChanged. _generation and _lifetime let
 * results from a refresh or Dispose that has since happened be dropped. Each dirty check compares
 * a snapshot of the current fields with a baseline taken at reset.
 */
global using System;
global using System.Collections.Generic;
global using System.Globalization;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
global using System.Windows;
global using System.Windows.Controls;
global using Zenvitor.Erp.Application.Operations;
using System.Windows.Data;

namespace Zenvitor.Erp.Desktop.Controls;

public partial class AssetDetailView : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>
    /// Used to parse typed dates and decimals and to format every displayed date and number, so
    /// input and display follow the same conventions.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-AO");
    private readonly IAssetOperationsService _service;
    /// <summary>
    /// Cancelled only in Dispose. The catch filters swallow OperationCanceledException only when
    /// this token fired; any other cancellation goes to the general error message.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Value-equality records. The dirty checks compare them with == and !=, so two snapshots of
    /// identical field text count as unchanged.
    /// </summary>
    private sealed record KindChoice(AssetKind Kind, string Label);
    private sealed record MeterChoice(AssetMeterKind Kind, string Label);
    private sealed record ReadingState(string Date, string Time, string Value, AssetMeterKind Kind);
    private sealed record MaintenanceState(string Date, string Subject, string Note, string DueDate, string Hours, string Km);
    private AssetRecord? _record;
    /// <summary>
    /// Baseline for DataDirty: BuildAssetDraft is compared against it, and ResetData replaces it
    /// from the loaded record.
    /// </summary>
    private AssetDraft _baseline = new() { Kind = AssetKind.Equipment };
    /// <summary>
    /// Row version of the loaded record, passed to validation and to SaveAssetAsync; it stays null
    /// while no record is loaded.
    /// </summary>
    private long? _dataVersion;
    /// <summary>
    /// _resetting mutes DraftChanged while fields are filled by code. _metersLoaded and
    /// _maintenanceLoaded mark a tab's rows as fetched for the current generation.
    /// </summary>
    private bool _ready, _resetting, _editing, _saving, _loading, _loaded, _disposed, _metersLoaded, _maintenanceLoaded, _findingOwner;
    private Task? _loadTask;
    private ReadingState? _readingBaseline;
    private MaintenanceState? _maintenanceBaseline;
    /// <summary>
    /// Replaced only by ResetReading and ResetMaintenance, so retrying a failed save of the same
    /// draft sends the same operation id again.
    /// </summary>
    private Guid _meterOperation = Guid.NewGuid(), _maintenanceOperation = Guid.NewGuid();
    /// <summary>
    /// Bumped on refresh and on Dispose (_generation) and on each owner search or Dispose
    /// (_ownerRevision). Async work captures the value first and drops its result if it changed.
    /// </summary>
    private int _generation, _ownerRevision;

    /// <summary>
    /// id must be null, meaning a new asset, or positive; 0 or -5 throws, while null does not match
    /// the &lt;= 0 pattern and so passes.
    /// </summary>
    public AssetDetailView(IAssetOperationsService service, int? id)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        if (id is <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        AssetId = id;
        InitializeComponent();
        DesktopShortcuts.SetAction(EditAsset, ShortcutAction.Edit); DesktopShortcuts.SetAction(CancelAsset, ShortcutAction.Cancel);
        foreach (var button in new[] { SaveAsset, SaveReading, SaveMaintenance }) DesktopShortcuts.SetAction(button, ShortcutAction.Save);
        KindInput.ItemsSource = new[] { new KindChoice(AssetKind.Vehicle, "Veículo"), new KindChoice(AssetKind.Generator, "Gerador"), new KindChoice(AssetKind.Equipment, "Equipamento") };
        // _ready must be true before the resets and UpdateState, because those methods return
        // early while it is false.
        _ready = true; ResetData(); ResetReading(); ResetMaintenance(); UpdateState();
        // Loaded and visibility changes can both fire. EnsureLoadedAsync returns the same
        // in-flight task, so only one initial load runs.
        Loaded += async (_, _) => await EnsureLoadedAsync();
        IsVisibleChanged += async (_, _) => { if (IsVisible) await EnsureLoadedAsync(); };
    }
    public int? AssetId { get; private set; }
    public string DisplayName => _record?.DisplayName ?? "Novo equipamento";
    public bool IsSaving => _saving;
    /// <summary>
    /// The _ready guard keeps the dirty checks from reading controls before construction finishes.
    /// </summary>
    public bool HasUnsavedChanges => _ready && (DataDirty || ReadingDirty || MaintenanceDirty);
    public event EventHandler? CloseRequested;
    public event Action<int, string>? Saved;
    public event EventHandler? StateChanged;

    /// <summary>
    /// Tab index 1 saves a reading, 2 saves maintenance, and any other index, including the data
    /// tab, saves the asset data.
    /// </summary>
    public Task SaveCurrentAsync() => AssetTabs.SelectedIndex switch { 1 => SaveReadingAsync(), 2 => SaveMaintenanceAsync(), _ => SaveDataAsync() };
    /// <summary>
    /// Data counts as dirty only in edit mode, so field changes made by code while read-only are
    /// not reported.
    /// </summary>
    private bool DataDirty => _editing && BuildAssetDraft() != _baseline;
    /// <summary>
    /// Null baselines count as clean. ResetReading and ResetMaintenance set the baselines after
    /// filling the fields with their defaults.
    /// </summary>
    private bool ReadingDirty => _readingBaseline is not null && ReadReadingState() != _readingBaseline;
    private bool MaintenanceDirty => _maintenanceBaseline is not null && ReadMaintenanceState() != _maintenanceBaseline;

    /// <summary>
    /// Does nothing while disposed or hidden. Before the first load it starts LoadInitialAsync;
    /// after that it loads only the selected tab's rows.
    /// </summary>
    private Task EnsureLoadedAsync()
    {
        if (_disposed || !IsVisible) return Task.CompletedTask;
        if (_loadTask is not null && !_loadTask.IsCompleted) return _loadTask;
        return !_loaded ? _loadTask = LoadInitialAsync() : EnsureTabAsync();
    }

    /// <summary>
    /// Existing assets are fetched. A new asset is marked loaded at once, and enters edit mode only
    /// if the service allows editing. _loading is cleared before the tab load so the tabs are
    /// enabled again.
    /// </summary>
    private async Task LoadInitialAsync()
    {
        _loading = true; UpdateState();
        try
        {
            if (AssetId is { } id) await LoadRecordAsync(true);
            else { _loaded = true; _editing = _service.CanEditAssets; AssetStatus.Text = _editing ? "Preencha os dados e guarde a nova ficha." : "Este acesso permite apenas consulta."; }
        }
        finally { if (!_disposed) { _loading = false; UpdateState(); } }
        if (!_disposed) await EnsureTabAsync();
    }

    /// <summary>
    /// Captures the generation before awaiting and discards the result if a refresh or Dispose
    /// happened meanwhile. resetFields false keeps whatever the user has typed and refreshes only
    /// the summary.
    /// </summary>
    private async Task LoadRecordAsync(bool resetFields)
    {
        if (AssetId is not { } id) return;
        var generation = _generation;
        try
        {
            var record = await _service.GetAssetAsync(id, _lifetime.Token);
            if (_disposed || generation != _generation) return;
            // A missing record, or one with another id, clears _loaded, which disables Edit and
            // both tab editors in UpdateState.
            if (record is null || record.Id != id) { _loaded = false; AssetStatus.Text = "Esta ficha já não está disponível."; return; }
            _record = record; _loaded = true; if (resetFields) ResetData(); UpdateSummary();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { if (!_disposed) AssetStatus.Text = "Não foi possível consultar a ficha. Tente actualizar novamente."; }
    }

    /// <summary>
    /// During a load it awaits the current load rather than starting another one. Unsaved changes
    /// need confirmation before they are discarded.
    /// </summary>
    public async Task RequestRefreshAsync()
    {
        if (_disposed || _saving) return;
        if (_loading) { if (_loadTask is not null) await _loadTask; return; }
        if (HasUnsavedChanges && !ConfirmDiscard("Actualizar a ficha e descartar as alterações por guardar?")) return;
        // Bumping the generation first makes late results from the old load be ignored. Clearing
        // the tab flags makes each tab fetch its rows again.
        _generation++; _loaded = false; _metersLoaded = _maintenanceLoaded = false; ResetData(); ResetReading(); ResetMaintenance();
        await EnsureLoadedAsync();
    }

    /// <summary>
    /// Closing is refused outright while a save is running, so a save result never arrives at a
    /// closed view.
    /// </summary>
    public bool ConfirmClose()
    {
        if (_saving) { ZenvitorMessageBox.Show("Aguarde a conclusão da gravação.", "Zenvitor ERP", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None); return false; }
        return !HasUnsavedChanges || ConfirmDiscard("Existem alterações por guardar. Fechar a ficha sem guardar?");
    }
    private bool ConfirmDiscard(string message) => ZenvitorMessageBox.Show(message, "Zenvitor ERP", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Registration is kept only for vehicles, and no selected kind means Equipment. A new asset
    /// gets Id 0 and an owner of null when the blank option is chosen.
    /// </summary>
    private AssetDraft BuildAssetDraft()
    {
        var kind = (KindInput.SelectedItem as KindChoice)?.Kind ?? AssetKind.Equipment;
        return new AssetDraft { Id = AssetId ?? 0, Code = CodeInput.Text, Name = NameInput.Text, Kind = kind,
            Registration = kind == AssetKind.Vehicle ? RegistrationInput.Text : null, Manufacturer = ManufacturerInput.Text,
            Model = ModelInput.Text, SerialNumber = SerialInput.Text, OwnerEntityId = (OwnerInput.SelectedItem as EntityCatalogOption)?.Id,
            Location = LocationInput.Text, IsActive = ActiveInput.IsChecked == true };
    }

    /// <summary>
    /// Rebuilds every data field from the loaded record, or from a blank Equipment draft, and makes
    /// that the new baseline. It also leaves edit mode unless the asset is new and editable.
    /// </summary>
    private void ResetData()
    {
        if (!_ready) return;
        _resetting = true;
        try
        {
            _baseline = _record?.ToDraft() ?? new AssetDraft { Kind = AssetKind.Equipment };
            _dataVersion = _record?.RowVersion;
            CodeInput.Text = _baseline.Code; NameInput.Text = _baseline.Name; RegistrationInput.Text = _baseline.Registration ?? "";
            ManufacturerInput.Text = _baseline.Manufacturer; ModelInput.Text = _baseline.Model; SerialInput.Text = _baseline.SerialNumber;
            LocationInput.Text = _baseline.Location; ActiveInput.IsChecked = _baseline.IsActive;
            // The baseline kind must be one of the three choices set in the constructor; First
            // throws otherwise.
            KindInput.SelectedItem = ((IEnumerable<KindChoice>)KindInput.ItemsSource).First(item => item.Kind == _baseline.Kind);
            // The owner list holds only the blank option and the current owner, because the full
            // catalogue arrives only through FindOwnerClick.
            var owners = new List<EntityCatalogOption>
            {
                new(null, "", "Sem titular indicado")
            };
            // An owner with no name is shown by number; owner 42, for example, shows as "Entidade
            // #42".
            if (_baseline.OwnerEntityId is { } currentOwner)
                owners.Add(new(currentOwner, "", string.IsNullOrWhiteSpace(_record?.OwnerName) ? $"Entidade #{currentOwner}" : _record!.OwnerName));
            OwnerInput.ItemsSource = owners;
            // Last selects the current owner when there is one, and otherwise the blank option.
            OwnerInput.SelectedItem = owners.Last();
            OwnerSearch.Clear(); _editing = AssetId is null && _service.CanEditAssets;
        }
        finally { _resetting = false; }
        // Runs after _resetting is cleared, so the StateChanged raised by UpdateState reaches
        // listeners.
        RefreshMeterKinds(); UpdateSummary(); UpdateState();
    }

    /// <summary>
    /// Kilometres are offered only when the saved record is a vehicle, whatever the kind selector
    /// shows. The previous meter choice is kept if it is still offered, and otherwise Hours is
    /// used.
    /// </summary>
    private void RefreshMeterKinds()
    {
        // Read before ItemsSource is replaced, because changing the selection changes
        // ReadReadingState and would make the check wrong.
        var dirty = ReadingDirty;
        var selected = (ReadingKind.SelectedItem as MeterChoice)?.Kind ?? AssetMeterKind.Hours;
        var choices = new List<MeterChoice> { new(AssetMeterKind.Hours, "Horas") };
        if (_record?.Kind == AssetKind.Vehicle) choices.Add(new(AssetMeterKind.Kilometres, "Quilómetros"));
        ReadingKind.ItemsSource = choices;
        ReadingKind.SelectedItem = choices.FirstOrDefault(item => item.Kind == selected) ?? choices[0];
        // A clean reading is given a new baseline, so swapping the meter list by itself never
        // marks it dirty.
        if (!dirty && _readingBaseline is not null) _readingBaseline = ReadReadingState();
        NextKmPanel.Visibility = _record?.Kind == AssetKind.Vehicle ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The next-maintenance summary joins up to three parts with " • ", for example a due date and
    /// "500 h". The kilometre part appears only for vehicles, and an empty list shows "—".
    /// </summary>
    private void UpdateSummary()
    {
        AssetHeading.Text = DisplayName;
        AssetIdentity.Text = _record is null ? "Nova ficha" : $"{_record.KindText} • {_record.Code} • {(_record.IsActive ? "Activo" : "Inactivo")}";
        HoursSummary.Text = Format(_record?.CurrentHours, "h");
        KmSummary.Text = _record?.Kind == AssetKind.Vehicle ? Format(_record.CurrentKilometres, "km") : "—";
        var next = new List<string>();
        if (_record?.NextDueDate is { } date) next.Add(date.ToString("dd/MM/yyyy", Culture));
        if (_record?.NextDueHours is { } hours) next.Add(Format(hours, "h"));
        if (_record?.Kind == AssetKind.Vehicle && _record.NextDueKilometres is { } km) next.Add(Format(km, "km"));
        MaintenanceSummary.Text = next.Count == 0 ? "—" : string.Join(" • ", next);
    }

    /// <summary>
    /// Central enable logic, called after every state change. Both saving and loading lock the
    /// tabs, and every call raises StateChanged so the host can refresh the title and dirty marker.
    /// </summary>
    private void UpdateState()
    {
        if (!_ready || _disposed) return;
        var busy = _saving || _loading;
        AssetTabs.IsEnabled = !busy;
        DataEditor.IsEnabled = _editing && !busy;
        // Edit needs a loaded, saved record with a positive row version and edit rights, and the
        // view must not already be in edit mode.
        EditAsset.IsEnabled = AssetId is not null && _loaded && _record?.RowVersion > 0 && _service.CanEditAssets && !_editing && !busy;
        SaveAsset.IsEnabled = _editing && _service.CanEditAssets && !busy;
        CancelAsset.IsEnabled = _editing && !busy; ReloadAsset.IsEnabled = !busy;
        // Readings and maintenance can be entered only for a saved, loaded, active asset.
        ReadingEditor.IsEnabled = MaintenanceEditor.IsEnabled = AssetId is not null && _loaded && _record?.IsActive == true && _service.CanEditAssets && !busy;
        FindOwner.IsEnabled = _editing && !busy && !_findingOwner;
        RegistrationPanel.Visibility = (KindInput.SelectedItem as KindChoice)?.Kind == AssetKind.Vehicle ? Visibility.Visible : Visibility.Collapsed;
        if (AssetId is null) ReadingStatus.Text = MaintenanceStatus.Text = "Guarde primeiro a ficha para registar leituras e manutenção.";
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fetches the selected tab's rows once per generation. Rows are filtered to this asset id, and
    /// rows from a superseded generation are not shown.
    /// </summary>
    private async Task EnsureTabAsync()
    {
        if (_disposed || !_loaded || AssetId is not { } id || !IsVisible) return;
        var generation = _generation;
        try
        {
            if (AssetTabs.SelectedIndex == 1 && !_metersLoaded)
            {
                // The flag is set before the await so repeated calls during the fetch do not start
                // a second request.
                _metersLoaded = true; ReadingStatus.Text = "A consultar leituras…";
                try { var rows = (await _service.GetMeterReadingsAsync(id, _lifetime.Token)).Where(row => row.AssetId == id).ToArray(); if (!_disposed && generation == _generation) { ReadingRows.ItemsSource = rows; ReadingStatus.Text = rows.Length == 0 ? "Ainda não existem leituras." : $"{rows.Length:N0} leituras registadas."; } }
                catch { if (generation == _generation) _metersLoaded = false; throw; }
            }
            if (AssetTabs.SelectedIndex == 2 && !_maintenanceLoaded)
            {
                _maintenanceLoaded = true; MaintenanceStatus.Text = "A consultar intervenções…";
                try { var rows = (await _service.GetMaintenanceAsync(id, _lifetime.Token)).Where(row => row.AssetId == id).ToArray(); if (!_disposed && generation == _generation) { MaintenanceRows.ItemsSource = rows; MaintenanceStatus.Text = rows.Length == 0 ? "Ainda não existem intervenções." : $"{rows.Length:N0} intervenções registadas."; } }
                catch { if (generation == _generation) _maintenanceLoaded = false; throw; }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { if (!_disposed) { if (AssetTabs.SelectedIndex == 1) ReadingStatus.Text = "Não foi possível consultar as leituras."; else MaintenanceStatus.Text = "Não foi possível consultar a manutenção."; } }
    }

    /// <summary>
    /// Validates the draft against the row version and stops on the first message. On success it
    /// keeps the new id, fetches the server copy, takes a new baseline and raises Saved.
    /// </summary>
    public async Task SaveDataAsync()
    {
        if (_disposed || !_editing || _saving || _loading || !_service.CanEditAssets) return;
        var draft = BuildAssetDraft();
        var validation = AssetValidation.Validate(draft, _dataVersion);
        if (validation is not null) { AssetStatus.Text = validation; return; }
        // The asset kind decides which meters and kilometre fields the other tabs offer, so a kind
        // change is refused while those tabs hold unsaved input.
        if (draft.Kind != _baseline.Kind && (ReadingDirty || MaintenanceDirty)) { AssetStatus.Text = "Conclua ou descarte a leitura e a intervenção por guardar antes de mudar o tipo."; return; }
        _saving = true; UpdateState();
        try
        {
            var result = await _service.SaveAssetAsync(draft, _dataVersion, _lifetime.Token);
            if (_disposed) return;
            AssetStatus.Text = result.Message;
            // Any status other than Saved leaves the fields and edit mode unchanged and shows only
            // the service message. After a Saved status, a local record is built from the draft,
            // keeping the previous counters, so the heading is correct even if the reload fails.
            if (result.Status != AssetSaveStatus.Saved)
                return; var confirmedId = result.Id ?? AssetId; if (confirmedId is not > 0) { AssetStatus.Text = "Gravação confirmada. Actualize o catálogo para identificar a ficha."; return; } AssetId = confirmedId; _record = new AssetRecord { Id = confirmedId.Value, Code = draft.Code, Name = draft.Name, Kind = draft.Kind, Registration = draft.Registration, Manufacturer = draft.Manufacturer, Model = draft.Model, SerialNumber = draft.SerialNumber,
                OwnerEntityId = draft.OwnerEntityId, OwnerName = (OwnerInput.SelectedItem as EntityCatalogOption)?.Name ?? "", Location = draft.Location, IsActive = draft.IsActive, RowVersion = result.RowVersion ?? 0, CurrentHours = _record?.CurrentHours, CurrentKilometres = _record?.CurrentKilometres, NextDueDate = _record?.NextDueDate, NextDueHours = _record?.NextDueHours, NextDueKilometres = _record?.NextDueKilometres };
            // Reloading without resetting fields and then calling ResetData takes the new baseline
            // and leaves edit mode. The message is set again because a failed reload writes its
            // own error text.
            _loaded = true; await LoadRecordAsync(false); if (_disposed) return; ResetData(); Saved?.Invoke(AssetId.Value, _record.Name); AssetStatus.Text = result.Message;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { if (!_disposed) AssetStatus.Text = "Não foi possível confirmar a gravação. Os campos foram mantidos; actualize antes de voltar a alterar."; }
        finally { if (!_disposed) { _saving = false; UpdateState(); } }
    }

    /// <summary>
    /// ReadingEditor.IsEnabled is the gate, so the asset must be saved, loaded and active, and the
    /// user must have edit rights.
    /// </summary>
    public async Task SaveReadingAsync()
    {
        if (_disposed || _saving || !ReadingEditor.IsEnabled || AssetId is not { } id) return;
        // Date, time and value are all required. Number returns true with null for blank text, so
        // a blank value is caught by the null check.
        if (!Date(ReadingDate, out var date) || !TimeSpan.TryParseExact(ReadingTime.Text, @"hh\:mm", CultureInfo.InvariantCulture, out var time) ||
            !Number(ReadingValue.Text, out var value) || value is null)
        { ReadingStatus.Text = "Indique data, hora e leitura válidas."; return; }
        // Date and time are combined with an unspecified kind; 14:20 on the picked day becomes
        // that day at 14:20 with no time-zone conversion.
        var draft = new AssetMeterDraft { Kind = (ReadingKind.SelectedItem as MeterChoice)?.Kind ?? AssetMeterKind.Hours, OccurredAt = DateTime.SpecifyKind(date.Date + time, DateTimeKind.Unspecified), Value = value.Value, OperationId = _meterOperation };
        var validation = AssetValidation.Validate(id, draft);
        if (validation is not null) { ReadingStatus.Text = validation; return; }
        _saving = true; UpdateState();
        try
        {
            var result = await _service.AddMeterReadingAsync(id, draft, _lifetime.Token);
            if (_disposed) return; ReadingStatus.Text = result.Message;
            // After a saved reading, the reading fields are reset with a new operation id, and the
            // record is fetched again for current counters. The readings tab is also fetched
            // again.
            if (result.Status == AssetSaveStatus.Saved) { ResetReading(); _metersLoaded = false; await LoadRecordAsync(false); await EnsureTabAsync(); if (_disposed) return; ReadingStatus.Text = result.Message; Saved?.Invoke(id, _record?.Name ?? NameInput.Text); }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { if (!_disposed) ReadingStatus.Text = "Não foi possível confirmar a leitura. Os valores foram mantidos; tente novamente."; }
        finally { if (!_disposed) { _saving = false; UpdateState(); } }
    }

    /// <summary>
    /// Hours and kilometres are optional, since blank text parses to null. The next due date is
    /// parsed only when the picker has a selection or typed text.
    /// </summary>
    public async Task SaveMaintenanceAsync()
    {
        if (_disposed || _saving || !MaintenanceEditor.IsEnabled || AssetId is not { } id) return;
        if (!Date(MaintenanceDate, out var date) || !Number(NextDueHours.Text, out var hours) || !Number(NextDueKm.Text, out var km)) { MaintenanceStatus.Text = "Indique uma data e contadores válidos."; return; }
        DateTime? due = null;
        if (NextDueDate.SelectedDate is not null || NextDueDate.Text.Length > 0)
        {
            if (!Date(NextDueDate, out var dueDate)) { MaintenanceStatus.Text = "Indique uma próxima data válida."; return; }
            due = dueDate.Date;
        }
        // Kilometres are sent only for vehicles; for other kinds any typed kilometre value is
        // dropped.
        var draft = new AssetMaintenanceDraft { OccurredAt = DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified), Subject = MaintenanceSubject.Text, Note = MaintenanceNote.Text,
            NextDueDate = due, NextDueHours = hours, NextDueKilometres = _record?.Kind == AssetKind.Vehicle ? km : null, OperationId = _maintenanceOperation };
        var validation = AssetValidation.Validate(id, draft);
        if (validation is not null) { MaintenanceStatus.Text = validation; return; }
        _saving = true; UpdateState();
        try
        {
            var result = await _service.AddMaintenanceAsync(id, draft, _lifetime.Token);
            if (_disposed) return; MaintenanceStatus.Text = result.Message;
            if (result.Status == AssetSaveStatus.Saved) { ResetMaintenance(); _maintenanceLoaded = false; await LoadRecordAsync(false); await EnsureTabAsync(); if (!_disposed) { MaintenanceStatus.Text = result.Message; Saved?.Invoke(id, _record?.Name ?? NameInput.Text); } }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { if (!_disposed) MaintenanceStatus.Text = "Não foi possível confirmar a intervenção. Os campos foram mantidos; tente novamente."; }
        finally { if (!_disposed) { _saving = false; UpdateState(); } }
    }

    /// <summary>
    /// Each search bumps the revision, and Dispose bumps it too, so a result that has been
    /// superseded does nothing. The owner list is rebuilt from the results.
    /// </summary>
    private async void FindOwnerClick(object sender, RoutedEventArgs e)
    {
        if (_disposed || !_editing || _findingOwner) return; var revision = ++_ownerRevision; _findingOwner = true; UpdateState();
        try
        {
            var rows = await _service.GetOwnersAsync(OwnerSearch.Text, _lifetime.Token);
            if (_disposed || revision != _ownerRevision) return;
            var current = OwnerInput.SelectedItem as EntityCatalogOption;
            var choices = new List<EntityCatalogOption> { new(null, "", "Sem titular indicado") };
            // Only positive ids are kept, and duplicates are collapsed to the first row; results
            // with two rows for id 7 give one entry for 7.
            choices.AddRange(rows.Where(owner => owner.Id is > 0).GroupBy(owner => owner.Id).Select(group => group.First()));
            // The current owner is added back if missing, so a search never silently changes the
            // selection.
            if (current?.Id is { } id && !choices.Any(owner => owner.Id == id)) choices.Add(current);
            OwnerInput.ItemsSource = choices;
            OwnerInput.SelectedItem = choices.FirstOrDefault(owner => owner.Id == current?.Id) ?? choices[0];
            // The count is of raw rows, before filtering and deduplication, so it can exceed the
            // number of entries listed.
            AssetStatus.Text = $"{rows.Count:N0} titulares encontrados.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { if (!_disposed) AssetStatus.Text = "Não foi possível pesquisar titulares."; }
        finally { if (!_disposed) { _findingOwner = false; UpdateState(); } }
    }

    /// <summary>
    /// The fields are filled inside _resetting, and the baseline is taken last, so the defaults
    /// count as clean.
    /// </summary>
    private void ResetReading() { _resetting = true; try { ReadingValue.Clear(); ReadingDate.SelectedDate = DateTime.Today; ReadingTime.Text = DateTime.Now.ToString("HH:mm", Culture); _meterOperation = Guid.NewGuid(); _readingBaseline = ReadReadingState(); } finally { _resetting = false; } }
    private void ResetMaintenance() { _resetting = true; try { MaintenanceDate.SelectedDate = DateTime.Today; MaintenanceSubject.Clear(); MaintenanceNote.Clear(); NextDueDate.SelectedDate = null; NextDueDate.Text = ""; NextDueHours.Clear(); NextDueKm.Clear(); _maintenanceOperation = Guid.NewGuid(); _maintenanceBaseline = ReadMaintenanceState(); } finally { _resetting = false; } }
    private ReadingState ReadReadingState() => new(DateKey(ReadingDate), ReadingTime.Text, ReadingValue.Text, (ReadingKind.SelectedItem as MeterChoice)?.Kind ?? AssetMeterKind.Hours);
    private MaintenanceState ReadMaintenanceState() => new(DateKey(MaintenanceDate), MaintenanceSubject.Text, MaintenanceNote.Text, DateKey(NextDueDate), NextDueHours.Text, NextDueKm.Text);
    /// <summary>
    /// Uses the selected date when there is one, and otherwise the raw text, so typed text that
    /// does not parse still counts as a change.
    /// </summary>
    private static string DateKey(DatePicker picker) => picker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? picker.Text;
    /// <summary>
    /// Parses the typed text with the control's culture rather than using SelectedDate.
    /// </summary>
    private static bool Date(DatePicker picker, out DateTime value) => DateTime.TryParse(picker.Text, Culture, DateTimeStyles.None, out value);
    /// <summary>
    /// Blank text succeeds with a null value, meaning the field was left empty. Otherwise the
    /// culture is picked by which separator comes last: "12,5" is parsed with the control's culture
    /// and "12.5" with the invariant culture.
    /// </summary>
    private static bool Number(string? text, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        var culture = text.LastIndexOf(',') > text.LastIndexOf('.') ? Culture : CultureInfo.InvariantCulture;
        if (!decimal.TryParse(text, NumberStyles.Number, culture, out var number)) return false;
        value = number; return true;
    }
    /// <summary>
    /// Shows up to four decimals with trailing zeros dropped, plus the unit; null shows "—".
    /// </summary>
    private static string Format(decimal? value, string unit) => value is { } number ? number.ToString("#,0.####", Culture) + " " + unit : "—";
    /// <summary>
    /// SelectionChanged bubbles up from the combo boxes and grids inside the tabs, so only events
    /// raised by AssetTabs itself trigger a load.
    /// </summary>
    private async void TabChanged(object sender, SelectionChangedEventArgs e) { if (_ready && e.Source == AssetTabs) await EnsureTabAsync(); }
    private void DraftChanged(object sender, RoutedEventArgs e) { if (_ready && !_resetting) StateChanged?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Calls UpdateState so the registration panel shows or hides as the kind changes.
    /// </summary>
    private void KindInputChanged(object sender, RoutedEventArgs e) { if (_ready) { UpdateState(); DraftChanged(sender, e); } }
    private void EditClick(object sender, RoutedEventArgs e) { if (EditAsset.IsEnabled) { _editing = true; UpdateState(); } }
    private async void SaveAssetClick(object sender, RoutedEventArgs e) => await SaveDataAsync();
    private async void SaveReadingClick(object sender, RoutedEventArgs e) => await SaveReadingAsync();
    private async void SaveMaintenanceClick(object sender, RoutedEventArgs e) => await SaveMaintenanceAsync();
    private async void ReloadClick(object sender, RoutedEventArgs e) => await RequestRefreshAsync();
    /// <summary>
    /// Cancel on a new asset closes the view after confirmation. On an existing asset it only
    /// discards the edits, asking first if they are dirty.
    /// </summary>
    private void CancelDataClick(object sender, RoutedEventArgs e) { if (AssetId is null) { if (ConfirmClose()) CloseRequested?.Invoke(this, EventArgs.Empty); } else if (!DataDirty || ConfirmDiscard("Descartar as alterações dos dados do equipamento?")) ResetData(); }
    private void ClearReadingClick(object sender, RoutedEventArgs e) { if (!_saving && (!ReadingDirty || ConfirmDiscard("Descartar a leitura por guardar?"))) { ResetReading(); UpdateState(); } }
    private void ClearMaintenanceClick(object sender, RoutedEventArgs e) { if (!_saving && (!MaintenanceDirty || ConfirmDiscard("Descartar a intervenção por guardar?"))) { ResetMaintenance(); UpdateState(); } }
    private void CloseClick(object sender, RoutedEventArgs e) { if (ConfirmClose()) CloseRequested?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Setting ThrowException to false stops the DatePicker from throwing on text it cannot parse
    /// and shows a hint instead.
    /// </summary>
    private void InvalidDate(object sender, DatePickerDateValidationErrorEventArgs e) { e.ThrowException = false; AssetStatus.Text = "Indique uma data válida no formato dia/mês/ano."; }
    private void GenerateReadingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e) => FormatColumn(ReadingRows, e, true);
    private void GenerateMaintenanceColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e) => FormatColumn(MaintenanceRows, e, false);
    /// <summary>
    /// Columns are kept only for the properties listed in the header map. Readings show date and
    /// time and maintenance shows the date only; numeric columns are reformatted when ApplyNumeric
    /// returns true.
    /// </summary>
    private static void FormatColumn(DataGrid grid, DataGridAutoGeneratingColumnEventArgs e, bool reading)
    {
        var headers = new Dictionary<string, string> { ["OccurredAt"] = "Data", ["Kind"] = "Contador", ["Value"] = "Leitura absoluta", ["Subject"] = "Assunto",
            ["Note"] = "Descrição", ["NextDueDate"] = "Próxima data", ["NextDueHours"] = "Próximas horas", ["NextDueKilometres"] = "Próximos km", ["Author"] = "Registado por" };
        if (!headers.TryGetValue(e.PropertyName, out var header)) { e.Cancel = true; return; } e.Column.Header = header;
        if ((Nullable.GetUnderlyingType(e.PropertyType) ?? e.PropertyType) == typeof(DateTime) && e.Column is DataGridTextColumn dates) dates.Binding = new Binding(e.PropertyName) { StringFormat = reading ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy", ConverterCulture = Culture, TargetNullValue = "—" };
        if (OperationalGridFormatting.ApplyNumeric(grid, e) && e.Column is DataGridTextColumn numbers) numbers.Binding = new Binding(e.PropertyName) { StringFormat = "#,0.####", ConverterCulture = Culture, TargetNullValue = "—" };
        // The counter column displays the row's Unit property instead of the raw kind value.
        if (e.PropertyName == "Kind" && e.Column is DataGridTextColumn units) units.Binding = new Binding("Unit");
        if (e.PropertyName == "Note") e.Column.Width = 300;
    }

    /// <summary>
    /// Safe to call more than once. Bumping both counters and cancelling the token makes pending
    /// work end without touching the UI, and clearing the events releases the host's handlers.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return; _disposed = true; _generation++; _ownerRevision++; _lifetime.Cancel(); _lifetime.Dispose(); Saved = null; CloseRequested = null; StateChanged = null;
    }
}
