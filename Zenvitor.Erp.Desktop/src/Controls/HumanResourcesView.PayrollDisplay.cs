/*
 * Fills the payroll grid and headline of the human resources view and routes payroll actions to
 * the display and export helpers. It shows either the unsaved draft or the stored period, using
 * the shared _period and _draft fields, so ShowMonth should run again after either changes.
 * WireIrpsPreview attaches handlers that clear a stale result when any input changes, and returns
 * the action that computes the IRPS estimate.
 */
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Fiscal.Angola;

namespace Zenvitor.Erp.Desktop.Controls;
internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    private HrRun CurrentRun()
    {
        HrRunKind kind = ((Option<HrRunKind>)Kinds.SelectedItem).Value;
        // Monthly runs use Month as is, while any other kind takes its date from the _month
        // picker, read through Date under the label given.
        return new(kind, kind == HrRunKind.Monthly ? Month : Date(_month, "data do processamento"));
    }

    private HrPayslip SelectedSlip()
        => Selected<PayslipRow>(PayrollGrid, "Seleccione um funcionário na folha.").Value;

    private void ShowMonth()
    {
        HrPayrollPeriod? period = _period;
        bool closed = period is not null && period.Status == HrPeriodStatus.Closed;
        // A draft replaces the stored slips only while the period is not closed. For example, a
        // closed period with a draft still lists the stored slips, and with neither present the
        // grid is empty.
        IReadOnlyList<HrPayslip> slips = !closed && _draft is not null ? _draft.Slips : _period?.Slips ?? [];
        // ToDictionary needs at most one payment per employee id; with no period the lookup is
        // empty.
        Dictionary<long, HrPayment> payments = _period?.Payments.ToDictionary(item => item.EmployeeId) ?? new();
        PayrollGrid.ItemsSource = slips.Select(new PayslipRowState { payments = payments, closed = closed, owner = new() { view = this } }.ToRow).ToArray();
        // Net totals are summed per currency rather than together, so slips in two currencies give
        // two totals joined by " · ".
        var totals = string.Join(" · ", slips.GroupBy(item => item.Currency)
            .Select(group => $"{Money(group.Sum(item => item.Net))} {group.Key}"));
        // Closed takes precedence over a draft preview, and a voided period shows as voided only
        // when no draft exists.
        string state = closed ? "Fechada" : _draft is not null ? "Prévia"
            : _period?.Status == HrPeriodStatus.Voided ? "Anulada" : "Em aberto";
        var run = CurrentRun();
        var detail = run.Kind == HrRunKind.Weekly ? $" · {run.Start:dd/MM} a {run.End:dd/MM}" : "";
        Headline.Text = $"{Month.ToString("MMMM yyyy", OperationsUi.Culture)}{detail} · {state}" +
            (slips.Count == 0 ? "" : $" · {slips.Count} funcionários · Líquido {totals}") +
            (_draft?.Issues.Count > 0 ? $" · {_draft.Issues.Count} pendências" : "") +
            (_period?.Status == HrPeriodStatus.Voided && _draft is null ? $" · {_period.Reason}" : "");
    }

    private Task ShowIssuesAsync()
    {
        ShowIssues();
        return Task.CompletedTask;
    }

    private Task ShowPayslipAsync()
    {
        // Passes whether the period is closed, so the payslip view can tell final slips from
        // provisional ones.
        ShowPayslip(SelectedSlip(), _period?.Status == HrPeriodStatus.Closed);
        return Task.CompletedTask;
    }

    private Task ExportPaymentsAsync()
    {
        ExportPayments(ClosedPeriod());
        return Task.CompletedTask;
    }

    private Task ExportTaxesAsync()
    {
        ExportTaxes(ClosedPeriod());
        return Task.CompletedTask;
    }

    private async Task ShowDeadlinesAsync()
    {
        var holidays = await _service.ListAsync<HrHoliday>(null, null, null, _token);
        // The holidays become a set of dates that the deadline display uses for its lookups.
        ShowIrpsDeadlines(holidays.Select(item => item.Date).ToHashSet());
    }

    private static Action WireIrpsPreview(ComboBox choice, TextBlock note, TextBox salary, CheckBox useDraft,
        HrIrpsDraft? draft, TextBlock result, TextBox amount, DatePicker date)
    {
        void SetMode()
        {
            // Returns early when the selection is not a scenario, leaving the form as it was.
            if (choice.SelectedItem is not IrpsScenario scenario) return;
            note.Text = scenario.AmountLabel + ". " + scenario.Condition;
            salary.IsEnabled = scenario.Case == IrpsCase.HolidayOrChristmasBonus;
            // Draft brackets can only be offered for monthly employment when the draft has any,
            // and the box is cleared on every scenario change.
            useDraft.IsEnabled = scenario.Case == IrpsCase.MonthlyEmployment && draft?.MonthlyBrackets.Count > 0;
            useDraft.IsChecked = false;
            result.Text = "";
        }

        choice.SelectionChanged += (_, _) => SetMode();
        // Any input change clears the result, so a shown estimate always matches the current
        // inputs.
        salary.TextChanged += (_, _) => result.Text = "";
        amount.TextChanged += (_, _) => result.Text = "";
        date.SelectedDateChanged += (_, _) => result.Text = "";
        useDraft.Checked += (_, _) => result.Text = "";
        useDraft.Unchecked += (_, _) => result.Text = "";
        SetMode();
        return () =>
        {
            try
            {
                var scenario = (IrpsScenario)choice.SelectedItem;
                decimal money = Number(amount.Text, "montante");
                var day = Date(date, "data da simulação");
                decimal? baseSalary = salary.IsEnabled ? Number(salary.Text, "salário-base") : null;
                var value = IrpsPreview.Estimate(scenario.Case, money, day, baseSalary);
                // The draft brackets override the standard estimate only when the box is both
                // checked and enabled.
                if (useDraft.IsChecked == true && useDraft.IsEnabled && draft is not null)
                    value = new(money, PayrollCalculation.PreviewIrpsMonthly(money, day, draft), "Escalões de rascunho: " + draft.Reference + ".");
                string tax = value.Tax.HasValue ? Money(value.Tax.Value) + " Kz" : "por apurar";
                result.Text = $"Base: {Money(value.Basis)} Kz · Imposto: {tax}. {value.Description}";
            }
            catch (Exception error) when (error is HrException or HotelOperationException) { result.Text = error.Message; }
            catch (ArgumentOutOfRangeException) { result.Text = "Indique montantes válidos, até duas casas decimais."; }
        };
    }
}
