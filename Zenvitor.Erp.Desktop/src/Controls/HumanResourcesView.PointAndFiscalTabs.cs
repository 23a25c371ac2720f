/*
 * Drives the attendance and fiscal policy tabs of the HR view. PointTab lists the attendance
 * records for the view's month as display rows. It sends add, edit, cancel and import through
 * view.Run, and each change is followed by rereading the view's selection. FiscalPolicyTab loads
 * every fiscal policy once per reload, builds the year picker from them, and filters the grid to
 * the chosen year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    private sealed partial class RunKindSelector
    {
        internal HrRunKind KindOf(ValueTuple<HrRunKind, CheckBox> item)
        {
            return item.Item1;
        }
    }

    private sealed class PointTab
    {
        public DataGrid grid;
        public HumanResourcesView view;
        /// <summary>
        /// These handler fields start null and are filled on first use, so later clicks pass the
        /// same delegate instance to view.Run.
        /// </summary>
        public Func<Task> addHandler;
        public Func<Task> editHandler;
        public Func<Task> cancelHandler;
        public Func<HrAttendance, PointDisplayRow> rowSelector;

        internal HrAttendance SelectedPoint()
        {
            return Selected<PointDisplayRow>(grid, "Seleccione um registo de ponto.").Value;
        }

        internal async void OnAdd()
        {
            await view.Run(addHandler ??= new Func<Task>(AddAsync));
        }

        internal async Task AddAsync()
        {
            // EditPoint gets null here instead of a selected record, and the view is reread only
            // when it returns true.
            if (view.EditPoint(null))
                await view.ReadSelectedAsync();
        }

        internal async void OnEdit()
        {
            await view.Run(editHandler ??= new Func<Task>(EditAsync));
        }

        internal async Task EditAsync()
        {
            if (view.EditPoint(SelectedPoint()))
                await view.ReadSelectedAsync();
        }

        internal async void OnCancel()
        {
            await view.Run(cancelHandler ??= new Func<Task>(CancelAsync));
        }

        internal async Task CancelAsync()
        {
            HrAttendance point = SelectedPoint();
            // An already cancelled record returns without prompting, and otherwise nothing happens
            // unless the user confirms.
            if (point.Cancelled || !Confirm(view.Owner, "Cancelar este registo de ponto?"))
                return;
            // The with expression saves a copy with Cancelled set, so the grid's own record
            // instance keeps its old value.
            await view._service.SaveAsync<HrAttendance>(point with { Cancelled = true }, view._token);
            view._draft = null;
            await view.ReadSelectedAsync();
        }

        internal async void OnImport()
        {
            await view.Run(new Func<Task>(view.ImportPointAsync));
        }

        internal async Task LoadAsync()
        {
            DateOnly month = view.Month;
            // The range starts at the view's Month and ends at MonthEnd of that value.
            IReadOnlyList<HrAttendance> points = await view._service.ListAsync<HrAttendance>(null, month, PayrollCalculation.MonthEnd(month), view._token);
            // ToArray builds the rows once, so the grid does not re-run the projection each time
            // it enumerates.
            grid.ItemsSource = points.Select(rowSelector ??= new Func<HrAttendance, PointDisplayRow>(ToRow)).ToArray();
        }

        internal PointDisplayRow ToRow(HrAttendance item)
        {
            // Cancellation overrides the status label, and Single throws unless exactly one option
            // matches the status. Hours are rounded to two decimals, so 7.456 becomes 7.46.
            return new PointDisplayRow(item, view.EmployeeName(item.EmployeeId), item.Cancelled ? "Cancelado" : PointOptions.Single(option => option.Value == item.Status).Label, decimal.Round(PayrollCalculation.AttendanceHours(item), 2));
        }
    }

    private sealed partial class FiscalPolicyTab
    {
        public ComboBox years;
        public DataGrid grid;
        public IReadOnlyList<HrFiscalPolicy> policies;
        public HumanResourcesView view;
        public HrAccess access;
        public Func<Task> cachedHandler1;
        public Func<Task> cachedHandler2;
        public Func<Task> cachedHandler3;
        public Func<Task> cachedHandler4;
        public Func<Task> cachedHandler5;
        public Func<Task> cachedHandler6;

        internal int SelectedYear()
        {
            // When nothing is selected, or the item is not an int, the current year from
            // PayrollCalculation.Today is used.
            return years.SelectedItem is int fiscal ? fiscal : PayrollCalculation.Today.Year;
        }

        internal void ShowPolicies()
        {
            // SelectedYear is read for each policy. Rows are sorted by country, then by group,
            // with the newest EffectiveFrom first inside a group.
            grid.ItemsSource = policies
                .Where(policy => policy.Year == SelectedYear())
                .OrderBy(policy => policy.Country)
                .ThenBy(policy => policy.Group)
                .ThenByDescending(policy => policy.EffectiveFrom)
                .ToArray();
        }

        internal void OnYearChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowPolicies();
        }

        internal async Task ReloadAsync()
        {
            // The year is read before the list is replaced, so the same year can be selected again
            // afterwards.
            int selected = SelectedYear();
            policies = await view._service.ListAsync<HrFiscalPolicy>(null, null, null, view._token);
            // The current year is always appended, so it can be picked even with no policies.
            // Distinct and descending order turn policy years {N-1, N} with current year N+1 into
            // [N+1, N, N-1].
            years.ItemsSource = policies.Select(policy => policy.Year).Append(PayrollCalculation.Today.Year).Distinct().OrderDescending().ToArray();
            years.SelectedItem = selected;
            // Called directly so the grid shows the reloaded list even when the selected year is
            // unchanged.
            ShowPolicies();
        }
    }
}
