/*
 * A WPF control that shows one entity's history entries, filters and sorts them locally, and lets
 * the user write and save a new entry. Configure binds a service and entity id, clears the view
 * and increments a generation counter. Loading waits until the control is loaded or visible, and a
 * running load is shared rather than started twice. Every async completion compares its captured
 * generation and the disposed flag before touching state, so results for an earlier entity or a
 * disposed control are dropped. ApplyFilters rebuilds the cards from the loaded entries, and
 * UpdateState sets which buttons are enabled and raises StateChanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public partial class EntityHistoryView : UserControl, IDisposable
{
    /// <summary>
    /// Drives the case- and accent-insensitive search and the formatting of times shown in the
    /// cards and the draft.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-AO");

    /// <summary>
    /// Cancelled by Dispose. Each load links its own token to this one, and saves pass this token
    /// directly.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private IEntityHistoryService? _service;
    private IReadOnlyList<EntityHistoryEntry> _entries = [];
    private int _entityId;
    /// <summary>
    /// Incremented by Configure and Dispose. Loads and saves capture it and ignore their results
    /// once it has moved on.
    /// </summary>
    private int _generation;
    private bool _ready;
    private bool _disposed;
    /// <summary>
    /// Set when a load starts for the current generation, so showing the control again does not
    /// fetch again. RefreshAsync and a successful save clear it.
    /// </summary>
    private bool _attempted;
    private bool _loading;
    private bool _saving;
    private bool _draftOpen;
    /// <summary>
    /// While true, DraftChanged stays silent, because these draft edits come from the code rather
    /// than the user.
    /// </summary>
    private bool _resetting;
    private bool _loadFailed;
    /// <summary>
    /// Baseline captured when a draft opens. HasUnsavedDraft compares the current fields against
    /// it.
    /// </summary>
    private string _draftInitialTime = "";
    private string _draftInitialDateText = "";
    private string _loadNotice = "";
    private Task? _loadTask;
    /// <summary>
    /// Generation for which _loadTask was started. A running task is reused only while this still
    /// matches.
    /// </summary>
    private int _loadGeneration;
    private CancellationTokenSource? _loadRequest;
    private Guid _operationId;
    private DateTime? _draftInitialDate;

    public EntityHistoryView()
    {
        InitializeComponent();
        // ApplyFilters, UpdateState and DraftChanged do nothing until this flag is set, so
        // handlers raised during InitializeComponent are ignored.
        _ready = true;
        DesktopShortcuts.SetAction(NewNoteButton, ShortcutAction.New);
        DesktopShortcuts.SetAction(SaveHistoryButton, ShortcutAction.Save);
        DesktopShortcuts.SetAction(CancelHistoryButton, ShortcutAction.Cancel);
        // Passing true for handledEventsToo makes DraftChanged receive text changes even when the
        // DatePicker's inner text box marks them handled.
        DraftDate.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(DraftChanged), true);
        HistoryOrder.SelectedIndex = 0;
        // Both triggers are harmless when the control is hidden, unconfigured or already loaded,
        // because EnsureLoadedAsync returns early in those cases.
        Loaded += async (_, _) => await EnsureLoadedAsync();
        IsVisibleChanged += async (_, _) => { if (IsVisible) await EnsureLoadedAsync(); };
        UpdateState();
    }

    public bool IsSaving => _saving;

    /// <summary>
    /// Checks both SelectedDate and the raw Text. A typed date that has not yet parsed changes Text
    /// without changing SelectedDate.
    /// </summary>
    public bool HasUnsavedDraft =>
        _draftOpen
        && (DraftSubject.Text.Length > 0 || DraftNote.Text.Length > 0 || DraftDate.SelectedDate != _draftInitialDate
            || DraftDate.Text != _draftInitialDateText || DraftTime.Text != _draftInitialTime);

    public event EventHandler? StateChanged;

    public void Configure(IEntityHistoryService service, int entityId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Calling again with the same service instance and id keeps the loaded entries instead of
        // reloading them.
        if (ReferenceEquals(_service, service) && _entityId == entityId) return;
        if (IsSaving || HasUnsavedDraft)
            throw new InvalidOperationException("Conclua ou descarte a nova ocorrência antes de mudar de entidade.");

        // Cancels the pending load. Incrementing the generation also stops that load's finally
        // block from touching the new entity's state.
        _loadRequest?.Cancel();
        _loadRequest = null;
        _generation++;
        _service = service;
        _entityId = entityId;
        _attempted = false;
        _loading = false;
        _loadFailed = false;
        _entries = [];
        _loadNotice = "";
        _draftOpen = false;
        DraftPanel.Visibility = Visibility.Collapsed;
        ApplyFilters();
        UpdateState();
        // The task is discarded here because LoadAsync catches its own failures.
        if (IsVisible) _ = EnsureLoadedAsync();
    }

    public Task RefreshAsync()
    {
        if (_disposed) return Task.CompletedTask;
        var task = _loadTask;
        // Joins a load still running for the current entity instead of starting a second one.
        if (task is { IsCompleted: false } && _loadGeneration == _generation) return _loadTask!;
        _attempted = false;
        // While a save is running, the refresh is skipped; a successful save reloads the list
        // itself.
        return IsVisible && !IsSaving ? EnsureLoadedAsync() : Task.CompletedTask;
    }

    private Task EnsureLoadedAsync()
    {
        if (_disposed || !IsVisible || _service is null || _entityId <= 0) return Task.CompletedTask;
        var task = _loadTask;
        if (task is { IsCompleted: false } && _loadGeneration == _generation) return _loadTask!;
        // A load that already ran, even one that failed, is not repeated until something clears
        // _attempted.
        if (_attempted) return Task.CompletedTask;
        _attempted = true;
        _loading = true;
        _loadFailed = false;
        _loadGeneration = _generation;
        // Linked to _lifetime, so Dispose cancels it. Configure and Dispose can also cancel it on
        // its own through _loadRequest.
        var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _loadRequest = request;
        UpdateState();
        _loadTask = LoadAsync(_service, _entityId, _generation, request);
        return _loadTask;
    }

    private async Task LoadAsync(IEntityHistoryService service, int entityId, int generation, CancellationTokenSource request)
    {
        try
        {
            var entries = await service.GetHistoryAsync(entityId, request.Token);
            // A result that arrives after disposal, cancellation or a change of entity is
            // discarded.
            if (_disposed || request.IsCancellationRequested || generation != _generation) return;
            // Keeps only entries for this entity with HistoryTypeId 0. For example, if 5 come back
            // and 4 pass, the notice below is shown.
            _entries = [.. entries.Where(entry => entry.EntityId == entityId && entry.HistoryTypeId == 0)];
            _loadNotice = _entries.Count == entries.Count ? "" : "Alguns registos não correspondem a este histórico e não foram apresentados.";
            _loadFailed = false;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // After a failed refresh, the previously loaded entries stay on screen; only the
            // notice and the flag change.
            if (!_disposed && generation == _generation)
            {
                _loadFailed = true;
                _loadNotice = "Não foi possível consultar o histórico. Actualize para tentar novamente.";
            }
        }
        finally
        {
            // Only the load that still owns _loadRequest clears the loading state, so a superseded
            // load cannot reset a newer one's state.
            if (!_disposed && generation == _generation && ReferenceEquals(_loadRequest, request))
            {
                _loading = false;
                _loadRequest = null;
                ApplyFilters();
                UpdateState();
            }
            // The request source is always disposed here, whether or not the load's result was
            // used.
            request.Dispose();
        }
    }

    private void ApplyFilters()
    {
        if (!_ready || _disposed) return;
        // The search matches if any listed field contains the term under pt-AO rules, ignoring
        // case and diacritics, so "Acção" matches "accao".
        var term = SearchHistory.Text.Trim();
        var from = HistoryFrom.SelectedDate?.Date;
        var through = HistoryThrough.SelectedDate?.Date;
        IEnumerable<EntityHistoryEntry> filtered = _entries.Where(entry =>
        {
            // Once either date bound is set, entries without OccurredAt are excluded. Both bounds
            // compare calendar dates and are inclusive.
            if (from is not null && (entry.OccurredAt is null || entry.OccurredAt.Value.Date < from.Value)) return false;
            if (through is not null && (entry.OccurredAt is null || entry.OccurredAt.Value.Date > through.Value)) return false;
            return term.Length == 0 || new[] { entry.Subject, entry.Note, entry.Author, entry.State, entry.AttachmentReference, entry.DateText }
                .Any(text => Culture.CompareInfo.IndexOf(text ?? "", term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
        });
        // Index 1 sorts ascending and any other index descending. Undated entries come last in
        // both orders, since false sorts before true, and Id breaks ties.
        IEnumerable<EntityHistoryEntry> ordered = HistoryOrder.SelectedIndex == 1
            ? filtered.OrderBy(entry => entry.OccurredAt is null).ThenBy(entry => entry.OccurredAt).ThenBy(entry => entry.Id)
            : filtered.OrderBy(entry => entry.OccurredAt is null).ThenByDescending(entry => entry.OccurredAt).ThenByDescending(entry => entry.Id);
        var cards = ordered.Select(entry => new HistoryCard(entry)).ToArray();
        HistoryList.ItemsSource = cards;
        EmptyHistory.Visibility = cards.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty-list message follows a fixed order: loading, then not configured, then failed
        // with nothing loaded, then not yet attempted, then no entries, then no filter matches.
        EmptyHistory.Text = _loading ? "A carregar histórico…"
            : _service is null || _entityId <= 0 ? "O histórico desta entidade ainda não está disponível."
            : _loadFailed && _entries.Count == 0 ? "Histórico indisponível. Actualize para tentar novamente."
            : !_attempted ? "Seleccione o histórico para consultar as ocorrências."
            : _entries.Count == 0 ? "Ainda não existem ocorrências neste histórico."
            : "Não existem ocorrências para os filtros seleccionados.";
        // A load notice replaces the count. Without one, 3 matches out of 10 give "3 de 10
        // ocorrências".
        HistoryStatus.Text = _loadNotice.Length > 0 ? _loadNotice : $"{cards.Length:N0} de {_entries.Count:N0} ocorrências";
        // When the start date is after the end date, no entry passes both bounds, so this message
        // overrides the status.
        if (from is not null && through is not null && from > through) HistoryStatus.Text = "A data inicial deve ser anterior ou igual à data final.";
    }

    private void UpdateState()
    {
        if (!_ready || _disposed) return;
        // Loading and saving both lock the controls below, but the filters are locked only while
        // saving.
        var loading = _loading || _saving;
        NewNoteButton.IsEnabled = _service?.CanAddHistory == true && _entityId > 0 && !loading && !_draftOpen;
        NewNoteButton.ToolTip = _service?.CanAddHistory == true ? "Registar uma interacção ou nota desta entidade." : "Este acesso permite apenas consultar o histórico.";
        RefreshHistoryButton.IsEnabled = _service is not null && _entityId > 0 && !loading;
        FilterPanel.IsEnabled = !_saving;
        DraftEditor.IsEnabled = !loading;
        SaveHistoryButton.IsEnabled = _draftOpen && _service?.CanAddHistory == true && !loading;
        SaveHistoryButton.Content = _saving ? "A guardar…" : "Guardar ocorrência";
        CancelHistoryButton.IsEnabled = _draftOpen && !_saving;
        // Shows loading text immediately; ApplyFilters replaces it once the load finishes.
        if (_loading)
        {
            EmptyHistory.Text = "A carregar histórico…";
            HistoryStatus.Text = "A consultar o histórico…";
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void NewNoteClick(object sender, RoutedEventArgs e)
    {
        // Checking IsEnabled blocks a keyboard shortcut from opening a draft when the button state
        // would not allow it.
        if (_disposed || !NewNoteButton.IsEnabled) return;
        _resetting = true;
        try
        {
            var now = DateTime.Now;
            _draftOpen = true;
            // A new id for each draft. It is kept through failed save attempts, so every retry of
            // this draft carries the same id.
            _operationId = Guid.NewGuid();
            _draftInitialDate = now.Date;
            _draftInitialTime = now.ToString("HH:mm", Culture);
            DraftDate.SelectedDate = _draftInitialDate;
            DraftTime.Text = _draftInitialTime;
            DraftSubject.Clear();
            DraftNote.Clear();
            // Read after SelectedDate is assigned, so the baseline is the DatePicker's own
            // formatted text.
            _draftInitialDateText = DraftDate.Text;
            DraftStatus.Text = "";
            DraftPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            _resetting = false;
        }
        UpdateState();
        DraftSubject.Focus();
    }

    public void DiscardDraft()
    {
        if (_disposed) return;
        // Throws while a save is in progress. SaveDraftAsync therefore clears _saving before
        // calling this.
        if (IsSaving) throw new InvalidOperationException("Aguarde a conclusão da gravação antes de descartar a ocorrência.");
        _resetting = true;
        try
        {
            _draftOpen = false;
            _operationId = Guid.Empty;
            DraftSubject.Clear();
            DraftNote.Clear();
            DraftTime.Clear();
            DraftDate.SelectedDate = null;
            DraftDate.Text = "";
            DraftStatus.Text = "";
            DraftPanel.Visibility = Visibility.Collapsed;
        }
        finally
        {
            _resetting = false;
        }
        UpdateState();
    }

    private async void SaveHistoryClick(object sender, RoutedEventArgs e)
    {
        // Async void event handler. SaveDraftAsync catches failures other than
        // OutOfMemoryException.
        await SaveDraftAsync();
    }

    public async Task SaveDraftAsync()
    {
        // In any of these states the call does nothing, without a message.
        if (_disposed || !_draftOpen || _saving || _service?.CanAddHistory != true || _entityId <= 0 || _loading) return;
        var date = DraftDate.SelectedDate;
        // The time must match hh:mm under invariant rules. Otherwise, or when no date is selected,
        // the user gets a message and nothing is sent.
        if (date is null || !TimeSpan.TryParseExact(DraftTime.Text, @"hh\:mm", CultureInfo.InvariantCulture, out var time))
        {
            DraftStatus.Text = "Indique uma data e uma hora válidas (HH:mm).";
            return;
        }

        // The selected date plus the parsed time gives a wall-clock value with kind Unspecified.
        var draft = new EntityHistoryDraft
        {
            OccurredAt = DateTime.SpecifyKind(date.Value.Date + time, DateTimeKind.Unspecified),
            Subject = DraftSubject.Text,
            Note = DraftNote.Text,
            OperationId = _operationId,
        };
        var inputError = EntityHistoryValidation.Validate(_entityId, draft);
        if (inputError is not null) { DraftStatus.Text = inputError; return; }

        // Service, entity and generation are captured before the await; the generation check
        // afterwards detects a change of entity or disposal.
        var service = _service;
        var entityId = _entityId;
        var generation = _generation;
        _saving = true;
        DraftStatus.Text = "";
        UpdateState();
        try
        {
            var result = await service.AddHistoryAsync(entityId, draft, _lifetime.Token);
            if (_disposed || generation != _generation) return;
            if (result.Status == EntityHistorySaveStatus.Saved)
            {
                _saving = false;
                DiscardDraft();
                _loadNotice = result.Message;
                // Forces a reload. The load overwrites _loadNotice, so the save message is written
                // to the status again after it completes.
                _attempted = false;
                if (IsVisible) await EnsureLoadedAsync();
                if (!_disposed) HistoryStatus.Text = result.Message;
            }
            else
            {
                // Any status other than Saved leaves the draft open and shows the service's
                // message.
                DraftStatus.Text = result.Message;
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // On an unexpected failure, the draft and its operation id are kept so the user can
            // save again.
            if (!_disposed && generation == _generation)
                DraftStatus.Text = "Não foi possível confirmar a gravação. A nota foi mantida; tente guardar novamente.";
        }
        finally
        {
            // Unlocks the editor unless the control was disposed or moved to another entity during
            // the save.
            if (!_disposed && generation == _generation)
            {
                _saving = false;
                UpdateState();
            }
        }
    }

    private async void RefreshClick(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private void CancelDraftClick(object sender, RoutedEventArgs e)
    {
        DiscardDraft();
    }

    private void DraftChanged(object sender, RoutedEventArgs e)
    {
        if (_ready && !_resetting) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        ApplyFilters();
    }

    private void InvalidFilterDate(object? sender, DatePickerDateValidationErrorEventArgs e)
    {
        // Stops the DatePicker from throwing on unparseable input and shows a message instead.
        e.ThrowException = false;
        HistoryStatus.Text = "Indique uma data válida no formato dia/mês/ano.";
    }

    private void InvalidDraftDate(object? sender, DatePickerDateValidationErrorEventArgs e)
    {
        e.ThrowException = false;
        DraftStatus.Text = "Indique uma data válida para a ocorrência.";
    }

    private void ClearFilters(object sender, RoutedEventArgs e)
    {
        SearchHistory.Clear();
        HistoryFrom.SelectedDate = null;
        HistoryThrough.SelectedDate = null;
        // Text is cleared as well, so typed text that never parsed into a date is also removed.
        HistoryFrom.Text = "";
        HistoryThrough.Text = "";
        HistoryOrder.SelectedIndex = 0;
        ApplyFilters();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The generation is incremented before cancelling, so pending loads and saves find a
        // mismatch and skip their updates.
        _generation++;
        _lifetime.Cancel();
        _loadRequest?.Cancel();
        _lifetime.Dispose();
        // Removes all subscribers so the control no longer calls handlers after disposal.
        StateChanged = null;
    }

    /// <summary>
    /// Display wrapper for an entry that supplies fallback text for a missing subject, author or
    /// state.
    /// </summary>
    private sealed record HistoryCard(EntityHistoryEntry Entry)
    {
        public string DateText => Entry.DateText;
        public string Subject => string.IsNullOrWhiteSpace(Entry.Subject) ? "Sem assunto registado" : Entry.Subject;
        public string Note => Entry.Note;
        public string AuthorText => string.IsNullOrWhiteSpace(Entry.Author)
            ? Entry.LegacyUserId is { } legacy ? $"Utilizador legado #{legacy}" : "Autor não indicado"
            : Entry.Author;
        public string StateText => string.IsNullOrWhiteSpace(Entry.State) ? "" : "Estado: " + Entry.State;
        public bool HasAttachment => !string.IsNullOrWhiteSpace(Entry.AttachmentReference);
        public string AttachmentText => "Referência de anexo: " + Entry.AttachmentReference;
        public bool HasRecordedDate => Entry.RecordedAtUtc is not null;
        /// <summary>
        /// Meaningful only when HasRecordedDate is true; the value is shown as dd/MM/yyyy HH:mm
        /// followed by UTC.
        /// </summary>
        public string RecordedText => "Registado em " + Entry.RecordedAtUtc?.ToString("dd/MM/yyyy HH:mm", Culture) + " UTC";
    }
}
