/*
 * Builds the "Rubricas e centros de custo" tab, which lists the cached dimensions with a type
 * label. When configuration is allowed, buttons create a rubric or cost centre or edit the
 * selected row. EditDimension keeps the kind fixed and requires only a name. After saving it
 * reloads the cached lists, so the budget and posting forms in other tabs offer the change.
 */
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class TreasuryView
{
    private void BuildDimensions(TreasuryAccess access)
    {
        var pane = Pane();
        var grid = GridFor(("Tipo", "Type", 145, null), ("Designação", "Dimension.Name", 225, null),
            ("Descrição", "Dimension.Description", 410, null));
        pane.Panel.Children.Add(grid);
        if (access.CanConfigure)
        {
            Button(pane.Actions, "Nova rubrica", () => EditDimension(TreasuryDimensionKind.Rubric, null), true,
                ShortcutAction.New);
            Button(pane.Actions, "Novo centro de custo", () => EditDimension(TreasuryDimensionKind.CostCenter, null),
                false, ShortcutAction.Insert);
            Button(pane.Actions, "Editar",
                () =>
                {
                    var selected = Selection<DimensionRow>(grid, "Seleccione uma rubrica ou centro de custo.").Dimension;
                    return EditDimension(selected.Kind, selected);
                }, false, ShortcutAction.Edit);
        }
        Tab("Rubricas e centros de custo", pane.Panel, () =>
        {
            // The loader makes no service call; it only redraws the _dimensions cache, which
            // Reload keeps current.
            grid.ItemsSource = _dimensions.Select(x => new DimensionRow(x, DimensionName(x.Kind))).ToArray();
            return Task.CompletedTask;
        });
    }

    private async Task EditDimension(TreasuryDimensionKind kind, TreasuryDimension? original)
    {
        var form = new HotelForm(Owner, DimensionName(kind));
        var name = form.Input("Designação", original?.Name ?? "", 50);
        var description = form.Input("Descrição", original?.Description ?? "", 255, multiline: true);
        var label = "";
        // Only the name is validated; the description is saved as typed, possibly empty.
        if (!form.Edit(() => label = HotelForm.RequiredText(name, "designação"), "Guardar")) return;
        await _service.SaveDimensionAsync(new(original?.Id ?? 0, kind, label, description.Text), original, _token);
        // Reload is used rather than ReadSelected because _dimensions is shared by the budget and
        // posting forms.
        await Reload();
        Status("Classificação guardada.");
    }

    /// <summary>
    /// Any kind other than Rubric is named a cost centre.
    /// </summary>
    private static string DimensionName(TreasuryDimensionKind kind)
        => kind == TreasuryDimensionKind.Rubric ? "Rubrica" : "Centro de custo";
    /// <summary>
    /// One grid row: the dimension plus its display type from DimensionName.
    /// </summary>
    private sealed record DimensionRow(TreasuryDimension Dimension, string Type);
}
