using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView : UserControl, IDisposable
{
    private async Task AddRoomType()
    {
        // null makes the dialog create a new room type instead of editing one.
        await EditRoomType(null);
    }

    private async Task EditSelectedRoomType()
    {
        if (types.SelectedItem is HotelRoomType selected)
        {
            await EditRoomType(selected);
        }
    }

    private async Task AddTariff()
    {
        await EditTariff(null);
    }

    private async Task EditSelectedTariff()
    {
        if (rates.SelectedItem is HotelTariff selected)
        {
            await EditTariff(selected);
        }
    }

    private async Task AddPrice()
    {
        await EditPrice(null);
    }

    private void AddState(string title, string property)
    {
        // Shows a state flag as a fixed-width checkbox column that cannot be toggled in the grid.
        states.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = title,
            Binding = new System.Windows.Data.Binding(property),
            Width = new DataGridLength(125),
            IsReadOnly = true
        });
    }

    private void AddCatalog(string title, DataGrid data, Action create, Action edit)
    {
        var tools = Tools();
        if (board.Access.EditCatalogs)
        {
            tools.Children.Add(DesktopShortcuts.WithShortcut(Button("Novo", create, true), ShortcutAction.New));
            tools.Children.Add(DesktopShortcuts.WithShortcut(Button("Editar", edit), ShortcutAction.Edit));
            // Double-click edits only when the click lands inside a row, so headers and blank
            // space are ignored. It is wired only for users allowed to edit catalogs.
            data.MouseDoubleClick += (_, e) =>
            {
                if (e.OriginalSource is DependencyObject source && SourceRow(source) is not null)
                {
                    edit();
                }
            };
        }
        tabs.Items.Add(new TabItem { Header = title, Content = WithTools(tools, data) });
    }

    private async Task EditRoom(HotelRoom? original)
    {
        var types = await _service.RoomTypesAsync();
        // Edits work on a copy so the shown room is untouched until the save runs. The original is
        // still passed to SaveRoomAsync next to the edited copy. A new room takes the first room
        // type's id, or 0 when no types exist.
        var current = original is null
            ? new HotelRoom(0, types.FirstOrDefault()?.Id ?? 0, "", "", "Livre", false, "", null)
            : original with { };
        var number = new TextBox { Text = current.Number };
        var type = HotelForm.Picker(types, current.TypeId).control;
        var status = HotelForm.Combo(["Livre", "Ocupado", "Limpeza", "Manutenção"], current.Status);
        var cleaning = new CheckBox { IsChecked = current.NeedsCleaning };
        var notes = new TextBox { Text = current.Notes, AcceptsReturn = true, Height = 72 };
        HotelForm.Dialog("Quarto", new StackPanel
        {
            Children =
            {
                HotelForm.Block("Número:", number), HotelForm.Block("Tipo:", type),
                HotelForm.Block("Estado:", status), HotelForm.Check(cleaning, "Requer limpeza"),
                HotelForm.Block("Observações:", notes)
            }
        }, () =>
        {
            // The save delegate reads the captured current, so this rebuild from the form fields
            // has to happen before it.
            current = current with
            {
                Number = HotelForm.RequiredText(number, "Número"),
                TypeId = HotelForm.Selected<HotelRoomTypeIdentity>(type, "Seleccione um tipo").Id,
                Status = (string)status.SelectedItem,
                NeedsCleaning = cleaning.IsChecked == true,
                Notes = notes.Text
            };
        }, ct => _service.SaveRoomAsync(current, original, ct));
    }

    private async Task EditTransfer(DateTime? day, HotelTransfer? original, HotelStay? forStay = null)
    {
        // A new transfer copies the stay id and guest name from forStay when there is one,
        // otherwise 0 and empty.
        var current = original ?? new HotelTransfer(0, forStay?.Id ?? 0, forStay?.GuestName ?? "", DateTime.Today, null, "", "", 0, 0, 0, "", false, "");
        var date = HotelForm.Date(original?.Date ?? day ?? DateTime.Today);
        var time = new TextBox { Text = current.Time?.ToString("HH:mm"), MaxLength = 5 };
        var stayBox = new ComboBox { Width = 360 };
        // Only a transfer opened without a fixed stay needs a reservation picker. Its arrivals are
        // loaded once, for the date the dialog opens with.
        if (forStay is null)
        {
            stayBox.ItemsSource = await _service.ArrivalsAsync(date.SelectedDate ?? DateTime.Today);
            stayBox.SelectedItem = stayBox.Items.Cast<HotelStay>().FirstOrDefault(i => i.Id == current.StayId);
        }
        var origin = new TextBox { Text = current.Origin };
        var destination = new TextBox { Text = current.Destination };
        var passengers = new TextBox { Text = current.Passengers.ToString() };
        var bags = new TextBox { Text = current.Bags.ToString() };
        var weight = new TextBox { Text = current.Weight.ToString() };
        var completed = new CheckBox { IsChecked = current.Completed };
        HotelForm.Dialog("Serviço de transfer", new StackPanel
        {
            Children =
            {
                HotelForm.Block("Data:", date), HotelForm.Block("Hora (HH:mm):", time),
                forStay is null ? HotelForm.Block("Reserva:", stayBox) : new TextBlock { Text = forStay.ReservationCode + " - " + forStay.GuestName },
                HotelForm.Block("Origem:", origin), HotelForm.Block("Destino:", destination),
                HotelForm.Block("Passageiros:", passengers), HotelForm.Block("Bagagens:", bags),
                HotelForm.Block("Peso:", weight), HotelForm.Check(completed, "Serviço concluído"),
            }
        }, () =>
        {
            var selectedDate = HotelForm.SelectedDate(date, "Indique a data do transfer.");
            DateTime? scheduledTime = null;
            // A blank time leaves the transfer without a scheduled time. Any other text must parse
            // as HH:mm, or the dialog stops with a message.
            if (time.Text.Trim().Length > 0)
            {
                if (!TimeOnly.TryParseExact(time.Text.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var scheduled))
                {
                    throw new HotelOperationException("Indique a hora no formato HH:mm.");
                }
                // Combines the chosen day with the time of day, e.g. that date plus "14:30" gives
                // that date at 14:30.
                scheduledTime = selectedDate + scheduled.ToTimeSpan();
            }
            current = current with
            {
                StayId = original?.StayId ?? forStay?.Id ?? HotelForm.Selected<HotelStay>(stayBox, "Seleccione uma reserva.").Id,
                Date = selectedDate,
                Time = scheduledTime,
                Origin = HotelForm.RequiredText(origin, "Origem"),
                Destination = HotelForm.RequiredText(destination, "Destino"),
                Passengers = HotelForm.Integer(passengers, "Passageiros"),
                Bags = HotelForm.Integer(bags, "Peças de bagagem"),
                Weight = HotelForm.DecimalValue(weight, "Peso"),
                Completed = completed.IsChecked == true
            };
        }, ct => _service.SaveTransferAsync(current, original, ct));
    }

    private async Task Refresh()
    {
        // 0 means no type is selected and every type is shown.
        var type = (types.SelectedItem as HotelRoomTypeIdentity)?.Id ?? 0;
        var query = search.Text.Trim();
        var cleaning = cleaningOnly.IsChecked == true;
        // Search text is tested against the number, the type name and the group name.
        rooms.ItemsSource = board.Rooms.Where(room => (type == 0 || room.TypeId == type) && Matches(query, room.Number, room.TypeName, room.GroupName));
        // With the cleaning box unchecked this list is always empty.
        cleaningRows.ItemsSource = board.Rooms.Where(room => cleaning && room.NeedsCleaning);
    }

    private async Task MarkCleaned(DataGrid grid)
    {
        await UpdateCleaning(grid.SelectedItem as HotelRoom, true);
    }

    private async Task MarkDirty(DataGrid grid)
    {
        await UpdateCleaning(grid.SelectedItem as HotelRoom, false);
    }

    private async Task AddRoom()
    {
        await EditRoom(null);
    }

    private async Task EditSelectedRoom(DataGrid grid)
    {
        if (grid.SelectedItem is HotelRoom selected)
        {
            await EditRoom(selected);
        }
    }

    private async void EditClickedRoom(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source && SourceRow(source) is HotelRoom room)
        {
            await EditRoom(room);
        }
    }
}
