/*
 * Two nested helpers for the fiscal policy tables in HumanResourcesView. FiscalPolicyCommands runs
 * each UI action inside view.Run and calls reload after a change; its fields must be set before
 * any command runs. FiscalPolicyImport checks a year, picks the base policy in force on January 1
 * of that year, and reads the source text against it.
 */
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    private sealed partial class FiscalPolicyCommands
    {
        public HumanResourcesView view;
        public Func<int> selectedYear;
        public Func<Task> reload;
        public DataGrid grid;
        public HrAccess access;
        public ComboBox years;

        internal async void NewPolicy() => await view.Run(async () =>
        {
            // A new policy starts on January 1 of the selected year, and the list reloads only
            // when the editor returns true.
            if (view.EditFiscalPolicy(null, true, new DateOnly(selectedYear(), 1, 1))) await reload();
        });

        internal async void EditPolicy() => await view.Run(async () =>
        {
            if (view.EditFiscalPolicy(Selected<HrFiscalPolicy>(grid, "Seleccione uma tabela."), access.EditSettings)) await reload();
        });

        internal async void CopyFiscalPolicies() => await view.Run(() => view.CopyFiscalPoliciesAsync(selectedYear(), reload));

        internal async void ImportAgtFiscalPolicy() => await view.Run(() => view.ImportAgtFiscalPolicyAsync(selectedYear(), SelectYear, reload));

        internal async void ImportFiscalPolicies() => await view.Run(() => view.ImportFiscalPoliciesAsync(reload));

        internal async void DownloadFiscalPolicyTemplate() => await view.Run(() =>
        {
            // The template holds only the CSV headers, with no data rows.
            view.SaveCsv("modelo-tabelas-irt.csv",
                [.. HrFiscalPolicyCsv.Headers], []);
            return Task.CompletedTask;
        });

        internal void SelectYear(int year)
        {
            // A year missing from the list leaves the current selection unchanged.
            if (years.Items.Contains(year)) years.SelectedItem = year;
        }
    }

    private sealed class FiscalPolicyImport
    {
        public int year;
        public TextBox yearInput;
        public HumanResourcesView view;
        public TextBox source;
        public HotelForm form;

        internal void ValidateYear()
        {
            year = HotelForm.Integer(yearInput, "ano");
            // The accepted range is inclusive, so 1900 and 2199 pass and 2200 fails.
            if (year is < 1900 or > 2199) throw new HrException("Indique um ano válido.");
        }

        internal async Task<bool> ImportAsync(Action<string> showError)
        {
            // Returns true only when reading succeeds. An HrException goes to showError and gives
            // false. A cancellation gives false only when the view's token was cancelled.
            try
            {
                var policies = await view._service.ListAsync<HrFiscalPolicy>(token: view._token);
                // For year 2025, with country AO group A policies from 2020-01-01 and 2024-07-01,
                // the 2024-07-01 one is chosen. With none, the import stops.
                var current = policies.Where(policy => policy.Country == "AO" && policy.Group == "A" && policy.EffectiveFrom <= new DateOnly(year, 1, 1)).MaxBy(policy => policy.EffectiveFrom) ?? throw new HrException("Importe pelo modelo CSV quando ainda não houver taxas de INSS configuradas para este país e grupo.");
                // The result is left on form.Tag for the caller to read.
                form.Tag = await AgtIrtPublication.ReadAsync(year, source.Text.Trim(), current, view._token);
                return true;
            }
            catch (HrException error) { showError(error.Message); return false; }
            catch (OperationCanceledException) when (view._token.IsCancellationRequested) { return false; }
        }
    }
}
