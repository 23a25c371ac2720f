/*
 * A WPF control for hotel operations that loads a board for a date range and shows it as a filter
 * bar, period buttons and a set of tabs chosen by the board's access flags. Filter changes only
 * re-render from the cached `_board`, while period buttons and "Actualizar" reload through
 * `LoadAsync`. Edits go through `SaveAsync`, which blocks overlapping work, runs the action with
 * the control's lifetime token, then reloads and reports. An expanded-map mode hides the tabs and
 * the title and shows only the map in a separate host, keeping the scroll offset across rebuilds.
 */
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView : UserControl, IDisposable
{
    private readonly IHotelOperationsService _service;
    private readonly string _establishment;
    /// <summary>
    /// Token handed to every save action; cancelled in `Dispose`, after which a resulting
    /// `OperationCanceledException` is swallowed by `SaveAsync`.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TabControl _tabs = new();
    private readonly ContentControl _expandedMap = new();
    private readonly DockPanel _root = new() { Margin = new(20, 14, 20, 12) };
    private readonly TextBlock _title;
    private readonly FrameworkElement _originField;
    private readonly Button _longPeriod;
    private readonly Button _restoreMap;
    /// <summary>
    /// The default range covers today plus 13 more days, 14 days inclusive, the same span as the
    /// "Hoje" button.
    /// </summary>
    private readonly DatePicker _from = new() { SelectedDate = HotelCalendar.Today };
    private readonly DatePicker _through = new() { SelectedDate = HotelCalendar.Today.AddDays(13) };
    private readonly TextBox _search = new() { MinHeight = 32 };
    private readonly ComboBox _type = new() { MinHeight = 32, DisplayMemberPath = nameof(HotelRoomType.Name) };
    private readonly ComboBox _state = new() { MinHeight = 32, DisplayMemberPath = nameof(StatusFilter.Name) };
    private readonly ComboBox _origin = new() { MinHeight = 32, DisplayMemberPath = nameof(ChannelFilter.Name) };
    private readonly CheckBox _free = new() { Content = "Só quartos livres", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = OperationsUi.Text("");
    private HotelBoard? _board;
    /// <summary>
    /// `IndicatePeriod` compares `_through` with `_end` minus one day, so `_end` is one day past
    /// the last loaded date.
    /// </summary>
    private DateTime _start;
    private DateTime _end;
    /// <summary>
    /// `_loading` makes `SaveAsync` refuse to start; `_rendering` makes `Render` return at once
    /// instead of nesting.
    /// </summary>
    private bool _loading;
    private bool _rendering;
    private bool _disposed;
    private bool _mapExpanded;
    private const double DayWidth = 76;
    private const double LaneHeight = 34;
    private const string DragFormat = "Zenvitor.HotelStay";
    private readonly ControlTemplate _stayTemplate;
    /// <summary>
    /// Last map scroll viewer; `MapScrollPosition` reads it so a rebuilt map can reopen at the same
    /// offset, and yields (0,0) while it is null.
    /// </summary>
    private ScrollViewer? _mapScroll;

    /// <summary>
    /// True only while `SaveAsync` runs; the Escape handler ignores keys during that time.
    /// </summary>
    public bool IsSaving { get; private set; }
    internal DocumentPrintStore? PrintStore { get; init; }
    public event Action<int>? InvoiceRequested;
    public event Action<long>? ReceptionDraftRequested;

    public HotelOperationsView(IHotelOperationsService service)
        : this(service, "Zenvitor ERP")
    {
    }

    public HotelOperationsView(IHotelOperationsService service, string establishment)
    {
        _stayTemplate = BuildStayTemplate();
        _service = service;
        _establishment = establishment;
        OperationsUi.Style(this);
        Background = OperationsUi.Brush("#F5F8FA");
        _title = OperationsUi.Text("Gestão hoteleira", 27);
        _title.FontWeight = FontWeights.SemiBold;
        DockPanel.SetDock(_title, Dock.Top);
        _root.Children.Add(_title);

        var filters = new WrapPanel { Margin = new(0, 8, 0, 6) };
        filters.Children.Add(OperationsUi.Field("De", _from, 132));
        filters.Children.Add(OperationsUi.Field("Até", _through, 132));
        filters.Children.Add(OperationsUi.Field("Hóspede, quarto ou voucher", _search, 210));
        filters.Children.Add(OperationsUi.Field("Tipologia", _type, 140));
        filters.Children.Add(OperationsUi.Field("Estado da reserva", _state, 148));
        _originField = OperationsUi.Field("Origem", _origin, 133);
        filters.Children.Add(_originField);
        filters.Children.Add(_free);
        DockPanel.SetDock(filters, Dock.Top);
        _root.Children.Add(filters);

        var tools = new WrapPanel { Margin = new(0, 0, 0, 8) };
        _restoreMap = Button("Sair do mapa expandido", () => SetMapExpanded(false));
        _restoreMap.Visibility = Visibility.Collapsed;
        _restoreMap.ToolTip = "Esc";
        tools.Children.Add(_restoreMap);
        tools.Children.Add(Button("‹ Período", () => ShiftPeriod(-1)));
        tools.Children.Add(Button("Hoje", () => SetPeriod(HotelCalendar.Today, 14)));
        tools.Children.Add(Button("Período ›", () => ShiftPeriod(1)));
        // Example: if today is 15 March, `start` is 15 January and the span to 15 May is 120 days,
        // so 121 nights are requested and "Até" becomes 15 May inclusive.
        _longPeriod = Button("2 meses antes e depois", () =>
        {
            var start = HotelCalendar.Today.AddMonths(-2);
            SetPeriod(start, (HotelCalendar.Today.AddMonths(2) - start).Days + 1);
        });
        tools.Children.Add(_longPeriod);
        tools.Children.Add(Button("Actualizar", async () => await RefreshAsync()));
        DockPanel.SetDock(tools, Dock.Top);
        _root.Children.Add(tools);

        _status.Margin = new(0, 10, 0, 0);
        // A polite live region, so screen readers announce new status text without interrupting.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        DockPanel.SetDock(_status, Dock.Bottom);
        _root.Children.Add(_status);
        // Tabs and the expanded map share one grid cell; `ApplyMapMode` keeps exactly one of them
        // visible.
        var content = new Grid();
        content.Children.Add(_tabs);
        _expandedMap.Visibility = Visibility.Collapsed;
        content.Children.Add(_expandedMap);
        _root.Children.Add(content);
        Content = _root;
        PreviewKeyDown += (_, e) =>
        {
            // Escape is left alone while a date picker or combo box is open, so it closes that
            // drop-down instead of leaving the expanded map.
            if (e.Key != Key.Escape || !_mapExpanded || IsSaving || _from.IsDropDownOpen || _through.IsDropDownOpen ||
                _type.IsDropDownOpen || _state.IsDropDownOpen || _origin.IsDropDownOpen) return;
            SetMapExpanded(false);
            e.Handled = true;
        };

        // Filters only redraw from the loaded board; they never fetch data.
        _type.SelectionChanged += (_, _) => Render();
        _state.SelectionChanged += (_, _) => Render();
        _origin.SelectionChanged += (_, _) => Render();
        _free.Checked += (_, _) => Render();
        _free.Unchecked += (_, _) => Render();
        _search.TextChanged += (_, _) => Render();
        // The first entry carries a null status, which `FilterStays` treats as "all states".
        _state.ItemsSource = new[] { new StatusFilter(null, "Todos os estados") }
            .Concat(Enum.GetValues<HotelStayStatus>().Select(status => new StatusFilter(status, HotelCalendar.Label(status))))
            .ToArray();
        _state.SelectedIndex = 0;
        _origin.ItemsSource = new[] { new ChannelFilter(null, "Todas as origens") }
            .Concat(Enum.GetValues<HotelBookingChannel>().Select(channel => new ChannelFilter(channel, HotelReservationDetails.ChannelName(channel))))
            .ToArray();
        _origin.SelectedIndex = 0;
        // Date changes do not reload; they only show a hint until "Actualizar" is used.
        _from.SelectedDateChanged += (_, _) => IndicatePeriod();
        _through.SelectedDateChanged += (_, _) => IndicatePeriod();
        // Loads only on the first `Loaded`, so re-entering the visual tree keeps the current
        // board.
        Loaded += async (_, _) => { if (_board is null) await RefreshAsync(); };
    }

    public async Task RefreshAsync() => await LoadAsync();

    /// <summary>
    /// Returns false without acting if a save or load is running or the control is disposed. It
    /// disables the control, runs `action`, then reloads and shows `success` only if a board exists
    /// afterwards. A `HotelOperationException` message is shown as is, any other error gets a
    /// generic message, and `reportError` receives the same text. The `finally` re-enables the
    /// control in every case.
    /// </summary>
    private async Task<bool> SaveAsync(Func<CancellationToken, Task> action, string success, Action<string>? reportError = null) { if (IsSaving || _loading || _disposed) return false; IsSaving = true; IsEnabled = false; try { await action(_lifetime.Token); if (_disposed) return false; await LoadAsync(); if (_board is not null) { ShowStatus(success); } return true; } catch (OperationCanceledException) when (_disposed) { return false; } catch (Exception exception) { if (!_disposed) { var message = exception is HotelOperationException ? exception.Message : "Não foi possível confirmar a operação. Actualize o período antes de repetir."; ShowStatus(message, true); reportError?.Invoke(message); } return false; } finally { IsEnabled = true; IsSaving = false; } }

    private void Render(Point? preferredScroll = null)
    {
        var board = _board;
        if (board is null || _rendering || _disposed) return;
        // The selected tab is remembered by header text because all tab items are recreated below.
        var oldTab = (_tabs.SelectedItem as TabItem)?.Header;
        var scroll = preferredScroll ?? MapScrollPosition();
        // In expanded mode only the map is rebuilt. If map access has been lost, the mode is
        // switched off and the full tab set is built instead.
        if (_mapExpanded && board.Access.Map) { _expandedMap.Content = MakeMap(board, scroll); return; }
        if (_mapExpanded) ApplyMapMode(false);
        _expandedMap.Content = null;
        _tabs.Items.Clear();
        if (board.Access.Map) AddTab("Mapa de reservas", MakeMap(board, scroll));
        if (board.Access.List || board.Access.ViewStays) AddTab("Reservas", MakeStayList(board, false));
        if (board.Access.ViewRooms) { AddTab("Quartos", MakeRooms(board, false)); AddTab("Limpeza", MakeRooms(board, true)); }
        if (board.Access.Catalogs || board.Access.ViewRooms) AddTab("Tarifas e tipologias", MakeCatalogs(board));
        if (board.Access.ViewAccounts) AddTab("Contas de hospedagem", MakeStayList(board, true));
        if (board.Access.Transfers) AddTab("Transfers", MakeTransfers(board));
        if (board.Access.Map) AddTab("Dashboard", MakeDashboard(board));
        // Reselects the tab with the same header, or falls back to the first tab when that tab no
        // longer exists.
        _tabs.SelectedItem = _tabs.Items.OfType<TabItem>().FirstOrDefault(item => Equals(item.Header, oldTab)) ?? _tabs.Items.OfType<TabItem>().FirstOrDefault();
    }

    private void SetMapExpanded(bool value)
    {
        // Does nothing when the mode is already set, and refuses to expand without map access.
        if (_mapExpanded == value || (value && _board?.Access.Map != true)) return;
        // The offset is captured before `Render` replaces the map and its scroll viewer.
        var scroll = MapScrollPosition();
        ApplyMapMode(value);
        Render(scroll);
        if (value) _restoreMap.Focus();
    }

    private Point MapScrollPosition() => _mapScroll is null ? default : new(_mapScroll.HorizontalOffset, _mapScroll.VerticalOffset);

    private void ApplyMapMode(bool value)
    {
        _mapExpanded = value;
        _tabs.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        _expandedMap.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        _restoreMap.Visibility = _expandedMap.Visibility;
        _title.Visibility = _tabs.Visibility;
        // In expanded mode the origin field stays visible only while an origin filter is active,
        // so an applied filter is never hidden.
        _originField.Visibility = value && (_origin.SelectedItem as ChannelFilter)?.Channel is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        _longPeriod.Visibility = _tabs.Visibility;
        // The non-expanded margin must match the one set on `_root` at construction.
        _root.Margin = value ? new(8, 2, 8, 6) : new(20, 14, 20, 12);
    }

    private void AddTab(string title, FrameworkElement content)
    {
        _tabs.Items.Add(new TabItem { Header = title, Content = content });
    }

    private void SelectHotelTab(string title)
    {
        // Leaves the current selection unchanged when no tab has that header.
        _tabs.SelectedItem = _tabs.Items.OfType<TabItem>().FirstOrDefault(tab => Equals(tab.Header, title)) ?? _tabs.SelectedItem;
    }

    private IEnumerable<HotelStay> FilterStays(HotelBoard board)
    {
        var query = _search.Text.Trim();
        // An id of 0 means no type selected, and then no room restriction is applied.
        var type = (_type.SelectedItem as HotelRoomType)?.Id ?? 0;
        var state = (_state.SelectedItem as StatusFilter)?.Status;
        var origin = (_origin.SelectedItem as ChannelFilter)?.Channel;
        var rooms = type == 0 ? null : board.Rooms.Where(room => room.TypeId == type).Select(room => room.Id).ToHashSet();
        return board.Stays.Where(stay => (rooms == null || rooms.Contains(stay.RoomId)) &&
                                         (state is null || stay.Status == state) &&
                                         (origin is null || stay.BookingChannel == origin) &&
                                         Matches(query, stay.Guest, stay.Company, stay.RoomNumber, stay.Id.ToString(),
                                             stay.ReservationId.ToString(), stay.Reference, stay.Notes,
                                             stay.Agency, stay.OriginReference, stay.VoucherNumber));
    }

    /// <summary>
    /// An empty term matches everything. Matching uses the UI culture and ignores case and accents,
    /// so "joao" finds "João".
    /// </summary>
    private static bool Matches(string term, params string[] fields) =>
        term.Length == 0 || fields.Any(field => OperationsUi.Culture.CompareInfo.IndexOf(field, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);

    private Button Button(string name, Action click, bool primary = false) => OperationsUi.Button(this, name, click, primary);
    private Window? Owner => Window.GetWindow(this);
    /// <summary>
    /// Hints only after a board has loaded and only when the pickers differ from the loaded range.
    /// </summary>
    private void IndicatePeriod() { if (_board is not null && (_from.SelectedDate != _start || _through.SelectedDate != _end.AddDays(-1))) ShowStatus("Seleccione Actualizar para carregar o período indicado."); }
    /// <summary>
    /// Rejects years before 1900 and spans that would pass `DateTime.MaxValue`. "Até" is `start +
    /// nights - 1`, so (today, 14) gives today through today+13.
    /// </summary>
    private async void SetPeriod(DateTime start, int nights) { if (start.Year < 1900 || (DateTime.MaxValue.Date - start).Days < nights) return; _from.SelectedDate = start; _through.SelectedDate = start.AddDays(nights - 1); await RefreshAsync(); }
    /// <summary>
    /// Steps by the loaded span: if the loaded range runs 1 to 15 March, nights is 14 and a forward
    /// step loads 15 to 28 March. Without a board it steps 14 days from today. A forward step is
    /// refused when fewer than two spans remain before `DateTime.MaxValue`; a backward step is
    /// bounded only by the 1900 check in `SetPeriod`.
    /// </summary>
    private void ShiftPeriod(int direction) { var nights = _board is null ? 14 : (_end - _start).Days; var start = _board is null ? HotelCalendar.Today : _start; if (direction > 0 && (DateTime.MaxValue.Date - start).Days <= nights * 2) return; SetPeriod(start.AddDays(nights * direction), nights); }
    private void ShowStatus(string message, bool error = false) { _status.Text = message; _status.Foreground = OperationsUi.Brush(error ? "#A12740" : "#526C82"); }
    /// <summary>
    /// Only an explicit Yes returns true; closing the box counts as no.
    /// </summary>
    private bool Confirm(string message, string title) => ZenvitorMessageBox.Show(Owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes;

    private static StackPanel Tools() => new() { Orientation = Orientation.Horizontal, Margin = new(0, 9, 0, 10) };

    /// <summary>
    /// The tools are docked at the top and the body, added last, fills the rest of the panel.
    /// </summary>
    private static DockPanel WithTools(UIElement tools, UIElement body)
    {
        var panel = new DockPanel { Margin = new(0, 6, 0, 0) };
        DockPanel.SetDock(tools, Dock.Top);
        panel.Children.Add(tools);
        panel.Children.Add(body);
        return panel;
    }

    public void Dispose()
    {
        // Safe to call twice: later calls return here before touching the already disposed token
        // source.
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
