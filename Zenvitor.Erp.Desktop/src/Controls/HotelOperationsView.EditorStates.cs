/*
 * Holds the small state objects that the hotel operations view wires into its dialogs. Filters
 * decide which channels, room types, tabs, rooms and stays match. Editors read form controls back
 * into immutable records and pass a cached save delegate to the view's SaveAsync. Editors work in
 * two steps: Apply validates and copies control values, throwing HotelOperationException with a
 * user message, and Save then hands off to the service. One StayEditor is shared by two previews.
 * StayAccountPreview loads the stay's account, stores it on StayRatePreview and reruns its
 * calculation, so the nightly VAT and gross figures can come from saved account lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView : UserControl, IDisposable
{
    private sealed partial class ReservationDetailsEditor
    {
        internal bool IsCurrentChannel(ChannelFilter item)
        {
            // Used as a predicate to pick the list entry whose channel matches the reservation
            // being edited.
            return (item.Channel == current.Channel);
        }

        internal void ClearAgency()
        {
            // Resets the id together with the shown name, so the next ReadDetails reports no
            // agency.
            agencyId = 0;
            agencyName!.Text = "";
        }

        internal HotelReservationDetails ReadDetails()
        {
            // With no channel selected, or a filter whose channel is null, the enum default is
            // sent. Reference and number are trimmed; the agency name is taken as shown.
            // DecimalValue gets the field label for its error message.
            return new HotelReservationDetails((channel!.SelectedItem as ChannelFilter)?.Channel.GetValueOrDefault() ?? default, reference!.Text.Trim(), agencyId, agencyName!.Text, number!.Text.Trim(), Zenvitor.Erp.Desktop.Controls.HotelForm.DecimalValue(value!, "Valor do voucher"));
        }
    }

    private sealed class RoomTypeFilter
    {
        /// <summary>
        /// When null, IsSelected is false for every type, since a lifted comparison of an int with
        /// null is false.
        /// </summary>
        public int? selectedType;

        internal bool IsSelected(HotelRoomType type)
        {
            return (type.Id == selectedType);
        }
    }

    private sealed class ReopenedTab
    {
        /// <summary>
        /// Header of the tab being replaced; object.Equals makes value-equal headers match, and a
        /// null header matches a null oldTab.
        /// </summary>
        public object? oldTab;

        internal bool HasOldHeader(TabItem item)
        {
            return object.Equals(item.Header, oldTab);
        }
    }

    private sealed class StayFilter
    {
        public int type;

        /// <summary>
        /// Null means no room restriction; otherwise only stays in these room ids pass.
        /// </summary>
        public HashSet<int>? rooms;

        public HotelStayStatus? state;

        public HotelBookingChannel? origin;

        public string? query;

        internal bool HasType(HotelRoom room)
        {
            return room.TypeId == type;
        }

        /// <summary>
        /// Each criterion applies only when it is set, and a stay must pass all of them; the text
        /// query is checked last.
        /// </summary>
        internal bool Includes(HotelStay stay)
        {
            if (rooms != null && !rooms.Contains(stay.RoomId))
            {
                return false;
            }
            if (state.HasValue && stay.Status != state)
            {
                return false;
            }
            if (origin.HasValue && stay.BookingChannel != origin)
            {
                return false;
            }
            // The query is matched against the guest, company and room number, both ids as text,
            // the references, the voucher number, notes and agency.
            return Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Matches(query!, [stay.Guest, stay.Company, stay.RoomNumber, stay.Id.ToString(), stay.ReservationId.ToString(), stay.Reference, stay.Notes, stay.Agency, stay.OriginReference, stay.VoucherNumber]);
        }
    }

    private sealed class StayEditor
    {
        /// <summary>
        /// True when editing a room block instead of a reservation: Apply then requires notes and
        /// skips guest, pricing and occupancy fields, and CanPick allows any room.
        /// </summary>
        public bool block;

        /// <summary>
        /// Working copy that Apply rebuilds; original keeps the stay as loaded, and both are passed
        /// to SaveStayAsync.
        /// </summary>
        public HotelStay? value;

        public DatePicker? arrival;

        public DatePicker? departure;

        public TextBox? price;

        public ComboBox? roomBox;

        public HotelOperationsView? view;

        public HotelStay? original;

        public HotelForm? form;

        public Func<Task>? refreshAccountSummary;

        public ComboBox? tier;

        public ComboBox? tariff;

        public HotelBoard? board;

        public HotelStayDurationEditor? durationEditor;

        public TextBox? notes;

        public HotelEntitySearch? guest;

        public HotelEntitySearch? company;

        public DatePicker? confirmed;

        public TextBox? adults;

        public TextBox? children;

        public TextBox? reference;

        public CheckBox? transfer;

        public CheckBox? bed;

        public Func<HotelReservationDetails>? readReservationDetails;

        /// <summary>
        /// Filled on first Save and reused, so every save passes the same delegate instance.
        /// </summary>
        public Func<CancellationToken, Task>? saveStay;

        /// <summary>
        /// In a block any room may be picked. For a reservation, a room that cannot be reserved is
        /// offered only if it is the stay's current room.
        /// </summary>
        internal bool CanPick(HotelRoom candidate)
        {
            if (!block && !candidate.CanReserve)
            {
                return candidate.Id == value!.RoomId;
            }
            return true;
        }

        internal bool IsCurrentRoom(HotelRoom candidate)
        {
            return candidate.Id == value!.RoomId;
        }

        internal bool IsCurrentTariff(HotelTariff item)
        {
            return item.Id == value!.TariffId;
        }

        /// <summary>
        /// Routed-event signature so it can be attached directly to a button; the arguments are
        /// ignored.
        /// </summary>
        internal async void RefreshAccount(object? _, RoutedEventArgs __)
        {
            await refreshAccountSummary!();
        }

        internal void UpdatePrice()
        {
            // Runs only when both a room and a tier are selected; otherwise the typed price is
            // left alone.
            if ((roomBox!.SelectedItem is HotelRoom selected) && (tier!.SelectedItem is int priceTier))
            {
                int tariffId = (this.tariff!.SelectedItem as HotelTariff)?.Id ?? 0;
                // Lookup order: the board row for the room's type and the selected tariff (0 when
                // none), then a TypeId 0 row for that tariff.
                HotelPrice? boardPrice = Enumerable.FirstOrDefault(board!.Prices, (HotelPrice row) => row.TypeId == selected.TypeId && row.TariffId == tariffId) ?? Enumerable.FirstOrDefault(board.Prices, (HotelPrice row) => row.TypeId == 0 && row.TariffId == tariffId);
                // When the lookup gives no rate, the room's own price is used: tier 2 gives
                // Price2, tier 3 gives Price3, and any other tier gives Price1.
                decimal nightlyRate = boardPrice?.ForTier(priceTier) ?? priceTier switch
                {
                    2 => selected.Price2, 
                    3 => selected.Price3, 
                    _ => selected.Price1, 
                };
                // Up to six decimals with no trailing zeros, so 85.50 shows as 85.5 with the UI
                // culture's separator.
                price!.Text = nightlyRate.ToString("0.######", OperationsUi.Culture);
            }
        }

        internal void RoomChanged(object _, SelectionChangedEventArgs __)
        {
            UpdatePrice();
        }

        internal void TierChanged(object _, SelectionChangedEventArgs __)
        {
            UpdatePrice();
        }

        internal void TariffChanged(object _, SelectionChangedEventArgs __)
        {
            UpdatePrice();
        }

        internal async void OpenCharges()
        {
            await view!.ShowCharges(original!, form!);
            // The charges dialog can change the account, so the summary is reloaded, but only
            // while the stay form is still open.
            if (form!.IsVisible && refreshAccountSummary != null)
            {
                await refreshAccountSummary();
            }
        }

        internal async void OpenReception()
        {
            await view!.ShowReception(original!, form!);
        }

        internal void OpenInvoice()
        {
            // The form closes first; then InvoiceRequested, if subscribed, receives the working
            // copy's invoice id.
            form!.Close();
            view!.InvoiceRequested?.Invoke(value!.InvoiceId);
        }

        internal async void PrintVoucher()
        {
            await view!.PrintVoucherAsync(original!);
        }

        internal async void OpenHistory()
        {
            await view!.ShowHistory(original!, form!);
        }

        /// <summary>
        /// The checks up to the guest/company test run before value changes. Reservation fields are
        /// parsed after the room, dates and notes have already been written into value.
        /// </summary>
        internal void Apply()
        {
            HotelRoom room = Zenvitor.Erp.Desktop.Controls.HotelForm.Selected<HotelRoom>(roomBox!, "Seleccione um quarto.");
            DateTime checkIn = Zenvitor.Erp.Desktop.Controls.HotelForm.SelectedDate(arrival!, "Indique o check-in.");
            DateTime checkOut = Zenvitor.Erp.Desktop.Controls.HotelForm.SelectedDate(departure!, "Indique o check-out.");
            // Equal dates are rejected too, so a stay always spans at least one night.
            if (checkOut <= checkIn)
            {
                throw new HotelOperationException("O check-out deve ser posterior ao check-in.");
            }
            durationEditor?.Validate();
            if (block && string.IsNullOrWhiteSpace(notes!.Text))
            {
                throw new HotelOperationException("Indique o motivo do bloqueio.");
            }
            // Either a guest or a company name is enough.
            if (!block && string.IsNullOrWhiteSpace(guest!.Input.Text) && string.IsNullOrWhiteSpace(company!.Input.Text))
            {
                throw new HotelOperationException("Indique o hóspede ou a empresa.");
            }
            value = value! with { RoomId = room.Id, CheckIn = checkIn, CheckOut = checkOut, Notes = notes!.Text.Trim() };
            if (!block)
            {
                // Check boxes count only when checked; an indeterminate state counts as false.
                value = value with { Confirmation = confirmed!.SelectedDate, GuestId = guest!.EntityId, Guest = guest.Input.Text.Trim(), CompanyId = company!.EntityId, Company = company.Input.Text.Trim(), Adults = Zenvitor.Erp.Desktop.Controls.HotelForm.Integer(adults!, "Adultos"), Children = Zenvitor.Erp.Desktop.Controls.HotelForm.Integer(children!, "Crianças"), TariffId = (tariff!.SelectedItem as HotelTariff)?.Id ?? 0, PriceTier = (int)tier!.SelectedItem, NightlyRate = Zenvitor.Erp.Desktop.Controls.HotelForm.DecimalValue(price!, "Diária"), Reference = reference!.Text.Trim(), Transfer = transfer!.IsChecked == true, ExtraBed = bed!.IsChecked == true };
            }
            // Reservation details are merged last, on top of the fields above.
            if (readReservationDetails != null)
            {
                value = value.WithReservationDetails(readReservationDetails());
            }
        }

        internal Task<bool> Save(Action<string> error)
        {
            // The success message depends on whether a block or a reservation is saved.
            return view!.SaveAsync(saveStay ?? (saveStay = SaveStay), block ? "Bloqueio guardado." : "Reserva guardada.", error);
        }

        internal Task SaveStay(CancellationToken ct)
        {
            // Passes both the edited stay and the loaded one to the service.
            return view!._service.SaveStayAsync(value!, original!, ct);
        }
    }

    private sealed class StayRatePreview
    {
        public TextBlock? dailyRate;

        public TextBlock? dailyVat;

        public TextBlock? dailyGross;

        public TextBlock? lodging;

        public HotelAccount? account;

        public StayEditor? editor;

        internal void Update()
        {
            // All four figures are reset first, so any early return leaves dashes instead of stale
            // values.
            dailyRate!.Text = "—";
            dailyVat!.Text = "—";
            dailyGross!.Text = "—";
            lodging!.Text = "—";
            if (editor!.arrival!.SelectedDate is not DateTime arrival || editor.departure!.SelectedDate is not DateTime departure)
            {
                return;
            }
            // Rejects an unparsable price, a negative price or one above 999,999,999,999.
            if (!(departure > arrival) || !decimal.TryParse(editor.price!.Text, NumberStyles.Number, OperationsUi.Culture, out var result) || result < 0m || result > 999999999999L)
            {
                return;
            }
            // Whole days between the dates, e.g. 10th to 13th gives 3 nights.
            int nights = (departure - arrival).Days;
            dailyRate.Text = Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(result);
            // Saved figures are used only when an account is loaded and the form's room, rate and
            // dates equal the saved stay.
            bool savedStayShown = account != null && account.Stay.RoomId == (editor.roomBox!.SelectedItem as HotelRoom)?.Id && account.Stay.NightlyRate == result && account.Stay.CheckIn == arrival && account.Stay.CheckOut == departure;
            // Otherwise lodging is estimated as nights × rate, e.g. 3 × 80 shows 240 marked
            // "(base)".
            lodging.Text = (savedStayShown && account!.LodgingVatKnown) ? Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(account!.Lodging) : (Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(nights * result) + " (base)");
            if (!savedStayShown || !account!.LodgingVatKnown)
            {
                return;
            }
            // Taking two lines is enough to tell whether there is exactly one non-voided lodging
            // line; with none or several, VAT and gross stay as dashes.
            HotelAccountLine[] lodgingLines = Enumerable.ToArray(Enumerable.Take(Enumerable.Where(account!.Lines, (HotelAccountLine line) => line.IsLodging && !line.Voided), 2));
            if (lodgingLines.Length == 1)
            {
                HotelAccountLine lodgingLine = lodgingLines[0];
                // VAT per night is the discounted unit price times the VAT rate, rounded: a unit
                // price of 100 with a 10% discount and 6% VAT gives 90 × 0.06 = 5.4.
                decimal vatPerNight = HotelTourismPolicy.Money(lodgingLine.UnitPrice * (1m - lodgingLine.DiscountPercent / 100m) * lodgingLine.VatRate / 100m);
                dailyVat.Text = Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(vatPerNight);
                // Gross is the unrounded discounted price plus the rounded VAT, here 90 + 5.4 =
                // 95.4.
                dailyGross.Text = Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(lodgingLine.UnitPrice * (1m - lodgingLine.DiscountPercent / 100m) + vatPerNight);
            }
        }

        internal void ArrivalChanged(object _, SelectionChangedEventArgs __)
        {
            Update();
        }

        internal void DepartureChanged(object _, SelectionChangedEventArgs __)
        {
            Update();
        }

        internal void PriceChanged(object _, TextChangedEventArgs __)
        {
            Update();
        }
    }

    private sealed class StayAccountPreview
    {
        public TextBlock? extras;

        public TextBlock? tourism;

        public TextBlock? credits;

        public TextBlock? balance;

        public StackPanel? recent;

        public StayRatePreview? rates;

        internal async Task RefreshAsync()
        {
            try
            {
                // The account is stored on the rate preview before the visibility check, so later
                // rate updates can use it.
                HotelAccount account = await rates!.editor!.view!._service.GetAccountAsync(rates.editor.original!.Id, rates.editor.view._lifetime.Token);
                rates.account = account;
                // Stops without touching controls if the view is disposed or the stay form is
                // closed.
                if (rates.editor.view._disposed || !rates.editor.form!.IsVisible)
                {
                    return;
                }
                // Extras are non-voided debit lines (Direction "D") that are neither lodging nor
                // tourism charges.
                HotelAccountLine[] extraLines = Enumerable.ToArray(Enumerable.Where(rates.account.Lines, (HotelAccountLine line) => !line.Voided && !line.IsLodging && !line.IsTourism && line.Direction == "D"));
                extras!.Text = $"{Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(rates.account.Extras)} · {extraLines.Length} movimento(s)";
                tourism!.Text = Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(rates.account.TourismCharges);
                credits!.Text = Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(rates.account.Credits);
                // When lodging VAT is unknown, the balance is marked as excluding VAT still to be
                // worked out.
                balance!.Text = Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(rates.account.Balance) + (rates.account.LodgingVatKnown ? "" : " + IVA por apurar");
                recent!.Children.Clear();
                // Shows the last three extras in list order, last-listed first.
                HotelAccountLine[] recentLines = Enumerable.Take(Enumerable.Reverse(extraLines), 3).ToArray();
                for (int i = 0; i < recentLines.Length; i++)
                {
                    HotelAccountLine line = recentLines[i];
                    recent!.Children.Add(OperationsUi.Text($"{line.Date:dd/MM} · {line.Description} · {Zenvitor.Erp.Desktop.Controls.HotelOperationsView.Money(line.Debit)}", 12.0));
                }
                if (extraLines.Length == 0)
                {
                    recent.Children.Add(OperationsUi.Text("Sem consumos registados", 12.0));
                }
                // Reruns the rate preview now that the account is set.
                rates.Update();
            }
            catch (OperationCanceledException) when (rates!.editor!.view!._disposed)
            {
            }
            catch (Exception)
            {
                // Cancellation is swallowed silently only when the view is disposed. Any other
                // failure marks the account unavailable if the form is still shown.
                if (rates!.editor!.form!.IsVisible)
                {
                    extras!.Text = "Conta indisponível";
                }
            }
        }
    }

    private sealed class CheckOutEditor
    {
        /// <summary>
        /// Set by Apply and compared in Save against the stay's current check-out.
        /// </summary>
        public DateTime checkOut;

        public HotelStay? current;

        public StayEditor? editor;

        /// <summary>
        /// Cached on first Save and reused on later saves.
        /// </summary>
        public Func<CancellationToken, Task>? moveCheckOut;

        internal void Apply()
        {
            // Duration is validated before the departure date is read.
            editor!.durationEditor!.Validate();
            checkOut = Zenvitor.Erp.Desktop.Controls.HotelForm.SelectedDate(editor.departure!, "Indique o check-out.");
        }

        internal Task<bool> Save(Action<string> report)
        {
            // An unchanged date counts as success without calling the service.
            if (checkOut == current!.CheckOut)
            {
                return Task.FromResult(result: true);
            }
            return editor!.view!.SaveAsync(moveCheckOut ?? (moveCheckOut = MoveCheckOut), "Data de saída actualizada.", report);
        }

        internal Task MoveCheckOut(CancellationToken ct)
        {
            // The placement keeps the stay's room and check-in, so only the check-out moves.
            return editor!.view!._service.MoveAsync(new HotelPlacement(current!, current!.RoomId, current!.CheckIn, checkOut), null, ct);
        }
    }

    private sealed partial class RoomEditor
    {
        /// <summary>
        /// Working copy that Apply replaces; IsCurrentType and IsCurrentState compare against it.
        /// </summary>
        public HotelRoom? current;

        public ComboBox? type;

        public TextBox? beds;

        public TextBox? adults;

        public TextBox? children;

        public TextBox? number;

        public TextBox? group;

        public ComboBox? state;

        public TextBox? price1;

        public TextBox? price2;

        public TextBox? price3;

        public TextBox? phone;

        public TextBox? rubric;

        public TextBox? notes;

        public HotelOperationsView? view;

        public HotelRoom? original;

        public Func<CancellationToken, Task>? saveRoom;

        internal bool IsCurrentType(HotelRoomType row)
        {
            return (row.Id == current!.TypeId);
        }

        internal bool IsCurrentState(HotelRoomState row)
        {
            return (row.Id == current!.StateId);
        }

        /// <summary>
        /// Arguments are nullable so it can be called directly to prefill fields. Bed count is at
        /// least 1, and typed values are overwritten with the type's defaults.
        /// </summary>
        internal void TypeChanged(object? _, SelectionChangedEventArgs? __)
        {
            if (type!.SelectedItem is HotelRoomType hotelRoomType)
            {
                beds!.Text = Math.Max(1, hotelRoomType.Beds).ToString();
                adults!.Text = hotelRoomType.Adults.ToString();
                children!.Text = hotelRoomType.Children.ToString();
            }
        }

        internal void Apply()
        {
            // Number and type are required; a missing state becomes 0. Group, phone, rubric and
            // notes are taken as typed.
            current = current! with { Number = Zenvitor.Erp.Desktop.Controls.HotelForm.RequiredText(number!, "Número"), GroupName = group!.Text, TypeId = Zenvitor.Erp.Desktop.Controls.HotelForm.Selected<HotelRoomType>(type!, "Seleccione a tipologia.").Id, StateId = (state!.SelectedItem as HotelRoomState)?.Id ?? 0, Beds = Zenvitor.Erp.Desktop.Controls.HotelForm.Integer(beds!, "Camas"), Adults = Zenvitor.Erp.Desktop.Controls.HotelForm.Integer(adults!, "Adultos"), Children = Zenvitor.Erp.Desktop.Controls.HotelForm.Integer(children!, "Crianças"), Price1 = Zenvitor.Erp.Desktop.Controls.HotelForm.DecimalValue(price1!, "PVP 1"), Price2 = Zenvitor.Erp.Desktop.Controls.HotelForm.DecimalValue(price2!, "PVP 2"), Price3 = Zenvitor.Erp.Desktop.Controls.HotelForm.DecimalValue(price3!, "PVP 3"), Phone = phone!.Text, Rubric = rubric!.Text, Notes = notes!.Text };
        }

        internal Task<bool> Save(Action<string> error)
        {
            // Caches the delegate on first save, the same way the stay editors do.
            return view!.SaveAsync(saveRoom ?? (saveRoom = SaveRoom), "Quarto guardado.", error);
        }
    }
}
