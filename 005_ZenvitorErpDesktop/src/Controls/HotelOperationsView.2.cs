using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Zenvitor.Erp.Application.Commercial;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Application.Printing;
using Zenvitor.Erp.Desktop.Views;
using Zenvitor.Erp.Desktop.Services;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView : UserControl, IDisposable
{
    private Task EditStay(HotelStay? original, HotelRoom? room = null, DateTime? date = null, bool block = false)
    {
        // Ignored while the board is missing, still loading or already saving, so no second form
        // or save can start.
        if (_board is null || _loading || IsSaving)
            return Task.CompletedTask;
        // A stay already in Blocked status is always edited as a block, even when opened from the
        // plain "Ficha" action.
        block = block || original?.Status == HotelStayStatus.Blocked;
        var canSave = block
            ? _board.Access.Block && original?.Locked != true
            : original is null ? _board.Access.AddStay : _board.Access.EditStay && original.CanMove;
        // Only an in-house stay that is neither locked nor billed qualifies. original is known
        // non-null here once the status test passes.
        var canMove = !block && _board.Access.Move
            && original?.Status == HotelStayStatus.InHouse && original.Locked == false && original.Billed == false;
        // && binds tighter than ||, so this returns when a new stay cannot be saved, or when the
        // user can neither save, move nor view stays, lists or accounts. Any other case opens the
        // form, read-only if needed.
        if (original is null && !canSave || !canSave && !canMove
            && !_board.Access.ViewStays && !_board.Access.List && !_board.Access.ViewAccounts)
            return Task.CompletedTask;
        // A new record spans one night from the clicked date, or from the board start. Blocks
        // carry zero adults.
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
        if (!block)
        {
            form.UseReservationLayout();
            form.UseSection(HotelReservationSection.Identity);
            form.Row("Reserva", OperationsUi.Text(value.ReservationId > 0 ? $"#{value.ReservationId}" : "Nova", 14), null);
        }
        // Rooms flagged Blocked are excluded, so a stay in such a room opens with no room selected
        // and must pick one before saving.
        var rooms = _board.Rooms.Where(item => !item.Blocked).ToArray();
        var roomChoice = form.Choice("Quarto", rooms, rooms.FirstOrDefault(item => item.Id == value.RoomId), "Display");
        if (!block)
        {
            form.Row("Estado", OperationsUi.Text(value.StatusName, 14),
                value.Status == HotelStayStatus.InHouse ? "#DCF5E4" : "#E8F1F8");
            form.UseSection(HotelReservationSection.Dates);
        }
        var arrival = form.Date("Check-in", value.CheckIn);
        var departure = form.Date("Check-out", value.CheckOut);
        HotelEntitySearch? guest = null, company = null;
        HotelStayDurationEditor? durationEditor = null;
        TextBox? adults = null;
        TextBox? children = null;
        TextBox? price = null;
        TextBox? reference = null;
        ComboBox? tariff = null;
        ComboBox? tier = null;
        DatePicker? confirmed = null;
        CheckBox? transfer = null, bed = null;
        Func<Task>? refreshAccountSummary = null;
        if (!block)
        {
            confirmed = form.Date("Confirmação", value.Confirmation);
            form.UseSection(HotelReservationSection.Occupancy);
            durationEditor = new HotelStayDurationEditor(arrival, departure, canSave || canMove);
            form.Row("Noites", durationEditor, null);
            adults = form.Input("Adultos", value.Adults, 2);
            children = form.Input("Crianças", value.Children, 2);
            form.UseSection(HotelReservationSection.Rate);
            // "Sem tarifa" is always the first entry with Id 0. Board tariffs with Id 0 are
            // dropped so that Id is not listed twice.
            var tariffs = new[] { new HotelTariff(0, "Sem tarifa", "") }.Concat(_board.Tariffs.Where(item => item.Id != 0)).ToArray();
            // Only new stays default to the tariff named NORMAL, matched case-insensitively.
            // Otherwise, or when there is none, the stay's own tariff is preselected.
            var defaultTariff = original is null
                ? tariffs.FirstOrDefault(item => item.Name.Equals("NORMAL", StringComparison.OrdinalIgnoreCase)) : null;
            tariff = form.Choice("Tarifa", tariffs, defaultTariff ?? tariffs.FirstOrDefault(item => item.Id == value.TariffId), "");
            tier = form.Choice("Escalão de preço", new[] { 1, 2, 3 }, value.PriceTier, "");
            price = form.Input("Diária base", value.NightlyRate, 24);
            transfer = form.Check("Transfer", value.Transfer);
            bed = form.Check("Cama extra", value.ExtraBed);
            form.UseSection(HotelReservationSection.Finance);
            var dailyRate = OperationsUi.Text(string.Empty, 13);
            var lodging = OperationsUi.Text(string.Empty, 13);
            var dailyVat = OperationsUi.Text(string.Empty, 13);
            var dailyGross = OperationsUi.Text(string.Empty, 13);
            form.Row("Diária", dailyRate, null);
            form.Row("IVA por diária", dailyVat, null);
            form.Row("Diária com IVA", dailyGross, null);
            form.Row("Alojamento", lodging, null);
            TextBox? account = null;
            if (original is not null && _board.Access.ViewAccounts)
            {
                var extras = OperationsUi.Text(string.Empty, 13);
                extras.Text = "A carregar…";
                var tourism = OperationsUi.Text(string.Empty, 13);
                var credits = OperationsUi.Text(string.Empty, 13);
                var balance = OperationsUi.Text(string.Empty, 17);
                balance.FontWeight = FontWeights.SemiBold;
                form.Row("Consumos", extras, "#FCECEF");
                form.Row("Taxa de turismo", tourism, null);
                form.Row("Créditos", credits, "#EEF2F6");
                form.Row("Saldo da conta", balance, "#DCF5E4");
                var recent = new StackPanel();
                form.Row("Últimos consumos", recent, null);
                // The summary is fetched when the form loads. The text updates go through the
                // owner's dispatcher so the controls are touched on the UI thread.
                refreshAccountSummary = async () =>
                {
                    var summary = await _service.AccountSummaryAsync(original.Id);
                    Owner.Dispatcher.Invoke(() =>
                    {
                        extras.Text = summary.Extras.ToString("N2");
                        tourism.Text = summary.Tourism.ToString("N2");
                        credits.Text = summary.Credits.ToString("N2");
                        balance.Text = summary.Balance.ToString("N2");
                        recent.Children.Clear();
                        // An empty consumption list still shows a single placeholder line.
                        var lines = summary.Recent.Count != 0
                            ? summary.Recent.Select(line => $"{line.Date:dd/MM}  {line.Description}  ·  {line.Amount:N2}")
                            : Enumerable.Repeat("Sem consumos registados.", 1);
                        foreach (var line in lines)
                            recent.Children.Add(OperationsUi.Text(line, 12,
                                OperationsUi.Muted, wrap: true));
                    });
                };
                form.Loaded += async (_, _) => await refreshAccountSummary();
            }
            // The rate is not computed on screen. Changing room, tariff, tier, dates or base rate
            // only shows a notice that the save will calculate it. The room notice appears only
            // when the choice differs from the stay's current room.
            roomChoice.SelectionChanged += (_, _) =>
            {
                if ((roomChoice.SelectedItem as HotelRoom)?.Id is { } roomId && roomId != value.RoomId)
                    form.StatusText = "O tarifário e a diária serão calculados ao gravar.";
            };
            tariff.SelectionChanged += (_, _) => form.StatusText = "O tarifário e a diária serão calculados ao gravar.";
            tier.SelectionChanged += (_, _) => form.StatusText = "O tarifário e a diária serão calculados ao gravar.";
            arrival.SelectedDateChanged += (_, _) => form.StatusText = "O tarifário e a diária serão calculados ao gravar.";
            departure.SelectedDateChanged += (_, _) => form.StatusText = "O tarifário e a diária serão calculados ao gravar.";
            price.TextChanged += (_, _) => form.StatusText = "O tarifário e a diária serão calculados ao gravar.";
            if (original is null)
                form.StatusText = "O tarifário e a diária serão calculados ao gravar.";
            form.UseSection(HotelReservationSection.Guest);
            guest = new HotelEntitySearch(form, _service, "Hóspede", value.Guest, value.GuestId, canSave);
            company = new HotelEntitySearch(form, _service, "Empresa", value.Company, value.CompanyId, canSave);
            form.Row("Hóspede", guest, null);
            form.Row("Empresa", company, null);
        }
        var notes = form.Input(block ? "Motivo" : "Observações", value.Notes, 4000, true);
        if (!block)
            reference = form.Input("Referência", value.Reference, 30);
        Func<HotelReservationDetailsInput?>? readReservationDetails = null;
        // The extra reservation fields are offered and saved only when a new stay is created.
        if (!block && original is null)
            readReservationDetails = ReservationFields(form, value.ReservationDetails);
        if (!block && original is not null)
        {
            form.Row("Origem", OperationsUi.Text(value.Origin, 13), null);
            if (value.OriginReference.Length > 0)
                form.Row("Referência da origem", OperationsUi.Text(value.OriginReference, 13), null);
            if (value.Agency.Length > 0)
                form.Row("Agência / intermediário", OperationsUi.Text(value.Agency, 13), null);
            if (value.VoucherNumber.Length > 0)
                form.Row("Voucher", OperationsUi.Text(
                    value.VoucherValue == 0 ? value.VoucherNumber : $"{value.VoucherNumber} · {value.VoucherValue:N2}", 13), null);
        }
        if (block)
            form.Row("Estado", OperationsUi.Text(value.StatusName, 14), null);
        if (original is not null)
        {
            if (!block && _board.Access.ViewAccounts)
                form.Action("Conta e consumos", () => _ = ShowCharges(value, Owner));
            // An account can be closed only for a departed stay whose check-out is today or
            // earlier and that is neither billed nor locked.
            if (!block && _board.Access.CloseAccounts && value.Status == HotelStayStatus.Departed
                && value.CheckOut <= HotelCalendar.Today && !value.Billed && !value.Locked)
                form.Action("Fechar conta", () => _ = CheckoutAsync(value));
            if (value.InvoiceId > 0)
                form.Action($"Documento #{value.InvoiceId}",
                    () => _commercial?.Open(value.InvoiceId));
            if (!block && _board.Access.Print && CanPrintVoucher(value))
                form.Action("Imprimir voucher", () => _ = PrintVoucherAsync(value));
            if (_board.Access.ViewStays)
                form.Action("Histórico", () => _ = ShowHistory(value, Owner));
        }
        // The in-house path wins over canSave. Every field but check-out is read-only, and saving
        // sends the new departure and the notes to MoveInHouseAsync. A cleared check-out falls
        // back to the stay's current one.
        if (canMove)
        {
            var current = original!;
            form.SetReadOnlyExcept(departure);
            var checkOut = current.CheckOut;
            form.Submit(() => { }, error => SaveAsync(ct => _service.MoveInHouseAsync(current, departure.SelectedDate ?? checkOut,
                    notes.Text, ct), "Reserva actualizada.", error), "Guardar", ShortcutAction.Save);
            return Task.CompletedTask;
        }
        if (!canSave)
        {
            form.ShowReadOnly();
            return Task.CompletedTask;
        }
        form.Submit(() => { }, error => SaveAsync(async ct =>
        {
            var start = HotelForm.SelectedDate(arrival, "Indique o check-in.");
            var end = HotelForm.SelectedDate(departure, "Indique o check-out.");
            // At least one night is required: check-out on the check-in date is rejected.
            if (end <= start)
                throw new ArgumentException("O check-out deve ser posterior ao check-in.");
            if (end.Date > DateTime.MaxValue.Date)
                throw new ArgumentException("O check-out excede o intervalo suportado pelo calendário operacional.");
            if (block)
            {
                var selected = HotelForm.Selected<HotelRoom>(roomChoice, "Seleccione um quarto.");
                value.RoomId = selected.Id;
                value.CheckIn = start;
                value.CheckOut = end;
                value.Notes = notes.Text.Trim();
                // The block reason must have at least three characters after trimming.
                if (value.Notes.Length < 3) throw new ArgumentException("Indique o motivo do bloqueio.");
                await (original is null ? _service.AddBlockAsync(value, ct) : _service.UpdateBlockAsync(value, ct));
                return;
            }
            // The hotel currency falls back to the Angola code when the board has none.
            var currency = _board.HotelCurrency?.Code ?? HotelCurrencyInfo.Angola.Code;
            var amount = ParseMoney(HotelForm.RequiredText(price!, "Diária base"), "Diária base", currency);
            HotelGuestSelection? hotelGuest = guest!.SelectedId is { } guestId
                ? new(guestId, guest.Text) : null;
            HotelCompanySelection? hotelCompany;
            if (company!.SelectedId is { } companyId)
                hotelCompany = new(companyId, company.Text);
            else
            {
                // Typed company text with no search match is kept as a name-only company with a
                // null id. Blank text means no company.
                var companyName = company.Text;
                hotelCompany = string.IsNullOrWhiteSpace(companyName)
                    ? null : new HotelCompanySelection(null, companyName);
            }
            var tariffId = HotelForm.Selected<HotelTariff>(tariff!, "Seleccione uma tarifa.").Id;
            // Only a change to a real tariff on an existing stay asks for confirmation, because it
            // reprices the nightly rate and the dated charges. Declining aborts the whole save
            // through OperationCanceledException.
            if (original is not null && tariffId > 0 && tariffId != value.TariffId
                && !Owner.Confirm("Alterar tarifa",
                    "A alteração da tarifa recalcula o valor da diária e todos os consumos por data.", "Recalcular"))
            {
                throw new OperationCanceledException();
            }
            var voidInvoice = false;
            // On a folio with an issued document, changes to fiscal fields are refused outright.
            // Any other change requires the user to agree to void the document, which is marked
            // void before the stay is saved.
            if (original?.InvoiceId > 0)
            {
                if (ChangedReservationFiscalField(value))
                    throw new ArgumentException("O documento emitido do folio pertence a outro beneficiario: emita uma nota de credito antes de alterar o beneficiario, hospede ou identificacao fiscal.");
                voidInvoice = Owner.AskYesNo("Fólio com documento",
                    $"Este folio tem o documento #{original.InvoiceId} emitido. A actualizacao exige anular primeiro o documento; em seguida pode recalcular a estadia.", "Anular documento");
                if (!voidInvoice)
                    throw new OperationCanceledException();
                _commercial?.MarkVoid(original.InvoiceId);
            }
            // A blank guest is stored as "Sem hóspede". The status is never changed here: existing
            // stays keep theirs, and new ones start as Reserved.
            var stay = new HotelStay
            {
                Id = original?.Id ?? 0,
                RoomId = HotelForm.Selected<HotelRoom>(roomChoice, "Seleccione um quarto.").Id,
                GuestId = hotelGuest?.Id,
                Guest = hotelGuest?.Name ?? (guest.Text.Length == 0 ? "Sem hóspede" : guest.Text),
                TariffId = tariffId,
                TariffName = HotelForm.Selected<HotelTariff>(tariff!, "Seleccione uma tarifa.").Name,
                TariffBlocked = HotelForm.Selected<HotelTariff>(tariff!, "Seleccione uma tarifa.").Blocked,
                PriceTier = HotelForm.Selected<int>(tier!, "Seleccione um escalão."),
                Room = roomChoice.SelectedItem is HotelRoom selectedRoom ? selectedRoom.Number : "",
                CheckIn = start,
                CheckOut = end,
                Status = original?.Status ?? value.Status,
                Adults = HotelForm.Integer(adults!, "Adultos"),
                Children = HotelForm.Integer(children!, "Crianças"),
                CompanyId = hotelCompany?.Id,
                Company = hotelCompany?.Name ?? "",
                NightlyRate = amount,
                Transfer = transfer!.IsChecked == true,
                ExtraBed = bed!.IsChecked == true,
                Notes = notes.Text.Trim(),
                Reference = reference!.Text.Trim(),
            };
            var savedId = await (original is null ? _service.AddStayAsync(stay, ct) : _service.UpdateStayAsync(stay, ct));
            // The folio update is announced only when a document was voided and the save returned
            // an id.
            if (voidInvoice && savedId > 0 && original is not null)
                await _service.AnnounceFolioUpdateAsync(original.InvoiceId, savedId, ct);
            if (readReservationDetails is not null)
                await _service.SaveReservationDetailsAsync(savedId, readReservationDetails(), ct);
            // The confirmation date is saved on every save, including when it is cleared.
            await _service.SaveConfirmationAsync(savedId, confirmed!.SelectedDate, ct);
        }, original is null ? "Reserva criada." : "Fólio actualizado.", error), "Guardar", ShortcutAction.Save);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Locked or billed stays get no status, move or swap actions, only the sheet, history,
    /// voucher, account and transfer entries the user's access allows.
    /// </summary>
    private ContextMenu StayMenu(HotelBoard board, HotelStay stay)
    {
        var menu = new ContextMenu();
        AddAction(menu, "Ficha", () => _ = EditStay(stay));
        if (board.Access.ViewStays)
            AddAction(menu, "Histórico de alterações", async () => await ShowHistory(stay, Owner));
        if (board.Access.EditStay && CanEditReservationMetadata(stay))
            AddAction(menu, "Origem e voucher", () => EditReservationMetadata(stay));
        if (board.Access.Print && CanPrintVoucher(stay))
            AddAction(menu, "Imprimir voucher", async () => await PrintVoucherAsync(stay));
        if (!stay.Locked && !stay.Billed)
        {
            // Unblocking is done by cancelling the block record.
            if (board.Access.Block && stay.Status == HotelStayStatus.Blocked)
                AddAction(menu, "Desbloquear", () => _ = ChangeState(stay, HotelStayStatus.Cancelled));
            if (board.Access.ChangeStatus && stay.IsPending)
            {
                // A pending stay toggles between Reserved and Confirmed.
                AddAction(menu, stay.Status == HotelStayStatus.Reserved ? "Confirmar reserva" : "Voltar a reservado",
                    () => _ = ChangeState(stay, stay.Status == HotelStayStatus.Reserved ? HotelStayStatus.Confirmed : HotelStayStatus.Reserved));
                AddAction(menu, "Check-in", () => _ = ChangeState(stay, HotelStayStatus.InHouse));
                AddAction(menu, "Anular reserva", () => _ = ChangeState(stay, HotelStayStatus.Cancelled));
            }
            if (board.Access.ChangeStatus && stay.Status == HotelStayStatus.InHouse)
                AddAction(menu, "Check-out", () => _ = ChangeState(stay, HotelStayStatus.Departed));
            // Offered to users with Move or Swap access. Swapping requires both rights and a
            // movable stay.
            if ((board.Access.Move || board.Access.Swap) && (stay.CanMove || stay.Status == HotelStayStatus.InHouse))
                AddAction(menu, "Mover / ajustar datas", () => _ = PlaceStay(stay));
            if (board.Access.Move && board.Access.Swap && stay.CanMove)
                AddAction(menu, "Trocar com outra reserva", () => _ = SwapStays(stay));
        }
        if (board.Access.ViewAccounts && stay.Status != HotelStayStatus.Blocked)
            AddAction(menu, "Conta do quarto", () => _ = ShowCharges(stay, Owner));
        if (board.Access.Transfers && board.Access.EditStay && stay.Status is not (HotelStayStatus.Blocked or HotelStayStatus.Cancelled))
            AddAction(menu, "Novo transfer", () => _ = EditTransfer(null, stay));
        return menu;
    }

    /// <summary>
    /// Only check-out and cancellation ask for confirmation; unblocking also counts as
    /// cancellation. For a block the prompt reads "Desbloquear" instead of the status label.
    /// </summary>
    private async Task ChangeState(HotelStay stay, HotelStayStatus state)
    {
        var action = stay.Status == HotelStayStatus.Blocked ? "Desbloquear" : HotelCalendar.Label(state);
        if ((state == HotelStayStatus.Departed || state == HotelStayStatus.Cancelled)
            && !Confirm($"{action} o fólio #{stay.Id} no quarto {stay.RoomNumber}?", action))
            return;
        await SaveAsync(ct => _service.SetStatusAsync(stay, state, ct), $"Fólio #{stay.Id} actualizado.");
    }

    private async Task PlaceStay(HotelStay stay)
    {
        if (_board is null) return;
        var form = new HotelForm(Owner, $"Mover reserva · Fólio #{stay.Id}");
        var inHouse = stay.Status == HotelStayStatus.InHouse;
        // In-house stays may only go to rooms that can host, others to rooms that can be reserved.
        // The current room is always listed so it stays preselected.
        var rooms = _board.Rooms.Where(room => (inHouse ? room.CanHost : room.CanReserve) || room.Id == stay.RoomId).ToArray();
        var room = form.Choice("Quarto", rooms, rooms.FirstOrDefault(item => item.Id == stay.RoomId), "Display");
        var from = form.Date("Check-in", stay.CheckIn);
        var through = form.Date("Check-out", stay.CheckOut);
        // An in-house guest's check-in cannot change, and the room change applies from today.
        // Without Move access, only the room can change.
        from.IsEnabled = !inHouse && _board.Access.Move;
        through.IsEnabled = _board.Access.Move;
        if (inHouse)
            form.Row("Mudança de quarto", OperationsUi.Text("O novo quarto é ocupado a partir de hoje.", 13), null);
        HotelPlacement? change = null;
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
        var candidates = _board.Stays.Where(item => item.Id != stay.Id && item.CanMove).ToArray();
        var form = new HotelForm(Owner, $"Trocar a posição do fólio #{stay.Id}");
        var choice = form.Choice("Outra reserva", candidates, null, "Display");
        form.Row("Datas", OperationsUi.Text("Cada reserva conserva o seu número de noites.", 13), null);
        HotelStay? other = null;
        if (!form.Edit(() => other = HotelForm.Selected<HotelStay>(choice, "Seleccione a segunda reserva."), "Guardar") || other is null) return;
        // Guards against AddDays overflowing DateTime.MaxValue when each stay is moved to the
        // other's check-in with its own length.
        if ((DateTime.MaxValue.Date - other.CheckIn).Days < stay.Nights || (DateTime.MaxValue.Date - stay.CheckIn).Days < other.Nights)
        {
            ShowStatus("As datas da troca excedem o calendário.", true);
            return;
        }
        // Each stay takes the other's room and check-in but keeps its own number of nights.
        // Example: a 3-night stay from the 10th and a 2-night stay from the 20th in room 5 become
        // room 5 from the 20th to the 23rd, and the old room from the 10th to the 12th.
        var first = new HotelPlacement(stay, other.RoomId, other.CheckIn, other.CheckIn.AddDays(stay.Nights));
        var second = new HotelPlacement(other, stay.RoomId, stay.CheckIn, stay.CheckIn.AddDays(other.Nights));
        // Both placements go in a single MoveAsync call.
        await SaveAsync(ct => _service.MoveAsync(first, second, ct), "Reservas trocadas.");
    }

    /// <summary>
    /// Creating a room requires AddRoom. Existing rooms open read-only without EditRoom.
    /// </summary>
    private Task EditRoom(HotelRoom? original)
    {
        if (_board is null || _loading || IsSaving || original is null && !_board.Access.AddRoom) return Task.CompletedTask;
        var current = original ?? new HotelRoom();
        var form = new HotelForm(Owner, original is null ? "Novo quarto" : "Quarto " + original.Number);
        var number = form.Input("Número", current.Number, 20);
        var group = form.Input("Grupo", current.GroupName, 50);
        var roomTypes = _board.RoomTypes;
        var type = form.Choice("Tipologia", roomTypes, roomTypes.FirstOrDefault(row => row.Id == current.TypeId), "Name");
        // "Sem estado" with Id 0 always leads the list; board states with Id 0 are dropped to
        // avoid a duplicate.
        var states = new[] { new HotelRoomState(0, "Sem estado", false, false, false) }.Concat(_board.RoomStates.Where(row => row.Id != 0)).ToArray();
        var state = form.Choice("Estado físico", states, states.FirstOrDefault(row => row.Id == current.StateId), "Name");
        var beds = form.Input("Camas", current.Beds, 2);
        var adults = form.Input("Adultos", current.Adults, 2);
        var children = form.Input("Crianças", current.Children, 2);
        var price1 = form.Input("PVP 1", current.Price1, 24);
        var price2 = form.Input("PVP 2", current.Price2, 24);
        var price3 = form.Input("PVP 3", current.Price3, 24);
        var phone = form.Input("Telefone", current.Phone, 25);
        var rubric = form.Input("Rubrica", current.Rubric, 20);
        var notes = form.Input("Observações", current.Notes, 4000, true);
        form.Row("Limpeza", OperationsUi.Text(current.LastCleaned is { } time ? $"{current.Cleaning} · {time:dd/MM/yyyy HH:mm}" : "Sem registo de limpeza", 13), null);
        if (original is not null && !_board.Access.EditRoom)
        {
            form.ShowReadOnly();
            return Task.CompletedTask;
        }
        // Picking a type that IsLodging accepts resets the physical state to the board's ready
        // state.
        type.SelectionChanged += (_, _) =>
        {
            if ((type.SelectedItem as HotelRoomType)?.Id is { } typeId && IsLodging(typeId))
                state.SelectedItem = states.FirstOrDefault(row => row.Id == _board.ReadyRoomStateId);
        };
        form.Submit(() => { }, error => SaveAsync(async ct =>
        {
            var selectedType = HotelForm.Selected<HotelRoomType>(type, "Seleccione uma tipologia.");
            var selectedState = HotelForm.SelectedOrNull<HotelRoomState>(state);
            // Only PVP 1 is required. The cleaning status and time are carried over unchanged.
            var room = new HotelRoom(current.Id, HotelForm.RequiredText(number, "Número"), group.Text,
                selectedType.Id, HotelForm.Integer(beds, "Camas"), HotelForm.Integer(adults, "Adultos"), HotelForm.Integer(children, "Crianças"),
                ParseMoney(HotelForm.RequiredText(price1, "PVP 1"), "PVP 1"), ParseMoney(price2.Text, "PVP 2"), ParseMoney(price3.Text, "PVP 3"),
                selectedType.Name, selectedType.Color, false, 0, notes.Text.Trim(), phone.Text.Trim(), rubric.Text.Trim(), _board.HotelCurrency?.Code ?? HotelCurrencyInfo.Angola.Code,
                current.Cleaning, current.LastCleaned, selectedState?.Id, selectedState?.Name ?? "");
            if (original is null)
                await _service.AddRoomAsync(room, ct);
            else
                await _service.UpdateRoomAsync(room, ct);
        }, original is null ? "Quarto criado." : "Quarto actualizado.", error), "Guardar", ShortcutAction.Save);
        return Task.CompletedTask;
    }

    private Task EditRoomType(HotelRoomType? original)
    {
        // A new type starts with colour 0, two adults, no children and one bed.
        var current = original ?? new HotelRoomType(0, "", "", 0, 2, 0, 1);
        var form = new HotelForm(Owner, original is null ? "Nova tipologia" : "Tipologia · " + original.Name);
        var name = form.Input("Designação", current.Name, 50);
        var abbreviation = form.Input("Abreviatura", current.Abbreviation, 20);
        var color = form.Input("Código de cor", current.Color, 8);
        var adults = form.Input("Adultos", current.Adults, 2);
        var children = form.Input("Crianças", current.Children, 2);
        var beds = form.Input("Camas", current.Beds, 2);
        // The record is rebuilt from the fields before the save, and the colour code must parse as
        // an integer. The original, or null for a new type, is passed along with it.
        form.Submit(() => current = new HotelRoomType(current.Id, HotelForm.RequiredText(name, "Designação"), abbreviation.Text,
                HotelForm.Integer(color, "Código de cor"), HotelForm.Integer(adults, "Adultos"), HotelForm.Integer(children, "Crianças"), HotelForm.Integer(beds, "Camas")),
            error => SaveAsync(ct => _service.SaveRoomTypeAsync(current, original, ct), "Tipologia guardada.", error), "Guardar", ShortcutAction.Save);
        return Task.CompletedTask;
    }
}
