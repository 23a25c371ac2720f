/*
 * Builds the "Orçamento anual" tab, which reads budget indicators for a year and a dimension kind
 * and lists planned, actual and deviation figures per classification, flow and currency.
 * loadedYear and loadedKind record the filters the grid was last read with. Edits are allowed only
 * against rows that match the filters on screen, and new lines trigger a re-read first when the
 * filters changed. EditBudget opens a form for a new or existing annual amount, sends it to the
 * service with the indicator's version and re-reads the current tab.
 */
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class TreasuryView
{
    private void BuildBudget(TreasuryAccess access)
    {
        var pane = Pane();
        // The year box defaults to the current year from Today and accepts up to four characters.
        var year = HotelForm.Box(Today.Year.ToString(), 4);
        var kind = new ComboBox
        {
            ItemsSource = Enum.GetValues<TreasuryDimensionKind>()
                .Select(x => new Choice<TreasuryDimensionKind>(x, DimensionName(x))).ToArray(),
            SelectedIndex = 0, DisplayMemberPath = nameof(Choice<>.Name), MinHeight = 28
        };
        Filter(pane.Actions, "Ano", year, 90); Filter(pane.Actions, "Agrupar por", kind, 170);
        var info = OperationsUi.Text("", 13);
        info.Margin = new(0, 0, 0, 8);
        DockPanel.SetDock(info, Dock.Top);
        pane.Panel.Children.Add(info);
        var grid = GridFor(("Classificação", "Indicator.Name", 220, null), ("Fluxo", "Flow", 95, null),
            ("Moeda", "Indicator.Currency", 75, null), ("Orçamento", "Indicator.Planned", 125, "N4"),
            ("Realizado", "Indicator.Actual", 125, "N4"), ("Desvio favorável", "Indicator.Deviation", 135, "N4"),
            ("Execução", "Execution", 95, null));
        pane.Panel.Children.Add(grid);
        // These hold the filters of the last successful Read and stay null until the first read.
        int? loadedYear = null;
        TreasuryDimensionKind? loadedKind = null;

        // HotelForm.Integer throws when the box is not a valid integer; Run then reports the error
        // in the status line.
        int Year() => HotelForm.Integer(year, "ano");
        TreasuryDimensionKind Kind() => ((Choice<TreasuryDimensionKind>)kind.SelectedItem).Value;
        async Task Read()
        {
            var selectedYear = Year();
            var selectedKind = Kind();
            var values = await _service.GetBudgetAsync(selectedYear, selectedKind, _token);
            // Execution is shown rounded to one decimal with a percent sign, or as a dash when the
            // indicator has no execution value.
            grid.ItemsSource = values.Select(x => new BudgetRow(x, FlowName(x.Flow),
                x.Execution is { } value ? value.ToString("N1", OperationsUi.Culture) + "%" : "—")).ToArray();
            // The markers are recorded only after the service call returns, so a failed read
            // leaves the previous markers in place.
            loadedYear = selectedYear;
            loadedKind = selectedKind;
            // The summary counts indicators that have a planned amount and those with a negative
            // deviation. The column is headed "Desvio favorável", so values below zero are counted
            // as unfavourable.
            info.Text = $"{selectedYear} · {DimensionName(selectedKind)}   |   {values.Count(x => x.Planned is not null)} verbas orçamentadas" +
                $"   ·   {values.Count(x => x.Deviation < 0)} desvios desfavoráveis";
        }
        Button(pane.Actions, "Consultar", Read, false, ShortcutAction.None);
        if (access.CanConfigure)
        {
            Button(pane.Actions, "Definir verba", async () =>
            {
                // A new line is defined for the year and grouping on screen, so the grid is
                // re-read first when it was loaded with different filters.
                if (loadedYear != Year() || loadedKind != Kind())
                    await Read();
                await EditBudget(Year(), Kind(), null);
            }, true, ShortcutAction.New);
            Button(pane.Actions, "Editar verba", () =>
            {
                // The edit uses the selected row's own year and dimension. Refusing when the
                // filters changed keeps the edited row consistent with the filters shown.
                if (loadedYear != Year() || loadedKind != Kind())
                    throw new TreasuryException("Consulte o ano e a classificação seleccionados.");
                var selected = Selection<BudgetRow>(grid, "Seleccione uma verba.").Indicator;
                return EditBudget(selected.Year, selected.Dimension, selected);
            }, false, ShortcutAction.Edit);
        }
        // Changing the grouping re-reads at once; a changed year only takes effect through
        // "Consultar" or "Definir verba".
        kind.SelectionChanged += async (_, _) => await Run(Read);
        Tab("Orçamento anual", pane.Panel, Read);
    }

    private async Task EditBudget(int year, TreasuryDimensionKind kind, TreasuryBudgetIndicator? existing)
    {
        // Dimensions come from the cached _dimensions list loaded by Reload; with none of this
        // kind the form is not opened.
        var dimensions = _dimensions.Where(x => x.Kind == kind).ToArray();
        if (dimensions.Length == 0) throw new TreasuryException("Crie a classificação antes de orçamentar.");
        var currencies = await _service.GetCurrenciesAsync(_token);
        var flows = Enum.GetValues<TreasuryFlow>().Select(x => new Choice<TreasuryFlow>(x, FlowName(x))).ToArray();
        var form = new HotelForm(Owner, $"Orçamento de {year}");
        // For a new line, existing is null, so no classification or flow is preselected.
        var dimension = form.Choice(DimensionName(kind), dimensions,
            dimensions.FirstOrDefault(x => x.Id == existing?.DimensionId), "Name");
        var flow = form.Choice("Fluxo", flows, flows.FirstOrDefault(x => x.Value == existing?.Flow), "Name");
        var currency = form.Choice("Moeda", currencies, existing?.Currency);
        // On an existing line only the amount can change, while classification, flow and currency
        // stay as loaded.
        dimension.IsEnabled = flow.IsEnabled = currency.IsEnabled = existing is null;
        // An existing planned amount is shown with up to four decimals and no grouping, so
        // DecimalValue can read it back.
        var amount = form.Input("Verba anual", existing?.Planned?.ToString("0.####", OperationsUi.Culture) ?? "", 25);
        TreasuryBudget? budget = null;
        // The existing indicator's Version is passed along with the budget, and 0 is passed for a
        // new line.
        if (!form.Edit(() => budget = new(year, kind,
            HotelForm.Selected<TreasuryDimension>(dimension, "Seleccione a classificação.").Id,
            HotelForm.Selected<Choice<TreasuryFlow>>(flow, "Seleccione o fluxo.").Value,
            HotelForm.Selected<string>(currency, "Seleccione a moeda."), HotelForm.DecimalValue(amount, "verba"), existing?.Version ?? 0), "Guardar"))
            return;
        await _service.SaveBudgetAsync(budget!, _token);
        await ReadSelected();
        Status("Verba anual guardada.");
    }

    private sealed record BudgetRow(TreasuryBudgetIndicator Indicator, string Flow, string Execution);
}
