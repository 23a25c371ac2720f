/*
 * Builds the list tabs of the hotel operations view and the dialogs they open. Each list is a
 * read-only DataGrid whose columns are added by OperationsUi.Column, joined by WithTools to a
 * toolbar whose buttons depend on the board's Access flags. The tariff, price and room-state forms
 * are HotelForm instances. Their Submit call gets one callback that builds the new record into a
 * captured variable and one that sends that record to _service through SaveAsync. The account and
 * history windows load from _service with the view's lifetime token and show nothing once the view
 * is disposed.
 */
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Windows;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView
{
    /// <summary>
    /// The reservations list, or with accounts set the list of guest accounts; both follow the
    /// board's filters.
    /// </summary>
    private FrameworkElement MakeStayList(HotelBoard board, bool accounts)
    {
        var tools = Tools();
        var grid = ReadOnlyGrid();
        OperationsUi.Column(grid, "Fólio", nameof(HotelStay.Id), number: true, width: 72);
        OperationsUi.Column(grid, "Reserva", nameof(HotelStay.ReservationId), number: true, width: 80);
        OperationsUi.Column(grid, "Quarto", nameof(HotelStay.RoomNumber), width: 86);
        OperationsUi.Column(grid, "Check-in", nameof(HotelStay.CheckIn), width: 100, format: "dd/MM/yyyy");
        OperationsUi.Column(grid, "Check-out", nameof(HotelStay.CheckOut), width: 100, format: "dd/MM/yyyy");
        OperationsUi.Column(grid, "Noites", nameof(HotelStay.Nights), number: true, width: 70);
        OperationsUi.Column(grid, "Estado", nameof(HotelStay.StatusName), width: 110);
        OperationsUi.Column(grid, "Hóspede", nameof(HotelStay.Guest), width: 180);
        OperationsUi.Column(grid, "Empresa", nameof(HotelStay.Company), width: 160);
        OperationsUi.Column(grid, "Origem", nameof(HotelStay.Origin), width: 130);
        OperationsUi.Column(grid, "Diária", nameof(HotelStay.NightlyRate), number: true, width: 100, format: "N2");
        OperationsUi.Column(grid, "Alojamento", nameof(HotelStay.Accommodation), number: true, width: 110, format: "N2");
        // Room blocks and cancelled folios carry no account.
        var stays = FilterStays(board).Where(stay => !accounts || stay.Status is not (HotelStayStatus.Cancelled or HotelStayStatus.Blocked)).ToArray();
        grid.ItemsSource = stays;
        // A single RowClick holds the open action, so double-click and the toolbar button do the
        // same thing for the selected row.
        var open = new RowClick();
        open.edit = accounts
            ? () => { if (grid.SelectedItem is HotelStay stay) _ = ShowCharges(stay, Owner); }
            : () => { if (grid.SelectedItem is HotelStay stay) _ = EditStay(stay); };
        grid.MouseDoubleClick += open.OnDoubleClick;
        if (accounts)
        {
            // The accounts list gets only this button, with no create, print or export.
            tools.Children.Add(Button("Conta do quarto", open.edit, true));
            return WithTools(tools, grid);
        }
        if (board.Access.AddStay) tools.Children.Add(DesktopShortcuts.WithShortcut(Button("Nova reserva", async () => await EditStay(), true), ShortcutAction.New));
        tools.Children.Add(DesktopShortcuts.WithShortcut(Button("Ficha", open.edit), ShortcutAction.Edit));
        // Print and export use the array built above, that is, the rows as filtered when this list
        // was made.
        if (board.Access.Print) tools.Children.Add(Button("Imprimir", () => PrintStays(stays)));
        tools.Children.Add(Button("Exportar CSV", () => ExportStays(stays)));
        return WithTools(tools, grid);
    }

    /// <summary>
    /// The rooms, or with cleaning set the rooms still to clean.
    /// </summary>
    private FrameworkElement MakeRooms(HotelBoard board, bool cleaning)
    {
        var tools = Tools();
        var grid = ReadOnlyGrid();
        OperationsUi.Column(grid, "Quarto", nameof(HotelRoom.Number), width: 86);
        OperationsUi.Column(grid, "Grupo", nameof(HotelRoom.GroupName), width: 130);
        OperationsUi.Column(grid, "Tipologia", nameof(HotelRoom.TypeName), width: 150);
        OperationsUi.Column(grid, "Estado", nameof(HotelRoom.StateName), width: 130);
        OperationsUi.Column(grid, "Limpeza", nameof(HotelRoom.Cleaning), width: 100);
        OperationsUi.Column(grid, "Última limpeza", nameof(HotelRoom.LastCleaned), width: 130, format: "dd/MM/yyyy HH:mm");
        // The cleaning list leaves out the capacity and price columns, room creation, the record
        // button and double-click editing.
        if (!cleaning)
        {
            OperationsUi.Column(grid, "Camas", nameof(HotelRoom.Beds), number: true, width: 70);
            OperationsUi.Column(grid, "Adultos", nameof(HotelRoom.Adults), number: true, width: 70);
            OperationsUi.Column(grid, "Crianças", nameof(HotelRoom.Children), number: true, width: 80);
            OperationsUi.Column(grid, "PVP 1", nameof(HotelRoom.Price1), number: true, width: 100, format: "N2");
            if (board.Access.AddRoom) tools.Children.Add(DesktopShortcuts.WithShortcut(Button("Novo quarto", async () => await AddRoom(), true), ShortcutAction.New));
            tools.Children.Add(DesktopShortcuts.WithShortcut(Button("Ficha", async () => await EditSelectedRoom(grid)), ShortcutAction.Edit));
            grid.MouseDoubleClick += EditClickedRoom;
        }
        // With edit rights the toolbar gets one cleaning action: mark as cleaned in the cleaning
        // list, mark as still to clean in the full list.
        if (board.Access.EditRoom)
            tools.Children.Add(cleaning
                ? Button("Marcar como limpo", async () => await MarkCleaned(grid), true)
                : Button("Marcar por limpar", async () => await MarkDirty(grid)));
        Refresh(board, grid, cleaning);
        return WithTools(tools, grid);
    }

    private FrameworkElement MakeCatalogs(HotelBoard board)
    {
        // CatalogTab carries the view, the board and the four grids, so its add and edit handlers
        // can still reach them after this method returns.
        var catalog = new CatalogTab { view = this, board = board, tabs = new TabControl(), types = ReadOnlyGrid(), rates = ReadOnlyGrid(), prices = ReadOnlyGrid(), states = ReadOnlyGrid() };
        OperationsUi.Column(catalog.types, "Designação", nameof(HotelRoomType.Name), width: 200);
        OperationsUi.Column(catalog.types, "Abreviatura", nameof(HotelRoomType.Abbreviation), width: 110);
        OperationsUi.Column(catalog.types, "Adultos", nameof(HotelRoomType.Adults), number: true, width: 80);
        OperationsUi.Column(catalog.types, "Crianças", nameof(HotelRoomType.Children), number: true, width: 80);
        OperationsUi.Column(catalog.types, "Camas", nameof(HotelRoomType.Beds), number: true, width: 80);
        catalog.types.ItemsSource = board.RoomTypes;
        OperationsUi.Column(catalog.rates, "Designação", nameof(HotelTariff.Name), width: 200);
        OperationsUi.Column(catalog.rates, "Descrição", nameof(HotelTariff.Description), width: 320);
        catalog.rates.ItemsSource = board.Tariffs;
        OperationsUi.Column(catalog.prices, "Tipologia", nameof(HotelPrice.TypeName), width: 180);
        OperationsUi.Column(catalog.prices, "Tarifa", nameof(HotelPrice.TariffName), width: 160);
        OperationsUi.Column(catalog.prices, "PVP 1", nameof(HotelPrice.Price1), number: true, width: 110, format: "N2");
        OperationsUi.Column(catalog.prices, "PVP 2", nameof(HotelPrice.Price2), number: true, width: 110, format: "N2");
        OperationsUi.Column(catalog.prices, "PVP 3", nameof(HotelPrice.Price3), number: true, width: 110, format: "N2");
        catalog.prices.ItemsSource = board.Prices;
        OperationsUi.Column(catalog.states, "Designação", nameof(HotelRoomState.Name), width: 200);
        catalog.AddState("Permite reservar", nameof(HotelRoomState.CanReserve));
        catalog.AddState("Permite alojar", nameof(HotelRoomState.CanHost));
        catalog.AddState("Permite facturar", nameof(HotelRoomState.CanInvoice));
        catalog.states.ItemsSource = board.RoomStates;
        // Each catalogue becomes one tab with its grid and its add and edit actions; the async
        // ones are wrapped so that their tasks are discarded.
        catalog.AddCatalog("Tipologias", catalog.types, () => _ = catalog.AddRoomType(), () => _ = catalog.EditSelectedRoomType());
        catalog.AddCatalog("Tarifas", catalog.rates, () => _ = catalog.AddTariff(), () => _ = catalog.EditSelectedTariff());
        catalog.AddCatalog("Preços", catalog.prices, () => _ = catalog.AddPrice(), catalog.EditSelectedPrice);
        catalog.AddCatalog("Estados dos quartos", catalog.states, catalog.AddRoomState, catalog.EditSelectedRoomState);
        return catalog.tabs;
    }

    private Task EditTariff(HotelTariff? original)
    {
        // A new tariff starts from an empty record. The build callback replaces current, and
        // because both lambdas share that variable, the save sends the rebuilt record together
        // with the original.
        var current = original ?? new HotelTariff();
        var form = new HotelForm(Owner, original is null ? "Nova tarifa" : "Tarifa · " + original.Name);
        var name = form.Input("Designação", current.Name, 20);
        var description = form.Input("Descrição", current.Description, 50);
        form.Submit(() => current = new HotelTariff(current.Id, HotelForm.RequiredText(name, "Designação"), description.Text),
            error => SaveAsync(ct => _service.SaveTariffAsync(current, original, ct), "Tarifa guardada.", error), "Guardar", ShortcutAction.Save);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Type and tariff identify the price row, so they are chosen only for a new one. Type 0 prices
    /// every type that has no row of its own under the tariff.
    /// </summary>
    private Task EditPrice(HotelPrice? original)
    {
        if (_board is null) return Task.CompletedTask;
        var current = original ?? new HotelPrice();
        var form = new HotelForm(Owner, original is null ? "Novos preços" : $"Preços · {original.TypeName} · {original.TariffName}");
        // A synthetic "all types" option with id 0 comes first; board types with id 0 are left out
        // so that the id appears only once.
        var types = new[] { new HotelRoomType(0, "Todas as tipologias", "", 0, 0, 0, 0) }.Concat(_board.RoomTypes.Where(row => row.Id != 0)).ToArray();
        var type = form.Choice("Tipologia", types, types.FirstOrDefault(row => row.Id == current.TypeId), nameof(HotelRoomType.Name));
        var tariff = form.Choice("Tarifa", _board.Tariffs, _board.Tariffs.FirstOrDefault(row => row.Id == current.TariffId), nameof(HotelTariff.Name));
        // Both choices are locked when editing, because type and tariff identify the row.
        type.IsEnabled = tariff.IsEnabled = original is null;
        var price1 = form.Input("PVP 1", current.Price1, 24);
        var price2 = form.Input("PVP 2", current.Price2, 24);
        var price3 = form.Input("PVP 3", current.Price3, 24);
        form.Submit(() =>
        {
            var selectedType = HotelForm.Selected<HotelRoomType>(type, "Seleccione a tipologia.");
            var selectedTariff = HotelForm.Selected<HotelTariff>(tariff, "Seleccione a tarifa.");
            // The record carries the chosen names as well as the ids, since the prices grid shows
            // TypeName and TariffName; each price is read by DecimalValue under its own field
            // name.
            current = new HotelPrice(selectedType.Id, selectedTariff.Id, selectedType.Name, selectedTariff.Name,
                HotelForm.DecimalValue(price1, "PVP 1"), HotelForm.DecimalValue(price2, "PVP 2"), HotelForm.DecimalValue(price3, "PVP 3"));
        }, error => SaveAsync(ct => _service.SavePriceAsync(current, original, ct), "Preços guardados.", error), "Guardar", ShortcutAction.Save);
        return Task.CompletedTask;
    }

    private Task EditRoomState(HotelRoomState? original)
    {
        var current = original ?? new HotelRoomState();
        var form = new HotelForm(Owner, original is null ? "Novo estado de quarto" : "Estado de quarto · " + original.Name);
        var name = form.Input("Designação", current.Name, 50);
        var reserve = form.Check("Permite reservar", current.CanReserve);
        var host = form.Check("Permite alojar", current.CanHost);
        var invoice = form.Check("Permite facturar", current.CanInvoice);
        // Comparing IsChecked with true turns an unset check box into false.
        form.Submit(() => current = new HotelRoomState(current.Id, HotelForm.RequiredText(name, "Designação"), reserve.IsChecked == true, host.IsChecked == true, invoice.IsChecked == true),
            error => SaveAsync(ct => _service.SaveRoomStateAsync(current, original, ct), "Estado de quarto guardado.", error), "Guardar", ShortcutAction.Save);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing happens without a selected room.
    /// </summary>
    private async Task UpdateCleaning(HotelRoom? room, bool cleaned)
    {
        if (room is null) return;
        // The status message names the room and its new cleaning state.
        await SaveAsync(ct => _service.SetCleaningAsync(room, cleaned, ct), cleaned ? $"Quarto {room.Number} limpo." : $"Quarto {room.Number} por limpar.");
    }

    /// <summary>
    /// The account window closes to open a document or the reception of the same stay.
    /// </summary>
    private async Task ShowCharges(HotelStay stay, Window? owner)
    {
        // A cancellation after the view is disposed ends silently; any other failure, including a
        // cancellation while the view is still alive, shows a message unless the view is disposed.
        try
        {
            var account = await _service.GetAccountAsync(stay.Id, _lifetime.Token);
            // The view may have been disposed during the await; in that case no window opens.
            if (_disposed) return;
            var window = new HotelAccountWindow(owner, _service, account, _lifetime.Token);
            window.ShowDialog();
            // A document chosen in the account window goes to InvoiceRequested; otherwise the
            // reception of the same stay opens if the window asked for it.
            if (window.DocumentToOpen is int document) InvoiceRequested?.Invoke(document);
            else if (window.OpenReception) await ShowReception(stay, owner!);
        }
        catch (OperationCanceledException) when (_disposed) { }
        catch (Exception exception)
        {
            // HotelOperationException messages are shown as they are; any other error gets a
            // general message.
            if (!_disposed) ZenvitorMessageBox.Show(owner, exception is HotelOperationException ? exception.Message : "Não foi possível abrir a conta do quarto.", "Conta do quarto");
        }
    }

    private async Task ShowHistory(HotelStay stay, Window? owner)
    {
        try
        {
            var history = await _service.GetHistoryAsync(stay.Id, _lifetime.Token);
            if (_disposed) return;
            // The width is at most 805, and narrower when the screen's work area is smaller.
            var form = new HotelForm(owner, $"Histórico · Fólio #{stay.Id}") { Width = Math.Min(805, SystemParameters.WorkArea.Width) };
            var grid = ReadOnlyGrid();
            grid.MaxHeight = 420;
            OperationsUi.Column(grid, "Data", nameof(HotelAudit.Occurred), width: 130, format: "dd/MM/yyyy HH:mm");
            OperationsUi.Column(grid, "Fólio", nameof(HotelAudit.StayId), number: true, width: 65);
            OperationsUi.Column(grid, "Operador", nameof(HotelAudit.Actor), width: 110);
            OperationsUi.Column(grid, "Operação", nameof(HotelAudit.Action), width: 170);
            OperationsUi.Column(grid, "Detalhe", nameof(HotelAudit.Detail), width: 300);
            grid.ItemsSource = history;
            form.FullWidth("Histórico de alterações", grid);
            form.ShowReadOnly();
        }
        catch (OperationCanceledException) when (_disposed) { }
        catch (Exception exception)
        {
            if (!_disposed) ZenvitorMessageBox.Show(owner, exception is HotelOperationException ? exception.Message : "Não foi possível carregar o histórico.", "Histórico de alterações");
        }
    }

    /// <summary>
    /// Picks a client: the agency of a reservation, or the entity a reception is billed to.
    /// </summary>
    private EntityCatalogOption? ClientLookup(Window owner, bool agency)
    {
        var picker = new OperationsPicker<EntityCatalogOption>(owner, agency ? "Seleccionar agência / intermediário" : "Seleccionar entidade",
            (search, ct) => _service.FindEntitiesAsync(search, ct),
            ("Código", nameof(EntityCatalogOption.Code), false), ("Nome", nameof(EntityCatalogOption.Name), false));
        // Returns null when the picker is cancelled or ends without a selection.
        return picker.ShowDialog() == true ? picker.Selected : null;
    }

    private sealed partial class ReservationDetailsEditor
    {
        /// <summary>
        /// Holds the reservation details under edit, the chosen agency's id, and the controls for
        /// the agency name, channel, reference, number and value.
        /// </summary>
        public HotelReservationDetails current = null!;

        public int agencyId;

        public TextBlock? agencyName;

        public ComboBox? channel;

        public TextBox? reference;

        public TextBox? number;

        public TextBox? value;
    }

    private sealed partial class RoomEditor
    {
        internal Task SaveRoom(CancellationToken ct)
        {
            // Sends the edited room to the service together with the original it replaces.
            return view!._service.SaveRoomAsync(current!, original!, ct);
        }
    }

    sealed partial class CatalogTab
    {
        public HotelOperationsView view = null!;
        public HotelBoard board = null!;
        public TabControl tabs = null!;
        public DataGrid types = null!;
        public DataGrid rates = null!;
        public DataGrid prices = null!;
        public DataGrid states = null!;
    }
}
