/*
 * Runs the employee actions of the HR view. Each handler reads the employee selected in the grid,
 * then opens an editor or the import window, or loads read-only legacy or commission rows through
 * _service and shows them in a grid. The editor and import paths reload the view's data only when
 * they report a change. Every service call uses the view's shared _token. Missing legacy or seller
 * links raise HrException with a message for the user.
 */
namespace Zenvitor.Erp.Desktop.Controls;

using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    private HrEmployee RequiredEmployee() => Selected<HrEmployee>(_employeeGrid, "Seleccione um funcionário.");

    private async Task EditEmploymentClicked()
    {
        // Reloads only when EditEmployee returns true, so a cancelled edit leaves the grid as it
        // was.
        if (EditEmployee(RequiredEmployee(), _access!.EditEmployees))
        {
            await ReloadDataAsync();
        }
    }

    private async Task AddEmploymentClicked()
    {
        // A new record with two empty strings is always editable, whatever the EditEmployees
        // permission says.
        if (EditEmployee(new HrEmployee(string.Empty, string.Empty), true))
        {
            await ReloadDataAsync();
        }
    }

    private async Task ImportLegacyEmployeesClicked()
    {
        HrLegacyEmployeeImportWindow import = new(Owner, _service, _token, null);
        // Any dialog failure is held back so that employees already imported are still refreshed
        // before the error propagates.
        Exception? error = null;
        try
        {
            import.ShowDialog();
        }
        catch (Exception exception) { error = exception; }

        // Skips the reload if the view was disposed while the modal dialog was open.
        if (import.NeedsEmployeeRefresh && !_disposed)
        {
            _draft = null;
            await ReloadDataAsync();
            Status(import.ResultSummary, import.HasFailuresOrUnconfirmed);
        }
        // ExceptionDispatchInfo rethrows the held exception and keeps its original stack trace.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    private async Task ShowEmploymentHistoryAsync()
    {
        HrEmployee employee = RequiredEmployee();
        HrEmploymentHistoryResult history = await _service.GetEmploymentHistoryAsync(employee.Id, null, _token);
        // Checks for cancellation after the await, so no history window opens once the view's
        // token is cancelled.
        _token.ThrowIfCancellationRequested();
        CreateEmploymentHistoryWindow(employee, history).ShowDialog();
    }

    private async Task ShowLegacyContractsAsync()
    {
        HrEmployee employee = RequiredEmployee();
        // Employees without a LegacyId cannot show VB6 contracts, so an HrException with a user
        // message is raised instead.
        int legacyId = employee.LegacyId ?? throw new HrException("Este funcionário não tem ficha VB6 associada.");
        IReadOnlyList<HrLegacyContract> contracts = await _service.GetLegacyContractsAsync(legacyId, _token);
        // Each tuple pairs a column header with a property name and a width.
        ShowGrid($"Contratos VB6 · {employee.Name}", contracts, ("Tipo", nameof(HrLegacyContract.Type), 155), ("Início", nameof(HrLegacyContract.Start), 110), ("Fim", nameof(HrLegacyContract.ContractEnd), 110), ("Cessação", nameof(HrLegacyContract.TerminationDate), 115), ("Função", nameof(HrLegacyContract.FunctionName), 150), ("Categoria", nameof(HrLegacyContract.Category), 150), ("Local", nameof(HrLegacyContract.Workplace), 145), ("Moeda", nameof(HrLegacyContract.Currency), 75), ("Vencimento", nameof(HrLegacyContract.Salary), 115), ("Por hora", nameof(HrLegacyContract.HourlyRate), 105), ("Alimentação", nameof(HrLegacyContract.Food), 110), ("Transporte", nameof(HrLegacyContract.Transport), 105), ("Prémio", nameof(HrLegacyContract.Bonus), 100), ("Avença", nameof(HrLegacyContract.Allowance), 100));
    }

    private async Task ShowLegacyPayrollAsync()
    {
        HrEmployee employee = RequiredEmployee();
        int legacyId = employee.LegacyId ?? throw new HrException("Este funcionário não tem ficha VB6 associada.");
        IReadOnlyList<HrLegacyPayroll> payrolls = await _service.GetLegacyPayrollAsync(legacyId, _token);
        ShowGrid($"Histórico VB6 · {employee.Name}", payrolls, ("Período", nameof(HrLegacyPayroll.Period), 128), ("Data pagamento", nameof(HrLegacyPayroll.PaidOn), 140), ("Bruto", nameof(HrLegacyPayroll.Gross), 110), ("IRT", nameof(HrLegacyPayroll.Irt), 100), ("INSS", nameof(HrLegacyPayroll.Inss), 100), ("Líquido", nameof(HrLegacyPayroll.Net), 125), ("Anulado", nameof(HrLegacyPayroll.Annulled), 85));
    }

    private async Task ShowSellerCommissionsAsync()
    {
        // Commissions need a linked seller record and are fetched for the view's current Month.
        int sellerId = RequiredEmployee().SellerId ?? throw new HrException("Associe a ficha de vendedor ao funcionário.");
        IReadOnlyList<HrCommission> commissions = await _service.GetSellerCommissionsAsync(sellerId, Month, _token);
        // RequiredEmployee is read again after the await, so the title uses whatever row is
        // selected at that moment.
        ShowGrid($"Comissões de vendas · {RequiredEmployee().Name}", commissions, ("Objectivo", nameof(HrCommission.RuleId), 100), ("Âmbito", nameof(HrCommission.Scope), 180), ("Moeda", nameof(HrCommission.Currency), 85), ("Taxa (%)", nameof(HrCommission.Percent), 90), ("Linhas", nameof(HrCommission.SalesCount), 80), ("Base", nameof(HrCommission.SalesBase), 125), ("Comissão", nameof(HrCommission.Amount), 125));
    }
}
