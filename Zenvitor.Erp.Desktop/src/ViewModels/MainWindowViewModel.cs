/*
 * Drives the ERP shell window. It keeps the open tabs, favourites, recent modules, notifications
 * and home activities, and shows one of four views: the home page, a placeholder for an
 * unavailable module, a detail tab, or a paged master list read through an IOperationsReader. Data
 * loads go through RunAsync, which runs one read at a time under IsBusy and tags each read with
 * the context revision and cancellation token, so a result that arrives after a company switch or
 * sign-out is dropped. A context switch first lets every tab veto closing; then ClearWorkspace
 * bumps the revision, cancels the old token and rebuilds the default shell. Sales indicators load
 * on a separate path with their own linked token and sequence counter. Derived properties never
 * notify on their own, so whatever changes their inputs must raise them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.ViewModels;

/// <summary>
/// Dispose bumps the revision and cancels the lifetime token, so pending reads become stale and
/// RunAsync refuses new work afterwards.
/// </summary>
public sealed class MainWindowViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Null before the first ConnectAsync and after sign-out; the Search and Refresh commands check
    /// it in CanExecute, and RunAsync does nothing while it is null.
    /// </summary>
    private IOperationsReader? _reader;
    private bool _busy, _connected, _unavailable;
    private bool _home = true;
    private string _status = "A ligar à base de dados…", _error = "", _search = "";
    private DataView? _rows;
    private DataRowView? _selected;
    private OperationalSummary? _summary;
    private string _caption = "Início";
    private string _source = "A carregar contexto", _notice = "";
    private MasterKind _kind;
    /// <summary>
    /// Zero-based page index; the page size of 100 is fixed in NextCommand and PageText.
    /// </summary>
    private int _page;
    private long _total;
    /// <summary>
    /// Incremented by ClearWorkspace and Dispose; reads capture it when they start, and IsCurrent
    /// compares against it after every await.
    /// </summary>
    private int _contextRevision;
    private bool _disposed;
    private string _unavailableText = "";
    private string _selectedTarget = "Home";
    private IReadOnlyList<FamilyTreeNode> _familyRoots = [];
    /// <summary>
    /// Replaced on each workspace clear after the old one is cancelled, so work holding an old
    /// token stops while new work gets a fresh token.
    /// </summary>
    private CancellationTokenSource _contextLifetime = new();
    /// <summary>
    /// Only exposed through CanUseWorkspace, which is its inverse.
    /// </summary>
    private bool _contextTransition;
    private string _operatorName = "Operador";
    private DateTimeOffset? _operatorPasswordChangedAtUtc;
    private bool _showPasswordReminder;
    private IBillingSummaryReader? _indicatorReader;
    private ManagementIndicatorsResult? _indicatorResult;
    private string? _indicatorCurrency;
    private bool _indicatorsBusy;
    private IndicatorPeriod _indicatorPeriod = IndicatorPeriod.CurrentMonth;
    private CancellationTokenSource? _indicatorLoad;
    private string _indicatorStatus = "Aguardando a leitura da empresa.";
    /// <summary>
    /// Revision the indicator reader was configured for; -1 matches no revision reached by counting
    /// up from zero, so an unconfigured reader never loads.
    /// </summary>
    private int _indicatorVersion = -1;
    /// <summary>
    /// Bumped by every load start and every cancel; a load whose number no longer matches treats
    /// its own result as stale.
    /// </summary>
    private int _indicatorSequence;

    public ObservableCollection<ShellTab> Tabs { get; } = [];
    public ObservableCollection<ShellRow> Favorites { get; } = [];
    public ObservableCollection<ShellRow> RecentModules { get; } = [];
    public ObservableCollection<ShellRow> Notifications { get; } = [];
    public ObservableCollection<ShellRow> Activities { get; } = [];
    /// <summary>
    /// Gets the first chance at any target that has no open detail tab; returning true ends
    /// NavigateToAsync with nothing else done.
    /// </summary>
    public Func<string, Task<bool>>? FeatureNavigatorAsync { get; set; }
    public ICommand NavigateCommand { get; }
    public ICommand CloseTabCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand PreviousCommand { get; }

    public MainWindowViewModel()
    {
        // The home tab is created non-closable, so CloseTabAsync can never remove it.
        Tabs.Add(new ShellTab("Home", "Início", "Home", false) { IsSelected = true });
        Favorites.Add(new ShellRow("Clientes", "Users", "", "Customers"));
        Favorites.Add(new ShellRow("Artigos", "Box", "", "Articles"));
        Favorites.Add(new ShellRow("Faturas", "File", "", "Documents"));
        // The Unavailable target opens the placeholder view under this row's title instead of a
        // module.
        Favorites.Add(new ShellRow("Consulta de Stock", "Box", "", "Unavailable"));
        Favorites.Add(new ShellRow("Mapa de Tesouraria", "Treasury", "", "Treasury"));
        // The parameter may be a ShellRow, a ShellTab or a target string; anything else, including
        // null, navigates home.
        NavigateCommand = new AsyncAction(async value =>
        {
            // Handled before the switch because NavigateToAsync would show the generic "Módulo"
            // title for a bare Unavailable target rather than the row's title.
            if (value is ShellRow { Target: "Unavailable" } unavailable)
            {
                ShowUnavailable(unavailable.Title);
                return;
            }
            await NavigateToAsync(value switch
            {
                ShellTab tab => tab.Target,
                ShellRow row => row.Target,
                string target => target,
                _ => "Home"
            });
        }, _ => !IsBusy);
        CloseTabCommand = new AsyncAction(CloseTabAsync, value => !IsBusy && value is ShellTab { CanClose: true });
        SearchCommand = new AsyncAction(_ => ReloadAsync(true), _ => !IsBusy && IsList && _reader is not null);
        RefreshCommand = new AsyncAction(_ => RefreshAsync(), _ => !IsBusy && _reader is not null);
        // Enabled only while another page of 100 exists. With _total 250 and _page 1,
        // 2*100=200<250 enables it; at _page 2, 300 is not below 250. The long literal keeps the
        // product from overflowing int.
        NextCommand = new AsyncAction(_ => ChangePageAsync(1), _ => !IsBusy && IsRecordList && (_page + 1) * 100L < _total);
        PreviousCommand = new AsyncAction(_ => ChangePageAsync(-1), _ => !IsBusy && IsRecordList && _page > 0);
    }

    public bool IsBusy
    {
        get => _busy;
        // Every command's CanExecute reads IsBusy, so WPF is asked to requery them;
        // CanCreateArticles also depends on IsBusy and is raised by hand.
        private set { Set(ref _busy, value); OnChanged(nameof(CanCreateArticles)); CommandManager.InvalidateRequerySuggested(); }
    }
    public bool IsHome
    {
        get => _home;
        // All the list-mode flags derive from IsHome, so they are renotified together.
        private set { Set(ref _home, value); NotifyListMode(); }
    }
    /// <summary>
    /// Computed from the tabs, so SelectTab and NotifyWorkspaceChanged raise it explicitly whenever
    /// the selection or the tabs change.
    /// </summary>
    public bool IsDetail => Tabs.Any(tab => tab.IsSelected && tab.DetailContent != null);
    /// <summary>
    /// The list view is the fallback whenever no other mode is active; IsFamilyCatalog and
    /// IsRecordList split it by _kind.
    /// </summary>
    public bool IsList => !IsHome && !IsUnavailable && !IsDetail;
    public bool IsFamilyCatalog => IsList && _kind == MasterKind.Families;
    public bool IsRecordList => IsList && _kind != MasterKind.Families;
    public bool IsDocumentList => IsList && _kind == MasterKind.Documents;
    public bool IsPlainMasterList => IsRecordList && !IsDocumentList;
    public bool IsArticleList => IsRecordList && _kind == MasterKind.Articles;
    /// <summary>
    /// Requires the current reader to also implement IArticleEditor and report CanEditArticles; any
    /// other reader hides article creation.
    /// </summary>
    public bool CanCreateArticles => IsArticleList && !IsBusy && _reader is IArticleEditor { CanEditArticles: true };
    public bool IsUnavailable
    {
        get => _unavailable;
        private set { Set(ref _unavailable, value); NotifyListMode(); }
    }
    public string UnavailableText
    {
        get => _unavailableText;
        private set => Set(ref _unavailableText, value);
    }
    public string SelectedTarget
    {
        get => _selectedTarget;
        private set => Set(ref _selectedTarget, value);
    }
    public bool IsConnected { get => _connected; private set => Set(ref _connected, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string Error
    {
        get => _error;
        private set { Set(ref _error, value); OnChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    public string Search { get => _search; set => Set(ref _search, value); }
    public string Caption { get => _caption; private set => Set(ref _caption, value); }
    public string Source
    {
        get => _source;
        private set { Set(ref _source, value); OnChanged(nameof(CompanyName)); }
    }
    public string Notice { get => _notice; private set => Set(ref _notice, value); }
    public DataView? Rows { get => _rows; private set => Set(ref _rows, value); }
    public DataRowView? Selected { get => _selected; set => Set(ref _selected, value); }
    public IReadOnlyList<FamilyTreeNode> FamilyRoots
    {
        get => _familyRoots;
        private set { Set(ref _familyRoots, value); OnChanged(nameof(FamilyResultCount)); }
    }
    /// <summary>
    /// Families count only roots with a non-null Id, while subfamilies sum the children of every
    /// root. Roots with Ids present, present and missing, and 3, 0 and 1 children give "2 famílias
    /// · 4 subfamílias".
    /// </summary>
    public string FamilyResultCount
    {
        get
        {
            int families = FamilyRoots.Count(node => node.Id is not null);
            int subfamilies = FamilyRoots.Sum(node => node.Children.Count);
            return $"{families} {(families == 1 ? "família" : "famílias")} · {subfamilies} {(subfamilies == 1 ? "subfamília" : "subfamílias")}";
        }
    }
    public string? Articles => Format(_summary?.Articles);
    public string? Entities => Format(_summary?.Entities);
    public string? Customers => Format(_summary?.Customers);
    public string? Suppliers => Format(_summary?.Suppliers);
    public string? Warehouses => Format(_summary?.Warehouses);
    public string? Documents => Format(_summary?.Documents);
    public string Updated => _summary is null ? "Ainda sem leitura" : $"Actualizado às {_summary.LoadedAt:HH:mm:ss}";
    public string Today => DateTime.Now.ToString("dddd, dd 'de' MMMM 'de' yyyy", CultureInfo.GetCultureInfo("pt-AO"));
    /// <summary>
    /// Uses the text before the first '|' in Source. "Empresa A | servidor" gives "Empresa A"; an
    /// empty Source or the loading placeholder gives the product name.
    /// </summary>
    public string CompanyName => string.IsNullOrWhiteSpace(Source) || Source == "A carregar contexto" ? "Zenvitor ERP" : Source.Split('|')[0].Trim();
    public string FiscalYear => DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
    public string CurrentDate => DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-AO"));
    public string CurrentTime => DateTime.Now.ToString("HH:mm", CultureInfo.GetCultureInfo("pt-AO"));
    public string NotificationCount => Notifications.Count.ToString(CultureInfo.InvariantCulture);
    public bool HasRecentModules => RecentModules.Count > 0;
    public bool HasActivities => Activities.Count > 0;
    public string PageText
    {
        get
        {
            if (_total == 0) return "0 registos";
            // _page 2 with _total 250 shows "201–250 de 250 registos"; Math.Min caps the end of
            // the range at the total on the last page.
            return $"{_page * 100 + 1:N0}–{Math.Min((_page + 1) * 100L, _total):N0} de {_total:N0} registos";
        }
    }
    /// <summary>
    /// True only after a list read has finished without error and returned zero rows; RunAsync
    /// raises it in its finally block.
    /// </summary>
    public bool IsEmpty => !IsBusy && IsRecordList && Rows?.Count == 0 && string.IsNullOrEmpty(Error);
    public bool IsFamilyCatalogEmpty => !IsBusy && IsFamilyCatalog && FamilyRoots.Count == 0 && string.IsNullOrEmpty(Error);
    public MasterKind CurrentKind => _kind;
    public IOperationsReader? Reader => _reader;
    public int ContextVersion => _contextRevision;
    /// <summary>
    /// Token of the current context; it is cancelled as soon as the workspace is cleared or the
    /// view model is disposed.
    /// </summary>
    internal CancellationToken ContextCancellation => _contextLifetime.Token;
    public string OperatorName => _operatorName;
    /// <summary>
    /// Keeps only the part of the informational version before '+', and falls back to
    /// "Desenvolvimento" when the attribute is missing.
    /// </summary>
    public string Version => typeof(MainWindowViewModel).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion.Split('+')[0] ?? "Desenvolvimento";
    public string WindowTitle => "Zenvitor ERP • " + Version;
    public string WelcomeText => "Bem-vindo(a), " + OperatorName;
    public bool CanUseWorkspace => !_contextTransition;

    public void SetOperatorName(string? name, DateTimeOffset? passwordChangedAtUtc = null)
    {
        // A blank or null name falls back to "Operador"; ClearWorkspace relies on this by passing
        // null.
        _operatorName = string.IsNullOrWhiteSpace(name) ? "Operador" : name;
        _operatorPasswordChangedAtUtc = passwordChangedAtUtc;
        OnChanged(nameof(OperatorName));
        OnChanged(nameof(WelcomeText));
        // The reminder depends on the password change date just stored, so it is recomputed here.
        RefreshPasswordReminder();
    }
    private void RefreshPasswordReminder()
    {
        var showReminder = OperatorPasswordPolicy.ShouldRemind(_operatorPasswordChangedAtUtc, DateTimeOffset.UtcNow);
        // Leaves the notifications alone when the reminder state has not changed.
        if (showReminder == _showPasswordReminder)
            return;

        _showPasswordReminder = showReminder;
        UpdateNotifications();
    }
    public void SetContextTransition(bool active)
    {
        _contextTransition = active;
        OnChanged(nameof(CanUseWorkspace));
    }
    /// <summary>
    /// Returns false and keeps the old context when any tab vetoes closing or the validation fails;
    /// otherwise it swaps in the reader and starts a read, returning true.
    /// </summary>
    public async Task<bool> SwitchContextAsync(IOperationsReader reader, string source, string notice,
        OperationalSummary? verifiedSummary, Action? committed = null, Func<Task<bool>>? validateAfterGuards = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var oldTabs = Tabs.ToArray();
        // Captured before any await so the validation step can detect another switch that happened
        // meanwhile.
        var revision = _contextRevision;
        foreach (var tab in oldTabs)
        {
            // Each tab is asked before anything is torn down, so one tab with unsaved work can
            // stop the whole switch.
            if (tab.ConfirmClose?.Invoke() == false)
                return false;
        }
        // The validation is awaited after the tabs agree. During that await another switch or tab
        // change may happen, so the revision and the tab snapshot are checked again.
        if (validateAfterGuards != null &&
            (!await validateAfterGuards() || revision != _contextRevision || !Tabs.SequenceEqual(oldTabs)))
            return false;

        // ClearWorkspace also resets the operator name, the indicators and the favourites to their
        // defaults.
        ClearWorkspace(oldTabs);
        _reader = reader;
        Source = source;
        Notice = notice;
        _summary = verifiedSummary;
        // A verified summary counts as connected right away; without one, the status reports an
        // update in progress and RefreshAsync below performs the read.
        IsConnected = verifiedSummary != null;
        Status = verifiedSummary == null ? "A actualizar o contexto…" : "Ligado à base de dados";
        NotifyWorkspaceChanged();
        // Runs after the new reader, source and notifications are in place but before any read
        // starts.
        committed?.Invoke();
        // With a verified summary only the home activities are read, since the counts are already
        // known.
        if (verifiedSummary == null)
            await RefreshAsync();
        else
            await RunAsync(LoadActivitiesAsync);
        return true;
    }
    /// <summary>
    /// Same veto rule as SwitchContextAsync, but it leaves no reader behind, so every data command
    /// stays disabled until the next connection.
    /// </summary>
    public bool TryClearSignedOutWorkspace()
    {
        var oldTabs = Tabs.ToArray();
        foreach (var tab in oldTabs)
        {
            if (tab.ConfirmClose?.Invoke() == false)
                return false;
        }
        ClearWorkspace(oldTabs);
        _reader = null;
        Source = "A carregar contexto";
        Notice = "";
        IsConnected = false;
        Status = "Entre para abrir a empresa.";
        NotifyWorkspaceChanged();
        return true;
    }
    /// <summary>
    /// Must be called only after the tabs have agreed to close, since it releases and removes them
    /// without asking.
    /// </summary>
    private void ClearWorkspace(IReadOnlyList<ShellTab> oldTabs)
    {
        var oldLifetime = _contextLifetime;
        // The revision is bumped before the old token is cancelled, so a read woken by the
        // cancellation already sees itself as stale in IsCurrent.
        _contextRevision++;
        _contextLifetime = new();
        oldLifetime.Cancel(); oldLifetime.Dispose();
        // Also cancels any indicator load and returns the period to the current month.
        ResetIndicators();

        foreach (var tab in oldTabs)
        {
            // A failing Release is swallowed so one tab cannot stop the rest of the teardown;
            // OutOfMemoryException still propagates.
            try { tab.Release?.Invoke(); }
            catch (Exception error) when (error is not OutOfMemoryException) { }
        }
        Tabs.Clear();
        Tabs.Add(new ShellTab("Home", "Início", "Home", false) { IsSelected = true });
        // The list kind goes back to Articles, with the page and total at zero.
        Rows = null; Selected = null; FamilyRoots = []; _summary = null; _kind = MasterKind.Articles; _page = 0; _total = 0;
        RecentModules.Clear(); Activities.Clear(); Notifications.Clear(); Favorites.Clear();
        // Rebuilds the same five favourites the constructor adds.
        foreach (var row in new[]
        {
            new ShellRow("Clientes", "Users", "", "Customers"),
            new ShellRow("Artigos", "Box", "", "Articles"),
            new ShellRow("Faturas", "File", "", "Documents"),
            new ShellRow("Consulta de Stock", "Box", "", "Unavailable"),
            new ShellRow("Mapa de Tesouraria", "Treasury", "", "Treasury")
        }) Favorites.Add(row);
        Search = ""; Caption = "Início"; SelectedTarget = "Home"; IsHome = true; IsUnavailable = false;
        // IsBusy is cleared here because an in-flight RunAsync now fails IsCurrent and its finally
        // block will not reset it.
        UnavailableText = ""; Error = ""; IsBusy = false; SetOperatorName(null);
    }
    /// <summary>
    /// Raises every property that depends on the reader or the summary, then rebuilds the
    /// notifications.
    /// </summary>
    private void NotifyWorkspaceChanged()
    {
        foreach (var name in new[]
        {
            nameof(Articles), nameof(Entities), nameof(Customers), nameof(Suppliers), nameof(Warehouses),
            nameof(Documents), nameof(Updated), nameof(IsDetail), nameof(PageText), nameof(HasRecentModules),
            nameof(HasActivities), nameof(ContextVersion), nameof(Reader)
        }) OnChanged(name);
        NotifyListMode();
        UpdateNotifications();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// On the first connection the reader is adopted directly, since there are no tabs to confirm.
    /// Later calls read the new summary first and then switch; if a tab vetoes, the old context
    /// stays.
    /// </summary>
    public async Task ConnectAsync(IOperationsReader reader, string source, string notice)
    {
        if (_reader != null)
        {
            // An exception from this summary read reaches the caller before the workspace is
            // touched.
            var summary = await reader.GetSummaryAsync().ConfigureAwait(true);
            await SwitchContextAsync(reader, source, notice, summary).ConfigureAwait(true);
            return;
        }
        _reader = reader; Source = source; Notice = notice; await RefreshAsync();
    }
    /// <summary>
    /// Marks the connection failed without clearing the reader; the error text also appears as a
    /// notification.
    /// </summary>
    public void ConnectionFailed()
    {
        IsConnected = false; Status = "Sem ligação";
        Error = "Não foi possível obter os dados. Verifique o servidor e o perfil de ligação no Administrador e reabra o ERP.";
        UpdateNotifications();
    }

    /// <summary>
    /// Resolution order: an open detail tab, then the feature navigator, then home, the
    /// Unavailable: prefix, and finally a MasterKind name. Anything else shows the placeholder.
    /// </summary>
    public async Task NavigateToAsync(string target)
    {
        // Ignored while a read is running, matching NavigateCommand's CanExecute.
        if (IsBusy) return;
        // A detail tab already open is just reselected; no data is reread.
        var existing = Tabs.FirstOrDefault(tab => tab.Target == target && tab.DetailContent != null);
        if (existing != null)
        {
            IsHome = false; IsUnavailable = false; Error = "";
            Caption = existing.Title;
            SelectTab(target);
            return;
        }
        if (FeatureNavigatorAsync != null && await FeatureNavigatorAsync(target).ConfigureAwait(true))
            return;
        if (target == "Home")
        {
            IsUnavailable = false; IsHome = true;
            Caption = "Início"; SelectTab("Home"); await RefreshAsync();
            return;
        }
        // The prefix is 12 characters, so "Unavailable:Stock" shows the title "Stock".
        // ShowUnavailable creates tabs with this prefix, so selecting such a tab lands here again.
        if (target.StartsWith("Unavailable:", StringComparison.Ordinal))
        {
            ShowUnavailable(target[12..]);
            return;
        }
        // Enum.TryParse also accepts numeric strings, and IsDefined rejects numbers that name no
        // member.
        if (!Enum.TryParse(target, out MasterKind kind) || !Enum.IsDefined(kind))
        {
            ShowUnavailable(target == "Unavailable" ? "Módulo" : target);
            return;
        }
        // The search is cleared and the page reset through ReloadAsync(true) each time a list
        // module is opened.
        _kind = kind; Caption = TitleFor(target); IsUnavailable = false; IsHome = false;
        Search = ""; SelectTab(target); TrackRecent(target);
        await ReloadAsync(true);
    }
    /// <summary>
    /// Opens or reselects a closable tab whose target is "Unavailable:" plus the title.
    /// </summary>
    public void ShowUnavailable(string title)
    {
        IsHome = false; IsUnavailable = true; Caption = title;
        UnavailableText = title + " ainda não está disponível nesta versão. Os mestres de artigos e entidades e a consulta de documentos já podem ser utilizados.";
        Error = "";
        SelectTab("Unavailable:" + title, title);
    }
    /// <summary>
    /// The date and time properties are computed from DateTime.Now and never raise on their own, so
    /// this renotifies them and rechecks the password reminder.
    /// </summary>
    public void UpdateClock() { foreach (var name in new[]{nameof(Today),nameof(FiscalYear),nameof(CurrentDate),nameof(CurrentTime)}) OnChanged(name); RefreshPasswordReminder(); }
    public async Task CloseTabAsync(object? value)
    {
        // A target string closes the tab opened under it.
        if (value is string target) value = Tabs.FirstOrDefault(tab => tab.Target == target);
        // Non-closable tabs, such as home, and unknown targets are ignored.
        if (value is not ShellTab tab || !tab.CanClose) return;
        // The tab's own confirmation can keep it open.
        if (tab.ConfirmClose?.Invoke() == false) return;
        var wasSelected = tab.IsSelected;
        var removedIndex = Tabs.IndexOf(tab);
        if (removedIndex < 0)
            return;
        Tabs.Remove(tab);
        tab.Release?.Invoke();
        // Closing the selected tab moves to its left neighbour; removing the tab at index 3
        // navigates to the tab now at index 2.
        if (wasSelected)
            await NavigateToAsync(Tabs[Math.Max(0, removedIndex - 1)].Target);
    }
    /// <summary>
    /// Fire-and-forget wrapper for callers that cannot await.
    /// </summary>
    public void Close(string target) => _ = CloseTabAsync(target);
    public ShellTab? ActiveTab => Tabs.FirstOrDefault(tab => tab.IsSelected);
    /// <summary>
    /// A saved master record changes the counts, and the page when a list is showing.
    /// </summary>
    public Task RefreshAfterMasterSaveAsync(MasterKind kind, int id, string title) => RefreshAsync();
    /// <summary>
    /// Rereads the data behind the given target when it is still the one showing.
    /// </summary>
    public void RefreshReferenceData(string target)
    {
        // Ignored unless the target is the one showing, which avoids a read for a view the user
        // has left.
        if (target == SelectedTarget) _ = RefreshAsync();
    }
    /// <summary>
    /// Adds the tab only when no tab has this target; an existing tab is reused as is and its
    /// callbacks are not replaced.
    /// </summary>
    public async Task OpenDetailTabAsync(string target, string title, string icon, object content,
        Func<bool> confirmClose, Action release, Func<Task> refresh)
    {
        if (Tabs.All(tab => tab.Target != target))
            Tabs.Add(new ShellTab(target, title, icon, true)
            {
                DetailContent = content,
                ConfirmClose = confirmClose,
                Release = release,
                Refresh = refresh
            });
        await NavigateToAsync(target);
    }
    private void SelectTab(string target, string? title = null)
    {
        // An unknown target gets a new closable tab, titled from the given title or from TitleFor.
        var tab = Tabs.FirstOrDefault(x => x.Target == target) ?? new ShellTab(target, title ?? TitleFor(target), IconFor(target), true);
        if (!Tabs.Contains(tab)) Tabs.Add(tab);
        // Leaves exactly one tab selected, compared by reference.
        foreach (var item in Tabs) item.IsSelected = ReferenceEquals(item, tab);
        SelectedTarget = target;
        OnChanged(nameof(IsDetail));
        NotifyListMode();
    }

    /// <summary>
    /// Moves the target to the front, replacing any older entry, and keeps at most five entries.
    /// </summary>
    private void TrackRecent(string target)
    {
        var existing = RecentModules.FirstOrDefault(row => row.Target == target);
        if (existing != null) RecentModules.Remove(existing);
        RecentModules.Insert(0, new ShellRow(TitleFor(target), IconFor(target), DateTime.Now.ToString("HH:mm", CultureInfo.GetCultureInfo("pt-AO")), target));
        while (RecentModules.Count > 5) RecentModules.RemoveAt(RecentModules.Count - 1);
        OnChanged(nameof(HasRecentModules));
    }

    private async Task RefreshAsync()
    {
        if (_reader == null) return;
        await RunAsync(async (reader, revision, token) =>
        {
            var summary = await reader.GetSummaryAsync(token);
            // A summary that arrives after a context change is discarded before it touches any
            // state.
            if (!IsCurrent(revision)) return;
            _summary = summary;
            foreach (var p in new[]{nameof(Articles),nameof(Entities),nameof(Customers),nameof(Suppliers),nameof(Warehouses),nameof(Documents),nameof(Updated)}) OnChanged(p);
            // The page is reread only in list mode and the activities only on home, so a refresh
            // reads just what is visible.
            if (IsList)
                await LoadPageAsync(reader, revision, token);
            if (IsHome)
                await LoadActivitiesAsync(reader, revision, token);
        });
    }

    /// <summary>
    /// Shows at most three rows from the first page of documents with an empty search.
    /// </summary>
    private async Task LoadActivitiesAsync(IOperationsReader reader, int revision, CancellationToken token)
    {
        var page = await reader.GetPageAsync(MasterKind.Documents, "", 0, token);
        if (!IsCurrent(revision)) return;
        Activities.Clear();
        foreach (var row in page.Rows.Rows.Cast<DataRow>().Take(3))
        {
            // A missing column or DBNull value yields an empty string, so the title falls back to
            // "Documento " plus the number.
            string value(string name) => page.Rows.Columns.Contains(name) && !row.IsNull(name)
                ? Convert.ToString(row[name], CultureInfo.GetCultureInfo("pt-AO")) ?? ""
                : "";
            var type = value("Tipo");
            var number = value("Número");
            var date = value("Data");
            // A date that parses under pt-AO is shown as dd/MM/yyyy; otherwise the raw text is
            // kept.
            if (DateTime.TryParse(date, CultureInfo.GetCultureInfo("pt-AO"), DateTimeStyles.None, out var parsed))
                date = parsed.ToString("dd/MM/yyyy");
            var title = string.IsNullOrWhiteSpace(type) ? "Documento " + number : type + " " + number;
            Activities.Add(new ShellRow(title, "File", date, "Documents"));
        }
        OnChanged(nameof(HasActivities));
    }
    /// <summary>
    /// Skipped when the catalog is not showing or a read is running, so the requested selection is
    /// simply not applied.
    /// </summary>
    internal Task ReloadFamilyCatalogAsync(FamilyCatalogKey? selection) =>
        IsFamilyCatalog && !IsBusy
            ? RunAsync((reader, revision, token) => LoadFamiliesAsync(reader, revision, token, selection))
            : Task.CompletedTask;
    /// <summary>
    /// A reset goes back to page 0, used for new searches and newly opened modules.
    /// </summary>
    private Task ReloadAsync(bool reset) { if (reset) _page = 0; return RunAsync(LoadPageAsync); }
    /// <summary>
    /// NextCommand and PreviousCommand only allow a delta that stays within the page range.
    /// </summary>
    private Task ChangePageAsync(int delta) { _page += delta; return ReloadAsync(false); }
    /// <summary>
    /// Families load as a tree instead of a page, so the family catalog branches off here.
    /// </summary>
    private async Task LoadPageAsync(IOperationsReader reader, int revision, CancellationToken token)
    {
        if (IsFamilyCatalog)
        {
            await LoadFamiliesAsync(reader, revision, token);
            return;
        }

        var page = await reader.GetPageAsync(_kind, Search, _page, token);
        if (!IsCurrent(revision)) return;
        // A new page clears the selection, since the previous row view belongs to the old table.
        _total = page.Total; Rows = page.Rows.DefaultView; Selected = null;
        OnChanged(nameof(PageText));
    }

    private async Task LoadFamiliesAsync(IOperationsReader reader, int revision, CancellationToken token,
        FamilyCatalogKey? selection = null)
    {
        // Search is captured before the await so the filter matches the request even if the user
        // types during it.
        var search = Search;
        var catalog = await reader.GetFamilyCatalogAsync(token);
        if (!IsCurrent(revision)) return;
        var result = FamilyTreeNode.Build(catalog, search);
        // If the selection is neither a root nor a child in the filtered tree, the search is
        // cleared and the full tree built so the selection can be shown.
        if (selection is { } key &&
            !result.Any(root => root.Key == key || root.Children.Any(child => child.Key == key)))
        {
            Search = "";
            result = FamilyTreeNode.Build(catalog, "");
        }
        FamilyRoots = result;
        // The catalog view uses FamilyRoots, so any record rows are cleared.
        Rows = null; Selected = null;
    }

    /// <summary>
    /// False after Dispose or after any workspace clear since the read began.
    /// </summary>
    private bool IsCurrent(int revision) => !_disposed && revision == _contextRevision;
    /// <summary>
    /// The single entry point for data reads: it captures the context, sets IsBusy and updates the
    /// connection status from the outcome.
    /// </summary>
    private async Task RunAsync(Func<IOperationsReader, int, CancellationToken, Task> action)
    {
        // Returns without running when busy, disconnected or disposed, so an overlapping request
        // is dropped rather than queued.
        if (IsBusy || _reader == null || _disposed) return;
        // The reader, revision and token are captured so the action works against the context it
        // started in.
        var reader = _reader;
        var revision = _contextRevision;
        var token = _contextLifetime.Token;
        IsBusy = true; Error = "";
        // Cancellation of this read's own token is silent; any other OperationCanceledException
        // falls through to the general error handler.
        try
        {
            await action(reader, revision, token);
            if (IsCurrent(revision)) { IsConnected = true; Status = "Ligado à base de dados"; }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failure in a stale context leaves the new context's state untouched.
            if (!IsCurrent(revision)) return;
            // The failed view is cleared so stale rows are not shown beside the error.
            Rows = null; if (IsFamilyCatalog) FamilyRoots = [];
            IsConnected = false; Status = "Leitura indisponível";
            Error = "Não foi possível ler esta informação. Confirme a ligação e os acessos no Administrador; depois use Actualizar.";
        }
        finally
        {
            // Busy is released only for a current read; after a switch ClearWorkspace has already
            // reset it.
            if (IsCurrent(revision))
            {
                IsBusy = false; OnChanged(nameof(IsEmpty)); OnChanged(nameof(IsFamilyCatalogEmpty)); UpdateNotifications();
            }
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        DisposeIndicators();
        // Bumping the revision makes every pending read stale before its token is cancelled.
        _contextRevision++;
        _contextLifetime.Cancel();
        _contextLifetime.Dispose();
    }

    /// <summary>
    /// Rebuilt from scratch on each call. An error replaces the summary notifications, while the
    /// password reminder is kept either way.
    /// </summary>
    private void UpdateNotifications()
    {
        Notifications.Clear();
        if (_showPasswordReminder)
            Notifications.Add(new ShellRow(
                "A sua senha foi alterada há mais de 3 meses. Pode alterá-la no menu do operador.",
                "Clock", "Conta do operador", "Home"));
        if (!string.IsNullOrWhiteSpace(Error))
            Notifications.Add(new ShellRow(Error, "Bell", "Ligação", "Home"));
        else if (_summary != null)
        {
            Notifications.Add(new ShellRow(Articles + " artigos disponíveis", "Box", "Catálogo", "Articles"));
            Notifications.Add(new ShellRow(Entities + " entidades registadas", "Users", "Mestres", "Entities"));
            Notifications.Add(new ShellRow(Documents + " documentos para consulta", "File", "Histórico", "Documents"));
            // A non-empty Notice adds the test-copy notice.
            if (!string.IsNullOrWhiteSpace(Notice)) Notifications.Add(new ShellRow("Dados de uma cópia de teste", "Bell", "Consulta", "Home"));
        }
        OnChanged(nameof(NotificationCount));
    }
    /// <summary>
    /// Targets with no mapping use themselves as the title, as placeholder titles do.
    /// </summary>
    private static string TitleFor(string target) => target switch
    {
        "Home" => "Início", "Articles" => "Artigos", "Entities" => "Entidades", "Customers" => "Clientes",
        "Suppliers" => "Fornecedores", "ThirdParties" => "Terceiros", "Warehouses" => "Armazéns",
        "Families" => "Famílias", "Brands" => "Marcas", "Documents" => "Faturas", _ => target
    };
    private static string IconFor(string target) => target switch
    {
        "Home" => "Home", "Articles" or "Families" or "Warehouses" => "Box",
        "Entities" or "Customers" or "Suppliers" or "ThirdParties" => "Users",
        "Documents" => "File", "Brands" => "Star", _ => "File"
    };
    /// <summary>
    /// A missing count shows a dash; the method never returns null.
    /// </summary>
    private static string? Format(long? number) => number?.ToString("N0", CultureInfo.GetCultureInfo("pt-AO")) ?? "—";
    private void NotifyListMode()
    {
        OnChanged(nameof(IsList));
        OnChanged(nameof(IsFamilyCatalog));
        OnChanged(nameof(IsRecordList)); OnChanged(nameof(IsDocumentList));
        OnChanged(nameof(IsPlainMasterList)); OnChanged(nameof(IsArticleList));
        OnChanged(nameof(CanCreateArticles));
    }
    /// <summary>
    /// Raises nothing when the value is unchanged, though setters that raise extra names still
    /// raise those.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value; OnChanged(name);
    }
    private void OnChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public IndicatorPeriod IndicatorPeriod => _indicatorPeriod;
    public string IndicatorPeriodLabel => _indicatorPeriod.Label;
    public string IndicatorPeriodRange => _indicatorPeriod.RangeText;
    public IReadOnlyList<int> IndicatorYears => _indicatorResult?.AvailableYears ?? [];
    public IReadOnlyList<IndicatorCurrencySales> IndicatorCurrencies => _indicatorResult?.Sales ?? [];
    public bool HasMultipleIndicatorCurrencies => IndicatorCurrencies.Count > 1;
    public bool HasIndicatorCurrencies => IndicatorCurrencies.Count > 0;
    public bool IsIndicatorsBusy { get => _indicatorsBusy; private set => Set(ref _indicatorsBusy, value); }
    /// <summary>
    /// Changing the currency only renotifies the values; nothing is reread.
    /// </summary>
    public string? IndicatorSelectedCurrency
    {
        get => _indicatorCurrency;
        set
        {
            if (_indicatorCurrency == value)
                return;
            _indicatorCurrency = value;
            NotifyIndicatorValues();
        }
    }
    /// <summary>
    /// Null when there is no result or no row has the chosen currency.
    /// </summary>
    private IndicatorCurrencySales? SelectedIndicator => _indicatorResult?.Sales
        .SingleOrDefault(row => row.Currency == _indicatorCurrency);
    /// <summary>
    /// Checked in order: loading, unavailable source, no sales rows, chosen currency with a total,
    /// and otherwise a prompt to choose a currency.
    /// </summary>
    public string IndicatorSalesValue => IsIndicatorsBusy
        ? "A carregar…"
        : _indicatorResult == null || !_indicatorResult.IsAvailable
            ? "Indisponível"
            : _indicatorResult.Sales.Count == 0
                ? "Sem documentos"
                : SelectedIndicator is { } indicator
                    ? !string.IsNullOrWhiteSpace(indicator.Currency) && indicator.Total.HasValue
                        ? indicator.Total.Value.ToString("N2", CultureInfo.GetCultureInfo("pt-AO")) + " " + indicator.Currency
                        : "Indisponível"
                    : "Escolha a moeda";
    /// <summary>
    /// Counts appear only for a chosen currency; otherwise the text says why no value is shown.
    /// </summary>
    public string IndicatorSalesDetail => SelectedIndicator is { } indicator
        ? $"{indicator.Documents:N0} documento(s) · {indicator.CreditNotes:N0} NC · {indicator.VoidedDocuments:N0} anulado(s) excluído(s)"
        : HasMultipleIndicatorCurrencies
            ? "Moedas separadas; seleccione a moeda."
            : _indicatorResult?.IsAvailable == true
                ? "Nenhum documento de venda neste período."
                : "Fonte de facturação ainda indisponível.";
    public string IndicatorStatus => _indicatorStatus;
    /// <summary>
    /// The period range comes first, followed by any warnings from the result.
    /// </summary>
    public string IndicatorExplanation =>
        string.Join("\n", new[] { _indicatorPeriod.RangeText }
            .Concat(_indicatorResult?.Warnings ?? []));
    /// <summary>
    /// The capture time is shown at a fixed UTC+1 offset, labelled Luanda.
    /// </summary>
    public string IndicatorCaptured => _indicatorResult is null ? ""
        : $"Leitura de {_indicatorResult.CapturedAtUtc.ToOffset(TimeSpan.FromHours(1)):dd/MM HH:mm} · Luanda";

    /// <summary>
    /// Ignored when disposed or when contextVersion belongs to an earlier context. The same reader
    /// and version only refresh on request; a new reader cancels the old load and clears the result
    /// and currency before loading.
    /// </summary>
    public async Task ConfigureIndicatorsAsync(IBillingSummaryReader? reader, int contextVersion, bool refresh = false)
    {
        if (_disposed || contextVersion != _contextRevision)
            return;
        if (ReferenceEquals(reader, _indicatorReader) && _indicatorVersion == contextVersion)
        {
            if (refresh && reader is not null)
                await RefreshIndicatorsAsync();
            return;
        }

        CancelIndicatorLoad();
        _indicatorReader = reader;
        _indicatorVersion = contextVersion;
        _indicatorResult = null;
        _indicatorCurrency = null;
        if (reader is null)
            IsIndicatorsBusy = false;
        _indicatorStatus = reader is null
            ? "Os indicadores não estão disponíveis nesta ligação."
            : "A obter os documentos deste período…";
        NotifyIndicatorValues();
        if (reader is not null)
            await RefreshIndicatorsAsync();
    }

    /// <summary>
    /// An invalid period throws before the disposed check, so callers see validation errors either
    /// way.
    /// </summary>
    public async Task SetIndicatorPeriodAsync(IndicatorPeriod period)
    {
        ArgumentNullException.ThrowIfNull(period);
        var validation = period.Validate();
        if (validation is not null)
            throw new ArgumentException(validation, nameof(period));
        if (_disposed)
            return;
        _indicatorPeriod = period;
        _indicatorResult = null;
        NotifyIndicatorValues();
        await RefreshIndicatorsAsync();
    }

    /// <summary>
    /// Returns at once unless a reader is configured for the current revision.
    /// </summary>
    public async Task RefreshIndicatorsAsync()
    {
        var reader = _indicatorReader;
        var revision = _contextRevision;
        var period = _indicatorPeriod;
        if (_disposed || reader is null || _indicatorVersion != revision)
            return;
        CancelIndicatorLoad();
        // Linked to the context token, so a workspace clear also cancels this load.
        var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(_contextLifetime.Token);
        _indicatorLoad = tokenSource;
        var sequence = ++_indicatorSequence;
        // A result is applied only if no newer load, context, reader or period has replaced this
        // one since it started.
        bool Current() => !_disposed && !tokenSource.IsCancellationRequested &&
            sequence == _indicatorSequence && revision == _contextRevision &&
            ReferenceEquals(reader, _indicatorReader) && _indicatorPeriod == period;
        IsIndicatorsBusy = true;
        _indicatorResult = null;
        _indicatorStatus = "A obter os documentos deste período…";
        NotifyIndicatorValues();
        try
        {
            var result = await reader.GetManagementIndicatorsAsync(period, tokenSource.Token);
            if (!Current())
                return;
            // A mismatched period goes to the general catch, which sets the failure status when
            // the load is still current.
            if (result.Period != period)
                throw new InvalidOperationException("O período devolvido não corresponde à consulta.");
            _indicatorResult = result;
            // Keeps the chosen currency if the new result still has it; otherwise a single
            // currency is chosen automatically and several leave it unset.
            if (!result.Sales.Any(row => row.Currency == _indicatorCurrency))
                _indicatorCurrency = result.Sales.Count == 1 ? result.Sales[0].Currency : null;
            // Incomplete data takes precedence over the empty and normal messages.
            _indicatorStatus = !result.IsAvailable
                ? "A leitura dos indicadores não está disponível nesta ligação."
                : result.Sales.Any(row => row.IncompleteDocuments > 0)
                    ? "Existem dados incompletos; os valores afectados não foram totalizados."
                    : result.Sales.Count == 0
                        ? "Sem documentos de venda neste período."
                        : "Valores históricos de venda; não representam lucro ou fluxo de caixa.";
        }
        catch (OperationCanceledException) when (tokenSource.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (Current())
            {
                _indicatorResult = null;
                _indicatorStatus = "Não foi possível obter os indicadores. Verifique a ligação e use Actualizar.";
            }
        }
        finally
        {
            // A stale load leaves the busy flag and values to the load that replaced it.
            if (Current())
            {
                IsIndicatorsBusy = false;
                NotifyIndicatorValues();
            }
            // Cleared only if no newer load has replaced it, then its own source is disposed.
            if (ReferenceEquals(_indicatorLoad, tokenSource))
                _indicatorLoad = null;
            tokenSource.Dispose();
        }
    }

    /// <summary>
    /// Called from ClearWorkspace, so the next context starts with no indicator reader and the
    /// default period.
    /// </summary>
    private void ResetIndicators()
    {
        CancelIndicatorLoad();
        _indicatorReader = null;
        _indicatorVersion = -1;
        _indicatorResult = null;
        _indicatorCurrency = null;
        _indicatorPeriod = IndicatorPeriod.CurrentMonth;
        IsIndicatorsBusy = false;
        _indicatorStatus = "Aguardando a leitura da empresa.";
        NotifyIndicatorValues();
    }

    /// <summary>
    /// Clears the indicator state without raising notifications.
    /// </summary>
    private void DisposeIndicators()
    {
        CancelIndicatorLoad();
        _indicatorReader = null;
        _indicatorResult = null;
        IsIndicatorsBusy = false;
    }

    /// <summary>
    /// Bumping the sequence makes a running load stale even if it ignores cancellation; the source
    /// is disposed by that load's own finally block.
    /// </summary>
    private void CancelIndicatorLoad()
    {
        _indicatorSequence++;
        _indicatorLoad?.Cancel();
        _indicatorLoad = null;
    }

    /// <summary>
    /// Every indicator property is computed from the same few fields, so they are all renotified
    /// together.
    /// </summary>
    private void NotifyIndicatorValues()
    {
        foreach (var name in new[]
        {
            nameof(IndicatorPeriod), nameof(IndicatorPeriodLabel), nameof(IndicatorPeriodRange),
            nameof(IndicatorYears), nameof(IndicatorCurrencies), nameof(HasMultipleIndicatorCurrencies),
            nameof(HasIndicatorCurrencies),
            nameof(IndicatorSelectedCurrency),
            nameof(IndicatorSalesValue), nameof(IndicatorSalesDetail), nameof(IndicatorStatus),
            nameof(IndicatorExplanation), nameof(IndicatorCaptured)
        }) OnChanged(name);
    }
    /// <summary>
    /// Shown through Error, so HasError and the error notification follow it.
    /// </summary>
    public void ReportNavigationError(string message) => Error = message;

    /// <summary>
    /// CanExecuteChanged is tied to WPF's RequerySuggested, which the IsBusy setter triggers.
    /// </summary>
    private sealed class AsyncAction(Func<object?, Task> execute, Predicate<object?> canExecute) : ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
        public bool CanExecute(object? parameter) => canExecute(parameter);
        /// <summary>
        /// CanExecute is checked again here because Execute may be called directly, bypassing the
        /// UI's own check.
        /// </summary>
        public async void Execute(object? parameter) { if (CanExecute(parameter)) await execute(parameter); }
    }
}
