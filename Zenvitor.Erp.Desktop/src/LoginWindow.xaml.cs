/*
 * Runs the operator sign-in window: the user picks a company, then an operator card, types a
 * password and signs in. The view model does the loading, authentication and connection work,
 * while this code-behind handles focus, password reveal, the company menu, theme and layout. The
 * constructor wires the view-model events and unhooks them when the window closes, and _closed
 * guards asynchronous continuations that could run afterwards. With the default connection
 * factory, the company menu also queries the server for companies, and a failed connection hands a
 * reason to the administrator fallback. After authentication the window either sets DialogResult,
 * when shown through ShowDialog, or closes.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Zenvitor.Erp.Infrastructure.Configuration;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.Startup;
using Zenvitor.Erp.Desktop.ViewModels;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop;

public partial class LoginWindow : Window
{
    /// <summary>
    /// True when the default connection factory is in use; it enables the server company lookup,
    /// the MySQL availability check and the default administrator fallback.
    /// </summary>
    private readonly bool _useServerCompanyList;
    /// <summary>
    /// The company context menu now open, or null; a repeated click closes it, and Escape closes it
    /// before it would close the window.
    /// </summary>
    private ContextMenu? _companyMenu;
    /// <summary>
    /// Company preselected by InitializeCoreAsync when the view model has none selected.
    /// </summary>
    private readonly OperationalCompanyProfile? _initial;
    private bool _dark;
    /// <summary>
    /// True while the plain-text box is shown in place of the password box.
    /// </summary>
    private bool _revealing;
    /// <summary>
    /// Set while code writes one password box from the other, so their change handlers do not echo
    /// the write back.
    /// </summary>
    private bool _syncingSecret;
    /// <summary>
    /// Set only while ShowDialog runs, so CompleteLogin knows whether setting DialogResult is valid
    /// or it must call Close instead.
    /// </summary>
    private bool _modal;
    /// <summary>
    /// Set first in the Closed handler; code checks it after awaits so late continuations leave a
    /// closed window alone.
    /// </summary>
    private bool _closed;
    private Task? _initialization;
    /// <summary>
    /// Bumped by every focus request and by ClearSecret; a queued focus action runs only if no
    /// newer request or clear happened since it was queued.
    /// </summary>
    private int _passwordFocusRevision;
    private readonly Action<string>? _administratorFallback;
    /// <summary>
    /// Ensures the administrator fallback fires at most once per window.
    /// </summary>
    private bool _administratorOpened;

    /// <summary>
    /// A second click while the menu is open just closes it. Otherwise the menu opens at once with
    /// the locally known companies, plus a waiting notice when the server list is enabled, and is
    /// later refilled in place from the configured directory and the companies discovered on the
    /// server.
    /// </summary>
    private async void CompanySwitchClick(object sender, RoutedEventArgs e)
    {
        if (_closed || !ViewModel.CanChooseCompany) return;
        if (_companyMenu is { IsOpen: true } openMenu)
        {
            openMenu.IsOpen = false;
            return;
        }
        var menu = new ContextMenu
        {
            PlacementTarget = CompanyControls,
            Placement = PlacementMode.Bottom,
            MinWidth = Math.Max(220, CompanyControls.ActualWidth),
            MaxHeight = 360,
            Background = (Brush)FindResource("Surface"),
            Foreground = (Brush)FindResource("Ink"),
            BorderBrush = (Brush)FindResource("Line")
        };
        // The Closed handler clears the field only if it still points at this menu, so a newer
        // menu opened meanwhile is not forgotten.
        _companyMenu = menu;
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(_companyMenu, menu)) _companyMenu = null;
        };
        IReadOnlyList<OperationalCompanyProfile> companies = ViewModel.Companies;
        FillCompanyMenu(menu, companies, _useServerCompanyList ? "A consultar empresas do servidor…" : null);
        menu.IsOpen = true;
        if (!_useServerCompanyList) return;

        // The lookup is capped at 15 seconds and is cancelled as soon as the menu closes; a
        // cancelled await throws into the catch below, which then does nothing because the menu is
        // no longer open.
        using var lookup = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        RoutedEventHandler cancelLookup = (_, _) => lookup.Cancel();
        menu.Closed += cancelLookup;
        try
        {
            companies = await LoginCompanyDirectory.ReadConfiguredAsync(lookup.Token);
            var selected = ViewModel.SelectedCompany;
            // Picks the server to query: the configured entry with the same destination as the
            // selection, else one with the same server, database and user (ignoring case), else
            // the selection itself. With nothing selected, the first configured entry is used, or
            // none if the list is empty.
            var server = selected is not null
                ? companies.FirstOrDefault(company => OperationalCompanyCatalog.SameDestination(company.Profile, selected.Profile))
                  ?? companies.FirstOrDefault(company => LoginCompanyDirectory.SameServer(company.Profile, selected.Profile)
                      && company.Profile.Database.Equals(selected.Profile.Database, StringComparison.OrdinalIgnoreCase)
                      && company.Profile.User.Equals(selected.Profile.User, StringComparison.OrdinalIgnoreCase))
                  ?? selected
                : companies.FirstOrDefault();
            if (server is not null)
            {
                // Companies discovered on that server are merged into the configured list before
                // the menu is refilled.
                var discovered = await OperatorConnectionFactory.DiscoverCompaniesAsync(server.Profile, lookup.Token);
                companies = LoginCompanyDirectory.Merge(companies, server.Profile, discovered);
            }
            // The refill happens only if the window and the menu are both still open, since the
            // user may have dismissed either while the lookup was awaited.
            if (!_closed && menu.IsOpen) FillCompanyMenu(menu, companies);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // On failure, whatever list companies already holds is kept (the configured list if
            // only discovery failed), with an error notice above it.
            if (!_closed && menu.IsOpen)
                FillCompanyMenu(menu, companies, "Não foi possível consultar as empresas do servidor.");
        }
        finally
        {
            // Detaches the cancel handler before the token source is disposed at the end of the
            // using scope, so a later menu close cannot cancel a disposed source.
            menu.Closed -= cancelLookup;
        }
    }

    /// <summary>
    /// Rebuilds the items in this order: an optional disabled notice line (or an empty-list line
    /// when there are no companies), the companies sorted by display name in the current culture
    /// ignoring case, a separator, and an entry that opens the administrator.
    /// </summary>
    private void FillCompanyMenu(ContextMenu menu, IReadOnlyList<OperationalCompanyProfile> companies, string? notice = null)
    {
        menu.Items.Clear();
        if (notice is not null || companies.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = notice ?? "Nenhuma empresa disponível.", IsEnabled = false });
        }
        var selected = ViewModel.SelectedCompany;
        foreach (var company in companies.OrderBy(company => company.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new MenuItem
            {
                Header = company.DisplayName,
                Foreground = menu.Foreground,
                Padding = new Thickness(10, 7, 16, 7),
                ToolTip = $"{company.Profile.Host}:{company.Profile.Port} · {company.Profile.Database}"
            };
            // A check mark shows on the company whose destination matches the current selection.
            if (selected is not null && OperationalCompanyCatalog.SameDestination(company.Profile, selected.Profile))
            {
                item.Icon = new LineIcon { Kind = "Check", Width = 15, Height = 15, Stroke = (Brush)FindResource("Red") };
            }
            // The handler captures this list, so the view model selects from the same list the
            // menu showed.
            item.Click += (_, _) => ViewModel.SelectCompany(companies, company);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var administrator = new MenuItem
        {
            Header = "Abrir administrador",
            Foreground = menu.Foreground,
            Padding = new Thickness(10, 7, 16, 7),
            Icon = new LineIcon { Kind = "Settings", Width = 15, Height = 15, Stroke = menu.Foreground }
        };
        administrator.Click += (_, _) =>
        {
            // The typed password is cleared before the administrator opens.
            ClearSecret();
            AdministratorLauncher.OpenOrNotify(this, null);
        };
        menu.Items.Add(administrator);
    }

    public LoginWindow(
        IReadOnlyList<OperationalCompanyProfile> companies,
        OperationalCompanyProfile? initial = null,
        Func<OperationalCompanyProfile, CancellationToken, Task<OperatorWorkspaceConnection>>? factory = null,
        Action<string>? administratorFallback = null)
    {
        _initial = initial;
        // The server company list, the MySQL availability check and the default administrator
        // fallback apply only when no factory is given or it is the default factory. Delegate
        // equality compares the delegate type, the target and the method, so the default factory
        // is taken as the same delegate type.
        _useServerCompanyList = factory is null || factory.Equals(
            (Func<OperationalCompanyProfile, CancellationToken, Task<OperatorWorkspaceConnection>>)OperatorConnectionFactory.CreateAsync);
        // A fallback passed in by the caller always wins; otherwise the administrator opens with
        // the failure reason in default-factory mode, and with a custom factory there is no
        // fallback.
        _administratorFallback = administratorFallback ?? (_useServerCompanyList
            ? reason => AdministratorLauncher.OpenOrNotify(this, reason)
            : null);
        // The availability check is handed to the view model only in default-factory mode; custom
        // factories get null.
        ViewModel = new LoginViewModel(companies,
            factory ?? OperatorConnectionFactory.CreateAsync,
            _useServerCompanyList
                ? (company, token) => MySqlStartupServices.EnsureAvailableAsync(company.Profile, token)
                : null);
        ViewModel.ConnectionFailed += CompanyConnectionFailed;
        InitializeComponent();
        DataContext = ViewModel;
        Icon = ZenvitorWindowIcon.Source;
        // Clamps the window to the work area, then lowers the minimums so they never exceed the
        // clamped size; for example, a 1280-wide design on a 1024-wide work area becomes 1024
        // wide, and MinWidth is capped at 1024.
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);
        // Build metadata after '+' is dropped, so "1.2.3+abc" shows as "1.2.3"; a missing
        // attribute gives an empty version.
        var version = typeof(LoginWindow).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "";
        VersionLabel.Text = "Versão " + version + " · " + Environment.MachineName;
        ViewModel.SecretResetRequested += ClearSecret;
        ViewModel.Authenticated += CompleteLogin;
        ViewModel.PropertyChanged += LoginStateChanged;
        // After initialization, focus goes to the password box when sign-in is possible, and
        // otherwise to the company picker.
        Loaded += async (_, _) =>
        {
            await InitializeAsync().ConfigureAwait(true);
            if (!_closed)
            {
                if (ViewModel.CanSubmit)
                {
                    QueuePasswordFocus();
                }
                else
                {
                    CompanyPicker.Focus();
                }
            }
        };
        SizeChanged += (_, _) => AdjustLayout();
        // The revealed password is hidden again when the window loses activation or when focus
        // moves to an element outside the password frame; a null new focus leaves it revealed.
        Deactivated += (_, _) => HideSecret();
        PreviewLostKeyboardFocus += (_, e) =>
        {
            var newFocus = e.NewFocus as DependencyObject;
            if (newFocus is not null && !PasswordFrame.IsAncestorOf(newFocus))
            {
                HideSecret();
            }
        };
        PreviewKeyDown += (_, e) =>
        {
            // The Caps Lock hint is refreshed on every key down and up, so it tracks toggles made
            // while the window is active.
            UpdateCapsLock();
            // Escape first closes an open company menu; only when no menu is open does it close
            // the window.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (_companyMenu is { IsOpen: true } openCompanyMenu)
                {
                    openCompanyMenu.IsOpen = false;
                }
                else
                {
                    Close();
                }
                return;
            }
        };
        PreviewKeyUp += (_, _) => UpdateCapsLock();
        // The password is cleared both on Closing and again on Closed.
        Closing += (_, _) => ClearSecret();
        // Marks the window closed before anything else, then clears the secret, detaches the
        // view-model handlers and disposes the view model.
        Closed += (_, _) =>
        {
            _closed = true;
            ClearSecret();
            ViewModel.SecretResetRequested -= ClearSecret;
            ViewModel.Authenticated -= CompleteLogin;
            ViewModel.PropertyChanged -= LoginStateChanged;
            ViewModel.Dispose();
            ViewModel.ConnectionFailed -= CompanyConnectionFailed;
        };
        // Runs once here from the design Width and Height, since ActualWidth and ActualHeight are
        // still zero before the window is shown.
        AdjustLayout();
        WindowPlacement.Attach(this, "Login", false);
    }

    public LoginViewModel ViewModel { get; }
    public OperationalCompanyProfile? Company => ViewModel.Company;
    public OperatorWorkspaceConnection? Connection => ViewModel.Connection;
    public OperatorProfile? AuthenticatedProfile => ViewModel.AuthenticatedProfile;
    public OperationalSummary? VerifiedSummary => ViewModel.VerifiedSummary;
    public bool IsDarkTheme => _dark;

    private void CompanyConnectionFailed(Exception exception)
    {
        // Later failures, a closed window or a missing fallback do nothing; the feedback message
        // is set before the fallback is called.
        if (_closed || _administratorOpened || _administratorFallback is null) return;
        _administratorOpened = true;
        ViewModel.SetFeedback("Não foi possível preparar a ligação. A abrir o Administrador Zenvitor C#…", error: true);
        _administratorFallback("Não foi possível ligar ao MySQL da empresa seleccionada.");
    }

    /// <summary>
    /// Keeps the first call's task, so the Loaded handler and any outside caller await the same
    /// initialization.
    /// </summary>
    public Task InitializeAsync() => _initialization ??= InitializeCoreAsync();

    private async Task InitializeCoreAsync()
    {
        // With no companies, the view model reloads and nothing is preselected. Otherwise the
        // initial company, or else the first one, is selected if none is, and PendingLoad is
        // awaited before the Caps Lock hint is set.
        if (ViewModel.Companies.Count == 0)
        {
            await ViewModel.ReloadAsync().ConfigureAwait(true);
            return;
        }
        ViewModel.SelectedCompany ??= _initial ?? ViewModel.Companies.FirstOrDefault();
        await ViewModel.PendingLoad.ConfigureAwait(true);
        UpdateCapsLock();
    }

    /// <summary>
    /// Hides Window.ShowDialog so that _modal is true while the dialog runs, and resets it even if
    /// the dialog throws; calls made through a Window reference reach the base method instead.
    /// </summary>
    public new bool? ShowDialog()
    {
        _modal = true;
        try { return base.ShowDialog(); }
        finally { _modal = false; }
    }

    private void CompleteLogin()
    {
        ClearSecret();
        // DialogResult may only be set on a window shown modally, hence the _modal check.
        if (_modal) DialogResult = true; else Close();
    }

    private void LoginStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(LoginViewModel.IsAuthenticating))
        {
            SignInText.Text = ViewModel.IsAuthenticating ? "A entrar…" : "Entrar";
        }
        // The && binds tighter than ||, so focus is queued when the selected user changes or when
        // IsLoading turns false.
        if (args.PropertyName == nameof(LoginViewModel.SelectedUser)
            || args.PropertyName == nameof(LoginViewModel.IsLoading) && !ViewModel.IsLoading)
        {
            QueuePasswordFocus();
        }
    }

    private void QueuePasswordFocus()
    {
        // Captures the revision, company and user. The action queued at Input priority gives up if
        // any of them changed, the window closed or unloaded, or sign-in became impossible.
        var revision = ++_passwordFocusRevision;
        var company = ViewModel.SelectedCompany;
        var user = ViewModel.SelectedUser;
        if (!ViewModel.CanSubmit || user is null) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (_closed || revision != _passwordFocusRevision || !IsLoaded || !ViewModel.CanSubmit
                || !ReferenceEquals(company, ViewModel.SelectedCompany)
                || !ReferenceEquals(user, ViewModel.SelectedUser)) return;
            HideSecret();
            PasswordInput.BringIntoView();
            // WPF can restore a remembered element while an ItemsControl row
            // is still being recycled. Make the password box the requested
            // owner, then focus it when this window is the active foreground.
            FocusManager.SetFocusedElement(this, PasswordInput);
            if (IsActive) PasswordInput.Focus();
        });
    }

    private void UserCardMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The picker also supports keyboard selection. Writing SelectedItem
        // from MouseDown would re-enter the ListBox selection update and, once
        // repeated double-clicks start, can overflow the dispatcher queue.
        // Open on mouse-up over the already selected item instead.
        if (e.OriginalSource is not DependencyObject source
            || UserPicker.ContainerFromElement(source) is not ListBoxItem { Content: LoginUserCard card }
            || !ReferenceEquals(card, ViewModel.SelectedUser)) return;
        QueuePasswordFocus();
    }

    private void UserPickerKeyDown(object sender, KeyEventArgs e)
    {
        // The ListBox is the accessibility target, so Enter/Space input
        // focus is redirected to the password box when its selected card is
        // allowed to authenticate. Disabled cards keep ordinary list behavior.
        if (e.Key is Key.Enter or Key.Space && ViewModel.CanSubmit)
        {
            e.Handled = true;
            QueuePasswordFocus();
        }
    }

    private async void RefreshClick(object sender, RoutedEventArgs e)
    {
        await ViewModel.ReloadAsync();
    }

    private async void SignInClick(object sender, RoutedEventArgs e)
    {
        // The password is read before awaiting. Focus returns to the password box only if the
        // window stays open and sign-in is still possible, such as after a rejected password.
        var password = PasswordInput.Password;
        await ViewModel.SignInAsync(password);
        if (!_closed && ViewModel.CanSubmit) PasswordInput.Focus();
    }

    private async void ChangePasswordClick(object sender, RoutedEventArgs e)
    {
        // Company and connection are captured before authenticating to detect a switch made during
        // the await; if either changed, the captured connection's operator is signed out and no
        // dialog opens.
        var password = PasswordInput.Password;
        var company = ViewModel.SelectedCompany;
        var connection = ViewModel.ActiveConnectionForPasswordChange;
        var profile = await ViewModel.AuthenticateForPasswordChangeAsync(password);
        if (_closed || profile is null) return;
        if (connection is null || !ReferenceEquals(company, ViewModel.SelectedCompany)
            || !ReferenceEquals(connection, ViewModel.ActiveConnectionForPasswordChange))
        {
            connection?.Operators.SignOut();
            return;
        }
        var changed = false;
        try
        {
            changed = new OperatorPasswordDialog(connection.Operators, profile, password) { Owner = this }
                .ShowDialog() == true;
        }
        finally
        {
            // Runs even if the dialog throws. If the connection is still the active one, the view
            // model ends the change with the dialog's result; otherwise the operator is signed out
            // of the stale connection directly.
            if (ReferenceEquals(connection, ViewModel.ActiveConnectionForPasswordChange))
            {
                ViewModel.EndPasswordChange(changed);
            }
            else
            {
                connection.Operators.SignOut();
            }
            if (!_closed) PasswordInput.Focus();
        }
    }

    private void ClearSecret()
    {
        // Bumping the revision cancels any queued password focus; the method returns early if the
        // controls do not exist yet.
        _passwordFocusRevision++;
        if (PasswordInput is null) return;
        // The flag keeps these clears from triggering the mirroring handlers.
        _syncingSecret = true;
        try
        {
            PasswordInput.Clear();
            RevealedPassword.Clear();
            _revealing = false;
            PasswordInput.Visibility = Visibility.Visible;
            RevealedPassword.Visibility = Visibility.Collapsed;
        }
        finally { _syncingSecret = false; }
    }

    private void HideSecret()
    {
        // Does nothing unless the password is revealed; the password box keeps its content and
        // only the plain-text copy is erased.
        if (!_revealing || PasswordInput is null) return;
        _syncingSecret = true;
        try
        {
            _revealing = false;
            RevealedPassword.Clear();
            RevealedPassword.Visibility = Visibility.Collapsed;
            PasswordInput.Visibility = Visibility.Visible;
        }
        finally { _syncingSecret = false; }
    }

    private void PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Mirrors typing from the password box into the visible box while revealed; the flag stops
        // the reverse handler from writing it back.
        if (_syncingSecret || !_revealing) return;
        _syncingSecret = true;
        try { RevealedPassword.Text = PasswordInput.Password; }
        finally { _syncingSecret = false; }
    }

    private void RevealedPasswordChanged(object sender, TextChangedEventArgs e)
    {
        // Mirrors edits made in the visible box back into the password box, under the same flag.
        if (_syncingSecret || !_revealing) return;
        _syncingSecret = true;
        try { PasswordInput.Password = RevealedPassword.Text; }
        finally { _syncingSecret = false; }
    }

    private void RevealClick(object sender, RoutedEventArgs e)
    {
        // Reveal works only when sign-in is possible; a second click hides the text and refocuses
        // the password box.
        if (!ViewModel.CanSubmit) return;
        if (_revealing)
        {
            HideSecret();
            PasswordInput.Focus();
            return;
        }

        _syncingSecret = true;
        try
        {
            _revealing = true;
            RevealedPassword.Text = PasswordInput.Password;
            PasswordInput.Visibility = Visibility.Collapsed;
            RevealedPassword.Visibility = Visibility.Visible;
            RevealedPassword.Focus();
            // The caret goes to the end, so typing continues after the copied password.
            RevealedPassword.CaretIndex = RevealedPassword.Text.Length;
        }
        finally { _syncingSecret = false; }
    }

    private void UpdateCapsLock()
    {
        if (CapsLockHint is not null)
            CapsLockHint.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void KeyboardClick(object sender, RoutedEventArgs e)
    {
        // Starts the on-screen keyboard from the Windows system folder; any launch failure other
        // than out-of-memory becomes a feedback message.
        try
        {
            Process.Start(new ProcessStartInfo(
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "osk.exe")) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ViewModel.SetFeedback("O teclado no ecrã não ficou disponível. Utilize o teclado do posto.", error: true);
        }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void TitleDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.OriginalSource is not DependencyObject source) return;
        // Walks up from the clicked element, using visual parents or logical parents for
        // non-visual nodes, and skips the drag if any ancestor is a button, text box or combo box,
        // so those controls keep their own mouse handling.
        for (DependencyObject? current = source; current is not null;
             current = current is Visual or Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or TextBox or ComboBox) return;
        }
        // A double-click toggles maximized; a single press starts the window drag.
        if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else DragMove();
    }

    private void ToggleTheme(object sender, RoutedEventArgs e) => SetDarkTheme(!_dark);

    public void SetDarkTheme(bool dark)
    {
        _dark = dark;
        // Values and keys are matched by index, so both arrays must keep the same order, and
        // values must hold at least as many entries as keys.
        string[] values = dark
            ? ["#101E2A", "#182B39", "#EDF3F7", "#A7BAC8", "#385260", "#362533"]
            : ["#F5F6F9", "#FFFFFF", "#102331", "#637789", "#D9E1E9", "#FFF0F4"];
        string[] keys = ["CanvasBg", "Surface", "Ink", "MutedInk", "Line", "SelectionBg"];
        for (var i = 0; i < keys.Length; i++)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(values[i])!;
            // Each brush is frozen before it replaces the window resource of the same key.
            brush.Freeze();
            Resources[keys[i]] = brush;
        }
        ThemeButton.ToolTip = dark ? "Usar tema claro neste ecrã" : "Usar tema escuro neste ecrã";
        ThemeGlyph.Data = Geometry.Parse(dark
            ? "M17 12 A5 5 0 1 1 7 12 A5 5 0 1 1 17 12 M12 1 L12 4 M12 20 L12 23 M1 12 L4 12 M20 12 L23 12 M4 4 L6 6 M18 18 L20 20 M4 20 L6 18 M18 6 L20 4"
            : "M18.8 15.7 A8.4 8.4 0 0 1 8.3 5.2 A8.5 8.5 0 1 0 18.8 15.7 Z");
    }

    private void AdjustLayout()
    {
        if (EntryPanel is null) return;
        // The actual size is used, or the design size before the window is measured: under 1150
        // wide is narrow, under 740 high is compact. For example, 1100 by 800 is narrow but not
        // compact, which hides the illustration and sets the hero title to 33.
        bool narrow = (ActualWidth > 0 ? ActualWidth : Width) < 1150;
        bool compact = (ActualHeight > 0 ? ActualHeight : Height) < 740;
        BrandColumn.Width = new GridLength(narrow ? .65 : .86, GridUnitType.Star);
        EntryPanel.Margin = new Thickness(narrow ? 30 : 46, compact ? 18 : 25, narrow ? 30 : 46, compact ? 16 : 22);
        // The panel fills the height minus 2 and its vertical margins, never below 625; at 700
        // high with compact margins of 18 and 16, that gives 664.
        EntryPanel.Height = Math.Max(
            625,
            (ActualHeight > 0 ? ActualHeight : Height) - 2 - EntryPanel.Margin.Top - EntryPanel.Margin.Bottom);
        BrandContent.Margin = new Thickness(narrow ? 32 : 48, compact ? 28 : 42, narrow ? 28 : 42, 26);
        HeroTitle.FontSize = narrow ? 33 : 46;
        HeroTitle.LineHeight = narrow ? 43 : 57;
        BrandIllustration.Visibility = compact || narrow ? Visibility.Collapsed : Visibility.Visible;
        LoginHeader.Margin = new Thickness(0, 0, 0, compact ? 12 : 22);
        LoginHeading.FontSize = compact ? 26 : 28;
        CompanySection.Margin = new Thickness(0, 0, 0, compact ? 10 : 15);
        SearchSection.Margin = new Thickness(0, 0, 0, compact ? 8 : 10);
        StatusSection.MinHeight = compact ? 32 : 34;
        SignInButton.Height = compact ? 42 : 46;
        ChangePasswordButton.Height = compact ? 32 : 37;
        LoginFooter.Margin = new Thickness(0, compact ? 6 : 9, 0, 0);
    }
}
