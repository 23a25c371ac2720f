/*
 * Builds the dialogs that edit hotel stays, room blocks, rooms and room types, and the right-click
 * menu of actions on a stay. EditStay works out from the board's access flags and the stay's state
 * whether the form saves fully, changes only the check-out, or opens read-only. It then lays the
 * fields into a HotelForm and hands each control to a StayEditor, which applies and saves them.
 * The menu routes to ChangeState, PlaceStay, SwapStays and other actions, and these end in
 * SaveAsync calls on the service. The editor methods return a completed task on every path; saving
 * happens later through the form's Submit callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView : UserControl, IDisposable
{
    /// <summary>
    /// Opens the stay form: a null original means a new reservation or block, room and date prefill
    /// a new one, and block asks for a block form instead of a reservation.
    /// </summary>
    private Task EditStay(HotelStay? original = null, HotelRoom? room = null, DateTime? date = null, bool block = false)
    {
        // No dialog opens while there is no board, while the board is loading, or while a save is
        // in progress.
        if (_board is null || _loading || IsSaving)
            return Task.CompletedTask;
        // An existing blocked stay always opens as a block form, even when block is false.
        block = block || original?.Status == HotelStayStatus.Blocked;
        // For a block, a new one has a null Locked, so only Block access is needed. A new
        // reservation needs AddStay. An existing one needs EditStay and CanMove.
        var canSave = block
            ? _board.Access.Block && original?.Locked != true
            : original is null ? _board.Access.AddStay : _board.Access.EditStay && original.CanMove;
        // Only an existing, checked-in, unlocked and unbilled stay qualifies, and only with Move
        // access. For a new stay the null status comparison is false.
        var canMove = !block && _board.Access.Move
            && original?.Status == HotelStayStatus.CheckedIn && original.Locked == false && original.Billed == false;
        // && binds tighter than ||. The form closes at once when a new stay cannot be saved, or
        // when neither saving nor moving is allowed and the user has none of ViewStays, List or
        // ViewAccounts. An existing stay seen with only List access still opens, read-only.
        if (original is null && !canSave || !canSave && !canMove
            && !_board.Access.ViewStays && !_board.Access.List && !_board.Access.ViewAccounts)
            return Task.CompletedTask;
        // A new stay runs one night from the given date or the board's start date, with room 0
        // when no room is given. It starts as Reserved with one adult, or as Blocked with no
        // adults.
        var value = original ?? new HotelStay
        {
            RoomId = room?.Id ?? 0,
            CheckIn = date ?? _start,
            CheckOut = (date ?? _start).AddDays(1),
            Status = block ? HotelStayStatus.Blocked : HotelStayStatus.Reserved,
            Adults = block ? 0 : 1,
        };
        var form = new HotelForm(Owner, original is null ? block ? "Bloquear quarto" : "Nova reserva"
            : block ? $"Bloqueio #{value.Id}" : $"Ficha de reserva · Fólio #{value.Id}");
        // The editor keeps a reference to every control as it is created, so its Apply and Save
        // can read them later.
        var editor = new StayEditor { view = this, board = _board, original = original, value = value, block = block, form = form };
        if (!block)
        {
            form.UseReservationLayout();
            form.UseSection(HotelReservationSection.Identity);
            form.Row("Reserva", OperationsUi.Text(value.ReservationId > 0 ? $"#{value.ReservationId}" : "Nova", 14), null);
        }
        // Only rooms the editor allows are offered; the preselection is the first one matching the
        // current room, and may be null.
        var rooms = _board.Rooms.Where(editor.CanPick).ToArray();
        var roomChoice = editor.roomBox = form.Choice("Quarto", rooms, rooms.FirstOrDefault(editor.IsCurrentRoom), "Display");
        if (!block)
        {
            form.Row("Estado", OperationsUi.Text(value.StatusName, 14),
                value.Status == HotelStayStatus.CheckedIn ? "#DCF5E4" : "#E8F1F8");
            form.UseSection(HotelReservationSection.Dates);
        }
        var arrival = editor.arrival = form.Date("Check-in", value.CheckIn);
        var departure = editor.departure = form.Date("Check-out", value.CheckOut);
        if (!block)
        {
            editor.confirmed = form.Date("Confirmação", value.Confirmation);
            form.UseSection(HotelReservationSection.Occupancy);
            // The nights editor is bound to the two date pickers and can be edited only when
            // saving or moving is allowed.
            editor.durationEditor = new HotelStayDurationEditor(arrival, departure, canSave || canMove);
            form.Row("Noites", editor.durationEditor, null);
            editor.adults = form.Input("Adultos", value.Adults, 2);
            editor.children = form.Input("Crianças", value.Children, 2);
            form.UseSection(HotelReservationSection.Rate);
            // A "no tariff" entry with id 0 always comes first; board tariffs with id 0 are
            // dropped so it appears only once.
            var tariffs = new[] { new HotelTariff(0, "Sem tarifa", "") }.Concat(_board.Tariffs.Where(item => item.Id != 0)).ToArray();
            // A new stay defaults to a tariff named NORMAL, in any letter case. An existing stay,
            // or a new one with no such tariff, falls back to its current tariff.
            var defaultTariff = original is null
                ? tariffs.FirstOrDefault(item => item.Name.Equals("NORMAL", StringComparison.OrdinalIgnoreCase)) : null;
            var tariff = editor.tariff = form.Choice("Tarifa", tariffs, defaultTariff ?? tariffs.FirstOrDefault(editor.IsCurrentTariff), "");
            var tier = editor.tier = form.Choice("Escalão de preço", new[] { 1, 2, 3 }, value.PriceTier, "");
            var price = editor.price = form.Input("Diária base", value.NightlyRate, 24);
            editor.transfer = form.Check("Transfer", value.Transfer);
            editor.bed = form.Check("Cama extra", value.ExtraBed);
            form.UseSection(HotelReservationSection.Finance);
            // The preview owns the four rate text blocks and fills them in Update from the
            // editor's controls.
            var rates = new StayRatePreview { editor = editor };
            var dailyRate = rates.dailyRate = OperationsUi.Text(string.Empty, 13);
            var lodging = rates.lodging = OperationsUi.Text(string.Empty, 13);
            var dailyVat = rates.dailyVat = OperationsUi.Text(string.Empty, 13);
            var dailyGross = rates.dailyGross = OperationsUi.Text(string.Empty, 13);
            form.Row("Diária", dailyRate, null);
            form.Row("IVA por diária", dailyVat, null);
            form.Row("Diária com IVA", dailyGross, null);
            form.Row("Alojamento", lodging, null);
            // The account summary is shown only for an existing stay and only with ViewAccounts.
            if (original is not null && _board.Access.ViewAccounts)
            {
                var account = new StayAccountPreview { rates = rates };
                var extras = account.extras = OperationsUi.Text(string.Empty, 13);
                // Placeholder text stays until the summary loads.
                extras.Text = "A carregar…";
                var tourism = account.tourism = OperationsUi.Text(string.Empty, 13);
                var credits = account.credits = OperationsUi.Text(string.Empty, 13);
                var balance = account.balance = OperationsUi.Text(string.Empty, 17);
                balance.FontWeight = FontWeights.SemiBold;
                form.Row("Consumos", extras, "#FCECEF");
                form.Row("Taxa de turismo", tourism, null);
                form.Row("Créditos", credits, "#EEF2F6");
                form.Row("Saldo da conta", balance, "#DCF5E4");
                var recent = account.recent = new StackPanel();
                form.Row("Últimos consumos", recent, null);
                // The summary is fetched when the form loads.
                editor.refreshAccountSummary = account.RefreshAsync;
                form.Loaded += editor.RefreshAccount;
            }
            // Room, tariff and tier set the base rate from the board's prices; the dates and the
            // base rate redraw the rate preview.
            roomChoice.SelectionChanged += editor.RoomChanged;
            tariff.SelectionChanged += editor.TariffChanged;
            tier.SelectionChanged += editor.TierChanged;
            arrival.SelectedDateChanged += rates.ArrivalChanged;
            departure.SelectedDateChanged += rates.DepartureChanged;
            price.TextChanged += rates.PriceChanged;
            // Only a new stay has its base rate computed before the first draw; an existing stay
            // keeps its stored nightly rate.
            if (original is null)
                editor.UpdatePrice();
            // Draws the preview once, so the rate rows are filled before any field changes.
            rates.Update();
            form.UseSection(HotelReservationSection.Guest);
            // Guest and company search can change the linked entity only when the form can save.
            var guest = editor.guest = new HotelEntitySearch(form, _service, "Hóspede", value.Guest, value.GuestId, canSave);
            var company = editor.company = new HotelEntitySearch(form, _service, "Empresa", value.Company, value.CompanyId, canSave);
            form.Row("Hóspede", guest, null);
            form.Row("Empresa", company, null);
        }
        editor.notes = form.Input(block ? "Motivo" : "Observações", value.Notes, 4000, true);
        if (!block)
            editor.reference = form.Input("Referência", value.Reference, 30);
        // Free reservation details are entered only on a new reservation; the returned reader
        // collects them on save.
        if (!block && original is null)
            editor.readReservationDetails = ReservationFields(form, value.ReservationDetails);
        // Origin data of an existing reservation is shown read-only, and each optional row is left
        // out when its text is empty.
        if (!block && original is not null)
        {
            form.Row("Origem", OperationsUi.Text(value.Origin, 13), null);
            if (value.OriginReference.Length > 0)
                form.Row("Referência da origem", OperationsUi.Text(value.OriginReference, 13), null);
            if (value.Agency.Length > 0)
                form.Row("Agência / intermediário", OperationsUi.Text(value.Agency, 13), null);
            // The voucher value, with two decimals, is added only when it is non-zero. For
            // example, number V12 with value 50 shows "V12 · 50.00".
            if (value.VoucherNumber.Length > 0)
                form.Row("Voucher", OperationsUi.Text(
                    value.VoucherValue == 0 ? value.VoucherNumber : $"{value.VoucherNumber} · {value.VoucherValue:N2}", 13), null);
        }
        if (block)
            form.Row("Estado", OperationsUi.Text(value.StatusName, 14), null);
        if (original is not null)
        {
            if (!block && _board.Access.ViewAccounts)
                form.Action("Conta e consumos", editor.OpenCharges);
            // An account can be closed only for a checked-out stay whose check-out is today or
            // earlier and that is neither billed nor locked.
            if (!block && _board.Access.CloseAccounts && value.Status == HotelStayStatus.CheckedOut
                && value.CheckOut <= HotelCalendar.Today && !value.Billed && !value.Locked)
                form.Action("Fechar conta", editor.OpenReception);
            // The document link appears for any existing stay with an invoice, blocks included.
            if (value.InvoiceId > 0)
                form.Action($"Documento #{value.InvoiceId}", editor.OpenInvoice);
            // Printing also depends on CanPrintVoucher for this stay.
            if (!block && _board.Access.Print && CanPrintVoucher(value))
                form.Action("Imprimir voucher", editor.PrintVoucher);
            if (_board.Access.ViewStays)
                form.Action("Histórico", editor.OpenHistory);
        }
        // The in-house path wins over canSave. Every field but check-out is read-only, and saving
        // moves the check-out alone.
        if (canMove)
        {
            var current = new CheckOutEditor { editor = editor, current = original };
            // Only the departure picker stays editable, and the check-out editor saves against the
            // original stay.
            form.SetReadOnlyExcept(departure);
            form.Submit(current.Apply, current.Save, "Guardar", ShortcutAction.Save);
            return Task.CompletedTask;
        }
        // Without save rights the form opens for viewing only, with no Submit.
        if (!canSave)
        {
            form.ShowReadOnly();
            return Task.CompletedTask;
        }
        form.Submit(editor.Apply, editor.Save, "Guardar", ShortcutAction.Save);
        return Task.CompletedTask;
    }

    /// <summary>
    /// State-changing actions are added only for stays that are neither locked nor billed; viewing,
    /// account and transfer actions do not depend on that.
    /// </summary>
    private ContextMenu StayMenu(HotelBoard board, HotelStay stay)
    {
        var menu = new ContextMenu();
        // The form entry is always present; the returned task is discarded because EditStay
        // completes synchronously.
        AddAction(menu, "Ficha", () => _ = EditStay(stay));
        if (board.Access.ViewStays)
            AddAction(menu, "Histórico de alterações", async () => await ShowHistory(stay, Owner));
        if (board.Access.EditStay && CanEditReservationMetadata(stay))
            AddAction(menu, "Origem e voucher", () => EditReservationMetadata(stay));
        if (board.Access.Print && CanPrintVoucher(stay))
            AddAction(menu, "Imprimir voucher", async () => await PrintVoucherAsync(stay));
        if (!stay.Locked && !stay.Billed)
        {
            if (board.Access.Block && stay.Status == HotelStayStatus.Blocked)
                AddAction(menu, "Desbloquear", () => _ = ChangeState(stay, HotelStayStatus.Cancelled));
            if (board.Access.ChangeStatus && stay.IsPending)
            {
                // A pending stay toggles between Reserved and Confirmed: a reserved stay is
                // confirmed, any other pending one goes back to Reserved.
                AddAction(menu, stay.Status == HotelStayStatus.Reserved ? "Confirmar reserva" : "Voltar a reservado",
                    () => _ = ChangeState(stay, stay.Status == HotelStayStatus.Reserved ? HotelStayStatus.Confirmed : HotelStayStatus.Reserved));
                AddAction(menu, "Check-in", () => _ = ChangeState(stay, HotelStayStatus.CheckedIn));
                AddAction(menu, "Anular reserva", () => _ = ChangeState(stay, HotelStayStatus.Cancelled));
            }
            if (board.Access.ChangeStatus && stay.Status == HotelStayStatus.CheckedIn)
                AddAction(menu, "Check-out", () => _ = ChangeState(stay, HotelStayStatus.CheckedOut));
            // Either Move or Swap access offers the move dialog, for movable or checked-in stays;
            // PlaceStay then limits which fields each right can change.
            if ((board.Access.Move || board.Access.Swap) && (stay.CanMove || stay.Status == HotelStayStatus.CheckedIn))
                AddAction(menu, "Mover / ajustar datas", () => _ = PlaceStay(stay));
            // Swapping needs both Move and Swap, and a movable stay.
            if (board.Access.Move && board.Access.Swap && stay.CanMove)
                AddAction(menu, "Trocar com outra reserva", () => _ = SwapStays(stay));
        }
        if (board.Access.ViewAccounts && stay.Status != HotelStayStatus.Blocked)
            AddAction(menu, "Conta do quarto", () => _ = ShowCharges(stay, Owner));
        // Transfers are offered for any stay that is neither blocked nor cancelled.
        if (board.Access.Transfers && board.Access.EditStay && stay.Status is not (HotelStayStatus.Blocked or HotelStayStatus.Cancelled))
            AddAction(menu, "Novo transfer", () => _ = OpenTransferAsync(null, stay));
        return menu;
    }

    /// <summary>
    /// Only check-out and cancellation ask for confirmation first; declining returns without
    /// saving. A blocked stay is labelled as unblocking, since its cancellation lifts the block.
    /// </summary>
    private async Task ChangeState(HotelStay stay, HotelStayStatus state)
    {
        var action = stay.Status == HotelStayStatus.Blocked ? "Desbloquear" : HotelCalendar.Label(state);
        if ((state == HotelStayStatus.CheckedOut || state == HotelStayStatus.Cancelled)
            && !Confirm($"{action} o fólio #{stay.Id} no quarto {stay.RoomNumber}?", action))
            return;
        await SaveAsync(ct => _service.SetStatusAsync(stay, state, ct), $"Fólio #{stay.Id} actualizado.");
    }

    private async Task PlaceStay(HotelStay stay)
    {
        if (_board is null) return;
        var form = new HotelForm(Owner, $"Mover reserva · Fólio #{stay.Id}");
        var inHouse = stay.Status == HotelStayStatus.CheckedIn;
        // A checked-in stay may go to rooms that can host, others to rooms that can be reserved.
        // The current room is always listed so the selection can stay unchanged.
        var rooms = _board.Rooms.Where(room => (inHouse ? room.CanHost : room.CanReserve) || room.Id == stay.RoomId).ToArray();
        var room = form.Choice("Quarto", rooms, rooms.FirstOrDefault(item => item.Id == stay.RoomId), "Display");
        var from = form.Date("Check-in", stay.CheckIn);
        var through = form.Date("Check-out", stay.CheckOut);
        // A checked-in stay keeps its check-in date. Without Move access both dates are locked,
        // leaving only the room to change.
        from.IsEnabled = !inHouse && _board.Access.Move;
        through.IsEnabled = _board.Access.Move;
        if (inHouse)
            form.Row("Mudança de quarto", OperationsUi.Text("O novo quarto é ocupado a partir de hoje.", 13), null);
        HotelPlacement? change = null;
        // The callback reads room and dates through the HotelForm helpers, each with its message
        // for a missing value, and builds the placement from them. A cancelled form returns
        // without saving.
        if (!form.Edit(() =>
        {
            var selected = HotelForm.Selected<HotelRoom>(room, "Seleccione um quarto.");
            var start = HotelForm.SelectedDate(from, "Indique o check-in.");
            var end = HotelForm.SelectedDate(through, "Indique o check-out.");
            change = new HotelPlacement(stay, selected.Id, start, end);
        }, "Guardar"))
            return;
        if (change is not null)
            await SaveAsync(ct => _service.MoveAsync(change, null, ct), "Reserva actualizada.");
    }

    private async Task SwapStays(HotelStay stay)
    {
        if (_board is null) return;
        // Any other movable stay on the board can be the partner.
        var candidates = _board.Stays.Where(item => item.Id != stay.Id && item.CanMove).ToArray();
        var form = new HotelForm(Owner, $"Trocar a posição do fólio #{stay.Id}");
        var choice = form.Choice("Outra reserva", candidates, null, "Display");
        form.Row("Datas", OperationsUi.Text("Cada reserva conserva o seu número de noites.", 13), null);
        HotelStay? other = null;
        // Returns when the form is cancelled or no partner was picked.
        if (!form.Edit(() => other = HotelForm.Selected<HotelStay>(choice, "Seleccione a segunda reserva."), "Guardar") || other is null) return;
        // Guards the AddDays calls below, which would go past DateTime.MaxValue. If the other
        // stay's check-in is two days before the calendar's last day and this stay has five
        // nights, 2 < 5 and the swap is refused.
        if ((DateTime.MaxValue.Date - other.CheckIn).Days < stay.Nights || (DateTime.MaxValue.Date - stay.CheckIn).Days < other.Nights)
        {
            ShowStatus("As datas da troca excedem o calendário.", true);
            return;
        }
        // Each stay takes the other's room and check-in and keeps its own nights. For example,
        // three nights in room A from day 1 and two nights in room B from day 10 become days 10 to
        // 13 in B and days 1 to 3 in A. Both moves go in one MoveAsync call.
        var first = new HotelPlacement(stay, other.RoomId, other.CheckIn, other.CheckIn.AddDays(stay.Nights));
        var second = new HotelPlacement(other, stay.RoomId, stay.CheckIn, stay.CheckIn.AddDays(other.Nights));
        await SaveAsync(ct => _service.MoveAsync(first, second, ct), "Reservas trocadas.");
    }

    /// <summary>
    /// A new room needs AddRoom; an existing room opens read-only without EditRoom.
    /// </summary>
    private Task EditRoom(HotelRoom? original)
    {
        if (_board is null || _loading || IsSaving || original is null && !_board.Access.AddRoom) return Task.CompletedTask;
        var current = original ?? new HotelRoom();
        var editor = new RoomEditor { view = this, original = original, current = current };
        var form = new HotelForm(Owner, original is null ? "Novo quarto" : "Quarto " + original.Number);
        editor.number = form.Input("Número", current.Number, 20);
        editor.group = form.Input("Grupo", current.GroupName, 50);
        var roomTypes = _board.RoomTypes;
        var type = editor.type = form.Choice("Tipologia", roomTypes, roomTypes.FirstOrDefault(editor.IsCurrentType), "Name");
        // A "no state" entry with id 0 comes first, and board states with id 0 are dropped so it
        // is not repeated.
        var states = new[] { new HotelRoomState(0, "Sem estado", false, false, false) }.Concat(_board.RoomStates.Where(row => row.Id != 0)).ToArray();
        editor.state = form.Choice("Estado físico", states, states.FirstOrDefault(editor.IsCurrentState), "Name");
        editor.beds = form.Input("Camas", current.Beds, 2);
        editor.adults = form.Input("Adultos", current.Adults, 2);
        editor.children = form.Input("Crianças", current.Children, 2);
        editor.price1 = form.Input("PVP 1", current.Price1, 24);
        editor.price2 = form.Input("PVP 2", current.Price2, 24);
        editor.price3 = form.Input("PVP 3", current.Price3, 24);
        editor.phone = form.Input("Telefone", current.Phone, 25);
        editor.rubric = form.Input("Rubrica", current.Rubric, 20);
        editor.notes = form.Input("Observações", current.Notes, 4000, true);
        // Shows the cleaning status with its time, or a fixed text when the room has no cleaning
        // time.
        form.Row("Limpeza", OperationsUi.Text(current.LastCleaned is { } time ? $"{current.Cleaning} · {time:dd/MM/yyyy HH:mm}" : "Sem registo de limpeza", 13), null);
        if (original is not null && !_board.Access.EditRoom)
        {
            form.ShowReadOnly();
            return Task.CompletedTask;
        }
        // Picking a type fills in its beds, adults and children.
        type.SelectionChanged += editor.TypeChanged;
        form.Submit(editor.Apply, editor.Save, "Guardar", ShortcutAction.Save);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the other editors there is no board, loading or access check here. A new type starts
    /// with colour 0, two adults, no children and one bed, in the constructor order Id, Name,
    /// Abbreviation, Color, Adults, Children, Beds.
    /// </summary>
    private Task EditRoomType(HotelRoomType? original)
    {
        var current = original ?? new HotelRoomType(0, "", "", 0, 2, 0, 1);
        var form = new HotelForm(Owner, original is null ? "Nova tipologia" : "Tipologia · " + original.Name);
        var name = form.Input("Designação", current.Name, 50);
        var abbreviation = form.Input("Abreviatura", current.Abbreviation, 20);
        var color = form.Input("Código de cor", current.Color, 8);
        var adults = form.Input("Adultos", current.Adults, 2);
        var children = form.Input("Crianças", current.Children, 2);
        var beds = form.Input("Camas", current.Beds, 2);
        // Apply replaces current with a new type built from the fields: the name is required, and
        // colour, adults, children and beds must parse as integers. Save then passes that value
        // and the original to the service, with the form's error callback.
        form.Submit(() => current = new HotelRoomType(current.Id, HotelForm.RequiredText(name, "Designação"), abbreviation.Text,
                HotelForm.Integer(color, "Código de cor"), HotelForm.Integer(adults, "Adultos"), HotelForm.Integer(children, "Crianças"), HotelForm.Integer(beds, "Camas")),
            error => SaveAsync(ct => _service.SaveRoomTypeAsync(current, original, ct), "Tipologia guardada.", error), "Guardar", ShortcutAction.Save);
        return Task.CompletedTask;
    }
}
