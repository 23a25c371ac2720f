/*
 * Builds the "Lançamentos" tab, which lists treasury operations for a date range, and the dialogs
 * that post, reverse and print them. ChoosePosting picks an operation kind and hands it to
 * EditPosting, which the statements tab also calls with an open document to settle. EditPosting
 * and Reverse build their request in the form's validation step and send it in the submit step.
 * They keep the same request identity while the entered data is unchanged, so resubmitting after
 * an error reuses it. After a successful post or reversal the current tab is re-read and the
 * status line shows the returned id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class TreasuryView
{
    private void BuildOperations(TreasuryAccess access)
    {
        var pane = Pane();
        var dates = Dates(pane.Actions);
        var grid = GridFor(("N.º", "Operation.Id", 62, null), ("Data", "Operation.Date", 100, "dd/MM/yyyy"),
            ("Operação", "Type", 155, null), ("Referência", "Operation.Reference", 145, null),
            ("Descrição", "Operation.Description", 245, null), ("Origem", "Operation.Source", 155, null),
            ("Saída", "Outgoing", 145, null), ("Destino", "Operation.Destination", 155, null),
            ("Entrada", "Incoming", 145, null), ("Estado", "State", 120, null),
            ("Operador", "Operation.Operator", 105, null));
        pane.Panel.Children.Add(grid);
        async Task Read()
        {
            var operations = await _service.GetOperationsAsync(Day(dates.From), Day(dates.To), _token);
            // The state reads "Estornado" for a reversed operation, "Estorno de" plus the id for a
            // reversal entry, and "Lançado" otherwise. The amount cells append the currency and
            // stay empty when there is no amount.
            grid.ItemsSource = operations.Select(x => new OperationRow(x, Label(x.Kind),
                x.Reversed ? "Estornado" : x.ReversalOf is { } original ? $"Estorno de {original}" : "Lançado",
                x.Outgoing is { } outgoing ? Money(outgoing) + " " + x.SourceCurrency : "",
                x.Incoming is { } incoming ? Money(incoming) + " " + x.DestinationCurrency : ""
            )).ToArray();
        }
        Button(pane.Actions, "Aplicar período", Read);
        if (access.CanPost)
        {
            Button(pane.Actions, "Novo lançamento", ChoosePosting, true, ShortcutAction.New);
            Button(pane.Actions, "Estornar",
                () => Reverse(Selection<OperationRow>(grid, "Seleccione um lançamento.").Operation),
                false, ShortcutAction.Reverse);
        }
        // Printing needs only read access, not posting rights.
        Button(pane.Actions, "Imprimir comprovativo", () =>
        {
            Print(Selection<OperationRow>(grid, "Seleccione um lançamento."));
            return Task.CompletedTask;
        });
        Tab("Lançamentos", pane.Panel, Read);
    }

    private async Task ChoosePosting()
    {
        // Every operation kind is offered, with the first one preselected.
        var kinds = Enum.GetValues<TreasuryOperationKind>()
            .Select(x => new Choice<TreasuryOperationKind>(x, Label(x))).ToArray();
        var selection = new HotelForm(Owner, "Novo lançamento");
        var type = selection.Choice("Tipo", kinds, kinds[0], "Name");
        TreasuryOperationKind kind = default;
        if (!selection.Edit(() => kind = HotelForm.Selected<Choice<TreasuryOperationKind>>(type, "Seleccione uma operação.").Value, "Continuar"))
            return;
        await EditPosting(kind);
    }

    private async Task EditPosting(TreasuryOperationKind kind, TreasuryOpenDocument? document = null)
    {
        // Fails before opening the form when the account cache is empty.
        if (_accounts.Count == 0)
            throw new TreasuryException("Crie uma conta em Caixas e bancos antes de lançar.");
        var form = new HotelForm(Owner, Label(kind));
        var date = form.Date("Data", Today);
        // The reference label depends on the kind, and the same text names the field in the
        // required-field message.
        var external = kind switch { TreasuryOperationKind.Deposit => "Número do talão",
            TreasuryOperationKind.TerminalClose => "Referência do fecho TPA", _ => "Referência" };
        var reference = form.Input(external, "", 100);
        var description = form.Input("Descrição", document is null ? "" : "Liquidação de " + document.Number, 145);
        // Transfer kinds need both accounts. Payment and Expense need only a source. Every other
        // kind needs only a destination.
        var transfer = kind is TreasuryOperationKind.Transfer or TreasuryOperationKind.Exchange
            or TreasuryOperationKind.Deposit or TreasuryOperationKind.TerminalClose;
        var outgoing = kind is TreasuryOperationKind.Payment or TreasuryOperationKind.Expense;
        var sourceCandidates = _accounts.AsEnumerable();
        var destinationCandidates = _accounts.AsEnumerable();
        // Deposits and terminal closes move money from cash to bank. Kind is tested bitwise, so an
        // account whose kind includes both flags appears in both lists.
        if (kind is TreasuryOperationKind.Deposit or TreasuryOperationKind.TerminalClose)
        {
            sourceCandidates = sourceCandidates.Where(x => (x.Kind & TreasuryAccountKind.Cash) != 0);
            destinationCandidates = destinationCandidates.Where(x => (x.Kind & TreasuryAccountKind.Bank) != 0);
        }
        // When settling a document, both account lists are limited to the document's currency, and
        // the pending amount is shown as a read-only row.
        if (document is not null)
        {
            sourceCandidates = sourceCandidates.Where(x => SameCurrency(x.Currency, document.Currency));
            destinationCandidates = destinationCandidates.Where(x => SameCurrency(x.Currency, document.Currency));
            form.Row("Documento", OperationsUi.Text($"{document.Number} · Pendente {Money(document.Pending)} {document.Currency}", 14));
        }
        // Source is shown for transfer kinds and for Payment and Expense. Destination is shown for
        // transfer kinds and every other non-outgoing kind.
        var source = transfer || outgoing ? form.Choice("Conta de origem", sourceCandidates.ToArray(), null, "Label") : null;
        var destination = transfer || !outgoing
            ? form.Choice("Conta de destino", destinationCandidates.ToArray(), null, "Label") : null;
        // When settling, the amount starts at the document's pending amount with up to four
        // decimals.
        var amount = form.Input(transfer ? "Montante de origem" : "Montante", document?.Pending.ToString("0.####", OperationsUi.Culture) ?? "", 25);
        // Only exchanges ask for a rate, entered as destination units per source unit.
        var rate = kind == TreasuryOperationKind.Exchange ? form.Input("Taxa · destino por origem", "", 20) : null;
        // Transfer kinds carry no rubric or cost centre, so DimensionId returns null for both.
        var rubric = transfer ? null : DimensionChoice(form, TreasuryDimensionKind.Rubric);
        var center = transfer ? null : DimensionChoice(form, TreasuryDimensionKind.CostCenter);
        TreasuryPosting? request = null;
        long? result = null;
        form.Submit(() =>
        {
            // The posting reuses the previous attempt's RequestId. If it equals the previous
            // request field by field, that request is kept. Any changed field yields a copy with a
            // new RequestId, so only an unchanged resubmission repeats the id.
            var posting = new TreasuryPosting(request?.RequestId ?? Guid.NewGuid(), kind, Day(date),
                HotelForm.RequiredText(reference, external), HotelForm.RequiredText(description, "descrição"),
                source is null ? null : HotelForm.Selected<TreasuryAccount>(source, "Seleccione a conta de origem.").Id,
                destination is null ? null
                    : HotelForm.Selected<TreasuryAccount>(destination, "Seleccione a conta de destino.").Id,
                HotelForm.DecimalValue(amount, "montante"),
                rate is null ? null : HotelForm.DecimalValue(rate, "taxa"),
                document?.Id, DimensionId(rubric), DimensionId(center));
            if (request is null) request = posting;
            else if (request != posting) request = posting with { RequestId = Guid.NewGuid() };
        }, async error =>
        {
            // A TreasuryException message is shown in the form and the form stays open;
            // cancellation also keeps it open, and other exception types are not caught here.
            try { result = await _service.PostAsync(request!, _token); return true; }
            catch (TreasuryException exception) { error(exception.Message); return false; }
            catch (OperationCanceledException) { return false; }
        }, "Confirmar lançamento", ShortcutAction.Confirm);
        // result is set only when PostAsync returned, so a cancelled form does not refresh the
        // tab.
        if (result is { } id)
        {
            await ReadSelected();
            Status($"Lançamento {id} registado.");
        }
    }

    private ComboBox DimensionChoice(HotelForm form, TreasuryDimensionKind kind)
    {
        // The id-0 "Sem classificação" entry is preselected, and DimensionId maps it to null.
        var choices = new[] { new TreasuryDimension(0, kind, "Sem classificação", "") }
            .Concat(_dimensions.Where(x => x.Kind == kind)).ToArray();
        return form.Choice(kind == TreasuryDimensionKind.Rubric ? "Rubrica" : "Centro de custo", choices, choices[0], "Name");
    }

    /// <summary>
    /// A null selector, as for transfers, or the placeholder with id 0 gives null.
    /// </summary>
    private static int? DimensionId(ComboBox? selector)
        => selector?.SelectedItem is TreasuryDimension { Id: > 0 } dimension ? dimension.Id : null;

    /// <summary>
    /// Ignores case and surrounding spaces and treats AKZ and KZ as AOA. For example, " kz" and
    /// "AOA" both normalize to "AOA".
    /// </summary>
    private static bool SameCurrency(string one, string other)
    {
        static string Normalize(string code)
        {
            var text = code.Trim().ToUpperInvariant();
            return text is "AKZ" or "KZ" ? "AOA" : text;
        }
        return Normalize(one) == Normalize(other);
    }

    private async Task Reverse(TreasuryOperation operation)
    {
        // A reversed operation and a reversal entry cannot be reversed again.
        if (operation.Reversed || operation.ReversalOf is not null)
            throw new TreasuryException("Seleccione um lançamento activo para estornar.");
        var form = new HotelForm(Owner, $"Estornar lançamento {operation.Id}");
        var day = form.Date("Data do estorno", Today);
        var reason = form.Input("Motivo", "", 145);
        (DateOnly Day, string Reason, Guid Identity) request = (DateOnly.MinValue, "", Guid.Empty);
        long? result = null;
        form.Submit(() =>
        {
            var date = Day(day);
            var text = HotelForm.RequiredText(reason, "motivo");
            // A fresh Guid is drawn only when the day or reason differs from the last attempt, so
            // resubmitting after an error sends the same identity.
            if (request.Day != date || request.Reason != text) request = (date, text, Guid.NewGuid());
        }, async error =>
        {
            try { result = await _service.ReverseAsync(operation.Id, request.Identity, request.Day, request.Reason, _token); return true; }
            catch (TreasuryException exception) { error(exception.Message); return false; }
            catch (OperationCanceledException) { return false; }
        }, "Confirmar estorno", ShortcutAction.Confirm);
        if (result is { } id) { await ReadSelected(); Status($"Estorno {id} registado."); }
    }

    private static void Print(OperationRow row)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // Returns without printing when the print dialog is cancelled.
        if (dialog.ShowDialog() != true) return;
        var operation = row.Operation;
        // Infinite column width keeps the receipt in one column across the page.
        var document = new FlowDocument { PagePadding = new(45), ColumnWidth = double.PositiveInfinity };
        document.Blocks.Add(new Paragraph(new Run($"{row.Type} · TES {operation.Id}")) { FontSize = 23, FontWeight = FontWeights.Bold });
        document.Blocks.Add(new Paragraph(new Run("Comprovativo interno · " + row.State)));
        document.Blocks.Add(new Paragraph(new Run($"{operation.Date:dd/MM/yyyy} · {operation.Reference}\n{operation.Description}")));
        // The document line appears only for operations linked to a document.
        if (operation.DocumentId is { } documentId)
            document.Blocks.Add(new Paragraph(new Run($"{operation.Entity} · Documento interno #{documentId}")));
        // The origin and destination lines are printed only when the account names are non-empty,
        // each followed by the row's formatted amount.
        if (operation.Source.Length > 0) document.Blocks.Add(new Paragraph(new Run("Origem   " + operation.Source + "   " + row.Outgoing)));
        if (operation.Destination.Length > 0) document.Blocks.Add(new Paragraph(new Run("Destino   " + operation.Destination + "   " + row.Incoming)));
        // The rate is printed with up to eight decimals.
        if (operation.ExchangeRate is { } rate) document.Blocks.Add(new Paragraph(new Run("Taxa   " + rate.ToString("0.########", OperationsUi.Culture))));
        document.Blocks.Add(new Paragraph(new Run("Operador   " + operation.Operator)));
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, $"Tesouraria {operation.Id}");
    }

    /// <summary>
    /// One grid row: the operation plus display strings for type, state and the two formatted
    /// amounts.
    /// </summary>
    private sealed record OperationRow(TreasuryOperation Operation, string Type, string State,
        string Outgoing, string Incoming);
}
