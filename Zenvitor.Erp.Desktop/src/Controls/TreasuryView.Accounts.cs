/*
 * Builds the "Caixas e bancos" tab. An accounts grid sits above a statement grid for the selected
 * account, with a date range and, when access allows configuration, buttons that open the account
 * and bank forms. The tab loader turns the cached _accounts list into rows, adding bank labels and
 * per-account balances. It then restores the previous selection and reads that account's
 * movements. EditAccount and EditBank show a HotelForm, build the record inside the form's
 * validation callback and save only when Edit returns true. An account save reloads the cached
 * lists; a bank save only re-reads the current tab.
 */
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class TreasuryView
{
    private void BuildAccounts(TreasuryAccess access)
    {
        var pane = Pane();
        var dates = Dates(pane.Actions);
        // Bindings use paths into AccountRow: "Account.Name" and "Account.Number" go through the
        // wrapped TreasuryAccount, while the other columns use the precomputed strings.
        var accounts = GridFor(("Conta", "Account.Name", 230, null), ("Referência", "Account.Number", 145, null),
            ("Tipo", "Type", 125, null), ("Banco", "Bank", 180, null), ("Saldos por moeda", "Balances", 240, null));
        var movements = GridFor(("Data", "Date", 105, "dd/MM/yyyy"), ("Descrição", "Description", 335, null),
            ("Moeda", "Currency", 68, null), ("Montante", "Amount", 135, "N4"), ("Movimento", "Id", 105, null),
            ("Lançamento", "OperationId", 105, null));
        // The summary line is docked above the statement, and the tab loader fills its text.
        var balances = OperationsUi.Text("", 14);
        balances.Margin = new(0, 0, 0, 8);
        DockPanel.SetDock(balances, Dock.Top);
        pane.Panel.Children.Add(balances);
        // The two star rows split the remaining height equally between accounts and movements, and
        // the title sits in the auto-sized middle row; accounts gets no Grid.Row, so it stays in
        // row 0.
        var statement = new Grid();
        statement.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        statement.RowDefinitions.Add(new() { Height = GridLength.Auto });
        statement.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        var title = OperationsUi.Text("Extracto da conta seleccionada", 14);
        title.Margin = new(0, 10, 0, 7);
        Grid.SetRow(title, 1); Grid.SetRow(movements, 2);
        statement.Children.Add(accounts); statement.Children.Add(title); statement.Children.Add(movements);
        pane.Panel.Children.Add(statement);
        // The selection handler, the "Consultar extracto" button and the tab loader all call this.
        // With no account selected it sets ItemsSource to null, so the previous account's
        // movements are not left on screen.
        async Task ReadMovements()
        {
            movements.ItemsSource = accounts.SelectedItem is AccountRow selected
                ? await _service.GetMovementsAsync(selected.Account.Id, Day(dates.From), Day(dates.To), _token) : null;
        }
        // Because this goes through Run, a selection change made while another operation is
        // running is dropped rather than queued.
        accounts.SelectionChanged += async (_, _) => await Run(ReadMovements);
        Button(pane.Actions, "Consultar extracto", ReadMovements);
        if (access.CanConfigure)
        {
            Button(pane.Actions, "Nova conta", () => EditAccount(null), true, ShortcutAction.New);
            Button(pane.Actions, "Editar conta", () => EditAccount(Selection<AccountRow>(accounts, "Seleccione uma conta.").Account), false, ShortcutAction.Edit);
            Button(pane.Actions, "Novo banco", () => EditBank(null), false, ShortcutAction.Insert);
            // The picker's validation callback stores the chosen bank and throws when none is
            // chosen, so EditBank runs only after a confirmed choice.
            Button(pane.Actions, "Editar banco", async () =>
            {
                var banks = await _service.GetBanksAsync(_token);
                var picker = new HotelForm(Owner, "Seleccionar banco");
                var choice = picker.Choice("Banco", banks, null, "Label");
                TreasuryBank? selection = null;
                if (picker.Edit(() => selection = HotelForm.Selected<TreasuryBank>(choice, "Seleccione um banco."), "Guardar"))
                    await EditBank(selection);
            });
        }
        Tab("Caixas e bancos", pane.Panel, async () =>
        {
            // Keep the selected account id so the same account can be reselected after the rows
            // are rebuilt.
            var previous = (accounts.SelectedItem as AccountRow)?.Account.Id;
            // An account without BankId looks up id 0, and its bank label stays empty unless a
            // bank with that id exists.
            var banks = (await _service.GetBanksAsync(_token)).ToDictionary(x => x.Id, x => x.Label);
            var balancesValue = await _service.GetBalancesAsync(_token);
            // For an account with no balances the lookup yields an empty sequence, which leaves
            // its "Saldos por moeda" cell empty.
            var byAccount = balancesValue.ToLookup(x => x.AccountId);
            var rows = _accounts.Select(a => new AccountRow(a, banks.GetValueOrDefault(a.BankId ?? 0, ""), Label(a.Kind),
                string.Join("  ·  ", byAccount[a.Id].Select(x => Money(x.Balance) + " " + x.Currency)))).ToArray();
            // Totals are summed per currency across all accounts and ordered by currency code. For
            // example, balances 100 AOA, 50 AOA and 20 USD show totals of 150 AOA and 20 USD. With
            // no balance rows at all, a hint to create an account is shown instead.
            balances.Text = balancesValue.Count == 0 ? "Crie uma conta para começar a lançar movimentos."
                : "Saldo total    " + string.Join("   ·   ", balancesValue.GroupBy(x => x.Currency)
                    .OrderBy(g => g.Key).Select(g => Money(g.Sum(x => x.Balance)) + " " + g.Key));
            accounts.ItemsSource = rows;
            // Falls back to the first row when the previous account is no longer listed. With no
            // rows the selection becomes null and ReadMovements clears the statement.
            accounts.SelectedItem = rows.FirstOrDefault(x => x.Account.Id == previous) ?? rows.FirstOrDefault();
            // This loader normally runs inside Run, so the SelectionChanged handler's own Run
            // returns at once; the statement therefore has to be read explicitly here.
            await ReadMovements();
        });
    }

    /// <summary>
    /// A null original opens an empty form for a new account; otherwise the fields start from the
    /// existing account.
    /// </summary>
    private async Task EditAccount(TreasuryAccount? original)
    {
        var form = new HotelForm(Owner, original is null ? "Nova conta" : "Editar conta");
        var name = form.Input("Designação", original?.Name ?? "", 255);
        var number = form.Input("Referência da conta", original?.Number ?? "", 35);
        // The initial type is the first kind for a new account, or the account's own kind when
        // editing.
        var kinds = Enum.GetValues<TreasuryAccountKind>().Select(x => new Choice<TreasuryAccountKind>(x, Label(x))).ToArray();
        var type = form.Choice("Tipo", kinds, kinds.First(x => original is null || x.Value == original.Kind), "Name");
        // The id-0 entry stands for "no bank". On save, any selected id not above zero becomes a
        // null BankId.
        var banks = new[] { new TreasuryBank(0, "", "Sem banco associado") }
            .Concat(await _service.GetBanksAsync(_token)).ToArray();
        var bank = form.Choice("Banco", banks,
            banks.FirstOrDefault(x => x.Id == original?.BankId) ?? banks[0], "Label");
        var currencies = await _service.GetCurrenciesAsync(_token);
        // Stored codes AKZ and KZ preselect AOA; a new account preselects the first currency
        // returned by the service.
        var currency = form.Choice("Moeda", currencies,
            original?.Currency is "AKZ" or "KZ" ? "AOA" : original?.Currency ?? currencies.FirstOrDefault());
        // The currency can be chosen only when creating an account and is locked when editing.
        currency.IsEnabled = original is null;
        TreasuryAccount? value = null;
        // RequiredText and Selected throw on missing input. The save below relies on this callback
        // having assigned value when Edit returns true.
        if (form.Edit(() =>
        {
            value = new(original?.Id ?? 0, HotelForm.RequiredText(name, "designação"),
                HotelForm.RequiredText(number, "referência"), HotelForm.Selected<string>(currency, "Seleccione a moeda."),
                HotelForm.Selected<Choice<TreasuryAccountKind>>(type, "Seleccione o tipo.").Value,
                ((bank.SelectedItem as TreasuryBank)?.Id is { } id && id > 0 ? id : null));
        }, "Guardar"))
        {
            await _service.SaveAccountAsync(value!, original, _token);
            // Reload refreshes the cached accounts and dimensions and then re-runs the selected
            // tab's loader, so other tabs' forms also see the new account.
            await Reload();
            Status("Conta guardada.");
        }
    }

    private async Task EditBank(TreasuryBank? original)
    {
        var form = new HotelForm(Owner, original is null ? "Novo banco" : "Editar banco");
        var code = form.Input("Sigla", original?.Code ?? "", 4);
        var name = form.Input("Nome", original?.Name ?? "", 50);
        TreasuryBank? bank = null;
        if (!form.Edit(() => bank = new(original?.Id ?? 0, HotelForm.RequiredText(code, "sigla"), HotelForm.RequiredText(name, "nome")), "Guardar"))
            return;
        await _service.SaveBankAsync(bank!, original, _token);
        // Banks are not cached in the view, because each loader fetches them, so re-reading the
        // selected tab is enough.
        await ReadSelected();
        Status("Banco guardado.");
    }

    /// <summary>
    /// One accounts-grid row: the account plus display strings for bank, type and per-currency
    /// balances.
    /// </summary>
    private sealed record AccountRow(TreasuryAccount Account, string Bank, string Type, string Balances);
}
