/*
 * Holds the main window's chrome and the operator's session. The constructor wires the view model,
 * a clock, key routing and cleanup on close. Changes to the selected target recolour the
 * navigation buttons and scroll the selected tab into view. Signing in again, switching company
 * and signing out each show OperatorStartupRouting.ShowLogin and then call AdoptSessionAsync. That
 * method replaces the connection, company list and profile only once the view model accepts the
 * new context, and signs out any session it does not adopt. Closing is cancelled while an operator
 * action runs or a tab refuses to close, unless CloseAfterSignOut set _sessionExit.
 */
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.Configuration;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.ViewModels;

namespace Zenvitor.Erp.Desktop;

public partial class MainWindow : Window
{
    public MainWindow(MainWindowViewModel viewModel)
    {
        ViewModel = viewModel;
        // Lets the view model open operation features through this window; a Closed handler sets
        // it back to null so the view model stops calling into a closed window.
        ViewModel.FeatureNavigatorAsync = TryNavigateOperationsAsync;
        InitializeComponent();
        DesktopShortcuts.SetUseCustomRouting(this, true);
        GlobalSearchShortcut.SetBinding(
            TextBlock.TextProperty,
            DesktopShortcuts.GestureBinding(ShortcutAction.Search));
        DataContext = viewModel;
        // Refreshes the view model's clock every 15 seconds; the timer is stopped on Closed.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _clock.Tick += (_, _) => ViewModel.UpdateClock();
        _clock.Start();
        Closed += (_, _) => _clock.Stop();
        Closing += MainClosing;
        // On close, each tab's Release callback runs if it has one, so open detail views can free
        // what they hold.
        Closed += (_, _) => { foreach (var tab in ViewModel.Tabs) tab.Release?.Invoke(); };
        PreviewKeyDown += WindowKeyDown;
        // Subscribed here and removed on Closed, so the view model does not keep a closed window
        // reachable through its event.
        ViewModel.PropertyChanged += ViewModelChanged;
        Closed += (_, _) => ViewModel.PropertyChanged -= ViewModelChanged;
        Closed += (_, _) => DisposeOperator();
        Closed += (_, _) => ViewModel.FeatureNavigatorAsync = null;
        Loaded += (_, _) => UpdateNavigationSelection();
        SizeChanged += (_, _) => AdaptToWindow();
        // Caps the window at the desktop work area, so maximizing keeps it inside that area.
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        WindowPlacement.Attach(this, "Main");
    }

    public MainWindowViewModel ViewModel { get; }
    /// <summary>
    /// Reacts only to SelectedTarget; other property changes are ignored.
    /// </summary>
    private void ViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.SelectedTarget))
        {
            AdaptToWindow();
            UpdateNavigationSelection();
            // Deferred at Loaded priority so it runs after pending layout work and the tab strip
            // holds buttons for the current tabs. It picks the button whose data is the selected
            // ShellTab and whose Command is NavigateCommand, and scrolls it into view if one is
            // found.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                Descendants<Button>(TabStrip)
                    .FirstOrDefault(b => b.DataContext is ShellTab { IsSelected: true }
                        && ReferenceEquals(b.Command, ViewModel.NavigateCommand))?.BringIntoView());
        }
    }

    /// <summary>
    /// Maps the selected target to a navigation section name and highlights the matching button.
    /// For example "Record:Article:12" maps to "Stock", "Record:Rubric:New:…" to "Tesouraria", and
    /// an unknown target to "", which leaves every button transparent.
    /// </summary>
    private void UpdateNavigationSelection()
    {
        var target = ViewModel.SelectedTarget;
        var active = target == "Inventories"
            || target.StartsWith("Record:Inventory:", StringComparison.Ordinal)
            || target.StartsWith("Record:Article:", StringComparison.Ordinal)
            || target.StartsWith("Record:ArticleMovements:", StringComparison.Ordinal)
            ? "Stock"
            : target == "Assets"
                || target.StartsWith("Record:Asset:", StringComparison.Ordinal)
                || target.StartsWith("Record:Entity:", StringComparison.Ordinal)
                ? "Commercial"
                : target switch
                {
                    "Home" => "Home",
                    "Customers" or "Entities" => "Commercial",
                    "Suppliers" or "PurchasePlanning" => "Purchases",
                    "ThirdParties" => "Commercial",
                    "Hotelaria" => "Hotelaria",
                    "RH" => "RH",
                    "NewRubric" or "Expenses" or "Treasury" => "Tesouraria",
                    "Accounting" => "Accounting",
                    "Documents" or "BillingSummary" => "Billing",
                    "Articles" or "Families" or "Warehouses" or "Brands" => "Stock",
                    _ => target.StartsWith("Record:Document:", StringComparison.Ordinal) ? "Billing"
                        : target.StartsWith("Record:Rubric:", StringComparison.Ordinal) ? "Tesouraria"
                        : ""
                };
        // Only buttons with a string Tag that use the "Nav" style count as navigation buttons; the
        // one whose Tag equals the section turns red, and the rest are cleared.
        Descendants<Button>(this)
            .Where(b => b.Tag is string && ReferenceEquals(b.Style, Resources["Nav"]))
            .ToList()
            .ForEach(b => b.Background = b.Tag as string == active
                ? new SolidColorBrush(Color.FromRgb(202, 0, 47))
                : Brushes.Transparent);
    }

    /// <summary>
    /// Walks the visual tree depth-first and lazily, yielding each match before its own children;
    /// the starting element itself is never yielded.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject element)
        where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            if (child is T typed) yield return typed;
            foreach (var descendant in Descendants<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Lets the custom title bar drag and maximize the window, but only for the left button, which
    /// DragMove requires to be pressed.
    /// </summary>
    private void TitleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (e.OriginalSource is not DependencyObject source) return;
        // Walks up from the clicked element; if any ancestor is a button or text box, the click
        // belongs to that control and the window is not dragged.
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is ButtonBase or TextBox) return;
        // A double click toggles maximize; a single press starts a drag.
        if (e.ClickCount == 2)
            MaximizeClick(sender, e);
        else
            DragMove();
    }

        private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;
        private void CloseClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Switches the navigation column between a narrow width of 60 and a full width of 184.
        /// </summary>
        private void ToggleNavigation(object sender, RoutedEventArgs e)
        {
            _navigationCollapsed = !_navigationCollapsed;
            NavColumn.Width = new GridLength(_navigationCollapsed ? 60 : 184);
        }

        /// <summary>
        /// The collapsed flag is read from the panel's current visibility instead of being flipped,
        /// so it always matches what is shown. A visible panel gives true: the column width becomes
        /// 0, the panel collapses and the show-info button appears.
        /// </summary>
        private void ToggleInformation(object sender, RoutedEventArgs e)
        {
            _informationCollapsed = InformationPanel.Visibility == Visibility.Visible;
            InfoColumn.Width = new GridLength(_informationCollapsed ? 0 : 368);
            InformationPanel.Visibility = _informationCollapsed ? Visibility.Collapsed : Visibility.Visible;
            ShowInfoButton.Visibility = _informationCollapsed ? Visibility.Visible : Visibility.Collapsed;
        }
    /// <summary>
    /// Runs one operator action at a time: a second call while one is pending returns at once. The
    /// view model is held in a transition state until the action ends.
    /// </summary>
    private async Task RunOperatorActionAsync(Func<Task> action)
    {
        if (_operatorBusy) return;
        _operatorBusy = true;
        ViewModel.SetContextTransition(true);
        // A cancellation is swallowed only when the window's lifetime token was cancelled. Other
        // failures show a message unless the window is closing, and OutOfMemoryException is never
        // caught.
        try { await action(); }
        catch (OperationCanceledException) when (_operatorLifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!_operatorLifetime.IsCancellationRequested)
                ZenvitorMessageBox.Show(this,
                    "Não foi possível concluir esta operação. Confirme a ligação e os acessos no Administrador.",
                    "Conta do operador");
        }
        finally { _operatorBusy = false; ViewModel.SetContextTransition(false); }
    }

    /// <summary>
    /// Returns the current operator profile, or null when there is no connection or company. When
    /// the server returns no profile, it clears the local profile and keeps showing the login
    /// dialog until a session is adopted or the user gives up.
    /// </summary>
    private async Task<OperatorProfile?> EnsureOperatorAsync()
    {
        if (_operatorConnection is null || _activeCompany is null)
        {
            ZenvitorMessageBox.Show(this,
                "A ligação do operador ainda não está disponível. Confirme o perfil no Administrador.",
                "Conta do operador");
            return null;
        }
        var profile = await _operatorConnection.Operators.GetProfileAsync(_operatorLifetime.Token);
        if (profile is null)
        {
            SetOperatorProfile(null);
            for (;;)
            {
                var session = OperatorStartupRouting.ShowLogin(
                    _approvedCompanies, _activeCompany, _operatorFactory, this);
                // Cancelling the login ends the loop only if the workspace can be cleared;
                // otherwise the login dialog appears again.
                if (session is null)
                {
                    if (ViewModel.TryClearSignedOutWorkspace()) break;
                    continue;
                }
                // Adoption sets _operatorProfile through its commit step, so that value is
                // returned here.
                if (await AdoptSessionAsync(session))
                    return _operatorProfile;
                session.Connection.Operators.SignOut();
            }
            // Reached only after the user leaves the login loop: the old connection is signed out
            // and the window closes without its close checks.
            _operatorConnection.Operators.SignOut();
            CloseAfterSignOut();
            return null;
        }
        SetOperatorProfile(profile);
        return profile;
    }

    private async Task SignInAsync() => await EnsureOperatorAsync();

    private async Task ShowMyProfileAsync()
    {
        var profile = await EnsureOperatorAsync();
        if (profile is null) return;
        new OperatorProfileDialog(profile) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// After a confirmed password change, the profile is read again. If the server returns none,
    /// the operator is sent back through EnsureOperatorAsync to sign in again.
    /// </summary>
    private async Task ChangeMyPasswordAsync()
    {
        var profile = await EnsureOperatorAsync();
        if (profile is null || _operatorConnection is null) return;
        var dialog = new OperatorPasswordDialog(_operatorConnection.Operators, profile) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var updated = await _operatorConnection.Operators.GetProfileAsync(_operatorLifetime.Token);
        SetOperatorProfile(updated);
        ZenvitorMessageBox.Show(this, dialog.ResultMessage, "A minha senha");
        if (updated is null)
            await EnsureOperatorAsync();
    }

    /// <summary>
    /// True when any tab's detail view reports a save in progress. Entity views also check nested
    /// history views found in their visual tree, and any other content counts as not saving.
    /// </summary>
    private bool HasSavingOperations() => ViewModel.Tabs.Any(tab => tab.DetailContent switch
    {
        DocumentDetailView view => view.IsSaving,
        InventoryDetailView view => view.IsSaving,
        DocumentDeliveriesView view => view.IsSaving,
        DocumentReturnsView view => view.IsSaving,
        AssetDetailView view => view.IsSaving,
        ArticleDetailView view => view.IsSaving,
        HotelOperationsView view => view.IsSaving,
        RubricDetailView view => view.IsSaving,
        ExpensesView view => view.IsSaving,
        EntityDetailView entity => entity.ViewModel.IsSaving
            || Descendants<EntityHistoryView>(entity).Any(history => history.IsSaving),
        _ => false
    });

    /// <summary>
    /// Blocks a company switch when no companies are approved or a save is pending. If the chosen
    /// session is not adopted, even because of an exception, it is signed out in finally.
    /// </summary>
    private async Task SwitchCompanyAsync()
    {
        if (_activeCompany is null || _approvedCompanies.Count == 0)
        {
            ZenvitorMessageBox.Show(this,
                "As empresas devem ser disponibilizadas pelo Administrador.", "Trocar de empresa");
            return;
        }
        if (HasSavingOperations())
        {
            ZenvitorMessageBox.Show(this,
                "Aguarde a conclusão das gravações antes de trocar de empresa.", "Trocar de empresa");
            return;
        }
        var session = OperatorStartupRouting.ShowLogin(
            _approvedCompanies, _activeCompany, _operatorFactory, this);
        if (session is null) return;
        var adopted = false;
        try { adopted = await AdoptSessionAsync(session); }
        finally { if (!adopted) session.Connection.Operators.SignOut(); }
    }

    /// <summary>
    /// Tries to make a freshly logged-in session the active one. The finally block signs the
    /// session out on every path that does not adopt it, including the early return and exceptions.
    /// </summary>
    private async Task<bool> AdoptSessionAsync(OperatorLoginSession session)
    {
        var adopted = false;
        try
        {
            // Checked again here because the login dialog ran between the caller's own check and
            // this point.
            if (HasSavingOperations())
            {
                ZenvitorMessageBox.Show(this,
                    "Aguarde a conclusão das gravações antes de trocar de empresa.", "Trocar de empresa");
                return false;
            }
            var previous = _operatorConnection;
            // Uses the session's company list when it has one and falls back to the current
            // approved list otherwise.
            var companies = OperationalCompanyCatalog.ValidateAvailable(
                session.Companies.Count > 0 ? session.Companies : _approvedCompanies,
                session.Company.Profile);
            OperatorProfile? confirmed = null;
            adopted = await ViewModel.SwitchContextAsync(
                session.Connection.Reader,
                session.Company.DisplayName,
                session.Company.Profile.DataNotice,
                session.Summary,
                () =>
                {
                    // Commit step: signs out the previous connection, then installs the new
                    // connection, company, company list and confirmed profile, and clears window
                    // state from the old company.
                    previous?.Operators.SignOut();
                    _operatorConnection = session.Connection;
                    _activeCompany = session.Company;
                    _approvedCompanies = companies;
                    SetOperatorProfile(confirmed);
                    ResetWindowContext();
                },
                async () =>
                {
                    // Check step: the new connection's profile must have a positive id, and its id
                    // and login must equal those of the login session. If not, the user is told to
                    // sign in again and the switch is refused. This is the only place that sets
                    // confirmed, which the commit step reads.
                    confirmed = await session.Connection.Operators.GetProfileAsync(_operatorLifetime.Token);
                    if (confirmed is not null && confirmed.Id > 0 && confirmed.Id == session.Profile.Id
                        && confirmed.Login == session.Profile.Login)
                        return true;
                    ZenvitorMessageBox.Show(this,
                        "Esta entrada já não é válida. Entre novamente antes de abrir a empresa.",
                        "Entrada no Zenvitor ERP");
                    return false;
                });
            return adopted;
        }
        finally { if (!adopted) session.Connection.Operators.SignOut(); }
    }

    /// <summary>
    /// Signs out only when no save is pending and the workspace can be cleared, then hides the
    /// window behind a login dialog that has no owner.
    /// </summary>
    private async Task SignOutAsync()
    {
        if (_operatorConnection is null) return;
        if (HasSavingOperations())
        {
            ZenvitorMessageBox.Show(this,
                "Aguarde a conclusão das gravações antes de sair.", "Conta do operador");
            return;
        }
        if (!ViewModel.TryClearSignedOutWorkspace()) return;
        _operatorConnection.Operators.SignOut();
        _operatorProfile = null;
        ResetWindowContext();
        Hide();
        try
        {
            var session = OperatorStartupRouting.ShowLogin(
                _approvedCompanies, _activeCompany, _operatorFactory);
            if (session is null) { CloseAfterSignOut(); return; }
            // The window reappears only when the new session is adopted; a cancelled login or a
            // failed adoption closes it.
            if (await AdoptSessionAsync(session)) { Show(); return; }
            session.Connection.Operators.SignOut();
            CloseAfterSignOut();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Shown without an owner because the window is hidden at this point.
            ZenvitorMessageBox.Show(
                "Não foi possível abrir a empresa. Volte a iniciar o Zenvitor ERP e confirme a ligação.",
                "Entrada no Zenvitor ERP");
            CloseAfterSignOut();
        }
    }

    private void CloseAfterSignOut()
    {
        // Marks the close as deliberate so MainClosing does not cancel it.
        _sessionExit = true;
        Close();
    }

    private void ResetWindowContext()
    {
        GlobalSearch.Clear();
        DocumentMaster.SelectedRow = null;
        DocumentMaster.ResetWorkspaceFilters();
        Keyboard.ClearFocus();
    }

    private void MainClosing(object? sender, CancelEventArgs e)
    {
        // For example, with no deliberate exit and no busy action, one tab whose ConfirmClose
        // returns false cancels the close. A tab without ConfirmClose gives null, which does not
        // block it.
        e.Cancel = !_sessionExit && (_operatorBusy || ViewModel.Tabs.Any(tab => tab.ConfirmClose?.Invoke() is false));
    }

    private void DisposeOperator()
    {
        // Cancels pending operator work first, so awaited calls stop before the connection is
        // signed out and the token source disposed.
        _operatorLifetime.Cancel();
        _operatorConnection?.Operators.SignOut();
        _operatorLifetime.Dispose();
        ViewModel.Dispose();
    }

    private async Task OpenNewFinancialRubricAsync()
    {
        // Ignored while the view model or an operator action is busy; the current reader must
        // offer rubric editing.
        if (ViewModel.IsBusy || _operatorBusy) return;
        if (ViewModel.Reader is not IFinancialRubricService service
            || !service.CanEditFinancialRubrics)
        {
            ViewModel.ReportNavigationError(
                "A criação de rubricas não está disponível nesta ligação. Confirme o acesso no Administrador.");
            return;
        }
        await OpenFinancialRubricAsync(ViewModel.Reader, service, null);
    }

    private async Task OpenFinancialRubricAsync(
        IOperationsReader reader, IFinancialRubricService service, int? id)
    {
        var version = ViewModel.ContextVersion;
        // Captures the context version and reader, so a company switch while this method runs
        // makes it stop.
        bool IsCurrent() => version == ViewModel.ContextVersion && ReferenceEquals(ViewModel.Reader, reader);
        if (!IsCurrent()) return;
        // A positive id reuses an existing tab for that rubric. For zero or a negative id no
        // lookup is made, though the target still uses that number.
        if (id is > 0)
        {
            var existing = ViewModel.Tabs.FirstOrDefault(
                t => t.Target == $"Record:Rubric:{id.Value}");
            if (existing is not null)
            {
                await ViewModel.NavigateToAsync(existing.Target);
                return;
            }
        }
        // For example, id 7 gives "Record:Rubric:7", while no id gives "Record:Rubric:New:" and 32
        // hex digits, so each new rubric opens in its own tab.
        var target = "Record:Rubric:" + (id?.ToString(System.Globalization.CultureInfo.InvariantCulture)
            ?? "New:" + Guid.NewGuid().ToString("N"));
        var view = new RubricDetailView(service, id);
        view.NewRequested += (_, _) => _ = OpenNewFinancialRubricAsync();
        view.SearchRequested += (_, _) => _ = NavigateTargetAsync("Expenses");
        view.CloseRequested += (_, _) => ViewModel.Close(target);
        // After a save, reference data is refreshed for whatever target is selected at that
        // moment.
        view.Saved += (_, _) => ViewModel.RefreshReferenceData(ViewModel.SelectedTarget);
        await ViewModel.OpenDetailTabAsync(
            target,
            id.HasValue ? $"Rubrica · {id.Value}" : "Nova rubrica",
            "Treasury",
            view,
            view.ConfirmClose,
            view.Dispose,
            view.RequestRefreshAsync);
    }

    /// <summary>
    /// Throws TreasuryException when the context has changed or the connection cannot edit drafts.
    /// </summary>
    private async Task PrepareTreasuryNoteAsync(string kind, int? origin, int version)
    {
        if (version != ViewModel.ContextVersion ||
            _operatorConnection is not { Documents: { CanEditDrafts: true } documents })
            throw new TreasuryException("A preparação de documentos está indisponível nesta ligação.");
        // A credit note with an origin document opens the returns view instead, when the
        // connection offers returns.
        if (kind == "NC" && origin is int legacy && _operatorConnection.Returns is { } returns)
        {
            await OpenReturnsAsync(returns, DocumentKey.Legacy(legacy));
            return;
        }
        var catalogs = await documents.GetCatalogsAsync();
        var original = origin is int id ? await documents.GetDocumentAsync(DocumentKey.Legacy(id)) : null;
        // Checked again after the awaits, because the company may have changed while the catalogs
        // loaded.
        if (version != ViewModel.ContextVersion) return;
        // A type matches when its fiscal invoice type, or its code if that is blank, equals the
        // kind after trimming and ignoring case. For example, " nd " matches "ND".
        var options = catalogs.Types.Where(t => string.Equals(
            string.IsNullOrWhiteSpace(t.FiscalInvoiceType) ? t.Code.Trim() : t.FiscalInvoiceType.Trim(),
            kind, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (options.Length == 0)
            throw new TreasuryException(kind == "NC" ? "Configure um tipo de nota de crédito." : "Configure um tipo de nota de débito.");
        var form = new HotelForm(this, kind == "NC" ? "Preparar nota de crédito" : "Preparar nota de débito");
        var picker = form.Choice("Tipo de documento", options, options[0], "DisplayName");
        form.Row("Emissão", OperationsUi.Text(documents.GetIssueGate().Message, 13, null));
        // Assigned by the form's edit callback. The editor opens only when the form is confirmed
        // and the context is unchanged.
        DocumentTypeOption selected = null!;
        if (form.Edit(() => selected = HotelForm.Selected<DocumentTypeOption>(picker, "Seleccione o tipo de documento."), "Guardar") &&
            version == ViewModel.ContextVersion)
            await OpenDocumentEditorAsync(documents, null, selected.Id, original?.Header);
    }
}
