/*
 * Provides two pieces of the hotel operations screen: a dialog that edits or creates a transfer
 * and saves it, and a reload of the board for the chosen date range that rebuilds the room-type
 * filter and redraws the view. The transfer dialog copies the record into a form, builds a
 * validated copy when the user confirms, and passes both the copy and the original to the service.
 * HotelStayDurationEditor keeps a nights box in step with an arrival and a departure date picker.
 * When the box is editable, typing or stepping a night count moves the departure date, and a
 * shared flag stops the two directions from feeding back into each other.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Zenvitor.Erp.Application.Operations;
using Microsoft.Win32;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView : UserControl, IDisposable
{
    /// <summary>
    /// Edits an existing transfer, or creates one that may already be tied to a stay, and returns
    /// without saving when editing is denied or the form is dismissed.
    /// </summary>
    private async Task OpenTransferAsync(HotelTransfer? original, HotelStay? forStay)
    {
        // Also returns when no board is loaded, because a null access value is not equal to true.
        if (_board?.Access.EditStay != true)
            return;
        // A new transfer dates from the stay's check-in, or from the start of the loaded period
        // when no stay is given.
        var current = original ?? new HotelTransfer(0, 0, "", "", forStay?.CheckIn ?? _start, null, "", "", 1, 0, 0m, false);
        var form = new HotelForm(Owner, original is null ? "Novo transfer" : $"Transfer #{current.Id}");
        // Cancelled stays and room blocks cannot receive transfers.
        var stays = _board.Stays.Where(stay => stay.Status is not (HotelStayStatus.Cancelled or HotelStayStatus.Blocked)).ToArray();
        ComboBox? stayBox = null;
        // The folio is fixed text when it is known from the transfer or the stay, so stayBox is
        // non-null only for a new transfer with no stay.
        if (original is not null || forStay is not null)
            form.Row("Fólio", OperationsUi.Text($"#{original?.StayId ?? forStay!.Id}"));
        else
            stayBox = form.Choice("Fólio", stays, null, "Display");
        var date = form.Date("Data", current.Date);
        var time = form.Input("Hora (HH:mm)", current.Time?.ToString("HH:mm") ?? "", 5);
        var origin = form.Input("Origem", current.Origin);
        var destination = form.Input("Destino", current.Destination);
        var passengers = form.Input("Passageiros", current.Passengers, 3);
        var bags = form.Input("Peças de bagagem", current.Bags, 3);
        var weight = form.Input("Peso (kg)", current.Weight, 24);
        var completed = form.Check("Concluído", current.Completed);
        if (!form.Edit(() =>
        {
            DateTime serviceDate = HotelForm.SelectedDate(date, "Indique a data do transfer.");
            DateTime? serviceTime = null;
            // An empty time leaves Time null. Otherwise "08:30" adds 8 h 30 min to the chosen
            // date.
            if (time.Text.Trim().Length > 0)
            {
                // The exact "HH:mm" format needs two-digit hours, so "8:30" is rejected.
                if (!TimeOnly.TryParseExact(time.Text.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    throw new HotelOperationException("Indique a hora no formato HH:mm.");
                serviceTime = serviceDate + parsed.ToTimeSpan();
            }
            // StayId comes from the original, then from forStay, and only then from the combo box,
            // which exists exactly in that last case.
            current = current with
            {
                StayId = original?.StayId ?? forStay?.Id ?? HotelForm.Selected<HotelStay>(stayBox, "Seleccione uma reserva.").Id,
                Date = serviceDate,
                Time = serviceTime,
                Origin = HotelForm.RequiredText(origin, "Origem"),
                Destination = HotelForm.RequiredText(destination, "Destino"),
                Passengers = HotelForm.Integer(passengers, "Passageiros"),
                Bags = HotelForm.Integer(bags, "Peças de bagagem"),
                Weight = HotelForm.DecimalValue(weight, "Peso"),
                Completed = completed.IsChecked == true
            };
        }, "Guardar")) return;
        await SaveAsync(ct => _service.SaveTransferAsync(current, original, ct), "Transfer guardado.");
    }

    /// <summary>
    /// Skips the load when the view is disposed or a load is already running.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_disposed || _loading)
            return;
        // Both dates are required. Excluding DateTime.MaxValue keeps through.AddDays(1) from
        // overflowing.
        if (_from.SelectedDate is not { } from || _through.SelectedDate is not { } through || through == DateTime.MaxValue.Date)
        {
            ShowStatus("Seleccione as duas datas do período.", true);
            return;
        }
        _loading = true;
        try
        {
            ShowStatus("A carregar a Hotelaria…", false);
            // The end is exclusive: a range through day 10 loads up to the start of day 11.
            var end = through.AddDays(1);
            var board = await _service.GetBoardAsync(from, end, _lifetime.Token);
            // A load that finishes after disposal is discarded without touching the controls.
            if (_disposed)
                return;
            _start = from;
            _end = end;
            _board = board;
            // _rendering is raised only while the type list is replaced, and Render runs once
            // afterwards.
            _rendering = true;
            // The previous type is reselected by Id if it still exists, else the Id 0 "all types"
            // entry; board types with Id 0 are dropped so that entry is not duplicated.
            var selectedType = (_type.SelectedItem as HotelRoomType)?.Id;
            var types = new[] { new HotelRoomType(0, "Todas as tipologias", "", 0, 0, 0, 0) }
                .Concat(board.RoomTypes.Where(type => type.Id != 0)).ToArray();
            _type.ItemsSource = types;
            _type.SelectedItem = types.FirstOrDefault(type => type.Id == selectedType) ?? types[0];
            _rendering = false;
            Render(null);
            ShowStatus($"{board.Rooms.Count} quartos · {board.Stays.Count} fólios no período", false);
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception ex)
        {
            // On failure the board and views are cleared so stale data is not shown, and only
            // HotelOperationException messages reach the user.
            if (_disposed)
                return;
            _board = null;
            _tabs.Items.Clear();
            _expandedMap.Content = null;
            ShowStatus(ex is HotelOperationException ? ex.Message : "Não foi possível carregar a Hotelaria. Confirme a sessão e a ligação.", true);
        }
        finally
        {
            // Runs even on the early return after disposal, so later loads are not blocked.
            _loading = false;
        }
    }
}

/// <summary>
/// Shows the nights between two date pickers it is given; it does not create them.
/// </summary>
internal sealed class HotelStayDurationEditor : DockPanel
{
    private readonly DatePicker _arrival;
    private readonly DatePicker _departure;
    private readonly TextBox _nights = HotelForm.Box("", 5);
    /// <summary>
    /// Set during programmatic updates so that a text change and a date change do not trigger each
    /// other in a loop.
    /// </summary>
    private bool _synchronizing;

    public HotelStayDurationEditor(DatePicker arrival, DatePicker departure, bool editable)
    {
        _arrival = arrival;
        _departure = departure;
        _nights.IsReadOnly = !editable;
        _nights.HorizontalContentAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetName(_nights, "Noites");
        if (editable)
        {
            var arrows = new StackPanel { Width = 22 };
            arrows.Children.Add(Arrows("▴", "Aumentar noites", 1));
            arrows.Children.Add(Arrows("▾", "Diminuir noites", -1));
            DockPanel.SetDock(arrows, Dock.Right);
            Children.Add(arrows);
            _nights.PreviewKeyDown += (_, e) =>
            {
                if (e.Key is Key.Up or Key.Down)
                {
                    Step(e.Key == Key.Up ? 1 : -1);
                    e.Handled = true;
                }
            };
        }
        Children.Add(_nights);
        // Fills the box from the current dates before the change handlers are attached.
        UpdateNights();
        arrival.SelectedDateChanged += (_, _) => UpdateNights();
        departure.SelectedDateChanged += (_, _) => UpdateNights();
        _nights.TextChanged += (_, _) =>
        {
            // Only a valid typed count moves the departure date. Invalid text leaves the date
            // unchanged, and Validate later reports it.
            if (!_synchronizing && editable && TryGetDeparture(out var target))
            {
                _synchronizing = true;
                // Changing the date raises SelectedDateChanged; UpdateNights sees the flag and
                // leaves the text being typed alone.
                _departure.SelectedDate = target;
                _synchronizing = false;
            }
        };
    }

    public void Validate()
    {
        // Passes only when arrival plus the parsed nights equals the departure date. For example,
        // arrival on day 10 with "3" nights requires departure on day 13.
        if (!TryGetDeparture(out var expected) || expected != _departure.SelectedDate)
            throw new HotelOperationException("Indique um número de noites válido e confirme a data de saída.");
    }

    private RepeatButton Arrows(string glyph, string label, int direction)
    {
        var button = new RepeatButton { Content = glyph, Height = 15, FontSize = 12, Padding = new Thickness(0), Focusable = false, ToolTip = label };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => Step(direction);
        return button;
    }

    private void Step(int delta)
    {
        // With a date missing, stepping starts from 0, so the up arrow gives 1 night.
        int current = _arrival.SelectedDate is { } arrival && _departure.SelectedDate is { } departure ? (departure - arrival).Days : 0;
        int target = current + delta;
        // A step outside 1 to 32767 nights, or past DateTime.MaxValue, is ignored, so stepping
        // down from 1 does nothing.
        if (_arrival.SelectedDate is { } start && target is >= 1 and <= 32767 && target <= (DateTime.MaxValue.Date - start).Days)
            _nights.Text = target.ToString(OperationsUi.Culture);
    }

    private void UpdateNights()
    {
        if (_synchronizing) return;
        _synchronizing = true;
        // A missing date or a departure not after arrival shows an empty box.
        _nights.Text = _arrival.SelectedDate is { } arrival && _departure.SelectedDate is { } departure && departure > arrival
            ? (departure - arrival).Days.ToString(OperationsUi.Culture) : "";
        _synchronizing = false;
    }

    private bool TryGetDeparture(out DateTime date)
    {
        date = default;
        // NumberStyles.None rejects signs, spaces and separators, and the day limit keeps AddDays
        // from throwing.
        if (_arrival.SelectedDate is not { } arrival || !int.TryParse(_nights.Text, NumberStyles.None, OperationsUi.Culture, out int nights) || nights is < 1 or > 32767 || nights > (DateTime.MaxValue.Date - arrival).Days)
            return false;
        date = arrival.AddDays(nights);
        return true;
    }
}
