/*
 * Builds the hotel view's transfers tab and its daily dashboard, and prints or exports a list of
 * stays. MakeTransfers and MakeDashboard each take a HotelBoard snapshot and return a new element
 * tree. Transfer edits go through OpenTransferAsync and SaveAsync, and are wired up only when the
 * board grants stay editing. The dashboard and the stay report both read the view's _start/_end
 * period, with _end exclusive. ExportStays writes semicolon-separated CSV, and SourceRow maps a
 * mouse click back to the grid row's item.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView : UserControl, IDisposable
{
    private FrameworkElement MakeTransfers(HotelBoard board)
    {
        var tools = Tools();
        var grid = ReadOnlyGrid();
        OperationsUi.Column(grid, "Fólio", nameof(HotelTransfer.StayId), number: true, width: 72);
        OperationsUi.Column(grid, "Quarto", nameof(HotelTransfer.Room), width: 86);
        OperationsUi.Column(grid, "Hóspede", nameof(HotelTransfer.Guest), width: 180);
        OperationsUi.Column(grid, "Data", nameof(HotelTransfer.Date), width: 108, format: "dd/MM/yyyy");
        OperationsUi.Column(grid, "Hora", nameof(HotelTransfer.Time), width: 72, format: "HH:mm");
        OperationsUi.Column(grid, "Origem", nameof(HotelTransfer.Origin), width: 140);
        OperationsUi.Column(grid, "Destino", nameof(HotelTransfer.Destination), width: 140);
        OperationsUi.Column(grid, "Pax", nameof(HotelTransfer.Passengers), number: true, width: 63);
        OperationsUi.Column(grid, "Bagagem", nameof(HotelTransfer.Bags), number: true, width: 86);
        OperationsUi.Column(grid, "kg", nameof(HotelTransfer.Weight), number: true, width: 66, format: "N2");
        OperationsUi.Column(grid, "Estado", nameof(HotelTransfer.State), width: 100);
        // Without EditStay the grid gets no buttons and no double-click handler, so transfers can
        // only be viewed.
        if (board.Access.EditStay)
        {
            tools.Children.Add(DesktopShortcuts.WithShortcut(Button("Novo transfer", async () => await OpenTransferAsync(null, null), primary: true), ShortcutAction.New));
            tools.Children.Add(DesktopShortcuts.WithShortcut(Button("Editar", async () =>
            {
                if (grid.SelectedItem is HotelTransfer transfer) await OpenTransferAsync(transfer, null);
            }), ShortcutAction.Edit));
            tools.Children.Add(Button("Concluir", async () =>
            {
                // Already completed transfers are skipped, so a second click saves nothing; the
                // updated copy is passed together with the unchanged original.
                if (grid.SelectedItem is HotelTransfer transfer && !transfer.Completed)
                    await SaveAsync(ct => _service.SaveTransferAsync(transfer with { Completed = true }, transfer, ct), "Transfer concluído.");
            }));
            // OriginalSource is often a text element inside a cell, so SourceRow walks up to the
            // row; clicks on headers or empty space give null and do nothing.
            grid.MouseDoubleClick += async (_, e) => { if (e.OriginalSource is DependencyObject source && SourceRow(source) is HotelTransfer transfer) await OpenTransferAsync(transfer, null); };
        }
        // The filter runs once, when the tab is built, so the rows reflect the search text at that
        // moment.
        var search = _search.Text.Trim();
        grid.ItemsSource = board.Transfers.Where(row => Matches(search, row.Guest, row.Room, row.Origin, row.Destination)).ToArray();
        return WithTools(tools, grid);
    }

    private FrameworkElement MakeDashboard(HotelBoard board)
    {
        var today = HotelCalendar.Today;
        var inHouse = board.TodayStays.Where(static stay => stay.Status == HotelStayStatus.CheckedIn).ToArray();
        // Rooms that can be reserved or can host count as live, and they form the base for
        // occupancy and availability.
        var liveRooms = board.Rooms.Where(static room => room.CanReserve || room.CanHost).Select(static room => room.Id).ToHashSet();
        var todayArrivals = board.TodayStays.Where(stay => stay.IsPending && stay.CheckIn == today).ToArray();
        var todayDepartures = inHouse.Where(stay => stay.CheckOut == today).ToArray();
        var blockedToday = board.TodayStays.Where(stay => stay.Status == HotelStayStatus.Blocked && stay.CheckIn <= today && stay.CheckOut > today)
            .Select(static stay => stay.RoomId).ToHashSet();
        var occupiedToday = inHouse.Select(static stay => stay.RoomId).ToHashSet();
        // A stay covers today when CheckIn <= today < CheckOut, so a room is free again on its
        // check-out day; in-house rooms are then added to this set.
        var unavailable = board.TodayStays.Where(stay => (stay.IsPending || stay.Status == HotelStayStatus.Blocked) && stay.CheckIn <= today && stay.CheckOut > today)
            .Select(static stay => stay.RoomId).ToHashSet();
        unavailable.UnionWith(occupiedToday);
        // Counts the nights a stay overlaps the [_start, _end) period. For example, with a period
        // of days 1–8 and a stay of days 5–12, the result is 8 − 5 = 3. Stays wholly outside the
        // period give a negative difference, which is clamped to 0.
        int NightsInPeriod(HotelStay stay) => Math.Max(0, ((stay.CheckOut < _end ? stay.CheckOut : _end) - (stay.CheckIn > _start ? stay.CheckIn : _start)).Days);
        var nightly = board.Stays.Where(static stay => stay.Status is not HotelStayStatus.Cancelled and not HotelStayStatus.Blocked)
            .Select(stay => (Stay: stay, Nights: NightsInPeriod(stay))).ToArray();
        var roomNightsSold = nightly.Sum(static item => item.Nights);
        var accommodationSales = nightly.Sum(static item => item.Stay.NightlyRate * item.Nights);
        // Each blocked night becomes a (room, day offset from _start) pair, and Distinct keeps
        // overlapping blocks on the same room from being counted twice.
        var blockedRoomNights = board.Stays.Where(static stay => stay.Status == HotelStayStatus.Blocked)
            .SelectMany(stay => Enumerable.Range(0, NightsInPeriod(stay)).Select(night => (stay.RoomId, Math.Max(0, (stay.CheckIn - _start).Days) + night)))
            .Distinct().Count();
        // For example, 10 live rooms over a 7-day period with 5 distinct blocked room-nights gives
        // 70 − 5 = 65.
        var availableRoomNights = liveRooms.Count * (_end - _start).Days - blockedRoomNights;
        Dictionary<int, string> roomTypes = board.Rooms.ToDictionary(static room => room.Id, static room => room.TypeName);
        var wrap = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        var summary = new SummaryContext { view = this, wrap = wrap };
        // Only occupied rooms that are live count here; 4 of 10 shows as 40.0%, and with no live
        // rooms the card shows a dash instead of dividing by zero.
        summary.Card("Ocupação hoje", liveRooms.Count == 0 ? "—" : ((decimal)occupiedToday.Count(liveRooms.Contains) / liveRooms.Count).ToString("P1", OperationsUi.Culture));
        summary.Card("Disponíveis hoje", liveRooms.Count(id => !unavailable.Contains(id)).ToString());
        summary.Card("Bloqueados hoje", blockedToday.Count.ToString());
        summary.Card("Hóspedes em casa", inHouse.Sum(static stay => stay.Adults + stay.Children).ToString());
        summary.Card("Chegadas e saídas previstas", $"{todayArrivals.Length} / {todayDepartures.Length}");
        summary.Card("Alojamento previsto · sem impostos", accommodationSales.ToString("N2", OperationsUi.Culture));
        // ADR is sales divided by room-nights sold, for example 1200 / 12 = 100.00. RevPAR below
        // divides the same sales by available room-nights, for example 1200 / 65 = 18.46.
        summary.Card("Diária média (ADR)", roomNightsSold == 0 ? "—" : (accommodationSales / roomNightsSold).ToString("N2", OperationsUi.Culture));
        summary.Card("Receita por quarto disponível (RevPAR)", availableRoomNights == 0 ? "—" : (accommodationSales / availableRoomNights).ToString("N2", OperationsUi.Culture));

        var panel = new StackPanel();
        panel.Children.Add(wrap);
        panel.Children.Add(OperationsUi.Text($"Operação de {today:dd/MM/yyyy}", 18));
        panel.Children.Add(OperationsUi.Text($"{inHouse.Count(stay => stay.CheckOut < today)} check-outs em atraso  ·  { board.Rooms.Count(static room => room.NeedsCleaning) } quartos por limpar", 14));
        var columns = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var operations = summary.operations = new StackPanel { MinWidth = 325, Margin = new Thickness(0, 0, 28, 0) };
        summary.Section("Check-ins seguintes", todayArrivals);
        summary.Section("Check-outs seguintes", todayDepartures);
        columns.Children.Add(operations);
        var map = new StackPanel();
        map.Children.Add(OperationsUi.Text("Alojamento por tipologia no período", 18));
        // Stays whose room is not in the room list are grouped under an empty type name, and the
        // groups are sorted by that name.
        foreach (var type in nightly.GroupBy(item => roomTypes.GetValueOrDefault(item.Stay.RoomId, "")).OrderBy(static group => group.Key))
            map.Children.Add(OperationsUi.Text($"{type.Key} · {type.Sum(static item => item.Nights)} noites · {type.Sum(static item => item.Stay.NightlyRate * item.Nights).ToString("N2", OperationsUi.Culture)}", 14));
        columns.Children.Add(map);
        panel.Children.Add(columns);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void PrintStays(HotelStay[] stays)
    {
        // The `!= true` check also returns when _board is null, as well as when the view is
        // disposed, still loading or lacks print access.
        if (_disposed || _loading || _board?.Access.Print != true) return;
        var from = _start;
        // _end is exclusive, so the report's last date is the day before it.
        var through = _end.AddDays(-1);
        ReportPrinting.Preview(Owner, PrintStore, "Lista de reservas", report => AddStaysReport(report, stays, from, through));
    }

    private static void AddStaysReport(System.Windows.Documents.FlowDocument report, HotelStay[] stays, DateTime from, DateTime through)
    {
        report.Blocks.Add(ReportPrinting.Paragraph($"{from:dd/MM/yyyy} – {through:dd/MM/yyyy} · {stays.Length:N0} reservas"));
        // Stays with an empty company name are grouped under one heading. Headings are sorted, and
        // stays keep their input order within each group.
        foreach (var company in stays.GroupBy(static stay => stay.Company.Length == 0 ? "Sem empresa" : stay.Company).OrderBy(static group => group.Key))
        {
            report.Blocks.Add(ReportPrinting.Paragraph(company.Key, true));
            foreach (var stay in company) report.Blocks.Add(ReportPrinting.Paragraph(
                $"#{stay.Id}  {stay.RoomNumber}  {stay.CheckIn:dd/MM/yyyy} – {stay.CheckOut:dd/MM/yyyy}  {stay.StatusName}  {stay.Guest}"));
        }
    }

    private void ExportStays(HotelStay[] stays)
    {
        string Quote(string value)
        {
            // A value whose first non-space character is =, +, - or @ gets an apostrophe prefix,
            // so spreadsheets read it as text rather than a formula. Embedded quotes are then
            // doubled and the whole value is wrapped in quotes; for example, =A1 becomes "'=A1".
            if (value.TrimStart().FirstOrDefault() is '=' or '+' or '-' or '@') value = "'" + value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = $"Reservas-{_start:yyyy-MM-dd}.csv" };
        if (dialog.ShowDialog(Owner) != true) return;
        try
        {
            // Any existing file is overwritten, and the byte-order mark lets the accented headings
            // be read as UTF-8.
            using var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true));
            writer.WriteLine("Fólio;Reserva;Quarto;Check-in;Check-out;Noites;Estado;Hóspede;Empresa;Origem;Agência;Referência da origem;Voucher;Tarifa;Diária;Alojamento");
            // Ids, dates and night counts are written unquoted. The amounts use
            // OperationsUi.Culture, so the column order must stay in step with the header line
            // above.
            foreach (var stay in stays) writer.WriteLine(string.Join(';', stay.Id, stay.ReservationId, Quote(stay.RoomNumber), $"{stay.CheckIn:dd/MM/yyyy}", $"{stay.CheckOut:dd/MM/yyyy}", stay.Nights, Quote(stay.StatusName), Quote(stay.Guest), Quote(stay.Company), Quote(stay.Origin), Quote(stay.Agency), Quote(stay.OriginReference), Quote(stay.VoucherNumber), Quote(stay.Tariff), stay.NightlyRate.ToString("N2", OperationsUi.Culture), stay.Accommodation.ToString("N2", OperationsUi.Culture)));
            ShowStatus($"{stays.Length} reservas exportadas.", false);
        }
        catch (IOException) { ShowStatus("Não foi possível guardar o ficheiro CSV.", true); }
        catch (UnauthorizedAccessException) { ShowStatus("Sem acesso à pasta escolhida.", true); }
    }

    /// <summary>
    /// Single selection means SelectedItem is exactly the one row that Editar and Concluir act on.
    /// </summary>
    private DataGrid ReadOnlyGrid()
    {
        var grid = OperationsUi.Grid(this);
        grid.IsReadOnly = true;
        grid.SelectionMode = DataGridSelectionMode.Single;
        return grid;
    }

    /// <summary>
    /// Content elements such as text runs are not Visuals, so they are climbed through their
    /// logical Parent and visuals through VisualTreeHelper. Any other node ends the walk with null.
    /// </summary>
    private static object? SourceRow(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is DataGridRow row) return row.Item;
            source = source is FrameworkContentElement content ? content.Parent : source is Visual visual ? System.Windows.Media.VisualTreeHelper.GetParent(visual) : null;
        }
        return null;
    }

    /// <summary>
    /// The caption becomes the menu item's header, and each click runs the given action with no
    /// arguments.
    /// </summary>
    private static void AddAction(ContextMenu menu, string caption, Action action)
    {
        var item = new MenuItem { Header = caption };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }
}
