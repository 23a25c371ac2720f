/*
 * Small context objects hold the state and event handlers for the hotel operations view: the
 * catalog tab, row double-clicks, the daily summary, the room map and each room's timeline track.
 * Each context keeps references to the view, panels, scroll viewers or board in public fields,
 * which must be assigned before its handlers run. Its methods pass user actions back to the view's
 * edit, tab-selection and SaveAsync methods. Summary checks compare stays with `today`, while map
 * and track handlers turn pointer positions into days through DayAt and into moves through DragAt.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

sealed partial class HotelOperationsView : UserControl, IDisposable
{
    sealed partial class CatalogTab
    {
        /// <summary>
        /// Does nothing when no price row is selected, and likewise for room states below.
        /// </summary>
        internal async void EditSelectedPrice()
        {
            if (prices.SelectedItem is HotelPrice price) await view.EditPrice(price);
        }

        internal async void AddRoomState() => await view.EditRoomState(null);

        internal async void EditSelectedRoomState()
        {
            if (states.SelectedItem is HotelRoomState state) await view.EditRoomState(state);
        }
    }

    sealed class RowClick
    {
        public Action edit = null!;

        internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Runs `edit` only when SourceRow finds a row for the click's original source.
            if (e.OriginalSource is DependencyObject source && SourceRow(source) is not null) edit();
        }
    }

    sealed class SummaryContext
    {
        public DateTime today;
        public HotelOperationsView view = null!;
        public HashSet<int> liveRooms = null!;
        public HashSet<int> unavailable = null!;
        public Dictionary<int, string> roomTypes = null!;
        public WrapPanel wrap = null!;
        public StackPanel operations = null!;

        /// <summary>
        /// Arrivals must still be pending, but departures match on the check-out date alone,
        /// whatever the status.
        /// </summary>
        internal bool IsArrival(HotelStay stay) => stay.IsPending && stay.CheckIn == today;

        internal bool IsDeparture(HotelStay stay) => stay.CheckOut == today;

        /// <summary>
        /// Stays are half-open: a stay from the 3rd to the 5th counts on the 3rd and 4th but not on
        /// the 5th. IsOccupied differs only in accepting any status except Cancelled.
        /// </summary>
        internal bool IsInside(HotelStay stay) => stay.Status == HotelStayStatus.CheckedIn && stay.CheckIn <= today && today < stay.CheckOut;

        internal bool IsOccupied(HotelStay stay) => stay.Status != HotelStayStatus.Cancelled && stay.CheckIn <= today && today < stay.CheckOut;

        /// <summary>
        /// Nights are clipped to the view's _start.._end range: a stay from the 1st to the 10th,
        /// shown for the 5th to the 8th, yields 3 nights.
        /// </summary>
        internal (HotelStay Stay, int Nights) ToRow(HotelStay stay) => (stay, ((stay.CheckOut < view._end ? stay.CheckOut : view._end) - (stay.CheckIn > view._start ? stay.CheckIn : view._start)).Days);

        internal bool IsLive(HotelStay stay) => stay.Status == HotelStayStatus.CheckedIn && liveRooms.Contains(stay.RoomId);

        /// <summary>
        /// Yields day indices relative to _start, clipped to the shown range. With _start on the
        /// 1st, _end on the 8th and a stay from the 3rd to the 12th, first is 2 and the count is
        /// min(7, 11) - 2 = 5, giving days 2 to 6. If the stay ends before the range starts, the
        /// count is negative and Enumerable.Range throws, so callers must pass stays that overlap
        /// the range.
        /// </summary>
        internal IEnumerable<(int RoomId, int Day)> OccupiedDays(HotelStay stay)
        {
            var first = Math.Max(0, (stay.CheckIn - view._start).Days);
            return Enumerable.Range(first, Math.Min((view._end - view._start).Days, (stay.CheckOut - view._start).Days) - first).Select(day => (stay.RoomId, day));
        }

        internal bool IsAvailable(int id) => !unavailable.Contains(id);

        internal bool IsOverdue(HotelStay stay) => stay.CheckOut < today;

        /// <summary>
        /// Uses a fixed label when the room has no entry in roomTypes.
        /// </summary>
        internal string RoomType((HotelStay Stay, int Nights) item) => roomTypes.GetValueOrDefault(item.Stay.RoomId, "Sem tipologia");

        internal void Card(string label, string value)
        {
            // Cards are a fixed 225 wide, with right and bottom margins that space them inside the
            // wrap panel.
            var card = OperationsUi.Card(new StackPanel { Children = { OperationsUi.Text(label, 12), OperationsUi.Text(value, 22) } });
            card.Width = 225;
            card.Margin = new Thickness(0, 0, 10, 10);
            wrap.Children.Add(card);
        }

        internal void Section(string title, HotelStay[] rows)
        {
            operations.Children.Add(OperationsUi.Text(title, 17));
            // Shows a placeholder under the title for an empty section. Otherwise each row becomes
            // a button, ordered by room number, that opens the stay for editing.
            if (rows.Length == 0) operations.Children.Add(OperationsUi.Text("Sem registos", 13));
            foreach (var row in rows.OrderBy(row => row.RoomNumber)) operations.Children.Add(view.Button($"{row.RoomNumber} · {row.Caption} · #{row.Id}", async () => await view.EditStay(row)));
        }
    }

    sealed class MapContext
    {
        public HotelOperationsView view = null!;
        public ScrollViewer dates = null!;
        public ScrollViewer labelScroll = null!;
        public ScrollViewer timeline = null!;
        /// <summary>
        /// Saved timeline offset that RestoreScroll reapplies.
        /// </summary>
        public Point scroll;
        public HotelBoard board = null!;

        internal async void NewStay() => await view.EditStay(null, null, null, false);

        internal async void NewStayVariant() => await view.EditStay(null, null, null, true);

        internal async void NewRoom() => await view.EditRoom(null);

        internal void OpenRates() => view.SelectHotelTab("Tarifas e tipologias");

        internal void OpenAccounts() => view.SelectHotelTab("Contas de hospedagem");

        internal void ExpandMap() => view.SetMapExpanded(true);

        internal void OnMapWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolls the outer map by the wheel delta and marks the event handled, so the
            // timeline does not scroll as well.
            if (view._mapScroll is null) return;
            view._mapScroll.ScrollToVerticalOffset(view._mapScroll.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        internal void OnTimelineScrolled(object sender, ScrollChangedEventArgs e)
        {
            // Keeps the date header and the label column in step with the timeline. The bottom
            // margin matches the scrollbar height while the timeline's horizontal scrollbar is
            // visible, so the room labels stay level with their tracks.
            dates.ScrollToHorizontalOffset(e.HorizontalOffset);
            labelScroll.Margin = new Thickness(0, 0, 0, timeline.ComputedHorizontalScrollBarVisibility == Visibility.Visible ? SystemParameters.HorizontalScrollBarHeight : 0);
            labelScroll.ScrollToVerticalOffset(e.VerticalOffset);
        }

        internal void RestoreScroll(object sender, RoutedEventArgs e)
        {
            timeline.ScrollToHorizontalOffset(scroll.X);
            timeline.ScrollToVerticalOffset(scroll.Y);
        }
    }

    sealed class TrackContext
    {
        public HotelRoom room = null!;
        public Canvas track = null!;
        public HotelStay[] allStays = null!;
        public MapContext map = null!;

        internal void OnRightClick(object sender, MouseButtonEventArgs e)
        {
            // Clicks on a stay bar are skipped, so only empty track space gets the day menu for
            // the clicked day.
            if (e.Source is not DependencyObject source || FindStayBar(source, track)) return;
            track.ContextMenu = map.view.DayMenu(map.board, room, map.view.DayAt(e.GetPosition(track).X));
        }

        internal async void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Needs an actual double click, permission to add stays, a room that can be reserved,
            // the pointer over the track and no save in progress.
            if (e.ClickCount != 2 || !map.board.Access.AddStay || !room.CanReserve || !track.IsMouseOver || map.view.IsSaving) return;
            await map.view.EditStay(null, room, map.view.DayAt(e.GetPosition(track).X));
        }

        internal void OnDragOver(object sender, DragEventArgs e)
        {
            // A null result from DragAt means the position is not a valid target.
            e.Effects = map.view.DragAt(map.board, room, allStays, track, e) is null ? DragDropEffects.None : DragDropEffects.Move;
            e.Handled = true;
        }

        internal async void OnDrop(object sender, DragEventArgs e)
        {
            var dropped = map.view.DragAt(map.board, room, allStays, track, e);
            e.Handled = true;
            if (dropped is not { } change) return;
            // A second stay in the result means a swap, and a swap needs confirmation.
            if (change.Item2 is { } other && !map.view.Confirm($"Trocar as posições dos fólios #{change.Item1.Original.Id} e #{other.Original.Id}, conservando as noites de cada reserva?", "Trocar reservas")) return;
            // Moving a checked-in guest to another room also needs confirmation.
            if (change.Item1.Original.Status == HotelStayStatus.CheckedIn && change.Item1.RoomId != change.Item1.Original.RoomId && !map.view.Confirm("Mudar o hóspede para " + room.Number + " a partir de hoje?", "Mudar quarto em check-in")) return;
            await map.view.SaveAsync(ct => map.view._service.MoveAsync(change.Item1, change.Item2, ct), change.Item2 is null ? "Reserva actualizada." : "Reservas trocadas.");
        }
    }

    sealed class StayStart
    {
        public HotelStay stay = null!;

        /// <summary>
        /// A range ending on the check-in day counts as before the stay.
        /// </summary>
        internal bool EndsBefore(DateTime end) => end <= stay.CheckIn;
    }
}
