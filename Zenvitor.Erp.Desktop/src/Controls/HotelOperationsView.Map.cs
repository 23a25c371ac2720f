/*
 * Builds the hotel occupancy map: a grid with a fixed header row, a room-label column and a
 * scrolling timeline where each room gets a track and each non-cancelled stay a bar across its
 * nights within the _start to _end window. MakeMap assembles the toolbar, legend and grid, packs
 * each room's stays into lanes, and wires track handlers for the day menu, double-click booking
 * and drag-and-drop. StayBar builds each bar and starts a drag once the pointer passes the system
 * threshold, and BuildStayTemplate supplies the bar's look. The timeline viewer, kept in
 * _mapScroll, drives the header and label scrolling, and the offset passed in is restored when it
 * loads.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView : UserControl, IDisposable
{
    private FrameworkElement MakeMap(HotelBoard board, Point scroll)
    {
        // Number of day columns, with _end excluded: a window from the 10th to the 24th gives 14
        // columns, and every strip and track is days * DayWidth wide.
        var days = (int)(_end - _start).TotalDays;
        var toolbar = new WrapPanel { Margin = new Thickness(0, 9, 0, 10) };
        // Each action button appears only when board.Access grants it. "Expandir mapa" needs no
        // permission.
        if (board.Access.AddStay) toolbar.Children.Add(DesktopShortcuts.WithShortcut(Button("Nova reserva", async () => await EditStay(), true), ShortcutAction.New));
        if (board.Access.Block) toolbar.Children.Add(Button("Bloquear quarto", async () => await EditStay(block: true)));
        if (board.Access.AddRoom) toolbar.Children.Add(Button("Criar quarto", async () => await EditRoom(null)));
        if (board.Access.Catalogs || board.Access.ViewRooms) toolbar.Children.Add(Button("Tarifas", () => SelectHotelTab("Tarifas e tipologias")));
        if (board.Access.ViewAccounts) toolbar.Children.Add(Button("Contas", () => SelectHotelTab("Contas de hospedagem")));
        toolbar.Children.Add(Button("Expandir mapa", () => SetMapExpanded(true)));
        // The hint changes with the Move permission, because resizing by the right edge only works
        // when dragging is allowed.
        toolbar.Children.Add(OperationsUi.Text(board.Access.Move ? "Arraste para mover. Use a margem direita do bloco para ajustar a saída." : "Cada bloco vai da entrada até à véspera da saída.", 12));

        var legend = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Cancelled is left out of the legend because cancelled stays are never drawn as bars.
        foreach (var status in Enum.GetValues<HotelStayStatus>().Where(value => value != HotelStayStatus.Cancelled))
            legend.Children.Add(new Border { Background = StayColor(status), CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 3, 8, 3), Child = OperationsUi.Text(HotelCalendar.Label(status), 12, Brushes.White) });

        var panel = new DockPanel();
        DockPanel.SetDock(legend, Dock.Top);
        panel.Children.Add(legend);

        if (board.Rooms.Count == 0)
        {
            panel.Children.Add(OperationsUi.Text("Ainda não há quartos registados.", 16));
            // An expanded map is returned without the toolbar. The same rule applies at the normal
            // return at the end.
            return _mapExpanded ? panel : WithTools(toolbar, panel);
        }

        // A 2x2 layout: the top-left title cell, the date header (row 0, column 1), the room
        // labels (row 1, column 0) and the timeline (row 1, column 1).
        var canvas = new Grid { Background = Brushes.White };
        canvas.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
        canvas.RowDefinitions.Add(new RowDefinition());
        canvas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        canvas.ColumnDefinitions.Add(new ColumnDefinition());
        canvas.Children.Add(new Border { Background = OperationsUi.Brush("#173343"), Padding = new Thickness(12, 0, 0, 0), Child = OperationsUi.Text("Quarto · Tipologia · Limpeza", 13, Brushes.White) });

        var dateStrip = new StackPanel { Orientation = Orientation.Horizontal, Width = days * DayWidth };
        for (var day = _start; day < _end; day = day.AddDays(1)) dateStrip.Children.Add(new Border { Width = DayWidth, Padding = new Thickness(5, 2, 0, 0), Background = OperationsUi.Brush(day == HotelCalendar.Today ? "#08766B" : "#173343"), BorderBrush = OperationsUi.Brush("#466071"), BorderThickness = new Thickness(0, 0, 1, 0), Child = OperationsUi.Text(day.ToString("ddd\ndd/MM", OperationsUi.Culture), 12, Brushes.White) });
        // The right margin equals the vertical scroll bar width, because the timeline always shows
        // that bar and the day columns would otherwise drift out of line with the bars.
        var dates = new ScrollViewer { Content = dateStrip, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false, Margin = new Thickness(0, 0, SystemParameters.VerticalScrollBarWidth, 0) };
        Grid.SetColumn(dates, 1);
        canvas.Children.Add(dates);

        var labels = new StackPanel();
        var labelScroll = new ScrollViewer { Content = labels, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        // The labels have no visible scroll bar, so the wheel over them scrolls the timeline
        // instead. The labels then follow through ScrollChanged. A positive Delta (wheel up)
        // lowers the offset.
        labelScroll.PreviewMouseWheel += (_, e) => { if (_mapScroll is null) return; _mapScroll.ScrollToVerticalOffset(_mapScroll.VerticalOffset - e.Delta); e.Handled = true; };
        Grid.SetRow(labelScroll, 1);
        canvas.Children.Add(labelScroll);

        var timelineStrip = new StackPanel { Width = days * DayWidth };
        // _mapScroll is set here, so the label wheel handler only acts once this viewer exists.
        var timeline = _mapScroll = new ScrollViewer { Content = timelineStrip, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Visible };
        // Keeps the header horizontally and the labels vertically in step with the timeline. The
        // labels get a bottom margin matching the horizontal bar when it shows, so the last row
        // stays aligned.
        timeline.ScrollChanged += (_, e) => { dates.ScrollToHorizontalOffset(e.HorizontalOffset); labelScroll.Margin = new Thickness(0, 0, 0, timeline.ComputedHorizontalScrollBarVisibility == Visibility.Visible ? SystemParameters.HorizontalScrollBarHeight : 0); labelScroll.ScrollToVerticalOffset(e.VerticalOffset); };
        // The offset from the previous render is reapplied once the new viewer has loaded, so a
        // rebuild keeps the user's position.
        timeline.Loaded += (_, _) => { timeline.ScrollToHorizontalOffset(scroll.X); timeline.ScrollToVerticalOffset(scroll.Y); };
        Grid.SetRow(timeline, 1);
        Grid.SetColumn(timeline, 1);
        canvas.Children.Add(timeline);
        panel.Children.Add(canvas);

        // byRoom holds only the stays that pass the filters and is what gets drawn. allByRoom
        // ignores the filters, so stays hidden by a filter still count for the free-room filter
        // and for drop checks. Cancelled stays are left out of both.
        var byRoom = FilterStays(board).Where(stay => stay.Status != HotelStayStatus.Cancelled).ToLookup(stay => stay.RoomId);
        var allByRoom = board.Stays.Where(stay => stay.Status != HotelStayStatus.Cancelled).ToLookup(stay => stay.RoomId);
        var types = board.RoomTypes.ToDictionary(type => type.Id);
        // 0 means no type is selected, so no type filter applies.
        var typeId = (_type.SelectedItem as HotelRoomType)?.Id ?? 0;
        var term = _search.Text.Trim();
        foreach (var room in board.Rooms)
        {
            if (typeId != 0 && room.TypeId != typeId) continue;
            var allStays = allByRoom[room.Id].ToArray();
            // The free-room filter uses the unfiltered stays. A room whose only stays are hidden
            // by other filters still counts as occupied.
            if (_free.IsChecked == true && (allStays.Length != 0 || !room.CanReserve)) continue;
            var stays = byRoom[room.Id].OrderBy(stay => stay.CheckIn).ThenBy(stay => stay.Id).ToArray();
            // A room with no visible stays is kept only when the search term matches its number,
            // group or type name.
            if (stays.Length == 0 && !Matches(term, new[] { room.Number, room.GroupName, room.TypeName })) continue;
            var ends = new List<DateTime>();
            var lanes = new List<(HotelStay Stay, int Lane)>();
            foreach (var stay in stays)
            {
                // Greedy lane packing: each stay takes the first lane whose last checkout is on or
                // before its check-in. For stays A 1–3, B 2–4 and C 3–5, A takes lane 0, B opens
                // lane 1 and C reuses lane 0.
                var lane = ends.FindIndex(end => end <= stay.CheckIn);
                if (lane < 0) { lane = ends.Count; ends.Add(stay.CheckOut); }
                else ends[lane] = stay.CheckOut;
                lanes.Add((stay, lane));
            }
            // Height grows with the number of lanes. A room with no stays still gets one lane.
            var height = Math.Max(1, ends.Count) * LaneHeight + 6;
            var roomLabel = RoomLabel(room, types.GetValueOrDefault(room.TypeId), height);
            labels.Children.Add(roomLabel);
            // The transparent background makes empty areas of the track hit-testable, so clicks,
            // right-clicks and drops register between bars.
            var track = new Canvas { Height = height, Background = Brushes.Transparent, AllowDrop = true };
            track.Children.Add(new TrackLines(_start, days) { Width = days * DayWidth, Height = height, IsHitTestVisible = false });
            track.PreviewMouseRightButtonDown += (_, e) =>
            {
                // A right press on a stay bar is left to the bar's own menu. Otherwise the track
                // menu is rebuilt for the day under the pointer.
                if (e.Source is not DependencyObject source || FindStayBar(source, track)) return;
                track.ContextMenu = DayMenu(board, room, DayAt(e.GetPosition(track).X));
            };
            track.MouseLeftButtonDown += async (_, e) =>
            {
                if (e.ClickCount == 2 && board.Access.AddStay && room.CanReserve && track.IsMouseOver && !IsSaving)
                    await EditStay(null, room, DayAt(e.GetPosition(track).X));
            };
            // DragAt is given every non-cancelled stay of the room, including filtered-out ones,
            // so hidden stays still block an invalid drop.
            track.DragOver += (_, e) => { e.Effects = DragAt(board, room, allStays, track, e) is null ? DragDropEffects.None : DragDropEffects.Move; e.Handled = true; };
            track.Drop += async (_, e) =>
            {
                // The change is computed again at drop time rather than reused from DragOver. It
                // yields the moved copy of the stay and, for a swap, the stay it trades places
                // with.
                var change = DragAt(board, room, allStays, track, e);
                e.Handled = true;
                if (change is null) return;
                var (stay, target) = change.Value;
                // A swap needs confirmation, and so does moving a checked-in guest to another
                // room. Cancelling either dialog leaves the data unchanged.
                if (target is not null && !Confirm($"Trocar as posições dos fólios #{stay.Original.Id} e #{target.Original.Id}, conservando as noites de cada reserva?", "Trocar reservas")) return;
                if (stay.Original.Status == HotelStayStatus.CheckedIn && stay.RoomId != stay.Original.RoomId && !Confirm($"Mudar o hóspede para {room.Number} a partir de hoje?", "Mudar quarto em check-in")) return;
                await SaveAsync(ct => _service.MoveAsync(stay, target, ct), target is null ? "Reserva actualizada." : "Reservas trocadas.");
            };
            foreach (var (stay, lane) in lanes) track.Children.Add(StayBar(board, room, stay, lane, track));
            timelineStrip.Children.Add(track);
        }
        // If every room was filtered out, the grid is replaced by a message.
        if (labels.Children.Count == 0)
        {
            panel.Children.Remove(canvas);
            panel.Children.Add(OperationsUi.Text("Nenhum quarto corresponde aos filtros.", 15));
        }
        return _mapExpanded ? panel : WithTools(toolbar, panel);
    }

    private Border RoomLabel(HotelRoom room, HotelRoomType? type, double height)
    {
        var row = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var number = OperationsUi.Text(room.Number + (room.TypeName.Length == 0 ? "" : " · " + room.TypeName), 13);
        number.FontWeight = FontWeights.SemiBold;
        number.TextTrimming = TextTrimming.CharacterEllipsis;
        number.TextWrapping = TextWrapping.NoWrap;
        row.Children.Add(number);
        row.Children.Add(new TextBlock { Text = $"{room.GroupName}  {room.Cleaning}".Trim(), TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11, Foreground = OperationsUi.Brush(room.NeedsCleaning ? "#915609" : "#4B6572") });
        var rgb = type?.Color ?? 0;
        // The stored colour is read with red in the low byte, then green, then blue. A value of 0
        // is treated as unset and gets the default slate accent.
        var accent = new SolidColorBrush(rgb == 0 ? Color.FromRgb(0x52, 0x6C, 0x82) : Color.FromRgb((byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16)));
        var label = new Border { Height = height, Background = OperationsUi.Brush("#F1F5F8"), BorderBrush = accent, BorderThickness = new Thickness(4, 0, 0, 1), Padding = new Thickness(9, 0, 6, 0), Child = row };
        label.ToolTip = $"{room.Display} · {room.StateName} · {room.Cleaning}";
        return label;
    }

    private Button StayBar(HotelBoard board, HotelRoom room, HotelStay stay, int lane, Canvas track)
    {
        // Day offsets are clamped to the window. With a window from the 10th to the 24th, a stay
        // from the 8th to the 12th gives start 0 and end 2, so the bar covers two columns.
        var start = Math.Max(0, (stay.CheckIn - _start).Days);
        var end = Math.Min((int)(_end - _start).TotalDays, (stay.CheckOut - _start).Days);
        // The "‹ " prefix marks a stay that began before the visible window.
        var text = (stay.CheckIn < _start ? "‹ " : "") + (stay.Locked ? "🔒 " : "") + (string.IsNullOrWhiteSpace(stay.Caption) ? $"Fólio #{stay.Id}" : stay.Caption);
        var tip = $"{text}\n{room.Number} · {HotelCalendar.Label(stay.Status)}\n{stay.CheckIn:dd/MM/yyyy} – {stay.CheckOut:dd/MM/yyyy} · {stay.Nights} noite(s)";
        // Width minus 3, combined with the left offset plus 1, leaves a small gap between bars
        // that meet on the same day.
        var bar = new Button { Tag = stay, Height = 29, Width = (end - start) * DayWidth - 3, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(7, 0, 7, 0), Background = StayColor(stay.Status), Foreground = Brushes.White, ToolTip = tip, Content = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis }, Template = _stayTemplate };
        // Screen readers get the tooltip text on one line.
        AutomationProperties.SetName(bar, tip.Replace('\n', ' '));
        Canvas.SetLeft(bar, start * DayWidth + 1);
        Canvas.SetTop(bar, lane * LaneHeight + 5);
        bar.ContextMenu = StayMenu(board, stay);
        bar.Click += async (_, _) => await EditStay(stay);
        Point? press = null;
        var resizing = false;
        // && binds before ||, so a bar is draggable when the stay can move, or when it is checked
        // in and neither locked nor billed, provided the Move permission is granted.
        var canDrag = board.Access.Move && (stay.CanMove || stay.Status == HotelStayStatus.CheckedIn && !stay.Locked && !stay.Billed);
        // Pressing within 9 pixels of the right edge starts a resize. This only happens when the
        // real checkout falls inside the window, because a clipped bar's edge is not the checkout.
        bar.PreviewMouseLeftButtonDown += (_, e) => { if (!canDrag) return; press = e.GetPosition(track); resizing = stay.CheckOut <= _end && e.GetPosition(bar).X >= bar.Width - 9; };
        // Clearing the press on release means a plain click opens the editor without later
        // starting a drag.
        bar.PreviewMouseLeftButtonUp += (_, _) => press = null;
        bar.PreviewMouseMove += (_, e) =>
        {
            if (!canDrag || IsSaving || _loading) return;
            var now = e.GetPosition(track);
            bar.Cursor = stay.CheckOut <= _end && e.GetPosition(bar).X >= bar.Width - 9 ? Cursors.SizeWE : Cursors.SizeAll;
            // A drag starts only while the button is still held and the pointer has moved past the
            // system drag distance on either axis.
            if (press is not { } origin || e.LeftButton != MouseButtonState.Pressed || (Math.Abs(now.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(now.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance)) return;
            press = null;
            // The press point is cleared and the capture Button takes on press is released before
            // DoDragDrop, so the drag starts once and other controls can receive it.
            bar.ReleaseMouseCapture();
            // Records which night of the stay was grabbed: with a check-in on the 10th and a press
            // on the 12th column, the offset is 2.
            var mouseOffset = (DayAt(origin.X) - stay.CheckIn).Days;
            DragDrop.DoDragDrop(bar, new DataObject(DragFormat, new MapDrag(this, stay, mouseOffset, resizing)), DragDropEffects.Move);
            e.Handled = true;
        };
        return bar;
    }

    /// <summary>
    /// A plain rounded Border that takes Background and Padding from the bar, so each status colour
    /// shows. A 2-pixel black border appears only while the bar has keyboard focus.
    /// </summary>
    private static ControlTemplate BuildStayTemplate()
    {
        var surface = new FrameworkElementFactory(typeof(Border), "StaySurface");
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentSourceProperty, "Content");
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        surface.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
        var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Black, "StaySurface"));
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "StaySurface"));
        template.Triggers.Add(focus);
        return template;
    }
}
