/*
 * Builds a WPF accounting screen whose tabs cover entries, optionally the ERP's source documents,
 * account statements and the trial balance, the monthly result and VAT, and chart-of-account
 * settings, all drawn from one AccountingBook held in _book. With an IAccountingService,
 * ReloadAsync reads the book and the AccountingAccess permissions for one year, and every write
 * goes through ExecuteAsync with a request Guid. Without a service, a sample book gets every
 * permission and commands are applied to it in memory. Loads and writes end in Refresh, which
 * rebuilds every grid and text for the selected month while the _refreshing flag keeps selection
 * handlers quiet. IsBusy and the _lifetime token block overlapping loads and stop pending work
 * once Release is called.
 */
using System.Runtime.InteropServices;
using System.Collections;
using System.Globalization;
using Zenvitor.Erp.Application.Accounting;
using Zenvitor.Erp.Application.Operations;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using Orientation = System.Windows.Controls.Orientation;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed class AccountingView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Null means the offline sample mode; the constructor, ExecuteAsync, the history tab and
    /// several labels all branch on this field.
    /// </summary>
    private readonly IAccountingService? _service;
    /// <summary>
    /// Cancelled by Release; its token is passed to every service call, and the catch filters drop
    /// OperationCanceledException only when it comes from this source.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _lifetime = new();
    private AccountingBook _book;
    /// <summary>
    /// Starts with an empty permission set, so Allows denies everything until a workspace has been
    /// read. ReloadAsync resets it to empty again when a load fails.
    /// </summary>
    private AccountingAccess _access = new(new HashSet<AccountingPermission>());
    /// <summary>
    /// True while a load or a direct command runs; RefreshAsync and RunAsync return at once when it
    /// is set, so a second click or shortcut is dropped rather than queued.
    /// </summary>
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Derived from the month combo's index, so it is 1 to 12 while a month is selected and 0 when
    /// nothing is selected, a case RefreshStatement checks for.
    /// </summary>
    private int Month => _month.SelectedIndex + 1;
    /// <summary>
    /// Uses a fixed offset of one hour from UTC, so the date changes at 23:00 UTC whatever the
    /// machine's time zone.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1));
    /// <summary>
    /// Gives today when the viewed year and month are the current ones and the first day of the
    /// viewed month otherwise; viewing March 2023 in any other month yields 2023-03-01. Prepare and
    /// Reverse use it to prefill their date pickers.
    /// </summary>
    private DateOnly DefaultDate => _book.Year == Today.Year && Month == Today.Month ? Today : new DateOnly(_book.Year, Month, 1);
    private System.Windows.Window? Owner => System.Windows.Window.GetWindow(this);

    private readonly System.Windows.Controls.TabControl _tabs = new();
    private readonly System.Windows.Controls.ComboBox _month;
    private readonly System.Windows.Controls.TextBox _year;
    private readonly System.Windows.Controls.TextBlock _context;
    /// <summary>
    /// Status line for every outcome message; Status writes it and picks the brush.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _notice = OperationsUi.Text("", 13);
    private readonly System.Windows.Controls.DataGrid _entries;
    private readonly System.Windows.Controls.DataGrid _entryLines;
    private readonly System.Windows.Controls.TextBlock _entrySummary = OperationsUi.Text("", 13);
    private readonly System.Windows.Controls.Button _confirm;
    private readonly System.Windows.Controls.Button _discard;
    private readonly System.Windows.Controls.Button _reverse;
    private readonly System.Windows.Controls.DataGrid _statement;
    private readonly System.Windows.Controls.DataGrid _balances;
    private readonly System.Windows.Controls.TextBlock _statementSummary = OperationsUi.Text("", 14);
    private readonly System.Windows.Controls.ComboBox _statementAccount = Choice("Conta do extrato", Array.Empty<string>());
    private readonly System.Windows.Controls.ComboBox _party = Choice("Entidade do extrato", Array.Empty<string>());
    private readonly System.Windows.Controls.TextBlock _result = OperationsUi.Text("", 25);
    private readonly System.Windows.Controls.TextBlock _vat = OperationsUi.Text("", 25);
    private readonly System.Windows.Controls.TextBlock _resultBreakdown = OperationsUi.Text("", 14);
    private readonly System.Windows.Controls.TextBlock _vatBreakdown = OperationsUi.Text("", 14);
    private readonly System.Windows.Controls.TextBlock _periodSummary = OperationsUi.Text("", 14);
    private readonly System.Windows.Controls.Button _close;
    private readonly System.Windows.Controls.Button _reopen;
    private readonly System.Windows.Controls.DataGrid _accountList;
    private readonly System.Windows.Controls.TextBlock _journalList = OperationsUi.Text("", 13);
    private readonly System.Windows.Controls.TextBlock _costCenterList = OperationsUi.Text("", 13);
    private readonly System.Windows.Controls.TextBlock _mappings = OperationsUi.Text("", 13);
    private readonly System.Windows.Controls.TextBlock _historyInfo = OperationsUi.Text("", 13);
    /// <summary>
    /// Null only until BuildEntries runs; Refresh checks for null before enabling it.
    /// </summary>
    private System.Windows.Controls.Button? _prepare;
    /// <summary>
    /// Holds the settings buttons so that Refresh can enable or disable them together according to
    /// the Configure permission.
    /// </summary>
    private System.Windows.Controls.Panel? _settingsActions;
    /// <summary>
    /// Set while item sources or the month and year are changed from code, so that RefreshEntry,
    /// RefreshStatement and the month handler skip the work Refresh already does.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Remembers the request Guid of the last direct command, such as Confirm, Discard or Close, so
    /// that running the same command again after a failure sends the same Guid. It is cleared only
    /// after a successful run.
    /// </summary>
    private (AccountingCommand Command, Guid Request)? _directRequest;
    /// <summary>
    /// The history fields stay null when there is no service, because BuildHistory runs only in
    /// service mode; RefreshHistoryAsync returns early in that case.
    /// </summary>
    private System.Windows.Controls.TabItem? _historyTab;
    private System.Windows.Controls.DataGrid? _historyGrid;
    private System.Windows.Controls.ComboBox? _historyFilter;
    private System.Windows.Controls.Button? _historyBack;
    private System.Windows.Controls.Button? _historyNext;
    /// <summary>
    /// Zero-based page index for the history query; a reset puts it back to 0 on any change of
    /// month, filter or tab.
    /// </summary>
    private int _historyPage;
    /// <summary>
    /// Bumped on every history request; a reply whose revision no longer matches is ignored, so a
    /// slow older query can't overwrite a newer one.
    /// </summary>
    private int _historyRevision;

    public AccountingView(IAccountingService? service = null)
    {
        _service = service;
        // Offline mode starts from the sample book; service mode starts with an empty book for the
        // current year, which the first load replaces.
        _book = service is null
            ? AccountingBook.CreateSample()
            : new AccountingBook(Today.Year, "", 2);
        // Offline mode grants every permission value so that all actions can be tried in memory.
        if (service is null)
            _access = new AccountingAccess(Enum.GetValues<AccountingPermission>().ToHashSet());
        OperationsUi.Style(this);
        Background = OperationsUi.Brush("#F3F6FA");
        var root = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(20, 16, 20, 14) };
        var heading = Heading("Contabilidade", 28);
        var identity = new System.Windows.Controls.StackPanel();
        identity.Children.Add(heading);
        _context = OperationsUi.Text("", 13, OperationsUi.Brush("#526C82"));
        identity.Children.Add(_context);
        var toolbar = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 14) };
        // Month names come from OperationsUi.Culture, and the index in this list is month − 1,
        // which the Month property relies on.
        _month = Choice("Período em consulta", Enumerable.Range(1, 12).Select(month => OperationsUi.Culture.DateTimeFormat.GetMonthName(month)).ToArray());
        // Offline mode opens on December (index 11) of the sample year; service mode opens on the
        // current month.
        _month.SelectedIndex = (service is null ? 11 : Today.Month) - 1;
        _year = HotelForm.Box(_book.Year.ToString(CultureInfo.InvariantCulture), 4);
        // The year can be typed only in service mode, since the sample book exists for a single
        // year.
        _year.IsReadOnly = service is null;
        System.Windows.Automation.AutomationProperties.SetName(_year, "Ano do exercício");
        // Pressing Enter reloads the typed year; marking the key handled stops it from reaching
        // other controls.
        _year.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            await RefreshAsync();
        };
        var context = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(12, 0, 0, 0) };
        context.Children.Add(OperationsUi.Field("Mês", _month, 123));
        context.Children.Add(OperationsUi.Field("Exercício", _year, 70));
        if (service is not null)
        {
            var refresh = DesktopShortcuts.WithShortcut(OperationsUi.Button(this, "Actualizar", async () => await RefreshAsync()), ShortcutAction.Refresh);
            refresh.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            context.Children.Add(refresh);
        }
        AddDocked(toolbar, context, System.Windows.Controls.Dock.Right);
        toolbar.Children.Add(identity);
        AddDocked(root, toolbar, System.Windows.Controls.Dock.Top);
        _notice.Margin = new System.Windows.Thickness(0, 9, 0, 0);
        // A polite live region lets screen readers announce status messages when the text changes.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_notice, System.Windows.Automation.AutomationLiveSetting.Polite);
        AddDocked(root, _notice, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(_tabs);
        Content = root;

        _entries = GridFor(
            ("N.º", "Entry.Id", 58),
            ("Data", "Date", 94),
            ("Referência", "Entry.Reference", 145),
            ("Descrição", "Entry.Description", 236),
            ("Entidade", "Entry.Party", 140),
            ("Estado", "State", 110));
        _entryLines = GridFor(
            ("Conta", "Account", 248),
            ("Débito", "Debit", 128),
            ("Crédito", "Credit", 128));
        // The Confirm command takes the selected entry's id; RunAsync shows the success message
        // and refreshes only if the command did not throw.
        _confirm = DesktopShortcuts.WithShortcut(OperationsUi.Button(this, "Confirmar", () => WithEntry(async entry => await RunAsync(new AccountingCommand.Confirm(entry.Id), "Lançamento confirmado.")), true), ShortcutAction.Confirm, true);
        _discard = DesktopShortcuts.WithShortcut(OperationsUi.Button(this, "Descartar proposta", () => WithEntry(entry =>
        {
            // A No answer, which is also the dialog's default button, leaves the proposal
            // untouched.
            if (Ask("Descartar esta proposta por conferir?"))
                RunAsync(new AccountingCommand.Discard(entry.Id), "Proposta descartada.");
        })), ShortcutAction.Remove, true);
        // Scopes the Discard shortcut to the entries grid.
        DesktopShortcuts.SetFocusScope(_discard, _entries);
        _reverse = DesktopShortcuts.WithShortcut(OperationsUi.Button(this, "Estornar", () => WithEntry(Reverse)), ShortcutAction.Reverse, true);
        // The order of the Build calls fixes the tab order: entries at 0, then the history tab
        // when there is a service, then statements, summary and settings. Tab index jumps
        // elsewhere depend on this.
        BuildEntries();
        if (service is not null) BuildHistory();

        _statement = GridFor(
            ("Data", "Date", 94),
            ("Referência", "Entry.Reference", 145),
            ("Descrição", "Entry.Description", 200),
            ("Débito", "Debit", 111),
            ("Crédito", "Credit", 111),
            ("Saldo", "Balance", 119));
        _balances = GridFor(
            ("Conta", "Account", 235),
            ("Saldo inicial", "Opening", 117),
            ("Débito", "Debit", 117),
            ("Crédito", "Credit", 117),
            ("Saldo final", "Closing", 117));
        BuildStatements();
        _close = DesktopShortcuts.WithShortcut(OperationsUi.Button(this, "Fechar mês", async () =>
        {
            // Asks before closing because a closed period is locked; the confirmation names the
            // month and the book year.
            if (Ask($"Fechar {_month.SelectedItem} de {_book.Year}? O período fica bloqueado."))
                await RunAsync(new AccountingCommand.Close(_book.Year, Month), "Mês fechado.");
        }, true), ShortcutAction.Confirm);
        // Reopening asks for a reason through a form, unlike Close, which only asks yes or no.
        _reopen = OperationsUi.Button(this, "Reabrir mês", Reopen);
        BuildSummary();
        _accountList = GridFor(("Conta", "Display", 265), ("Natureza", "Type", 185));
        BuildSettings();
        _tabs.SelectedIndex = 0;

        // Changing the month rebuilds from the book already loaded for the year, without a new
        // service read, and then reloads the history list from its first page.
        _month.SelectionChanged += async (_, _) =>
        {
            if (_refreshing || !_access.Allows(AccountingPermission.View)) return;
            Status("");
            Refresh();
            await RefreshHistoryAsync(true);
        };
        // Offline mode can render at once; service mode keeps the tabs disabled until the first
        // load on Loaded has filled the book and permissions.
        if (service is null) Refresh();
        else
        {
            _tabs.IsEnabled = false;
            Loaded += LoadOnce;
        }
    }

    /// <summary>
    /// Each Loaded event starts a RefreshAsync; the IsBusy guard drops it if a load is already
    /// running.
    /// </summary>
    private async void LoadOnce(object sender, System.Windows.RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private void BuildEntries()
    {
        var page = Pane();
        var operation = Choice("Nova operação", new Label<AccountingOperation>[]
        {
            new(AccountingOperation.Sale, "Registar uma venda"),
            new(AccountingOperation.Expense, "Registar uma despesa"),
            new(AccountingOperation.Receipt, "Receber de um cliente"),
            new(AccountingOperation.Payment, "Pagar a um fornecedor"),
            new(AccountingOperation.Transfer, "Transferir entre caixa e banco"),
            new(AccountingOperation.Manual, "Lançamento manual")
        }, "Name");
        operation.SelectedIndex = 0;
        var operationBar = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 9) };
        operation.Width = 249; operation.Margin = new System.Windows.Thickness(0, 0, 8, 0);
        operationBar.Children.Add(operation);
        // Opens the form for whichever operation is selected in the combo; the button is disabled
        // by Refresh when the month is closed or Prepare is not allowed.
        _prepare = DesktopShortcuts.WithShortcut(OperationsUi.Button(this, "Preparar lançamento", () =>
        {
            if (operation.SelectedItem is Label<AccountingOperation> selected) Prepare(selected);
        }, true), ShortcutAction.Insert, true);
        operationBar.Children.Add(_prepare);
        AddDocked(page, operationBar, System.Windows.Controls.Dock.Top);
        var content = new System.Windows.Controls.Grid();
        // The entries list takes three parts of the height and the detail pane two, each with a
        // minimum height so neither collapses in a small window.
        content.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(3, System.Windows.GridUnitType.Star), MinHeight = 95 });
        content.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star), MinHeight = 125 });
        content.Children.Add(_entries);
        var details = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        AddDocked(details, _entrySummary, System.Windows.Controls.Dock.Top);
        var decision = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 7, 0, 0) };
        decision.Children.Add(_confirm);
        decision.Children.Add(_discard);
        decision.Children.Add(_reverse);
        AddDocked(details, decision, System.Windows.Controls.Dock.Bottom);
        details.Children.Add(_entryLines);
        System.Windows.Controls.Grid.SetRow(details, 1);
        content.Children.Add(details);
        page.Children.Add(content);
        // Selecting another entry refreshes the lines, the summary and the action buttons for it.
        _entries.SelectionChanged += (_, _) => RefreshEntry();
        Tab("Lançamentos", page);
    }

    private void BuildStatements()
    {
        var page = Pane();
        var bar = new System.Windows.Controls.WrapPanel();
        bar.Children.Add(OperationsUi.Field("Conta", _statementAccount, 270));
        bar.Children.Add(OperationsUi.Field("Entidade", _party, 200));
        AddDocked(page, bar, System.Windows.Controls.Dock.Top);
        _statementSummary.Margin = new System.Windows.Thickness(0, 0, 0, 10);
        AddDocked(page, _statementSummary, System.Windows.Controls.Dock.Top);
        var notation = OperationsUi.Text("D · Saldo devedor     C · Saldo credor", 12,
            OperationsUi.Brush("#526C82"));
        notation.Margin = new System.Windows.Thickness(0, 6, 0, 0);
        AddDocked(page, notation, System.Windows.Controls.Dock.Bottom);
        var content = new System.Windows.Controls.Grid();
        content.Children.Add(_balances);
        content.Children.Add(_statement);
        page.Children.Add(content);
        _statementAccount.SelectionChanged += (_, _) => RefreshStatement();
        _party.SelectionChanged += (_, _) => RefreshStatement();
        // Double-clicking a trial-balance row switches to that account's statement by selecting
        // the choice with the same code; Single expects exactly one such choice in the list.
        _balances.MouseDoubleClick += (_, _) =>
        {
            if (_balances.SelectedItem is BalanceRow row)
                _statementAccount.SelectedItem = _statementAccount.Items.OfType<StatementChoice>().Single(choice => choice.Code == row.Code);
        };
        // Double-clicking a statement line jumps to its entry on the entries tab.
        _statement.MouseDoubleClick += (_, _) =>
        {
            if (_statement.SelectedItem is StatementRow row) ShowEntry(row.Entry.Id);
        };
        Tab("Extratos", page);
    }

    private void BuildSummary()
    {
        var page = Pane();
        var summary = new System.Windows.Controls.Grid();
        summary.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        summary.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var result = SummaryCard("Resultado antes de impostos", _result, _resultBreakdown,
            "Ver balancete", () => { _statementAccount.SelectedIndex = 0; _tabs.SelectedIndex = _historyTab is null ? 1 : 2; });
        result.Margin = new System.Windows.Thickness(0, 0, 6, 0);
        summary.Children.Add(result);
        var vat = SummaryCard("IVA do mês · prévia", _vat, _vatBreakdown,
            "Ver contas de IVA", () =>
            {
                // Refresh always builds exactly one choice with VatOnly set, which shows the trial
                // balance limited to the two VAT account types.
                _statementAccount.SelectedItem = _statementAccount.Items.OfType<StatementChoice>().Single(choice => choice.VatOnly);
                _tabs.SelectedIndex = _historyTab is null ? 1 : 2;
            });
        vat.Margin = new System.Windows.Thickness(6, 0, 0, 0);
        System.Windows.Controls.Grid.SetColumn(vat, 1);
        summary.Children.Add(vat);
        AddDocked(page, summary, System.Windows.Controls.Dock.Top);

        var closing = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        closing.Children.Add(Heading("Conferência do mês", 17));
        closing.Children.Add(_periodSummary);
        var actions = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        Button(actions, "Ver lançamentos", () => _tabs.SelectedIndex = 0);
        actions.Children.Add(_close);
        actions.Children.Add(_reopen);
        closing.Children.Add(actions);
        AddDocked(page, closing, System.Windows.Controls.Dock.Top);
        Tab("Apurações", page);
    }

    /// <summary>
    /// Builds one summary card: heading, a large semi-bold value, a breakdown text and a button
    /// running open.
    /// </summary>
    private System.Windows.Controls.Border SummaryCard(string title, System.Windows.Controls.TextBlock value,
        System.Windows.Controls.TextBlock breakdown, string action, Action open)
    {
        var stack = new System.Windows.Controls.StackPanel { Children = { Heading(title, 17) } };
        value.FontWeight = System.Windows.FontWeights.SemiBold;
        value.Margin = new System.Windows.Thickness(0, 8, 0, 6);
        stack.Children.Add(value);
        stack.Children.Add(breakdown);
        var button = OperationsUi.Button(this, action, open);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        stack.Children.Add(button);
        return OperationsUi.Card(stack);
    }

    private void BuildSettings()
    {
        var page = Pane();
        var actions = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 9) };
        _settingsActions = actions;
        Button(actions, "Nova conta", AddAccount, true, ShortcutAction.New);
        Button(actions, "Novo diário", AddJournal);
        Button(actions, "Novo centro de custo", AddCenter);
        Button(actions, "Alterar conta da operação", EditMapping, shortcut: ShortcutAction.Edit);
        AddDocked(page, actions, System.Windows.Controls.Dock.Top);
        var content = new System.Windows.Controls.Grid();
        content.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        content.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var left = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 6, 0) };
        // The heading marks whether the chart shown is the sample one or the loaded book's.
        AddDocked(left, Heading(_service is null ? "Plano de contas de exemplo" : "Plano de contas", 17), System.Windows.Controls.Dock.Top);
        left.Children.Add(_accountList);
        content.Children.Add(OperationsUi.Card(left));
        var right = new System.Windows.Controls.StackPanel();
        right.Children.Add(Heading("Contas usadas nas operações", 17));
        right.Children.Add(_mappings);
        var journalTitle = Heading("Diários", 17);
        journalTitle.Margin = new System.Windows.Thickness(0, 12, 0, 4);
        right.Children.Add(journalTitle);
        right.Children.Add(_journalList);
        var centerTitle = Heading("Centros de custo", 17);
        centerTitle.Margin = new System.Windows.Thickness(0, 12, 0, 4);
        right.Children.Add(centerTitle);
        right.Children.Add(_costCenterList);
        var configuration = OperationsUi.Card(new System.Windows.Controls.ScrollViewer
        {
            Content = right,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        configuration.Margin = new System.Windows.Thickness(10, 0, 0, 0);
        System.Windows.Controls.Grid.SetColumn(configuration, 1);
        content.Children.Add(configuration);
        page.Children.Add(content);
        Tab("Configurações", page);
    }

    /// <summary>
    /// Entry point for reading a year from the service. It validates the typed year (1900 to 9998),
    /// then reloads. Accounting errors appear in the status line, cancellation after Release is
    /// swallowed, and other exceptions propagate to the caller.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (IsBusy || _lifetime.IsCancellationRequested) return;
        // A non-numeric year or one out of range, such as 0 or 9999, shows an error and keeps the
        // book already loaded.
        if (!int.TryParse(_year.Text, out var year) || year is < 1900 or > 9998)
        {
            Status("Indique um exercício entre 1900 e 9998.", true);
            return;
        }
        try { await ReloadAsync(year); }
        catch (AccountingException exception) { Status(exception.Message, true); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// Reads the workspace for the year when there is a service, replaces permissions and book,
    /// rebuilds the view, and then refreshes the history list. selectedEntry lets the caller pick
    /// which entry row ends up selected.
    /// </summary>
    private async Task ReloadAsync(int year, int? selectedEntry = null)
    {
        SetBusy(true);
        var loaded = false;
        try
        {
            if (_service is not null)
            {
                var workspace = await _service.ReadAsync(year, _lifetime.Token);
                // Permissions are replaced before Refresh so that button states reflect the newly
                // read access.
                _access = workspace.Access;
                _book = workspace.Book;
            }
            Refresh(selectedEntry);
            Status("");
            loaded = true;
        }
        finally
        {
            // On any failure the permissions drop to empty before SetBusy runs, so SetBusy hides
            // the tabs instead of leaving data from a failed read usable.
            if (!loaded) _access = new AccountingAccess(new HashSet<AccountingPermission>());
            SetBusy(false);
        }
        // Runs after busy is cleared, and only when no exception occurred above.
        await RefreshHistoryAsync(true);
    }

    /// <summary>
    /// Rebuilds every list, choice and summary from _book for the selected month. It restores the
    /// previous selections where they still exist and sets button states from the period and the
    /// permissions.
    /// </summary>
    private void Refresh(int? selectedEntry = null)
    {
        _refreshing = true;
        // With no explicit id, keeps the entry that was selected before the rebuild.
        selectedEntry ??= (_entries.SelectedItem as EntryRow)?.Entry.Id;
        // Collects the ids that some entry reverses, so an original counts as reversed even when
        // its own Reversed flag is not set.
        var reversed = _book.Entries.Where(entry => entry.ReversalOf is not null)
            .Select(entry => entry.ReversalOf).ToHashSet();
        // Each row's state is tested in order: a reversing entry is "Estorno"; an entry that is
        // reversed or referenced by a reversal is "Estornado"; otherwise it is confirmed or
        // pending. Only entries dated in the book year and selected month are listed.
        var rows = _book.Entries.Where(entry => entry.Date.Year == _book.Year && entry.Date.Month == Month)
            .Select(entry => new EntryRow(entry,
                entry.ReversalOf is not null ? "Estorno"
                : entry.Reversed || reversed.Contains(entry.Id) ? "Estornado"
                : entry.Confirmed ? "Confirmado" : "Por conferir")).ToArray();
        _entries.ItemsSource = rows;
        // Selection falls back in order: the requested or previous id, then the first unconfirmed
        // entry, then the first row, or none for an empty month.
        _entries.SelectedItem = rows.FirstOrDefault(row => row.Entry.Id == selectedEntry)
            ?? rows.FirstOrDefault(row => !row.Entry.Confirmed)
            ?? rows.FirstOrDefault();
        var selectedAccount = _statementAccount.SelectedItem as StatementChoice;
        var selectedParty = _party.SelectedValue as string ?? "";
        _statementAccount.DisplayMemberPath = "Name";
        // The first two choices have no account code: the first means the full trial balance and
        // the second the VAT accounts only. The account choices follow them.
        var choices = new StatementChoice[] { new("Todas as contas · balancete"), new("Contas de IVA", null, true) }
            .Concat(_book.Accounts.Select(account => new StatementChoice(account.Display, account.Code))).ToArray();
        _statementAccount.ItemsSource = choices;
        // StatementChoice is a record, so the old selection is matched by value; if an account's
        // display text changed, the match fails and the view falls back to the full trial balance.
        _statementAccount.SelectedItem = choices.FirstOrDefault(choice => choice == selectedAccount) ?? choices[0];
        _party.SelectedValuePath = "Value";
        _party.DisplayMemberPath = "Name";
        // The empty string stands for all parties and is the value the party combo selects by,
        // through SelectedValuePath "Value".
        _party.ItemsSource = new[] { new Label<string>("", "Todas as entidades") }
            .Concat(_book.Parties.Select(party => new Label<string>(party, party))).ToArray();
        _party.SelectedValue = selectedParty;
        // The flag is cleared before the two calls below, which would otherwise return at once.
        _refreshing = false;
        RefreshEntry();
        RefreshStatement();

        var period = _book.Summarize(Month);
        _context.Text = _service is null
            ? "Demonstração com dados fictícios e alterações em memória."
            : "Moeda contabilística · " + _book.Currency;
        _result.Text = $"{Amount(period.Result)} {_book.Currency}";
        _resultBreakdown.Text = $"Proveitos  {Amount(period.Income)}\nCustos  {Amount(period.Expenses)}";
        _vat.Text = $"{Amount(Math.Abs(period.VatDifference))} {_book.Currency}";
        // The amount shown is the absolute difference and the sign picks the label: positive means
        // payable, negative means an excess of deductible VAT, zero is neutral.
        var difference = period.VatDifference switch { > 0 => "Diferença a pagar", < 0 => "Excesso de IVA dedutível", _ => "Diferença do mês" };
        _vatBreakdown.Text = $"{difference}\nIVA das vendas  {Amount(period.OutputVat)}\nIVA dedutível  {Amount(period.InputVat)}";
        _periodSummary.Text = period.Closed ? "Mês fechado." :
            period.Pending == 0 ? "Mês aberto. Todas as propostas foram conferidas." :
            $"Mês aberto. Propostas por conferir: {period.Pending}.";
        // Close is offered only for an open period and Reopen only for a closed one, each also
        // requiring its own permission.
        _close.IsEnabled = !period.Closed && _access.Allows(AccountingPermission.Close);
        _reopen.IsEnabled = period.Closed && _access.Allows(AccountingPermission.Reopen);
        if (_prepare is not null) _prepare.IsEnabled = !period.Closed && _access.Allows(AccountingPermission.Prepare);
        if (_settingsActions is not null) _settingsActions.IsEnabled = _access.Allows(AccountingPermission.Configure);
        // The account grid binds to an anonymous projection with Display and the localised nature
        // text, matching the column bindings "Display" and "Type".
        _accountList.ItemsSource = _book.Accounts.Select(account => new
        {
            account.Display,
            Type = AccountType(account.Type)
        }).ToArray();
        // Lists every role; a role without a mapped account shows the "Por associar" text instead
        // of an account.
        _mappings.Text = string.Join("\n", Enum.GetValues<AccountingAccountRole>().Select(role =>
            $"{AccountingCatalog.RoleName(role)}  ·  {(_book.MappedAccount(role) is { } code ? _book.Account(code).Display : "Por associar")}"));
        _journalList.Text = string.Join("\n", _book.Journals.Select(journal => journal.Display));
        _costCenterList.Text = string.Join("\n", _book.CostCenters);
    }

    /// <summary>
    /// Fills the lines grid and summary for the selected entry and sets which decision buttons
    /// apply. It does nothing while Refresh is swapping the grids.
    /// </summary>
    private void RefreshEntry()
    {
        if (_refreshing) return;
        var row = _entries.SelectedItem as EntryRow;
        _entryLines.ItemsSource = row?.Entry.Lines.Select(line => new
        {
            Account = _book.Account(line.Account).Display,
            Debit = Amount(line.Debit),
            Credit = Amount(line.Credit)
        }).ToArray();
        // The total shown is the sum of the debit side; optional parts for the cost centre and the
        // reversed entry's id are added only when present.
        _entrySummary.Text = row is null ? "Este mês ainda não tem lançamentos." :
            $"{row.State} · Diário {row.Entry.Journal}{(row.Entry.CostCenter.Length > 0 ? " · " + row.Entry.CostCenter : "")}{(row.Entry.ReversalOf is int original ? $" · Estorno do lançamento {original}" : "")} · Total a débito e a crédito: {Amount(row.Entry.Lines.Sum(line => line.Debit))} {_book.Currency}";
        // Only unconfirmed entries can be confirmed or discarded. Discarding uses the Prepare
        // permission, not Post.
        _confirm.IsEnabled = row is { Entry.Confirmed: false } && _access.Allows(AccountingPermission.Post);
        _discard.IsEnabled = row is { Entry.Confirmed: false } && _access.Allows(AccountingPermission.Prepare);
        // Matching the state text means only confirmed entries that are neither reversals nor
        // already reversed can be reversed.
        _reverse.IsEnabled = row?.State == "Confirmado" && _access.Allows(AccountingPermission.Reverse);
    }

    /// <summary>
    /// Shows either the trial balance, when the choice has no code, or one account's statement,
    /// optionally filtered by party. The party filter is enabled only in the statement mode.
    /// </summary>
    private void RefreshStatement()
    {
        // Month is 0 when no month is selected, and the book is not asked for month 0.
        if (_refreshing || Month < 1) return;
        var selected = _statementAccount.SelectedItem as StatementChoice;
        var code = selected?.Code;
        _balances.Visibility = code is null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        _statement.Visibility = code is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _party.IsEnabled = code is not null;
        if (code is null)
        {
            var balances = _book.TrialBalance(Month);
            // The VAT-only choice keeps just the rows whose account is of the output VAT or input
            // VAT type.
            if (selected?.VatOnly == true)
                balances = balances.Where(row => row.Account.Type is AccountingAccountType.OutputVat or AccountingAccountType.InputVat).ToArray();
            _balances.ItemsSource = balances.Select(row => new BalanceRow(row.Account.Code, row.Account.Display,
                Side(row.Opening), Amount(row.Debit), Amount(row.Credit), Side(row.Closing))).ToArray();
            _statementSummary.Text =
                $"Movimentos do mês em {_book.Currency}  ·  Débito {Amount(balances.Sum(row => row.Debit))}  ·  Crédito {Amount(balances.Sum(row => row.Credit))}";
            return;
        }
        // A null party value, which means the party combo has no selected value, is passed on as
        // is; the empty string means all parties.
        var statement = _book.Statement(code, Month, _party.SelectedValue as string);
        _statement.ItemsSource = statement.Lines.Select(row => new StatementRow(row.Entry,
            Amount(row.Debit), Amount(row.Credit), Side(row.Balance))).ToArray();
        // Adds a note when the account has no movements in the month, so the opening and closing
        // balances stand alone.
        var empty = statement.Lines.Count == 0 ? "  ·  Sem movimentos no mês" : "";
        _statementSummary.Text =
            $"Saldo inicial  {Side(statement.Opening)}  ·  " +
            $"Saldo final  {Side(statement.Closing)}  ·  {_book.Currency}{empty}";
    }

    /// <summary>
    /// Refreshes with the given id selected, switches to the entries tab and scrolls to the
    /// selected row. If the id is not in the current month, Refresh's fallback selection is shown
    /// instead.
    /// </summary>
    private void ShowEntry(int id)
    {
        Refresh(id);
        _tabs.SelectedIndex = 0;
        _entries.ScrollIntoView(_entries.SelectedItem);
    }

    /// <summary>
    /// Runs the action only when an entry row is selected; otherwise the click does nothing.
    /// </summary>
    private void WithEntry(Action<AccountingEntry> action)
    {
        if (_entries.SelectedItem is EntryRow row) action(row.Entry);
    }

    /// <summary>
    /// Runs a command that needs no form. Busy is set for the duration; on failure it shows the
    /// error and keeps the request Guid for a retry; on success it clears the Guid and reloads with
    /// the message.
    /// </summary>
    private async Task RunAsync(AccountingCommand command, string message)
    {
        if (IsBusy) return;
        SetBusy(true);
        try
        {
            await ExecuteAsync(command, DirectRequest(command));
        }
        catch (AccountingException exception) { Status(exception.Message, true); return; }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        finally { SetBusy(false); }
        // Reached only when the command succeeded, because both catch blocks return; the finally
        // block has already cleared busy, so the reload below is not blocked.
        ClearDirectRequest();
        await RefreshAfterWriteAsync(message);
    }

    /// <summary>
    /// Reuses the stored Guid when the new command equals the stored one by ==; otherwise it
    /// creates and stores a new one. For example, a Confirm of entry 7 that failed and is run again
    /// sends the same Guid, while a Confirm of entry 8 gets a new one.
    /// </summary>
    private Guid DirectRequest(AccountingCommand command)
    {
        if (_directRequest is { Command: var current, Request: var request } && current == command)
            return request;
        var created = Guid.NewGuid();
        _directRequest = (command, created);
        return created;
    }

    private void ClearDirectRequest() => _directRequest = null;

    /// <summary>
    /// Offline, the command is applied to the in-memory book and its result wrapped in a completed
    /// task, so any exception from Apply is thrown before the await in the caller's try block. With
    /// a service, the request Guid and the lifetime token go along.
    /// </summary>
    private Task<int?> ExecuteAsync(AccountingCommand command, Guid request)
    {
        return _service is null
            ? Task.FromResult(command.Apply(_book))
            : _service.ExecuteAsync(request, command, _lifetime.Token);
    }

    /// <summary>
    /// Reloads after a successful write. When the written command carries a date, the month and
    /// year controls first move to that date so the new entry is visible, and id selects it.
    /// </summary>
    private async Task RefreshAfterWriteAsync(string message, int? id = null, DateOnly? date = null)
    {
        // A dated write may fall in another year, and that year is then the one reloaded.
        var year = date?.Year ?? _book.Year;
        if (date is { } changed)
        {
            // Suppresses the month handler so that moving the month does not trigger a second
            // refresh before ReloadAsync.
            _refreshing = true;
            _month.SelectedIndex = changed.Month - 1;
            _year.Text = changed.Year.ToString(CultureInfo.InvariantCulture);
            _refreshing = false;
        }
        // The success message is shown only after the reload, because ReloadAsync clears the
        // status line. If the reload fails, the message is kept and the error appended.
        try { await ReloadAsync(year, id); Status(message); }
        catch (AccountingException exception) { Status(message + " " + exception.Message, true); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// Keeps the tab area in line with busy state and access: tabs are disabled while busy and
    /// hidden whenever View is not allowed, and the month and year inputs stay disabled while busy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        var allowed = _access.Allows(AccountingPermission.View);
        _tabs.IsEnabled = !busy && allowed;
        // Hidden rather than Collapsed keeps the tabs' space in the layout while the content is
        // not shown.
        _tabs.Visibility = allowed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        _month.IsEnabled = _year.IsEnabled = !busy;
    }

    /// <summary>
    /// Cancels running service calls and marks the lifetime cancelled, so RefreshAsync returns at
    /// once afterwards.
    /// </summary>
    public void Release()
    {
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// True only when the user picks Yes; No is the default button.
    /// </summary>
    private bool Ask(string question) =>
        System.Windows.MessageBox.Show(Owner, question,
            "Contabilidade", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

    /// <summary>
    /// Shows a message in the status line, with a separate brush for errors.
    /// </summary>
    private void Status(string text, bool error = false)
    {
        _notice.Text = text;
        _notice.Foreground = OperationsUi.Brush(error ? "#9D1C32" : "#405C70");
    }

    /// <summary>
    /// Builds a read-only, single-selection, unsorted grid. Columns bound to Debit, Credit,
    /// Opening, Closing or Balance get true as OperationsUi.Column's third argument, and all others
    /// get false.
    /// </summary>
    private System.Windows.Controls.DataGrid GridFor(params (string Header, string Binding, int Width)[] columns)
    {
        var grid = OperationsUi.Grid(this);
        grid.IsReadOnly = true;
        grid.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single;
        grid.CanUserSortColumns = false;
        foreach (var column in columns)
            OperationsUi.Column(grid, column.Header, column.Binding,
                column.Binding is "Debit" or "Credit" or "Opening" or "Closing" or "Balance", true, column.Width);
        return grid;
    }

    /// <summary>
    /// Adds a button to the panel with an optional shortcut; ShortcutAction.None is the default.
    /// </summary>
    private void Button(System.Windows.Controls.Panel panel, string label, Action action,
        bool primary = false, ShortcutAction shortcut = ShortcutAction.None) =>
        panel.Children.Add(DesktopShortcuts.WithShortcut(
            OperationsUi.Button(this, label, action, primary), shortcut));

    private void Tab(string label, System.Windows.UIElement content)
    {
        _tabs.Items.Add(new System.Windows.Controls.TabItem { Header = label, Content = content });
    }

    private static System.Windows.Controls.DockPanel Pane() =>
        new() { Margin = new System.Windows.Thickness(10) };

    private static void AddDocked(System.Windows.Controls.DockPanel panel,
        System.Windows.UIElement element, System.Windows.Controls.Dock side)
    {
        System.Windows.Controls.DockPanel.SetDock(element, side);
        panel.Children.Add(element);
    }

    private static System.Windows.Controls.TextBlock Heading(string label, double size)
    {
        var text = OperationsUi.Text(label, size);
        text.FontWeight = System.Windows.FontWeights.SemiBold;
        text.Margin = new System.Windows.Thickness(0, 0, 0, 4);
        return text;
    }

    /// <summary>
    /// Creates a combo with an automation name. An empty display path shows each item's ToString,
    /// which the month and string lists rely on.
    /// </summary>
    private static System.Windows.Controls.ComboBox Choice(string name,
        System.Collections.IEnumerable values, string display = "")
    {
        var choice = new System.Windows.Controls.ComboBox
        {
            ItemsSource = values,
            DisplayMemberPath = display,
            MinHeight = 30,
            MaxDropDownHeight = 300
        };
        System.Windows.Automation.AutomationProperties.SetName(choice, name);
        return choice;
    }

    /// <summary>
    /// Formats with the book's number of decimals in OperationsUi.Culture; with 2 decimals, 1234.5
    /// becomes 1234.50 with that culture's separators.
    /// </summary>
    private string Amount(decimal value) => value.ToString($"N{_book.Decimals}", OperationsUi.Culture);
    /// <summary>
    /// Prints the absolute value with D for a debit balance and C for a credit balance; for
    /// example, −250 gives Amount(250) plus " C", and zero has no letter.
    /// </summary>
    private string Side(decimal value) => Amount(Math.Abs(value)) + (value > 0 ? " D" : value < 0 ? " C" : "");
    /// <summary>
    /// Dates in the grids always use the day/month/year pattern.
    /// </summary>
    private static string Date(DateOnly value) => value.ToString("dd/MM/yyyy", OperationsUi.Culture);

    /// <summary>
    /// Opens the form for a new proposal of the selected operation. Manual entries collect free
    /// lines; the other operations collect an amount, VAT parts, payment and direction. Submit
    /// builds the command from the form's values when the user confirms.
    /// </summary>
    private void Prepare(Label<AccountingOperation> selected)
    {
        // Stops before the form opens when the book has no journals, since a journal must be
        // chosen.
        if (_book.Journals.Count == 0)
        {
            Status("Crie um diário nas configurações antes de preparar lançamentos.", true);
            return;
        }
        var operation = selected.Value;
        var form = new HotelForm(Owner, selected.Name);
        var date = form.Date("Data contabilística", DefaultDate.ToDateTime(TimeOnly.MinValue));
        var reference = form.Input("Referência da origem", "", 100);
        var description = form.Input("Descrição", "", 200);
        var manual = operation == AccountingOperation.Manual;
        var transfer = operation == AccountingOperation.Transfer;
        // Transfers ask for no party; the label names a customer for sales and receipts and a
        // supplier for the other operations, and manual entries mark it as optional.
        var party = transfer ? null : form.Input(manual ? "Entidade (opcional)"
            : operation is AccountingOperation.Sale or AccountingOperation.Receipt ? "Cliente" : "Fornecedor", "", 100);
        // Index 0 is the "no cost centre" entry, and the Center function below maps it to the
        // empty string.
        string[] centers = ["Sem centro de custo", .. _book.CostCenters];
        var center = form.Choice("Centro de custo", centers, centers.First(), "");
        string Center() => center.SelectedIndex <= 0 ? "" : (string)center.SelectedItem;
        // The fixed code is used only if the book has a journal with that code; otherwise the
        // first journal is preselected.
        var defaultJournal = operation switch
        {
            AccountingOperation.Sale => "VEN",
            AccountingOperation.Expense => "COM",
            AccountingOperation.Manual => "GER",
            _ => "TES"
        };
        var journal = form.Choice("Diário", _book.Journals,
            _book.Journals.FirstOrDefault(item => item.Code == defaultJournal) ?? _book.Journals[0], "Display");
        // Throws through HotelForm.Selected when no journal is chosen, and Submit runs it only
        // when the form is submitted.
        string Journal() => HotelForm.Selected<AccountingJournal>(journal, "Seleccione um diário.").Code;
        // Manual entries skip the amount fields and send the filled lines as they are.
        if (manual)
        {
            var rows = ManualRows(form);
            Submit(form, () => new AccountingCommand.Manual(ReadDate(date),
                Journal(), reference.Text, description.Text, party?.Text ?? "",
                Center(), rows().ToArray()),
                "Proposta preparada. Confira as contas e confirme o lançamento.", "Preparar");
            return;
        }
        // Sales and expenses take an amount before VAT plus the document's VAT; only expenses also
        // take the deductible part, and a blank field counts as zero.
        var saleOrExpense = operation is AccountingOperation.Sale or AccountingOperation.Expense;
        var amount = form.Input(saleOrExpense ? "Valor sem IVA (" + _book.Currency + ")" : "Valor (" + _book.Currency + ")", "", 24);
        var tax = saleOrExpense ? form.Input("IVA do documento", "", 24) : null;
        var deductible = operation == AccountingOperation.Expense ? form.Input("IVA dedutível", "", 24) : null;
        if (deductible is not null)
            form.Row("Dedução", OperationsUi.Text("Indique a parte dedutível já conferida. Em branco vale zero.", 12));
        var paidNow = saleOrExpense ? form.Check(operation == AccountingOperation.Sale
            ? "Recebido no banco" : "Pago pelo banco", false) : null;
        string[] directions = ["Da caixa para o banco", "Do banco para a caixa"];
        // Only transfers get a direction; the value sent is true for the first direction, index 0,
        // and also when the field is absent, so it is false only when the second direction is
        // chosen.
        var direction = transfer ? form.Choice("Sentido", directions, directions[0], "") : null;
        Submit(form, () => new AccountingCommand.Prepare(new AccountingOperationInput(
            operation, ReadDate(date), Journal(), reference.Text, description.Text, party?.Text ?? "",
            Center(), ReadAmount(amount, "Valor"),
            ReadAmount(tax, "IVA do documento"), ReadAmount(deductible, "IVA dedutível"),
            paidNow?.IsChecked == true, direction?.SelectedIndex != 1)),
            "Proposta preparada. Confira as contas e confirme o lançamento.", "Preparar");
    }

    /// <summary>
    /// Adds line inputs for a manual entry to the form and returns a function that reads them at
    /// submit time. It skips rows left wholly blank and requires an account on any row with an
    /// amount.
    /// </summary>
    private Func<IEnumerable<AccountingLine>> ManualRows(HotelForm form)
    {
        var panel = new System.Windows.Controls.StackPanel();
        form.Row("Partidas", panel);
        panel.Children.Add(OperationsUi.Text("Preencha o débito ou o crédito de cada conta.", 12));
        var rows = new List<(System.Windows.Controls.ComboBox Account, System.Windows.Controls.TextBox Debit, System.Windows.Controls.TextBox Credit)>();
        var accounts = _book.Accounts;
        // Each call appends one line of account, debit and credit inputs; index is captured per
        // line, so automation names stay numbered even after more lines are added.
        void AddRow()
        {
            var index = rows.Count + 1;
            var account = Choice($"Conta da linha {index}", accounts, "Display");
            var debit = HotelForm.Box("", 24);
            var credit = HotelForm.Box("", 24);
            var complete = new System.Windows.Controls.Grid();
            complete.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star) });
            complete.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            complete.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            Add(0, "Conta", account);
            Add(1, "Débito", debit);
            Add(2, "Crédito", credit);
            panel.Children.Add(complete);
            rows.Add((account, debit, credit));

            void Add(int column, string label, System.Windows.Controls.Control input)
            {
                System.Windows.Automation.AutomationProperties.SetName(input, $"{label} da linha {index}");
                var cell = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 2, 5, 3) };
                cell.Children.Add(OperationsUi.Text(label, 11));
                cell.Children.Add(input);
                System.Windows.Controls.Grid.SetColumn(cell, column);
                complete.Children.Add(cell);
            }
        }
        // Two lines to start, the least a balanced entry needs; the form action adds more.
        AddRow(); AddRow();
        form.Action("Adicionar linha", AddRow, ShortcutAction.Insert);
        // The query is lazy, so accounts and amounts are read, and errors raised, only when the
        // capture delegate calls ToArray. A row with only an account selected is kept with zero
        // amounts.
        return () => rows.Where(row => row.Account.SelectedIndex >= 0 || row.Debit.Text.Trim().Length > 0 || row.Credit.Text.Trim().Length > 0)
            .Select(row => new AccountingLine(
                HotelForm.Selected<AccountingAccount>(row.Account, "Seleccione uma conta em cada linha preenchida.").Code,
                ReadAmount(row.Debit, "Débito"), ReadAmount(row.Credit, "Crédito")));
    }

    /// <summary>
    /// Opens a form to reverse a confirmed entry with a date and reason; Submit then moves the view
    /// to the reversal's month.
    /// </summary>
    private void Reverse(AccountingEntry original)
    {
        var form = new HotelForm(Owner, "Estornar lançamento");
        form.Row("Origem", OperationsUi.Text(original.Reference + " · " + original.Description, 13));
        // The prefilled date is never earlier than the original entry's date; for an entry of 20
        // March viewed on 1 March, it proposes 20 March.
        var defaultDate = DefaultDate < original.Date ? original.Date : DefaultDate;
        var date = form.Date("Data do estorno", defaultDate.ToDateTime(TimeOnly.MinValue));
        var reason = form.Input("Motivo", "", 160);
        Submit(form, () => new AccountingCommand.Reverse(original.Id, ReadDate(date), reason.Text),
            "Estorno registado e ligado ao lançamento original.", "Registar estorno");
    }

    /// <summary>
    /// Reopens the viewed month with a reason; the book year and Month are read when the form is
    /// submitted.
    /// </summary>
    private void Reopen()
    {
        var form = new HotelForm(Owner, "Reabrir mês");
        form.Row("Período", OperationsUi.Text($"{_month.SelectedItem} de {_book.Year}", 13));
        var reason = form.Input("Motivo da reabertura", "", 160);
        Submit(form, () => new AccountingCommand.Reopen(_book.Year, Month, reason.Text),
            "Mês reaberto.", "Reabrir mês");
    }

    /// <summary>
    /// Adds an account; the nature has no preselection, so Selected raises the form error until one
    /// is picked.
    /// </summary>
    private void AddAccount()
    {
        var form = new HotelForm(Owner, "Nova conta");
        var code = form.Input("Código", "", 20);
        var name = form.Input("Nome da conta", "", 100);
        // Offers every account type with the same Portuguese labels the account list shows.
        var type = form.Choice("Natureza", Enum.GetValues<AccountingAccountType>().Select(kind => new Label<AccountingAccountType>(kind, AccountType(kind))), null, "Name");
        Submit(form, () => new AccountingCommand.AddAccount(code.Text, name.Text,
            HotelForm.Selected<Label<AccountingAccountType>>(type, "Seleccione a natureza.").Value), "Conta adicionada ao plano.");
    }

    private void AddJournal()
    {
        var form = new HotelForm(Owner, "Novo diário");
        var code = form.Input("Código", "", 12);
        var name = form.Input("Nome do diário", "", 100);
        Submit(form, () => new AccountingCommand.AddJournal(code.Text, name.Text), "Diário adicionado.");
    }

    private void AddCenter()
    {
        var form = new HotelForm(Owner, "Novo centro de custo");
        var name = form.Input("Nome do centro", "", 60);
        Submit(form, () => new AccountingCommand.AddCenter(name.Text), "Centro de custo adicionado.");
    }

    /// <summary>
    /// Changes which account a role uses for future proposals. The account list holds only accounts
    /// whose type matches the role and is rebuilt whenever the role changes.
    /// </summary>
    private void EditMapping()
    {
        var form = new HotelForm(Owner, "Alterar conta da operação");
        var roles = Enum.GetValues<AccountingAccountRole>().Select(role =>
            new Label<AccountingAccountRole>(role, AccountingCatalog.RoleName(role))).ToArray();
        var role = form.Choice("Usar esta conta para", roles, roles[0], "Name");
        var accounts = form.Choice("Conta", Array.Empty<AccountingAccount>(), null, "Display");
        form.Row("Aplicação", OperationsUi.Text("A nova conta aplica-se às propostas preparadas daqui em diante.", 12));
        void FillAccounts()
        {
            var selected = HotelForm.Selected<Label<AccountingAccountRole>>(role, "Seleccione a finalidade.").Value;
            // Filters accounts by the type AccountingBook.TypeFor gives for the role, then
            // preselects the account currently mapped to it, if any.
            var matching = _book.Accounts.Where(account => account.Type == AccountingBook.TypeFor(selected)).ToArray();
            accounts.ItemsSource = matching;
            accounts.SelectedItem = matching.FirstOrDefault(account => account.Code == _book.MappedAccount(selected));
        }
        FillAccounts();
        // Ignores the moment when the role combo has no selection.
        role.SelectionChanged += (_, _) => { if (role.SelectedIndex >= 0) FillAccounts(); };
        Submit(form, () => new AccountingCommand.Map(HotelForm.Selected<Label<AccountingAccountRole>>(role, "Seleccione a finalidade.").Value,
            HotelForm.Selected<AccountingAccount>(accounts, "Seleccione uma conta.").Code), "Conta predefinida actualizada.");
    }

    /// <summary>
    /// Shows the form and runs its command. The capture delegate builds the command from the
    /// inputs, and the callback executes it and reports errors back into the form. After a
    /// successful run, a reload shows the message and moves to the written date.
    /// </summary>
    private void Submit(HotelForm form, Func<AccountingCommand> capture, string message, string label = "Guardar")
    {
        int? id = null;
        AccountingCommand command = null!;
        string? previousPayload = null;
        Guid request = Guid.Empty;
        var committed = false;
        // capture runs first, so validation errors from Selected, ReadDate or ReadAmount are
        // thrown before anything is executed.
        form.Submit(() => command = capture(), async error =>
        {
            // The command serialised as JSON stands for its content. While it matches the previous
            // attempt's, the same request Guid is resent; any change in input gets a new Guid.
            var payload = System.Text.Json.JsonSerializer.Serialize(command, command.GetType());
            if (previousPayload != payload)
            {
                previousPayload = payload;
                request = Guid.NewGuid();
            }
            try
            {
                // The returned id, for example a new entry's number, is passed to the reload so
                // that entry becomes selected.
                id = await ExecuteAsync(command, request);
                committed = true;
                return true;
            }
            catch (AccountingException exception)
            {
                error(exception.Message);
                return false;
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                return false;
            }
        }, label, label == "Guardar" ? ShortcutAction.Save : ShortcutAction.Confirm);
        // committed is read once form.Submit has returned; it is true only if ExecuteAsync
        // completed without throwing.
        if (committed)
        {
            // Only commands that create or reverse an entry carry a date; the others reload the
            // book year and month already in view.
            var changedDate = command switch
            {
                AccountingCommand.Prepare prepare => prepare.Input.Date,
                AccountingCommand.Manual manual => manual.Date,
                AccountingCommand.Reverse reverse => reverse.Date,
                _ => (DateOnly?)null
            };
            // The reload is not awaited; its own catches report accounting errors in the status
            // line.
            _ = RefreshAfterWriteAsync(message, id, changedDate);
        }
    }

    /// <summary>
    /// Requires a picked date, raising the given message through HotelForm otherwise, and drops the
    /// time part.
    /// </summary>
    private static DateOnly ReadDate(System.Windows.Controls.DatePicker picker) =>
        DateOnly.FromDateTime(HotelForm.SelectedDate(picker, "Indique a data contabilística."));

    /// <summary>
    /// Parses an amount in OperationsUi.Culture; a missing or blank field is zero. Only a leading
    /// sign and a decimal point are allowed, so any group separator, such as a thousands mark,
    /// fails with the message naming the field.
    /// </summary>
    private static decimal ReadAmount(System.Windows.Controls.TextBox? input, string label)
    {
        if (string.IsNullOrWhiteSpace(input?.Text)) return 0;
        return decimal.TryParse(input.Text.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            OperationsUi.Culture, out var value)
            ? value
            : throw new HotelOperationException($"Indique um montante válido em {label}. Use vírgula para os cêntimos.");
    }

    /// <summary>
    /// Portuguese label for each account nature, used in the account list and the new-account form;
    /// any other value falls back to its enum name.
    /// </summary>
    private static string AccountType(AccountingAccountType type) => type switch
    {
        AccountingAccountType.Asset => "Activo",
        AccountingAccountType.Liability => "Passivo",
        AccountingAccountType.Equity => "Capital próprio",
        AccountingAccountType.Income => "Proveitos",
        AccountingAccountType.Expense => "Custos",
        AccountingAccountType.InputVat => "IVA dedutível (activo)",
        AccountingAccountType.OutputVat => "IVA liquidado (passivo)",
        _ => type.ToString()
    };

    /// <summary>
    /// A value paired with display text, for combos that bind DisplayMemberPath to "Name".
    /// </summary>
    private sealed record Label<T>(T Value, string Name);
    /// <summary>
    /// Code is null for the two trial-balance choices; VatOnly is true only for the VAT one.
    /// </summary>
    private sealed record StatementChoice(string Name, string? Code = null, bool VatOnly = false);
    /// <summary>
    /// Grid row for an entry; the state text is computed in Refresh, and Date gives the formatted
    /// date the "Date" column binds to.
    /// </summary>
    private sealed record EntryRow(AccountingEntry Entry, string State)
    {
        public string Date => AccountingView.Date(Entry.Date);
    }
    private sealed record StatementRow(AccountingEntry Entry, string Debit, string Credit, string Balance)
    {
        public string Date => AccountingView.Date(Entry.Date);
    }
    /// <summary>
    /// Code is kept, though no column shows it, so a double-click can find the matching statement
    /// choice.
    /// </summary>
    private sealed record BalanceRow(string Code, string Account, string Opening, string Debit, string Credit, string Closing);
    /// <summary>
    /// Raised with a source document's key when the user opens a document from the history tab.
    /// </summary>
    public event Action<DocumentKey>? SourceDocumentRequested;

    /// <summary>
    /// Builds the tab listing the ERP documents for the viewed period, with a type filter, paging
    /// buttons and ways to open a document. It exists only in service mode and is inserted right
    /// after the entries tab.
    /// </summary>
    private void BuildHistory()
    {
        var page = Pane();
        var filters = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        // The first filter choice has a null kind, meaning all types, and is passed to the query
        // as is.
        var allTypes = new[] { new Label<AccountingDocumentKind?>(null, "Todos os tipos") }.Concat(
            Enum.GetValues<AccountingDocumentKind>().Select(kind =>
                new Label<AccountingDocumentKind?>(kind, AccountingSourceDocument.CategoryName(kind)))).ToArray();
        _historyFilter = Choice("Tipo de documento", allTypes, display: "Name");
        _historyFilter.Width = 225;
        _historyFilter.Margin = new System.Windows.Thickness(0, 0, 12, 0);
        _historyFilter.SelectedIndex = 0;
        _historyFilter.SelectionChanged += async (_, _) => await RefreshHistoryAsync(true);
        filters.Children.Add(_historyFilter);
        Button(filters, "Abrir documento", () => OpenSource(_historyGrid?.SelectedItem));
        AddDocked(page, filters, System.Windows.Controls.Dock.Top);
        var pager = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        var pagerButtons = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal };
        // Back never goes below page 0; Next simply advances, because its button is enabled only
        // while more pages exist.
        _historyBack = OperationsUi.Button(this, "Anterior", async () => { if (_historyPage > 0) _historyPage--; await RefreshHistoryAsync(); });
        _historyNext = OperationsUi.Button(this, "Seguinte", async () => { _historyPage++; await RefreshHistoryAsync(); });
        pagerButtons.Children.Add(_historyBack);
        pagerButtons.Children.Add(_historyNext);
        AddDocked(pager, pagerButtons, System.Windows.Controls.Dock.Right);
        pager.Children.Add(_historyInfo);
        AddDocked(page, pager, System.Windows.Controls.Dock.Bottom);
        var grid = OperationsUi.Grid(this);
        grid.EnableColumnVirtualization = false;
        grid.IsReadOnly = true;
        grid.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single;
        grid.CanUserSortColumns = false;
        OperationsUi.Column(grid, "Data", nameof(AccountingSourceDocument.Date), false, true, 105, "d");
        OperationsUi.Column(grid, "Tipo", nameof(AccountingSourceDocument.Category), false, true, 170);
        OperationsUi.Column(grid, "Documento", nameof(AccountingSourceDocument.Reference), false, true, 155);
        OperationsUi.Column(grid, "Entidade", nameof(AccountingSourceDocument.Party), false, true, 240);
        OperationsUi.Column(grid, "Referência externa", nameof(AccountingSourceDocument.ExternalReference), false, true, 160);
        OperationsUi.Column(grid, "Moeda", nameof(AccountingSourceDocument.Currency), false, true, 70);
        OperationsUi.Column(grid, "IVA", nameof(AccountingSourceDocument.Tax), true, true, 114, "N2");
        OperationsUi.Column(grid, "Total", nameof(AccountingSourceDocument.Total), true, true, 118, "N2");
        OperationsUi.Column(grid, "Estado no ERP", nameof(AccountingSourceDocument.Status), false, true, 114);
        // Opens the row under the pointer, found from the click's source element, so double-clicks
        // on headers or empty space open nothing.
        grid.MouseDoubleClick += (_, args) =>
        {
            var original = args.OriginalSource as System.Windows.DependencyObject;
            if (original is not null && System.Windows.Controls.ItemsControl.ContainerFromElement(grid, original)
                is System.Windows.Controls.DataGridRow row)
                OpenSource(row.Item);
        };
        // Enter opens the selected document and is marked handled so the grid does not move to the
        // next row.
        grid.PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter || grid.SelectedItem is null) return;
            args.Handled = true;
            OpenSource(grid.SelectedItem);
        };
        _historyGrid = grid;
        page.Children.Add(grid);
        _historyTab = new System.Windows.Controls.TabItem { Header = "Documentos do ERP", Content = page };
        _tabs.Items.Add(_historyTab);
        // SelectionChanged bubbles up from the combos and grids inside the tabs, so only events
        // raised by the tab control itself are handled.
        _tabs.SelectionChanged += async (_, args) =>
        {
            if (ReferenceEquals(args.Source, _tabs) && _historyTab.IsSelected)
                await RefreshHistoryAsync(true);
        };
    }

    /// <summary>
    /// Loads one page of source documents for the book year, selected month and type filter. It
    /// runs only while the history tab is shown, a service exists and View is allowed; the paging
    /// buttons stay disabled while the request runs.
    /// </summary>
    private async Task RefreshHistoryAsync(bool resetPage = false)
    {
        if (_historyTab?.IsSelected != true || _service is null || !_access.Allows(AccountingPermission.View) ||
            _historyGrid is null || _historyBack is null || _historyNext is null)
            return;
        if (resetPage) _historyPage = 0;
        // Taking a fresh revision before the await lets later requests mark this one as stale.
        var revision = ++_historyRevision;
        var category = (_historyFilter?.SelectedItem as Label<AccountingDocumentKind?>)?.Value;
        // Clears the grid first so documents from the previous period or filter are not shown
        // while the query runs.
        _historyGrid.ItemsSource = null;
        _historyBack.IsEnabled = _historyNext.IsEnabled = false;
        _historyInfo.Text = "A consultar os documentos do período…";
        try
        {
            var page = await _service.ReadHistoryAsync(new AccountingHistoryFilter(
                _book.Year, Month, category, _historyPage), _lifetime.Token);
            // A newer request or Release since this one started means the reply is dropped without
            // touching the grid.
            if (revision != _historyRevision || _lifetime.IsCancellationRequested) return;
            _historyGrid.ItemsSource = page.Documents;
            _historyBack.IsEnabled = _historyPage > 0;
            // The product uses long so it can't overflow int; for a page size of 50 and Total 120,
            // pages 0 and 1 enable Next and page 2 does not.
            _historyNext.IsEnabled = (_historyPage + 1L) * AccountingHistoryFilter.PageSize < page.Total;
            _historyInfo.Text = page.Total == 0 ? "Sem documentos deste tipo no período."
                : $"{page.Total:N0} documentos · página {_historyPage + 1} · valores por moeda";
        }
        catch (AccountingException exception)
        {
            // Errors are shown only for the latest request; stale failures are ignored like stale
            // results.
            if (revision == _historyRevision && !_lifetime.IsCancellationRequested)
                _historyInfo.Text = exception.Message;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// Only AccountingSourceDocument items raise the event; null or any other item is ignored.
    /// </summary>
    private void OpenSource(object? item)
    {
        if (item is AccountingSourceDocument document) SourceDocumentRequested?.Invoke(document.Key);
    }
}
