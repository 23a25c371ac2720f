/*
 * Handles the room board's drag-and-drop, day menus, stay colours, the checkout reception and
 * reservation vouchers, plus the view's toolbar and filter handlers. DragAt turns a drag over a
 * room track into a day and one or two proposed placements, and ValidateDrop checks them against
 * other stays before they are returned. ShowReception loads a checkout preview from _service and
 * builds a HotelForm from it. Once that form closes, it acts on what was chosen inside: reopen
 * with another billing entity, hand on a prepared draft, or report an issued document. The voucher
 * path edits reservation details or prints them as a FlowDocument, while filter handlers redraw
 * and date handlers only update the period indicator.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

sealed partial class HotelOperationsView : UserControl, IDisposable
{
    (HotelPlacement First, HotelPlacement? Second)? DragAt(
        HotelBoard board,
        HotelRoom room,
        HotelStay[] existing,
        Canvas track,
        DragEventArgs e)
    {
        // A drop is ignored while saving or loading, and when the payload is not a MapDrag started
        // by this same view instance.
        if (IsSaving || _loading || e.Data.GetData(DragFormat) is not MapDrag drag || !ReferenceEquals(drag.Source, this)) return null;

        double x = e.GetPosition(track).X;
        // Points outside the track width are rejected here, before DayAt would clamp them onto the
        // first or last visible day.
        if (x < 0 || x >= track.ActualWidth) return null;
        DateTime day = DayAt(x);
        var stay = drag.Stay;
        bool active = stay.Status == HotelStayStatus.CheckedIn;
        // Resizing keeps the room and check-in and moves check-out to the day after the hovered
        // day. A check-in on day 5 dropped on day 8 gives check-out on day 9, which is four
        // nights. The resize is refused for another room or for a day before check-in.
        if (drag.Resize)
        {
            return stay.RoomId != room.Id || day < stay.CheckIn
                ? null
                : ValidateDrop(board, existing, new HotelPlacement(stay, room.Id, stay.CheckIn, day.AddDays(1)), null);
        }
        // A checked-in stay can only change room, and its dates are kept. Dropping it on its own
        // room or on a room that cannot host is refused.
        if (active)
        {
            if (room.Id == stay.RoomId || !room.CanHost) return null;
        }
        if (!active && !room.CanReserve) return null;
        // For a checked-in stay, the hovered day must be its check-in, today, or the same offset
        // into the stay at which the bar was grabbed.
        if (active && day != stay.CheckIn && day != HotelCalendar.Today && (day - stay.CheckIn).Days != drag.Offset) return null;

        // Take(2) is enough to tell whether no stay, exactly one stay or several stays cover the
        // hovered day. The dragged stay itself is excluded.
        var blockingStays = existing.Where(other => other.Id != stay.Id && other.CheckIn <= day && day < other.CheckOut).Take(2).ToArray();
        if (blockingStays.Length > 0)
        {
            // A swap needs exactly one blocking stay, the board's Swap permission, and both stays
            // movable.
            if (blockingStays.Length != 1 || !board.Access.Swap || !stay.CanMove || !blockingStays[0].CanMove) return null;
            var other = blockingStays[0];
            // These checks keep the AddDays calls below from passing DateTime.MaxValue, where they
            // would throw, once each stay takes the other's check-in.
            if ((DateTime.MaxValue.Date - other.CheckIn).Days < stay.Nights
                || (DateTime.MaxValue.Date - stay.CheckIn).Days < other.Nights)
            {
                return null;
            }
            // The dragged stay takes the other's check-in in the target room for its own length,
            // and the other moves to the dragged stay's room and check-in. A 3-night stay from day
            // 10 swapped with a 2-night stay from day 14 becomes days 14 to 17 in the new room,
            // and the other becomes days 10 to 12 in the old room.
            return ValidateDrop(
                board,
                existing,
                new HotelPlacement(stay, room.Id, other.CheckIn, other.CheckIn.AddDays(stay.Nights)),
                new HotelPlacement(other, stay.RoomId, stay.CheckIn, stay.CheckIn.AddDays(other.Nights)));
        }

        // Keeps day.AddDays(-Offset) below from going under DateTime.MinValue.
        if (!active && (day - DateTime.MinValue).Days < drag.Offset) return null;
        // The start is the hovered day minus the drag Offset: with Offset 2, dropping on day 12
        // starts the stay on day 10. A checked-in stay keeps its own check-in.
        var start = active ? stay.CheckIn : day.AddDays(-drag.Offset);
        if ((DateTime.MaxValue.Date - start).Days < stay.Nights) return null;
        return ValidateDrop(board, existing, new HotelPlacement(stay, room.Id, start, start.AddDays(stay.Nights)), null);
    }

    static (HotelPlacement First, HotelPlacement? Second)? ValidateDrop(
        HotelBoard board,
        HotelStay[] existing,
        HotelPlacement first,
        HotelPlacement? second)
    {
        // A candidate is busy when a stay other than the two being moved sits in the same room
        // with overlapping dates. Excluding both stays lets a swap ignore the positions they are
        // leaving.
        bool busy(IEnumerable<HotelStay> stays, HotelPlacement candidate) => stays.Any(other =>
            other.Id != first.Original.Id && other.Id != second?.Original.Id
            && other.RoomId == candidate.RoomId
            && HotelCalendar.Overlaps(candidate.CheckIn, candidate.CheckOut, other.CheckIn, other.CheckOut));
        if (busy(existing, first)) return null;
        if (second is { } other)
        {
            // The second placement is checked against the board's stays that are not checked out
            // rather than against existing. The two placements must also not overlap each other
            // when they land in the same room.
            if (busy(board.Stays.Where(stay => stay.Status != HotelStayStatus.CheckedOut), other) || first.RoomId == other.RoomId
                && HotelCalendar.Overlaps(first.CheckIn, first.CheckOut, other.CheckIn, other.CheckOut))
            {
                return null;
            }
        }
        return (first, second);
    }

    /// <summary>
    /// Maps a pixel offset to a day. With a DayWidth of 40, x = 130 gives index 3, so _start plus
    /// three days. The index is clamped so it never passes the last visible day, which is _end
    /// minus one.
    /// </summary>
    DateTime DayAt(double x) => _start.AddDays(Math.Clamp((int)(x / DayWidth), 0, (_end - _start).Days - 1));

    /// <summary>
    /// Walks up from the hit element until the track is reached and reports whether a Button tagged
    /// with a HotelStay was passed. The loop stops at anything that is not a Visual, since
    /// VisualTreeHelper.GetParent throws for non-visual objects.
    /// </summary>
    static bool FindStayBar(DependencyObject? source, Canvas track)
    {
        while (source is Visual && !ReferenceEquals(source, track))
        {
            if (source is Button { Tag: HotelStay }) return true;
            source = VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>
    /// Builds the right-click menu for a day cell, adding each entry only when the board's access
    /// flags allow it. A new reservation also needs a room that accepts reservations.
    /// </summary>
    ContextMenu DayMenu(HotelBoard board, HotelRoom room, DateTime date)
    {
        var menu = new ContextMenu();
        if (board.Access.AddStay && room.CanReserve) AddAction(menu, "Nova reserva", async () => await EditStay(null, room, date));
        if (board.Access.Block) AddAction(menu, "Bloquear", async () => await EditStay(null, room, date, true));
        if (board.Access.ViewRooms) AddAction(menu, "Ficha do quarto", async () => await EditRoom(room));
        return menu;
    }

    /// <summary>
    /// Maps each stay status to a fixed brush, with a fallback for any other value.
    /// </summary>
    static Brush StayColor(HotelStayStatus status) => OperationsUi.Brush(status switch
    {
        HotelStayStatus.Reserved => "#285683",
        HotelStayStatus.Confirmed => "#8A5506",
        HotelStayStatus.CheckedIn => "#08766B",
        HotelStayStatus.CheckedOut => "#8B3354",
        HotelStayStatus.Invoiced => "#663F86",
        HotelStayStatus.Blocked => "#4C5360",
        _ => "#606E75"
    });

    /// <summary>
    /// When this is null, the legacy issuance buttons are left out of the reception form, and only
    /// draft preparation or read-only viewing remains.
    /// </summary>
    public Func<HotelReceptionPreview, CancellationToken, Task>? OpenLegacyReceptionAsync { get; set; }

    /// <summary>
    /// billingEntityId picks the entity the document is billed to. Choosing another entity closes
    /// the form and calls this method again with the new id.
    /// </summary>
    async Task ShowReception(HotelStay stay, Window owner, int? billingEntityId = null)
    {
        try
        {
            var preview = await _service.GetReceptionPreviewAsync(stay.Id, billingEntityId, _lifetime.Token);
            // The view may have been disposed while the preview loaded, and in that case no window
            // is opened.
            if (_disposed) return;
            var form = new HotelForm(owner, $"Fechar conta · Fólio #{stay.Id}")
            {
                Width = Math.Min(805, SystemParameters.WorkArea.Width)
            };
            form.Row("Documento", OperationsUi.Text(preview.DocumentType));
            var entity = new DockPanel { LastChildFill = true };
            int? nextEntity = null;
            // Only the chosen client id is recorded here. The form is closed, and the reopening
            // happens after the form returns, further down.
            var change = Button("Escolher entidade", () =>
            {
                var client = ClientLookup(form, false);
                if (client == null) return;
                nextEntity = client.Id;
                form.Close();
            });
            DockPanel.SetDock(change, Dock.Right);
            entity.Children.Add(change);
            entity.Children.Add(OperationsUi.Text(preview.Entity));
            form.Row("Entidade", entity);

            var grid = ReadOnlyGrid();
            grid.MaxHeight = 245;
            grid.MinHeight = 110;
            OperationsUi.Column(grid, "Tipo", nameof(HotelReceptionEntry.Category), width: 165);
            OperationsUi.Column(grid, "Descrição", nameof(HotelReceptionEntry.Description), width: 220);
            OperationsUi.Column(grid, "Documento", nameof(HotelReceptionEntry.Document), width: 85);
            OperationsUi.Column(grid, "Valor", nameof(HotelReceptionEntry.Amount), number: true, width: 112, format: "N2");
            grid.ItemsSource = preview.Entries;
            form.Row("Movimentos", grid);
            form.Row("Total do documento", OperationsUi.Text(Money(preview.InvoiceTotal)));
            form.Row("Adiantamentos pagos", OperationsUi.Text(Money(preview.Advances)));
            if (preview.OtherCredits != 0)
            {
                form.Row("Outros créditos", OperationsUi.Text(Money(preview.OtherCredits)));
            }
            var balance = OperationsUi.Text(Money(preview.ToReceive), 18);
            balance.FontWeight = FontWeights.SemiBold;
            form.Row("Saldo a receber", balance);
            foreach (var issue in preview.BlockingIssues)
            {
                form.Row("A rever", OperationsUi.Text(issue, 13, OperationsUi.Brush("#A12740")));
            }
            foreach (var warning in preview.Warnings)
            {
                form.Row("Nota", OperationsUi.Text(warning, 13));
            }
            // Set by the verification below once a settled document id is found, and read after
            // the form closes.
            int issuedId = 0;
            if (preview.CanPrepare && OpenLegacyReceptionAsync is { } openLegacy)
            {
                var issuance = OperationsUi.Text("O VB6 abre a recepção para confirmar a emissão e liquidar a conta.", 13);
                form.Row("Emissão", issuance);
                // Shared by both buttons, so that a launch and a verification do not overlap, and
                // repeated clicks do nothing while one is running.
                bool opening = false;
                form.Action("Emitir no VB6", async () =>
                {
                    if (opening) return;
                    opening = true;
                    try
                    {
                        // Any failure, cancellation included, is reported in the form text rather
                        // than rethrown, so the form stays open.
                        await openLegacy(preview, _lifetime.Token);
                        issuance.Text = "A recepção VB6 foi aberta. Conclua a impressão, transmissão e liquidação no VB6; depois volte a este separador para validar se o fólio ficou fechado.";
                        issuance.Foreground = OperationsUi.Brush("#08766B");
                    }
                    catch
                    {
                        issuance.Text = "Não foi possível iniciar a recepção VB6. Nada foi emitido nesta janela; a operação continua aberta.";
                        issuance.Foreground = OperationsUi.Brush("#A12740");
                    }
                    finally
                    {
                        opening = false;
                    }
                });

                // Reloads the preview for fresh blocking issues and looks up the settlement of the
                // previewed document. The form closes with issuedId only for a settled result with
                // a positive document id; otherwise the text explains which case applies.
                async Task verifyIssuedCheckoutAsync()
                {
                    if (opening) return;
                    try
                    {
                        opening = true;
                        var refreshed = await _service.GetReceptionPreviewAsync(stay.Id, billingEntityId, _lifetime.Token);
                        var settlement = await _service.FindReceptionSettlementAsync(preview, _lifetime.Token);
                        if (settlement is { Settled: true })
                        {
                            // Settled alone is not enough. The form closes only once the issued
                            // document's id is visible.
                            if (settlement.DocumentId > 0)
                            {
                                issuedId = settlement.DocumentId;
                                form.Close();
                                return;
                            }
                            issuance.Text = "O estado foi actualizado, mas o documento emitido ainda não está disponível na consulta.";
                            issuance.Foreground = OperationsUi.Brush("#A12740");
                            return;
                        }
                        var state = new StringBuilder("A emissão ainda não foi confirmada. ");
                        // A settlement that exists but is not settled means the document is there
                        // with a balance still open, while null means no document was found.
                        state.Append(settlement is not null
                            ? "O documento existe, mas o saldo ainda está por receber. Conclua a liquidação no VB6 e valide novamente; a operação continua aberta."
                            : "O documento ainda não ficou registado; confirme o estado real no VB6 e valide de novo, nada foi alterado.");
                        foreach (var issue in refreshed.BlockingIssues)
                        {
                            state.Append(' ').Append(issue);
                        }
                        issuance.Text = state.ToString();
                        issuance.Foreground = OperationsUi.Brush("#A12740");
                    }
                    finally
                    {
                        opening = false;
                    }
                }
                form.Action("Verificar emissão", () =>
                {
                    _ = verifyIssuedCheckoutAsync();
                });
            }
            // Set only when the draft was prepared and the view is still alive.
            long draftId = 0;
            if (preview.CanPrepare)
            {
                // Nothing is read from fields, so the apply callback is empty. The handler returns
                // false once the view is disposed, which keeps draftId at 0 so no draft is handed
                // on.
                form.Submit(() => { }, async error =>
                {
                    // The draft is prepared from the reviewed snapshot; a repeat with the same
                    // snapshot returns the same draft.
                    var result = await _service.PrepareReceptionDraftAsync(stay.Id, preview.Snapshot, billingEntityId, _lifetime.Token);
                    if (_disposed) return false;
                    draftId = result;
                    return true;
                }, preview.DraftId.HasValue ? "Abrir ou actualizar rascunho" : "Preparar rascunho", ShortcutAction.Save);
            }
            else form.ShowReadOnly();
            // These results are read after Submit or ShowReadOnly returns. A change of entity
            // comes first: the method reopens with the new id and returns without handling a draft
            // or an issued document.
            if (nextEntity.HasValue)
            {
                await ShowReception(stay, owner, nextEntity.GetValueOrDefault());
                return;
            }
            // Closes the calling window when it is a HotelForm, then raises the draft event with
            // the prepared id.
            if (draftId > 0)
            {
                (owner as HotelForm)?.Close();
                ReceptionDraftRequested?.Invoke(draftId);
            }
            // The board is refreshed before InvoiceRequested, so it already reflects the closed
            // stay.
            if (issuedId > 0)
            {
                (owner as HotelForm)?.Close();
                await RefreshAsync();
                InvoiceRequested?.Invoke(issuedId);
            }
        }
        catch (OperationCanceledException) when (_disposed) { }
        catch (Exception exception)
        {
            // Only HotelOperationException messages are shown as they are; other errors get a
            // generic text. Cancellation stays silent only when it comes from disposal.
            if (!_disposed) ZenvitorMessageBox.Show(owner, exception is HotelOperationException ? exception.Message : "Não foi possível preparar o fecho da conta.", "Fechar conta");
        }
    }

    /// <summary>
    /// Origin and voucher details stay editable only for unlocked, unbilled stays that are neither
    /// checked out nor blocked. Printing a voucher needs only the status check.
    /// </summary>
    static bool CanEditReservationMetadata(HotelStay stay) =>
        !stay.Locked && !stay.Billed && stay.Status is not (HotelStayStatus.CheckedOut or HotelStayStatus.Blocked);

    static bool CanPrintVoucher(HotelStay stay) =>
        stay.Status is not (HotelStayStatus.CheckedOut or HotelStayStatus.Blocked);

    void EditReservationMetadata(HotelStay stay)
    {
        // Needs the EditStay permission on a loaded board and no load or save in progress;
        // otherwise the request is dropped without a message.
        if (_board?.Access?.EditStay != true || _loading || IsSaving) return;
        if (!CanEditReservationMetadata(stay))
        {
            ShowStatus("A origem e o voucher já não podem ser alterados para este fólio.", true);
            return;
        }
        var form = new HotelForm(Owner, $"Origem e voucher · Reserva #{stay.ReservationId}");
        var values = stay.ReservationDetails;
        form.Row("Reserva", OperationsUi.Text($"{stay.RoomNumber} · {stay.Caption}", 13));
        var read = ReservationFields(form, values);
        // Submit first copies the field values through read, then saves them, passing the status
        // text along to SaveAsync.
        form.Submit(() => values = read(), error =>
            SaveAsync(ct => _service.UpdateReservationDetailsAsync(stay, values, ct), "Origem e voucher guardados.", error), "Guardar", ShortcutAction.Save);
    }

    /// <summary>
    /// Adds the origin, reference, voucher and agency rows to form and returns a reader that builds
    /// the details from the editor's state each time it is called. The agency id lives in the
    /// editor, so the search and clear buttons change it without touching current.
    /// </summary>
    Func<HotelReservationDetails> ReservationFields(HotelForm form, HotelReservationDetails current)
    {
        var editor = new ReservationDetailsEditor { current = current, agencyId = current.AgencyId };
        var channels = Enum.GetValues<HotelBookingChannel>()
            .Select(channel => new ChannelFilter(channel, HotelReservationDetails.ChannelName(channel))).ToArray();
        // Single throws unless exactly one channel matches the current one.
        editor.channel = form.Choice("Origem da reserva", channels,
            channels.Single(editor.IsCurrentChannel), nameof(ChannelFilter.Name));
        editor.reference = form.Input("Referência da origem", current.OriginReference, 100);
        editor.number = form.Input("Número do voucher", current.VoucherNumber, 50);
        editor.value = form.Input("Valor do voucher", current.VoucherValue, 24);
        var agencyName = editor.agencyName = OperationsUi.Text(current.Agency, 13);
        var agencyRow = new DockPanel();
        var find = OperationsUi.Button(form, "Pesquisar", () =>
        {
            var agency = ClientLookup(form, true);
            if (agency == null) return;
            // A lookup result without an id is stored as agency 0.
            editor.agencyId = agency.Id ?? 0;
            agencyName.Text = agency.Name;
        });
        var clear = OperationsUi.Button(form, "Limpar", editor.ClearAgency);
        // Both buttons dock right in the order they are added, so the clear button sits at the far
        // right, the search button sits next to it, and the name fills the remaining space.
        DockPanel.SetDock(clear, Dock.Right);
        DockPanel.SetDock(find, Dock.Right);
        agencyRow.Children.Add(clear);
        agencyRow.Children.Add(find);
        agencyRow.Children.Add(agencyName);
        form.Row("Agência / intermediário", agencyRow);
        return editor.ReadDetails;
    }

    async Task PrintVoucherAsync(HotelStay stay)
    {
        try
        {
            // The voucher is loaded before the print dialog opens, so a load failure is reported
            // without the dialog ever showing.
            var voucher = await _service.GetVoucherAsync(stay.ReservationId, _lifetime.Token);
            if (_disposed) return;
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return;
            var document = BuildVoucherDocument(voucher, _establishment);
            // The document is sized to the printable area of the printer chosen in the dialog.
            document.PageWidth = dialog.PrintableAreaWidth;
            document.PageHeight = dialog.PrintableAreaHeight;
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, $"Voucher da reserva {stay.ReservationId}");
        }
        catch (OperationCanceledException) when (_disposed) { }
        catch (Exception exception)
        {
            var message = exception is HotelOperationException ? exception.Message : "Não foi possível preparar a impressão do voucher.";
            // The error is shown over the active window, or over the view's Owner when no window
            // is active.
            ZenvitorMessageBox.Show(System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? Owner, message, "Voucher da reserva");
        }
    }

    /// <summary>
    /// Lays out the establishment, a title with the voucher reference, the reservation details, a
    /// table of folios and, when it is not zero, the voucher value.
    /// </summary>
    static FlowDocument BuildVoucherDocument(HotelVoucher voucher, string establishment)
    {
        // An infinite ColumnWidth keeps the content in one column across the page.
        var document = new FlowDocument
        {
            FontSize = 12,
            PagePadding = new Thickness(38),
            ColumnWidth = double.PositiveInfinity
        };
        // An empty voucher number falls back to the reservation number as the reference.
        string reference = voucher.Details.VoucherNumber.Length > 0 ? voucher.Details.VoucherNumber : $"Reserva #{voucher.ReservationId}";
        document.Blocks.Add(new Paragraph(new Run(establishment)) { FontSize = 13 });
        document.Blocks.Add(new Paragraph(new Run($"Voucher de reserva · {reference}")) { FontSize = 23, FontWeight = FontWeights.SemiBold });
        var details = new Paragraph(new Run($"Reserva #{voucher.ReservationId} · {HotelReservationDetails.ChannelName(voucher.Details.Channel)}"));
        if (voucher.Confirmation is { } confirmation)
        {
            details.Inlines.Add(new Run($" · Confirmada em {confirmation:dd/MM/yyyy}"));
        }
        if (voucher.Details.Agency.Length > 0) details.Inlines.Add(new Run("\nAgência / intermediário  " + voucher.Details.Agency));
        if (voucher.Details.OriginReference.Length > 0) details.Inlines.Add(new Run("\nReferência da origem  " + voucher.Details.OriginReference));
        document.Blocks.Add(details);

        var table = new Table();
        // Five fixed widths, one for each header and for each value passed to Row below.
        foreach (var width in new double[] { 76, 210, 94, 94, 85 }) table.Columns.Add(new TableColumn { Width = new GridLength(width) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        static void cell(TableRow row, string text, FontWeight weight)
        {
            row.Cells.Add(new TableCell(new Paragraph(new Run(text)))
            {
                Padding = new Thickness(7, 5, 7, 5),
                FontWeight = weight
            });
        }
        Row(true, "Quarto", "Hóspede / empresa", "Check-in", "Check-out", "Noites");
        // Header rows get a background and semibold cells; value rows get neither.
        void Row(bool header, params string[] values)
        {
            var row = new TableRow { Background = header ? Brushes.AliceBlue : Brushes.Transparent };
            foreach (var value in values)
                cell(row, value, header ? FontWeights.SemiBold : FontWeights.Normal);
            group.Rows.Add(row);
        }
        foreach (var stay in voucher.Folios)
        {
            Row(false, stay.RoomNumber, stay.Caption, $"{stay.CheckIn:dd/MM/yyyy}", $"{stay.CheckOut:dd/MM/yyyy}", stay.Nights.ToString());
        }
        document.Blocks.Add(table);
        // A zero value leaves out the value line.
        if (voucher.Details.VoucherValue != 0)
        {
            document.Blocks.Add(new Paragraph(new Run($"Valor do voucher  {voucher.Details.VoucherValue:N2}"))
            {
                FontSize = 16,
                TextAlignment = TextAlignment.Right,
                FontWeight = FontWeights.SemiBold
            });
        }

        return document;
    }

    void BackToBoardClick() => SetMapExpanded(false);
    void PreviousClick() => ShiftPeriod(-1);
    /// <summary>
    /// Resets the board to a 14-day period starting today.
    /// </summary>
    void TodayClick() => SetPeriod(HotelCalendar.Today, 14);
    void NextClick() => ShiftPeriod(1);
    /// <summary>
    /// Spans two months before and after today, and the +1 counts the end day as well, so a 122-day
    /// difference shows 123 days.
    /// </summary>
    void ShowFourMonths() { var today = HotelCalendar.Today; var start = today.AddMonths(-2); SetPeriod(start, (today.AddMonths(2) - start).Days + 1); }
    async void RefreshClick() => await RefreshAsync();
    void ViewKey(object s, KeyEventArgs e)
    {
        // Escape collapses the expanded map only when no save is running and none of the filter
        // drop-downs is open.
        if (e.Key != Key.Escape || !_mapExpanded || IsSaving || _from.IsDropDownOpen
            || _through.IsDropDownOpen || _type.IsDropDownOpen || _state.IsDropDownOpen
            || _origin.IsDropDownOpen) return;
        SetMapExpanded(false);
        e.Handled = true;
    }
    /// <summary>
    /// Filter and search changes only call Render; no refresh is requested.
    /// </summary>
    void TypeChanged(object s, SelectionChangedEventArgs e) => Render();
    void StateChanged(object s, SelectionChangedEventArgs e) => Render();
    void OriginChanged(object s, SelectionChangedEventArgs e) => Render();
    void HighlightUnassignedChanged(object s, RoutedEventArgs e) => Render();
    void HighlightLowPriorityChanged(object s, RoutedEventArgs e) => Render();
    void SearchChanged(object s, TextChangedEventArgs e) => Render();
    /// <summary>
    /// Date edits only update the period indicator and do not redraw the board.
    /// </summary>
    void DateSelectionChanged(object s, SelectionChangedEventArgs e) => IndicatePeriod();
    void DateTextChanged(object s, SelectionChangedEventArgs e) => IndicatePeriod();
    /// <summary>
    /// Fetches data on the first Loaded event only; later Loaded events keep the current board.
    /// </summary>
    async void ViewLoaded(object s, RoutedEventArgs e) { if (_board == null) await RefreshAsync(); }
}
