/*
 * Builds the "Contas correntes" tab. The user chooses customers or suppliers, searches for one
 * entity and sees its statement lines and open documents in two stacked grids, with a per-currency
 * balance in the title. The chosen entity lives in a captured local, and changing the role clears
 * it. With posting rights, the selected open document can be settled through EditPosting. When the
 * host sets PrepareNoteAsync or OpenDocumentAsync, buttons and double-clicks pass document ids to
 * those callbacks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class TreasuryView
{
    private void BuildStatements(TreasuryAccess access)
    {
        var pane = Pane();
        var roles = new Choice<TreasuryPartyRole>[] { new(TreasuryPartyRole.Customer, "Clientes"), new(TreasuryPartyRole.Supplier, "Fornecedores") };
        var role = new ComboBox
        {
            ItemsSource = roles, SelectedIndex = 0, DisplayMemberPath = nameof(Choice<>.Name), MinHeight = 28
        };
        Filter(pane.Actions, "Entidades", role, 150);
        var grid = GridFor(("Data", "Date", 100, "dd/MM/yyyy"), ("Referência", "Reference", 160, null),
            ("Descrição", "Description", 285, null), ("Moeda", "Currency", 75, null),
            ("Débito", "Debit", 130, "N4"), ("Crédito", "Credit", 130, "N4"));
        var pending = GridFor(("Documento", "Number", 150, null), ("Data", "Date", 100, "dd/MM/yyyy"),
            ("Vencimento", "DueDate", 115, "dd/MM/yyyy"), ("Moeda", "Currency", 75, null),
            ("Total", "Total", 130, "N4"), ("Pendente", "Pending", 130, "N4"));
        TreasuryEntity? entity = null;
        var title = OperationsUi.Text("Seleccione uma entidade.", 16);
        title.Margin = new(0, 0, 0, 8);
        DockPanel.SetDock(title, Dock.Top);
        pane.Panel.Children.Add(title);
        var statement = new Grid();
        statement.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        statement.RowDefinitions.Add(new() { Height = GridLength.Auto });
        statement.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        var pendingTitle = OperationsUi.Text("Documentos por liquidar", 14);
        pendingTitle.Margin = new(0, 10, 0, 7);
        Grid.SetRow(pendingTitle, 1); Grid.SetRow(pending, 2);
        statement.Children.Add(grid); statement.Children.Add(pendingTitle); statement.Children.Add(pending);
        pane.Panel.Children.Add(statement);
        async Task Read()
        {
            // Without an entity the title and both grids are reset, which is also the state after
            // the role changes.
            if (entity is null)
            {
                title.Text = "Seleccione uma entidade.";
                pending.ItemsSource = grid.ItemsSource = null;
                return;
            }
            var statementValue = await _service.GetStatementAsync(entity.Id,
                ((Choice<TreasuryPartyRole>)role.SelectedItem).Value, _token);
            // The balance per currency is debits minus credits, and lines with an empty currency
            // are skipped. For example, debits 500 and credits 200 in AOA give 300 AOA, ordered by
            // currency code.
            var balanceText = string.Join("   ·   ", statementValue.Lines.Where(x => x.Currency.Length > 0).GroupBy(x => x.Currency)
                .OrderBy(x => x.Key).Select(x => Money(x.Sum(y => y.Debit - y.Credit)) + " " + x.Key));
            title.Text = balanceText.Length > 0 ? entity!.Name + "   ·   Saldo (débito − crédito)   " + balanceText : entity.Name;
            grid.ItemsSource = statementValue.Lines;
            pending.ItemsSource = statementValue.Documents;
        }
        role.SelectionChanged += async (_, _) =>
        {
            // The entity belongs to the previous role, so it is dropped and Read empties the view.
            entity = null;
            await Run(Read);
        };
        Button(pane.Actions, "Procurar entidade", async () =>
        {
            var partyRole = ((Choice<TreasuryPartyRole>)role.SelectedItem).Value;
            // The search uses the role read when the button was pressed and lists code, name and
            // tax id.
            var picker = new OperationsPicker<TreasuryEntity>(Owner, "Seleccionar " + role.Text.ToLowerInvariant(),
                (search, ct) => _service.FindEntitiesAsync(partyRole, search, ct),
                ("Código", "Code", false), ("Nome", "Name", false), ("NIF", "TaxId", false));
            if (picker.ShowDialog() == true)
            {
                entity = picker.Selected;
                await Read();
            }
        }, true);
        if (access.CanPost)
        {
            Button(pane.Actions, "Liquidar documento", async () =>
            {
                var document = Selection<TreasuryOpenDocument>(pending, "Seleccione um documento por liquidar.");
                // Customer documents are settled as a Receipt and supplier documents as a Payment.
                // EditPosting then limits accounts to the document's currency.
                await EditPosting(((Choice<TreasuryPartyRole>)role.SelectedItem).Value == TreasuryPartyRole.Customer
                    ? TreasuryOperationKind.Receipt : TreasuryOperationKind.Payment, document);
            });
            // The note buttons are added only when the host supplied the callback, which is
            // init-only and so fixed after construction.
            var prepare = PrepareNoteAsync;
            if (prepare is not null)
            {
                // The id comes from the selected open document, else from the selected statement
                // line's document, and may be null when neither is set.
                Button(pane.Actions, "Preparar nota de crédito",
                    () => prepare("NC", (pending.SelectedItem as TreasuryOpenDocument)?.Id ?? (grid.SelectedItem as TreasuryStatementLine)?.DocumentId));
                Button(pane.Actions, "Preparar nota de débito",
                    () => prepare("ND", (pending.SelectedItem as TreasuryOpenDocument)?.Id ?? (grid.SelectedItem as TreasuryStatementLine)?.DocumentId));
            }
        }
        Func<int, Task>? open = OpenDocumentAsync;
        if (open is not null)
        {
            // Only statement lines that carry a DocumentId open anything on double-click.
            grid.MouseDoubleClick += async (_, _) => await Run(() =>
                grid.SelectedItem is TreasuryStatementLine { DocumentId: { } documentId }
                    ? open(documentId) : Task.CompletedTask);
            pending.MouseDoubleClick += async (_, _) => await Run(() =>
                pending.SelectedItem is TreasuryOpenDocument document ? open(document.Id) : Task.CompletedTask);
        }
        Tab("Contas correntes", pane.Panel, Read);
    }
}
