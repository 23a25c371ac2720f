/*
 * Shows a hotel stay's account ledger in a window built in code and lets the user post debits,
 * credits and a tourism contribution, or void a movement, through IHotelOperationsService. Each
 * action opens a HotelForm whose submit path ends in ChangeAsync. ChangeAsync makes the service
 * call, reloads the account and calls Render to rebuild the header, totals, buttons and grid. A
 * shared _busy flag turns the actions into no-ops and blocks closing while a change is in flight.
 * The window does not open documents or reception itself; it records DocumentToOpen or
 * OpenReception and closes so its owner can act on them.
 */
#pragma warning disable CA1416

using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Windows;

/// <summary>Hosted stay ledger with debit and void actions through the service contract.</summary>
internal sealed class HotelAccountWindow : Window
{
    private readonly IHotelOperationsService _service;
    private readonly CancellationToken _token;
    private readonly StackPanel _header = new();
    private readonly WrapPanel _actions = new() { Margin = new System.Windows.Thickness(0, 10, 0, 8) };
    private readonly TextBlock _status = OperationsUi.Text("");
    private readonly DataGrid _grid;
    /// <summary>
    /// Replaced by a freshly loaded account after each successful change or refresh; Render reads
    /// all header, button and grid state from it.
    /// </summary>
    private HotelAccount _account;
    /// <summary>
    /// Set only while ChangeAsync runs; the action handlers return early and the Closing handler
    /// refuses to close while it is set.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Read by the caller after the window closes: the document chosen in OpenDocument, or whether
    /// "Fechar conta" was pressed.
    /// </summary>
    public int? DocumentToOpen { get; private set; }
    public bool OpenReception { get; private set; }

    public HotelAccountWindow(Window? owner, IHotelOperationsService service, HotelAccount account,
        CancellationToken token)
    {
        Owner = owner;
        _service = service;
        _token = token;
        _account = account;
        Title = $"Conta corrente de hospedagem · Fólio #{account.Stay.Id}";
        Icon = ZenvitorWindowIcon.Source;
        // Caps the default size at the screen work area so the window fits on smaller displays.
        Width = Math.Min(1200, SystemParameters.WorkArea.Width);
        Height = Math.Min(630, SystemParameters.WorkArea.Height);
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Background = OperationsUi.Brush("#F5F8FA");
        OperationsUi.Style(this);

        var shell = new DockPanel { Margin = new System.Windows.Thickness(20) };
        var top = new StackPanel();
        top.Children.Add(_header);
        top.Children.Add(_actions);
        DockPanel.SetDock(top, Dock.Top);
        shell.Children.Add(top);
        DockPanel.SetDock(_status, Dock.Bottom);
        _status.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        shell.Children.Add(_status);

        _grid = OperationsUi.Grid(this);
        _grid.IsReadOnly = true;
        _grid.SelectionMode = DataGridSelectionMode.Single;
        OperationsUi.Column(_grid, "Data", nameof(HotelAccountLine.Date), false, true, 100, "dd/MM/yyyy");
        OperationsUi.Column(_grid, "Tipo", nameof(HotelAccountLine.Kind), false, true, 115);
        OperationsUi.Column(_grid, "Descrição", nameof(HotelAccountLine.Description), false, true, 240);
        OperationsUi.Column(_grid, "Artigo", nameof(HotelAccountLine.Article), false, true, 92);
        OperationsUi.Column(_grid, "Quant.", nameof(HotelAccountLine.Quantity), true, true, 65, "0.######");
        OperationsUi.Column(_grid, "Preço", nameof(HotelAccountLine.UnitPrice), true, true, 100, "N2");
        OperationsUi.Column(_grid, "IVA %", nameof(HotelAccountLine.VatRate), true, true, 65, "0.##");
        OperationsUi.Column(_grid, "Débito", nameof(HotelAccountLine.Debit), true, true, 105, "N2");
        OperationsUi.Column(_grid, "Crédito", nameof(HotelAccountLine.Credit), true, true, 105, "N2");
        OperationsUi.Column(_grid, "Saldo", nameof(HotelAccountLine.RunningBalance), true, true, 110, "N2");
        OperationsUi.Column(_grid, "Doc.", nameof(HotelAccountLine.DocumentId), true, true, 82, "#");
        shell.Children.Add(_grid);

        Content = shell;
        Closing += (_, e) => e.Cancel = _busy;
        Render();
    }

    /// <summary>
    /// Rebuilds the header, totals and action buttons from scratch on every call, so the buttons
    /// and their enabled state match the current _account. It is called from the constructor and
    /// after each reload.
    /// </summary>
    private void Render()
    {
        var stay = _account.Stay;
        _header.Children.Clear();
        _header.Children.Add(OperationsUi.Text(
            $"Quarto {stay.RoomNumber} · {stay.Caption} · {stay.StatusName}", 22));
        _header.Children.Add(OperationsUi.Text(
            $"{stay.CheckIn:dd/MM/yyyy} a {stay.CheckOut:dd/MM/yyyy} · {stay.Nights} noite(s) · Reserva #{stay.ReservationId}",
            13));
        var totals = new WrapPanel { Margin = new System.Windows.Thickness(0, 9, 0, 0) };
        AddTotal(totals, _account.LodgingVatKnown ? "Alojamento" : "Alojamento sem IVA apurado", _account.Lodging);
        AddTotal(totals, "Contribuição turística", _account.TourismCharges);
        AddTotal(totals, "Outros débitos", _account.Extras);
        AddTotal(totals, "Créditos", _account.Credits);
        // The sign is carried by the label, not the number: a balance of -50 is shown as 50 under
        // "Saldo credor".
        AddTotal(totals, _account.Balance < 0 ? "Saldo credor" : "Saldo a receber", Math.Abs(_account.Balance));
        _header.Children.Add(totals);

        _actions.Children.Clear();
        if (_account.CanPostDebits)
        {
            AddButton("Registar débito", () => EditEntry(HotelAccountEntryKind.Debit));
            var tourism = AddButton("Contribuição turística",
                () => EditEntry(HotelAccountEntryKind.Tourism));
            // The tourism charge is allowed only once per stay, only after a check-out dated today
            // or earlier, and only when there are eligible nights; the tooltip stays visible on
            // the disabled button to explain why.
            tourism.IsEnabled = stay.Status == HotelStayStatus.CheckedOut
                && stay.CheckOut <= HotelCalendar.Today
                && _account.Tourism.Nights > 0
                && !_account.TourismPosted;
            tourism.ToolTip =
                "Disponível após o check-out, para fólios com noites elegíveis e sem contribuição já lançada.";
            ToolTipService.SetShowOnDisabled(tourism, true);
        }
        if (_account.CanPostCredits)
            AddButton("Registar crédito", () => EditEntry(HotelAccountEntryKind.Credit));
        // Voiding appears whenever either kind of posting is allowed; VoidSelection does its own
        // checks on the selected line.
        if (_account.CanPostDebits || _account.CanPostCredits)
            AddButton("Anular movimento", VoidSelection);
        if (_account.CanPrepareReception)
        {
            AddButton("Fechar conta", () =>
            {
                OpenReception = true;
                Close();
            });
        }
        AddButton("Abrir documento", OpenDocument);
        // Passes no update, so ChangeAsync only reloads the account and reports any failure in the
        // status line.
        AddButton("Actualizar", async () => await ChangeAsync(null, ShowError));
        AddButton("Fechar", Close);
        // Rebinding is needed because _account is a new object after each reload.
        _grid.ItemsSource = _account.Lines;
    }

    private Button AddButton(string caption, Action action)
    {
        var button = OperationsUi.Button(this, caption, action);
        _actions.Children.Add(button);
        return button;
    }

    private static void AddTotal(Panel panel, string label, decimal amount)
    {
        var box = new StackPanel { MinWidth = 140, Margin = new System.Windows.Thickness(0, 0, 14, 0) };
        box.Children.Add(OperationsUi.Text(label, 12));
        var value = OperationsUi.Text(amount.ToString("N2", OperationsUi.Culture), 18);
        value.FontWeight = FontWeights.SemiBold;
        box.Children.Add(value);
        panel.Children.Add(box);
    }

    /// <summary>
    /// Builds a HotelForm for a debit, credit or tourism entry. The submit action validates the
    /// fields into a HotelAccountEntry, and the report callback posts it through ChangeAsync, which
    /// reloads the ledger on success.
    /// </summary>
    private void EditEntry(HotelAccountEntryKind kind)
    {
        if (_busy) return;
        var stay = _account.Stay;
        var title = kind switch
        {
            HotelAccountEntryKind.Credit => "Crédito na conta de hospedagem",
            HotelAccountEntryKind.Tourism => "Contribuição Especial para o Turismo · Angola",
            _ => "Débito na conta de hospedagem"
        };
        var form = new HotelForm(this, title);
        var tourism = kind == HotelAccountEntryKind.Tourism;
        var credit = kind == HotelAccountEntryKind.Credit;
        // Tourism always uses the check-out date, with the picker disabled. A debit defaults to
        // check-out once today is past it: check-out on the 10th and today the 12th gives the
        // 10th. A credit defaults to today when today is past check-out; otherwise every kind
        // defaults to today.
        var day = form.Date("Data",
            tourism || (HotelCalendar.Today > stay.CheckOut && !credit) ? stay.CheckOut : HotelCalendar.Today);
        day.IsEnabled = !tourism;
        var note = form.Input("Observações", "", 1000, true);
        // Generated once per opened form, so every submission from that form sends the same
        // request id.
        var request = Guid.NewGuid();
        HotelAccountEntry? entry = null;
        if (tourism)
        {
            form.Row("Elegibilidade", OperationsUi.Text(
                "Turistas estrangeiros não residentes, a partir dos 12 anos, sem actividade profissional remunerada no local."),
                null);
            var confirmed = form.Check("Elegibilidade confirmada", false);
            var portion = form.Input("Parte elegível da diária (%)", 100m, 24);
            var article = form.Input("Artigo da contribuição", _account.SuggestedTourismArticle, 28);
            var summary = OperationsUi.Text("", 14);
            form.Row("Contribuição", summary, null);
            portion.TextChanged += (_, _) => Refresh();
            Refresh();
            // Live preview only; an unparsable value or a percentage outside (0, 100] shows a dash
            // instead of an amount.
            void Refresh()
            {
                if (!decimal.TryParse(portion.Text, System.Globalization.NumberStyles.Number, OperationsUi.Culture, out var pct)
                    || pct <= 0 || pct > 100)
                {
                    summary.Text = "—";
                    return;
                }
                var amount = _account.Tourism.Amount(pct);
                var basis = _account.Tourism.Basis(pct);
                summary.Text =
                    $"{_account.Tourism.Nights} noite(s) · base {basis:N2} · CET {amount:N2} ({HotelTourismPolicy.Rate:0}%)";
            }
            form.Submit(() =>
            {
                if (!confirmed.IsChecked.GetValueOrDefault())
                    throw new HotelOperationException("Confirme a elegibilidade antes de lançar a contribuição.");
                var pct = HotelForm.DecimalValue(portion, "Parte elegível da diária");
                // Stricter than the preview because more than two decimals is rejected: 33.33
                // passes, but 33.333 fails since it rounds to 33.33.
                if (pct <= 0 || pct > 100 || decimal.Round(pct, 2) != pct)
                    throw new HotelOperationException("Use uma percentagem superior a zero e até 100%, com duas casas decimais.");
                // Tourism entries are fixed to the check-out date, an empty description, expense
                // type 0, quantity 1 and zero price and discount. The eligible percentage travels
                // as the last argument.
                entry = new HotelAccountEntry(request, stay, kind, stay.CheckOut,
                    "", HotelForm.RequiredText(article, "Artigo da contribuição"), 0, 1, 0, 0,
                    note.Text.Trim(), pct);
            }, report => ChangeAsync(ct => _service.PostAccountEntryAsync(entry!, ct), report));
            return;
        }
        // The combo is created only for a debit; a credit is one amount with no expense type.
        ComboBox? type = null;
        if (!credit)
        {
            // A synthetic first choice with Id 0 stands for a free-form debit and is the default
            // selection.
            var types = new[] { new HotelExpenseType(0, "Débito diverso", "", 0) }.Concat(_account.ExpenseTypes).ToArray();
            type = form.Choice("Tipo de despesa", types, types[0], nameof(HotelExpenseType.Name));
        }
        var description = form.Input("Descrição", "", 255);
        TextBox? code = credit ? null : form.Input("Rubrica / artigo", "", 28);
        TextBox? quantity = credit ? null : form.Input("Quantidade", 1m, 24);
        TextBox price = form.Input(credit ? "Montante" : "Preço unitário sem IVA", 0m, 24);
        TextBox? discount = credit ? null : form.Input("Desconto (%)", 0m, 24);
        if (type is not null)
        {
            type.SelectionChanged += (_, _) =>
            {
                // Picking the Id 0 choice returns early, so values already typed are kept. code is
                // non-null here because type exists only for debits, and code is created in that
                // same case.
                if (type.SelectedItem is not HotelExpenseType selected || selected.Id <= 0) return;
                description.Text = selected.Name;
                code!.Text = selected.Article;
                price.Text = selected.UnitPrice.ToString("0.######", OperationsUi.Culture);
            };
        }
        form.Submit(() =>
        {
            // For a credit, quantity is 1, discount is 0, the article is empty and the expense
            // type is 0, so the amount entered is carried as the unit price.
            entry = new HotelAccountEntry(request, stay, kind,
                HotelForm.SelectedDate(day, "Indique a data."), HotelForm.RequiredText(description, "Descrição"),
                code?.Text.Trim() ?? "", (type?.SelectedItem as HotelExpenseType)?.Id ?? 0,
                quantity is null ? 1 : HotelForm.DecimalValue(quantity, "Quantidade"),
                HotelForm.DecimalValue(price, credit ? "Montante" : "Preço unitário sem IVA"),
                discount is null ? 0 : HotelForm.DecimalValue(discount, "Desconto"), note.Text.Trim());
        }, report => ChangeAsync(ct => _service.PostAccountEntryAsync(entry!, ct), report));
    }

    /// <summary>
    /// Only active lines posted by this module (PostedKind set) with neither a document nor an
    /// invoice line can be voided; any other selection ends in a status message without opening a
    /// form.
    /// </summary>
    private void VoidSelection()
    {
        if (_busy) return;
        if (_grid.SelectedItem is not HotelAccountLine line || line.PostedKind is null || line.Voided
            || line.DocumentId != 0 || line.InvoiceLineId != 0)
        {
            ShowError("Seleccione um movimento deste módulo que esteja activo e sem documento associado.");
            return;
        }
        var form = new HotelForm(this, $"Anular movimento #{line.Id}");
        var reason = form.Input("Motivo", "", 160, true);
        var text = "";
        // The submit action stores the validated reason in text, which the report callback then
        // sends together with the line id.
        form.Submit(() => text = HotelForm.RequiredText(reason, "Motivo"),
            error => ChangeAsync(ct => _service.VoidAccountEntryAsync(_account.Stay, line.Id, text, ct), error));
    }

    private void OpenDocument()
    {
        if (_busy) return;
        // A selected line with its own document wins; otherwise the stay's invoice is used. With
        // neither, the window stays open and shows a message.
        var document = _grid.SelectedItem is HotelAccountLine line && line.DocumentId > 0
            ? line.DocumentId
            : _account.Stay.InvoiceId;
        if (document <= 0)
        {
            ShowError("Seleccione um movimento com documento associado.");
            return;
        }
        DocumentToOpen = document;
        Close();
    }

    /// <summary>
    /// Runs an optional update and then reloads the account, under _busy so only one change runs at
    /// a time. It returns true once the update has succeeded, even if the reload then fails,
    /// because the movement is already stored. It returns false when busy, when the update throws
    /// HotelOperationException (the message goes to error), or when this window's token was
    /// cancelled.
    /// </summary>
    private async Task<bool> ChangeAsync(Func<CancellationToken, Task>? update, Action<string> error)
    {
        if (_busy) return false;
        _busy = true;
        try
        {
            if (update is not null) await update(_token);
            // After a posted change, a reload failure goes to the status line with a prefix that
            // still confirms the movement, not to the form's error callback.
            try
            {
                _account = await _service.GetAccountAsync(_account.Stay.Id, _token);
                Render();
                _status.Text = update is null ? "Conta actualizada." : "Movimento confirmado.";
            }
            catch (HotelOperationException ex) when (update is not null)
            {
                ShowError("Movimento confirmado. " + ex.Message);
            }
            return true;
        }
        catch (HotelOperationException ex)
        {
            error(ex.Message);
            return false;
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested)
        {
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    private void ShowError(string message) => _status.Text = message;
}
#pragma warning restore CA1416
