/*
 * Builds the dependent and contract tabs of an HR view: each builder adds toolbar actions whose
 * handlers open a form dialog, pass a record factory to Editor and then reload data. Dependents
 * reloads its grid straight from the service after a save. Contracts keeps its loaded rows in one
 * captured array that the returned loader fills and that the alert filter and selection read, so
 * the grid stays empty until the loader runs.
 */
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    private void Dependents(DataGrid grid, HrEmployee employee, WrapPanel toolbar, bool editable)
    {
        Window dialogOwner = Window.GetWindow(this);
        async Task Add(HrDependent? existing)
        {
            // A new dependent gets today as a placeholder birth date, but the picker opens empty
            // for new records, so the saved date comes from the user's choice.
            HrDependent value = existing ?? new(employee.Id, "", "", PayrollCalculation.Today, true);
            HotelForm dialog = new(dialogOwner, existing is null ? "Novo dependente" : "Dependente");
            TextBox name = dialog.Input("Nome", value.Name, 120); TextBox relationship = dialog.Input("Parentesco", value.Relationship, 50);
            DatePicker birth = dialog.Date("Nascimento", existing is null ? null : PickerDate(value.BirthDate)); CheckBox eligible = dialog.Check("Elegível para abono", value.Eligible);
            // The grid is reloaded only when Editor returns true. Both text fields are trimmed
            // before the record is built.
            if (!Editor(dialog, () => value with { Name = name.Text.Trim(), Relationship = relationship.Text.Trim(), BirthDate = Date(birth, "nascimento"), Eligible = eligible.IsChecked == true }))
                return;
            // Only this employee's dependents are fetched again, and they replace the whole item
            // source.
            grid.ItemsSource = await _service.ListAsync<HrDependent>(employee.Id, null, null, _token);
        }
        async void AddDependent() => await InDialog(dialogOwner, () => Add(null));
        async void EditDependent() => await InDialog(dialogOwner, () => Add(Selected<HrDependent>(grid, "Seleccione um dependente.")));
        Action(toolbar, "Adicionar", AddDependent, editable, true, ShortcutAction.Insert);
        Action(toolbar, "Editar", EditDependent, editable, false, ShortcutAction.Edit);
    }

    /// <summary>
    /// Wires the contract actions and returns the tab loader, which lists every contract with its
    /// state.
    /// </summary>
    private Func<Task> Contracts(DataGrid grid, CheckBox alerts, WrapPanel toolbar, HrAccess access)
    {
        // The whole array is replaced on each load. RefreshAlerts and the selection helper only
        // ever read it.
        DisplayRow<HrContract>[] items = [];

        // When the box is checked, only rows whose status is "A terminar" are shown. Unchecked or
        // indeterminate shows every row.
        void RefreshAlerts()
        { grid.ItemsSource = items.Where(row => alerts.IsChecked != true || row.Status == "A terminar").ToArray(); }
        HrContract SelectedContract() => Selected<DisplayRow<HrContract>>(grid, "Seleccione um contrato.").Value;

        async Task AddContract()
        { if (await ContractEditor(null, null, true)) await ReadSelectedAsync(); }
        async Task EditContract()
        { if (await ContractEditor(SelectedContract(), null, access.EditEmployees)) await ReadSelectedAsync(); }
        async Task RenewContract()
        { // A successor is another immutable aggregate; its start is derived only from the selected predecessor's end date.
            HrContract previous = SelectedContract();
            // The successor needs a fixed End and no TerminationDate, so open-ended or already
            // terminated contracts are rejected.
            if (previous is not { End: { } previousEnd, TerminationDate: null })
                throw new HrException("Seleccione um contrato a termo sem cessação.", null);
            // Id and Version are reset to zero so the copy is a new record. For example, a
            // predecessor ending on day N gives a successor starting on day N+1, with End and
            // NoticeDate cleared.
            HrContract value = previous with { Id = 0, Version = 0, Start = previousEnd.AddDays(1), End = null, NoticeDate = null, PreviousContractId = previous.Id };
            if (await ContractEditor(value, previous, true)) await ReadSelectedAsync();
        }
        async Task TerminateContract()
        {
            HrContract value = SelectedContract();
            HotelForm dialog = new(Owner, $"Cessação · {EmployeeName(value.EmployeeId)}");
            // The effective date defaults to an existing termination date, and otherwise to the
            // contract's end.
            DatePicker end = dialog.Date("Data efectiva", PickerDate(value.TerminationDate ?? value.End));
            DatePicker notice = dialog.Date("Data de aviso", PickerDate(value.NoticeDate));
            TextBox reason = dialog.Input("Motivo", value.TerminationReason, 255, true);
            if (Editor(dialog, () => value with { TerminationDate = Date(end, "cessação"), NoticeDate = OptionalDate(notice), TerminationReason = reason.Text.Trim() }))
                await ReadSelectedAsync();
        }

        alerts.Checked += (_, _) => RefreshAlerts();
        alerts.Unchecked += (_, _) => RefreshAlerts();
        // Adding, renewing and terminating are enabled only with EditEmployees. Opening is always
        // enabled and passes that same right to the editor as its edit flag.
        Action(toolbar, "Novo contrato", () => _ = Run(AddContract), access.EditEmployees, true, ShortcutAction.New);
        Action(toolbar, "Abrir contrato", () => _ = Run(EditContract), true, false, ShortcutAction.None);
        Action(toolbar, "Renovar", () => _ = Run(RenewContract), access.EditEmployees, false, ShortcutAction.None);
        Action(toolbar, "Registar cessação", () => _ = Run(TerminateContract), access.EditEmployees, false, ShortcutAction.None);
        return async () =>
        {
            var contracts = await _service.ListAsync<HrContract>(token: _token);
            var types = (await _service.ListAsync<HrContractType>(token: _token)).ToDictionary(item => item.Id);
            var today = PayrollCalculation.Today;
            // The status checks run in order: Cessado, Terminado, Futuro, Em vigor. Only then is
            // the alert window tested, so 10 days left against 30 alert days gives "A terminar". A
            // missing type makes the comparison false and gives "Em vigor". Rows are sorted by
            // employee, newest start first.
            items = contracts
                .Select(item => new DisplayRow<HrContract>(item, EmployeeName(item.EmployeeId),
                    item.TerminationDate is { } ended && ended < today ? "Cessado" :
                    (item.EffectiveEnd is { } forcedEnd && forcedEnd < today ? "Terminado" :
                        (item.Start > today ? "Futuro" :
                            (item.EffectiveEnd is not { } activeEnd ? "Em vigor" :
                                activeEnd.DayNumber - today.DayNumber <=
                                types.GetValueOrDefault(item.TypeId)?.ExpiryAlertDays ? "A terminar" : "Em vigor"))),
                    decimal.Zero, 0))
                .OrderBy(row => row.Employee)
                .ThenByDescending(row => row.Value.Start)
                .ToArray();
            // This applies the current alert filter to the freshly built rows.
            RefreshAlerts();
        };
    }
}
