/*
 * Small state holders for the human resources view's payroll and employee screens. Each one
 * captures the values a handler needs, such as payments by employee, a period, dialog controls or
 * a reconciliation result, and exposes methods to hand over as callbacks. Several reach back into
 * the owning view through a shared ViewHolder, whose view field must be set before their methods
 * run. Payslip rows and the payment CSV pick status text the same way, but rows also report the
 * preview and voided states.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    /// <summary>The view that the payroll states below act on.</summary>
    private sealed class ViewHolder { public HumanResourcesView view = null!; }

    private sealed class PayslipRowState
    {
        public Dictionary<long, HrPayment> payments;
        public bool closed;
        public ViewHolder owner;

        /// <summary>
        /// Status checks run in order. An open draft shows "Prévia" first, then a voided period
        /// shows "Anulado", then the payment decides. For example, a reversed payment in a closed,
        /// non-voided period yields "Estornado". An employee with no entry in payments gets a null
        /// payment, so it is "Pendente" with an empty reference.
        /// </summary>
        internal PayslipRow ToRow(HrPayslip item) { HrPayment payment = payments.GetValueOrDefault(item.EmployeeId); return new(item, owner.view._draft is not null && !closed ? "Prévia" : owner.view._period?.Status == HrPeriodStatus.Voided ? "Anulado" : payment is not null && !payment.Reversed ? "Pago" : payment is { Reversed: true } ? "Estornado" : "Pendente", DateText(payment?.Date), payment?.Reference ?? ""); }
    }

    private sealed class DraftKindFilter
    {
        public HrPayrollDraft draft;

        /// <summary>
        /// Matching is by the run kind of the draft captured here, not by the option's label.
        /// </summary>
        internal bool MatchesKind(Option<HrRunKind> item) { return item.Value == draft.Kind; }
    }

    private sealed class VoidPeriodState
    {
        public TextBox reason;
        public HrPayrollPeriod period;
        public ViewHolder owner;

        internal string ReadReason() { return HotelForm.RequiredText(reason, "motivo"); }

        /// <summary>
        /// Voids the period captured when this state was built, even if the view's current period
        /// has since changed.
        /// </summary>
        internal Task VoidAsync(string text) { return owner.view._service.VoidAsync(period.Id, text, owner.view._token); }
    }

    private sealed class ReconciliationState
    {
        public HrReconciliation result;
        public ViewHolder owner;

        /// <summary>
        /// The run kind goes into the file name as its integer value. Metrics with no legacy,
        /// current or difference amount get empty cells rather than zero.
        /// </summary>
        internal void ExportCsv() { owner.view.SaveCsv($"conferencia-vb6-{result.Run.Date:yyyy-MM-dd}-{(int)result.Run.Kind}.csv", new[] { "Número", "Funcionário", "Indicador", "VB6", "C#", "Diferença", "Estado" },
                result.Lines.Select(line => new[] { line.EmployeeCode, line.EmployeeName, line.Metric, line.Legacy is decimal legacy ? CsvMoney(legacy) : "", line.Current is decimal current ? CsvMoney(current) : "", line.Difference is decimal difference ? CsvMoney(difference) : "", line.Status })); }

        internal void ShowIssues() { owner.view.ShowGrid("Pendências de conferência", result.Issues, ("Funcionário", nameof(HrPayrollIssue.Employee), 210d), ("Ocorrência", nameof(HrPayrollIssue.Message), 620d)); }
    }

    private sealed class PaymentExportState
    {
        public Dictionary<long, HrPayment> payments;
        public HrPayrollPeriod period;

        /// <summary>
        /// Status follows the same payment rules as ToRow, without the preview and voided cases.
        /// Bank movement ids that are absent become empty cells.
        /// </summary>
        internal string[] ToCsvRow(HrPayslip item) { HrPayment payment = payments.GetValueOrDefault(item.EmployeeId); return new[] { period.Month.ToString("yyyy-MM"), item.EmployeeCode, item.EmployeeName, item.PaymentMethod, item.BankAccount, item.Currency, CsvMoney(item.Net), payment is not null && !payment.Reversed ? "Pago" : payment is { Reversed: true } ? "Estornado" : "Pendente", DateText(payment?.Date), payment?.Reference ?? "", payment?.BankMovementId?.ToString() ?? "", payment?.ReversalMovementId?.ToString() ?? "" }; }
    }

    private sealed class PayslipWindowState
    {
        public Window window;
        public HumanResourcesView view;
        public HrPayslip slip;
        public TextBlock details;
        public bool closed;

        /// <summary>
        /// async void lets this serve directly as an event handler. The actual work is Print,
        /// passed to InDialog with this window.
        /// </summary>
        internal async void PrintFromDialog() { await InDialog(window, Print); }

        /// <summary>
        /// Printing is synchronous. It returns a completed task only to fit the Task-returning
        /// callback that InDialog takes.
        /// </summary>
        internal Task Print() { view.PrintPayslip(slip, details.Text, closed); return Task.CompletedTask; }

        internal void ShowCommissions() { view.ShowGrid("Comissões do recibo", slip.Commissions,
                    ("Objectivo", nameof(HrCommission.RuleId), 90d), ("Âmbito", nameof(HrCommission.Scope), 200d),
                    ("Taxa (%)", nameof(HrCommission.Percent), 90d), ("Linhas", nameof(HrCommission.SalesCount), 80d),
                    ("Base", nameof(HrCommission.SalesBase), 125d), ("Valor", nameof(HrCommission.Amount), 125d)); }
    }

    private sealed partial class EmployeeList
    {
        public TextBox search;
        public DataGrid grid;
        public HumanResourcesView view;
        public Zenvitor.Erp.Application.Operations.HrAccess access;

        /// <summary>
        /// Code and tax id are compared ordinally and the name culture-aware, all ignoring case. A
        /// blank or whitespace-only search trims to an empty string, which every Contains call
        /// matches, so all employees are listed.
        /// </summary>
        internal void ApplyFilter() { string query = search.Text.Trim(); grid.ItemsSource = view.EmployeeChoices().Where(item => item.Code.Contains(query, StringComparison.OrdinalIgnoreCase) || item.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) || item.TaxId.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray(); }

        internal HrEmployee SelectedEmployee() { return Selected<HrEmployee>(grid, "Seleccione um funcionário."); }

        internal Task OpenSelectedAsync() { return view.Run(EditEmployment); }

        private Task EditEmployment() { return view.EditEmploymentClicked(); }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e) { ApplyFilter(); }

        internal async void OpenSelected() { await OpenSelectedAsync(); }

        internal Task FamilyAsync() { return view.FamilyAsync(SelectedEmployee(), access.EditEmployees); }

        /// <summary>
        /// Only acts when the grid's selected item is an employee, so a double-click with no
        /// employee selected does nothing.
        /// </summary>
        internal async void OnGridDoubleClick(object sender, MouseButtonEventArgs e) { if (grid.SelectedItem is HrEmployee) { await OpenSelectedAsync(); } }

        /// <summary>
        /// Refreshing only reapplies the current search to the view's employee choices, then
        /// completes at once.
        /// </summary>
        internal Task RefreshAsync() { ApplyFilter(); return Task.CompletedTask; }
    }
}
