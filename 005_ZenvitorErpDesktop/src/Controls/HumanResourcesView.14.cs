using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    private async Task Dependents(DataGrid grid, HrEmployee employee)
    {
        Window dialogOwner = Window.GetWindow(this);
        async Task Add(HrDependent? existing)
        {
            // The new record's date is never shown, because the birth picker starts empty for a
            // new dependant.
            HrDependent value = existing ?? new(employee.Id, "", "", PayrollCalculation.Today, true);
            HotelForm dialog = new(dialogOwner, existing is null ? "Novo dependente" : "Dependente");
            TextBox name = dialog.Input("Nome", value.Name, 120); TextBox relationship = dialog.Input("Parentesco", value.Relationship, 50);
            DatePicker birth = dialog.Date("Nascimento", existing is null ? null : PickerDate(value.BirthDate)); CheckBox eligible = dialog.Check("Elegível para abono", value.Eligible);
            // If the dialog is cancelled, Editor returns false and the grid is not reloaded.
            if (!Editor(dialog, () => value with { Name = name.Text.Trim(), Relationship = relationship.Text.Trim(), BirthDate = Date(birth, "nascimento"), Eligible = eligible.IsChecked == true }))
                return;
            grid.ItemsSource = await _service.ListAsync<HrDependent>(employee.Id, null, null, _token);
        }
        async void AddDependent() => await InDialog(dialogOwner, () => Add(null));
        async void EditDependent() => await InDialog(dialogOwner, () => Add(Selected<HrDependent>(grid, "Seleccione um dependente.")));
    }

    private async Task<bool> EmployeeEditor(HrEmployee? existing, List<HrBankAccount>? banks, string? photoUrl = null, bool canChangeSeller = true)
    {
        HrEmployee value = existing ?? new("", "", Pay(_print, "início do vínculo")); _current = existing;
        HotelForm dialog = new(Owner, existing is null ? "Novo empregado" : existing.Name);
        TextBox code = dialog.Input("Número", value.Code, 10), name = dialog.Input("Nome", value.Name, 150), department = dialog.Input("Departamento", value.Department, 80);
        TextBox tax = dialog.Input("NIF", value.TaxId, 15), identity = dialog.Input("Documento", value.IdentityNumber, 30), social = dialog.Input("Segurança social", value.SocialSecurityNumber, 30), phone = dialog.Input("Contacto", value.Phone, 30), email = dialog.Input("Email", value.Email, 120), address = dialog.Input("Morada", value.Address, 255);
        DatePicker birth = dialog.Date("Nascimento", PickerDate(value.BirthDate));
        CheckBox active = dialog.Check("Activo", value.Active);
        int? seller = value.SellerId;
        TextBlock sellerLabel = dialog.ReadOnly("Vendedor", SellerLabel(seller));
        // The seller link is cleared only in this local copy; it is saved only if the dialog is
        // confirmed.
        Button remove = dialog.Button("Remover vínculo", () => { seller = null; sellerLabel.Text = "Sem vínculo"; });
        remove.IsEnabled = canChangeSeller;
        if (!Editor(dialog, () => value with
        {
            Code = dialog.ReadField(code, () => HotelForm.RequiredText(code, "número")),
            Name = dialog.ReadField(name, () => HotelForm.RequiredText(name, "nome completo")),
            Department = department.Text.Trim(),
            TaxId = tax.Text.Trim(),
            IdentityNumber = identity.Text.Trim(),
            BirthDate = OptionalDate(birth),
            SocialSecurityNumber = social.Text.Trim(),
            Phone = phone.Text.Trim(),
            Email = email.Text.Trim(),
            Address = address.Text.Trim(),
            SellerId = seller,
            Active = active.IsChecked == true,
        }))
            return false;
        if (existing is null)
        {
            // Banks supplied by the caller are used with no default IBAN and "Nenhum" as the
            // method. A null or empty list makes the user go through BankSetup instead.
            HrBankSetup setup = banks?.Count > 0 ? new(banks, null, "Nenhum") : await BankSetup();
            await _service.CreateAsync(value, banks, setup.DefaultIban, setup.Method, photoUrl); await LoadAndShow(code.Text); return true;
        }
        await _service.UpdateAsync(value);
        await LoadAndShow(code.Text); return true;
    }

    private async Task Contracts(DataGrid grid, CheckBox alerts, HrEmployee employee)
    {
        IReadOnlyList<HrContract> pending = await _service.ListContractsAsync(employee.Id, _token);
        // An open-ended contract shows its progress in place of an end date. The last column shows
        // the termination date, else the notice date, else the status text.
        DisplayRow<HrContract>[] items = pending.Select(value => new DisplayRow<HrContract>(value, ContractId(value.Id), value.Start.Display, value.End?.Display ?? $"Indeterminado · {value.Progress.PercentCompleted}% em {value.Progress.ExperienceDays} dias", (value.TerminationDate ?? value.NoticeDate)?.Display ?? value.Status, ContractId(value.Id))).ToArray();
        HrAccess access = await _service.GetAccessAsync(_token);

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
            // Only a fixed-term contract (End set) with no termination date can be renewed;
            // anything else raises HrException before the editor opens.
            if (previous is not { End: { } previousEnd, TerminationDate: null })
                throw new HrException("Seleccione um contrato a termo sem cessação.", null);
            // Id and Version are zeroed so the successor is saved as a new contract. It starts one
            // day after the predecessor's end, is open-ended and has no notice date.
            HrContract value = previous with { Id = 0, Version = 0, Start = previousEnd.AddDays(1), End = null, NoticeDate = null, PreviousContractId = previous.Id };
            if (await ContractEditor(value, previous, true)) await ReadSelectedAsync();
        }
        async Task TerminateContract()
        {
            HrContract value = SelectedContract();
            HotelForm dialog = new(Owner, $"Cessação · {EmployeeName(value.EmployeeId)}");
            // The effective date defaults to a recorded termination, else the contract's end.
            DatePicker end = dialog.Date("Data efectiva", PickerDate(value.TerminationDate ?? value.End));
            DatePicker notice = dialog.Date("Data de aviso", PickerDate(value.NoticeDate));
            TextBox reason = dialog.Input("Motivo", value.TerminationReason, 255, true);
            if (Editor(dialog, () => value with { TerminationDate = Date(end, "cessação"), NoticeDate = OptionalDate(notice), TerminationReason = reason.Text.Trim() }))
                await ReadSelectedAsync();
        }

        // Both events are needed so that checking and unchecking each re-apply the filter.
        alerts.Checked += (_, _) => RefreshAlerts();
        alerts.Unchecked += (_, _) => RefreshAlerts();
        grid.ItemsSource = items;
    }
}
