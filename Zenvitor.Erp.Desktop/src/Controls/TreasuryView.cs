/*
 * Hosts the treasury tabs, fetches the operator's access from the service and builds only the tabs
 * that access allows. It keeps cached accounts and dimensions that the tab builders and forms
 * read. Every user action goes through Run, which allows one operation at a time, disables the
 * tabs meanwhile and turns exceptions into status-line messages. Each tab registers a loader in
 * _loaders: ReadSelected calls the selected tab's loader, and Reload refreshes the caches first.
 * Dispose cancels the shared token, so pending service calls are cancelled and later Runs return
 * at once.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class TreasuryView : UserControl, IDisposable
{
    private readonly ITreasuryService _service;
    /// <summary>
    /// Every service call receives this source's token, and Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _token;
    private readonly TabControl _tabs = new();
    /// <summary>
    /// Holds one loader per tab item, filled by Tab and cleared together with the tabs when access
    /// changes.
    /// </summary>
    private readonly Dictionary<TabItem, Func<Task>> _loaders = [];
    private readonly TextBlock _status = OperationsUi.Text("");
    /// <summary>
    /// Set by RefreshAsync. While it is null, tab switches load nothing and Loaded triggers a
    /// refresh.
    /// </summary>
    private TreasuryAccess? _access;
    /// <summary>
    /// The caches are replaced as a whole by Reload and read by the loaders and edit forms.
    /// </summary>
    private IReadOnlyList<TreasuryAccount> _accounts = Array.Empty<TreasuryAccount>();
    private IReadOnlyList<TreasuryDimension> _dimensions = Array.Empty<TreasuryDimension>();
    private bool _disposed;

    public bool IsBusy { get; private set; }
    public Func<int, Task>? OpenDocumentAsync { get; init; }
    public Func<string, int?, Task>? PrepareNoteAsync { get; init; }
    private Window Owner => Window.GetWindow(this)!;
    /// <summary>
    /// The calendar date of UTC shifted by one hour, independent of the machine's time zone. For
    /// example, 23:30 UTC already counts as the next day.
    /// </summary>
    private static DateTime Today => DateTime.UtcNow.AddHours(1).Date;

    public TreasuryView(ITreasuryService service)
    {
        _service = service;
        _token = _lifetime.Token;
        OperationsUi.Style(this);
        Background = OperationsUi.Brush("#F3F6FA");

        var shell = new DockPanel { Margin = new(20, 16, 20, 12) };
        var title = new DockPanel { Margin = new(0, 0, 0, 12) };
        var refresh = OperationsUi.Button(this, "Actualizar", async () => await RefreshAsync());
        DockPanel.SetDock(refresh, Dock.Right);
        title.Children.Add(refresh);
        var heading = OperationsUi.Text("Tesouraria", 27);
        heading.FontWeight = FontWeights.SemiBold;
        title.Children.Add(heading);
        DockPanel.SetDock(title, Dock.Top);
        shell.Children.Add(title);
        _status.Margin = new(0, 8, 0, 0);
        DockPanel.SetDock(_status, Dock.Bottom);
        shell.Children.Add(_status);
        shell.Children.Add(_tabs);
        Content = shell;
        // SelectionChanged is a bubbling routed event, so grids and combo boxes inside the tabs
        // raise it too; checking OriginalSource reacts only to tab switches.
        _tabs.SelectionChanged += async (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, _tabs) && _access is not null)
                await Run(ReadSelected);
        };
        // The first load happens when the control is loaded; later Loaded events refresh only if
        // access was never obtained.
        Loaded += async (_, _) => { if (_access is null) await RefreshAsync(); };
    }

    public Task RefreshAsync() => Run(async () =>
    {
        var access = await _service.GetAccessAsync(_token);
        // Tabs are rebuilt only when access compares unequal to the previous value, so a refresh
        // with unchanged rights keeps tabs, selections and filters.
        if (access != _access)
        {
            _access = access;
            _tabs.Items.Clear();
            _loaders.Clear();
            if (access.CanRead)
            {
                BuildAccounts(access);
                BuildOperations(access);
                BuildStatements(access);
                BuildDimensions(access);
                BuildBudget(access);
            }
        }
        // This check comes after the rebuild, so without read access the tab list stays empty and
        // Run shows the message.
        if (!access.CanRead)
            throw new TreasuryException("O perfil do operador não tem acesso à Tesouraria.");
        await Reload();
    });

    private async Task Reload()
    {
        // Both caches are fetched one after the other, before the selected tab's loader reads
        // them.
        _accounts = await _service.GetAccountsAsync(_token);
        _dimensions = await _service.GetDimensionsAsync(_token);
        await ReadSelected();
    }

    private Task ReadSelected()
    {
        var tab = _tabs.SelectedItem as TabItem;
        // Does nothing when no tab is selected or the tab has no registered loader.
        return tab is not null && _loaders.TryGetValue(tab, out var load) ? load() : Task.CompletedTask;
    }

    private async Task Run(Func<Task> work)
    {
        // Calls made while busy are dropped, not queued, which is why loaders and edits call their
        // reads directly.
        if (IsBusy || _disposed) return;
        IsBusy = true;
        _tabs.IsEnabled = false;
        Status("A carregar…");
        try
        {
            await work();
            // Clears the loading text unless the work set its own status, such as "Conta
            // guardada.".
            if (_status.Text == "A carregar…") Status("");
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested) { }
        catch (TreasuryException exception) { Status(exception.Message, true); }
        catch (HotelOperationException exception) { Status(exception.Message, true); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { Status("A operação falhou. Confirme a ligação e actualize os dados.", true); }
        finally
        {
            IsBusy = false;
            // After Dispose the tabs are left disabled.
            if (!_disposed) _tabs.IsEnabled = true;
        }
    }

    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = OperationsUi.Brush(error ? "#9D1C32" : "#405C70");
    }

    private DataGrid GridFor(params (string Header, string Binding, int Width, string? Format)[] columns)
    {
        var grid = OperationsUi.Grid(this);
        grid.IsReadOnly = true;
        grid.SelectionMode = DataGridSelectionMode.Single;
        foreach (var column in columns)
            OperationsUi.Column(grid, column.Header, column.Binding, column.Format is "N4" or "N1",
                width: column.Width, format: column.Format);
        return grid;
    }

    private static (DockPanel Panel, WrapPanel Actions) Pane()
    {
        var panel = new DockPanel { Margin = new(10) };
        var actions = new WrapPanel { Margin = new(0, 0, 0, 10) };
        DockPanel.SetDock(actions, Dock.Top);
        panel.Children.Add(actions);
        return (panel, actions);
    }

    private void Tab(string label, UIElement body, Func<Task> read)
    {
        var item = new TabItem { Header = label, Content = body };
        _loaders.Add(item, read);
        _tabs.Items.Add(item);
    }

    private void Button(Panel actions, string label, Func<Task> action, bool primary = false,
        ShortcutAction shortcut = ShortcutAction.None)
        => actions.Children.Add(DesktopShortcuts.WithShortcut(OperationsUi.Button(this, label,
            async () => await Run(action), primary), shortcut));

    private static void Filter(Panel actions, string label, Control control, double width)
    {
        AutomationProperties.SetName(control, label);
        actions.Children.Add(OperationsUi.Field(label, control, width));
    }

    private static (DatePicker From, DatePicker To) Dates(Panel actions)
    {
        // Defaults to the first day of the current month: on the 17th, Today.AddDays(1 - 17) gives
        // the 1st.
        var from = new DatePicker { SelectedDate = Today.AddDays(1 - Today.Day) };
        var to = new DatePicker { SelectedDate = Today };
        Filter(actions, "De", from, 132); Filter(actions, "Até", to, 132);
        return (from, to);
    }

    /// <summary>
    /// HotelForm.SelectedDate throws with the given message when the picker holds no valid date.
    /// </summary>
    private static DateOnly Day(DatePicker picker)
        => DateOnly.FromDateTime(HotelForm.SelectedDate(picker, "Seleccione uma data válida."));

    /// <summary>
    /// Uses group separators and at least two, at most four decimals in OperationsUi.Culture; for
    /// example, 1234.5 shows two decimals and 1.23456 is rounded to four.
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0.00##", OperationsUi.Culture);

    /// <summary>
    /// The thrown TreasuryException reaches Run, which shows the message in the status line.
    /// </summary>
    private static T Selection<T>(DataGrid grid, string message) where T : class
        => grid.SelectedItem as T ?? throw new TreasuryException(message);

    /// <summary>
    /// Any value other than exactly Cash or Bank, including both flags combined, is labelled "Caixa
    /// e banco".
    /// </summary>
    private static string Label(TreasuryAccountKind kind) => kind switch
    {
        TreasuryAccountKind.Cash => "Caixa",
        TreasuryAccountKind.Bank => "Banco",
        _ => "Caixa e banco"
    };

    /// <summary>
    /// Any kind not listed here falls through to "Estorno".
    /// </summary>
    private static string Label(TreasuryOperationKind kind) => kind switch
    {
        TreasuryOperationKind.Transfer => "Transferência",
        TreasuryOperationKind.Exchange => "Operação cambial",
        TreasuryOperationKind.Deposit => "Talão de depósito",
        TreasuryOperationKind.TerminalClose => "Fecho de Multi-Caixa",
        TreasuryOperationKind.Receipt => "Recibo interno",
        TreasuryOperationKind.Payment => "Nota de pagamento",
        TreasuryOperationKind.Income => "Entrada",
        TreasuryOperationKind.Expense => "Saída",
        _ => "Estorno"
    };

    public void Dispose()
    {
        // Repeated calls return at once. The source is cancelled before it is disposed, so awaited
        // service calls see the cancellation.
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
