#pragma warning disable CA1416, CS0169, CS8305, CS1998
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Configuration;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.Operations;
using Zenvitor.Erp.Desktop.Shell;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView
{
    private sealed partial class aas
    {
        internal async void OnOvertimeRubric()
        {
            await grz.Run(gsa ?? (gsa = gsk));
        }

        internal async void OnCommissionRubric()
        {
            await grz.Run(gsb ?? (gsb = gsm));
        }

        internal async void OnTerminationReport()
        {
            await grz.Run(gsc ?? (gsc = gso));
        }

        internal async void OnCurrentSituationReport()
        {
            await grz.Run(gsd ?? (gsd = gsq));
        }

        internal async Task LoadContracts()
        {
            var contracts = await grz._service.ListAsync<HrContract>(token: grz._token);
            var types = (await grz._service.ListAsync<HrContractType>(token: grz._token)).ToDictionary(item => item.Id);
            var today = PayrollCalculation.Today;
            items = contracts
                .Select(item => new DisplayRow<HrContract>(item, grz.EmployeeName(item.EmployeeId),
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
            gse();
        }
    }

    private sealed class TerminationEdit
    {
        public HrContract value;

        public DatePicker end;

        public DatePicker notice;

        public TextBox reason;

        internal HrContract Apply()
        {
            return value with
            {
                TerminationDate = Date(end, "cessação"),
                NoticeDate = OptionalDate(notice),
                TerminationReason = reason.Text.Trim()
            };
        }
    }

    private sealed partial class aav
    {
        public HrContract value;

        public IReadOnlyList<HrRubric> rubrics;

        public HotelForm form;

        public ComboBox worker;

        public ComboBox type;

        public DatePicker start;

        public DatePicker end;

        public TextBox role;

        public TextBox category;

        public TextBox place;

        public TextBox salary;

        public TextBox currency;

        public TextBox week;

        public TextBox saturday;

        public TextBox sunday;

        public ComboBox hourlyMode;

        public TextBox hourly;

        public TextBox extra;

        public CheckBox attendance;

        public CheckBox irt;

        public CheckBox inss;

        public TextBox holidayDays;

        public TextBox family;

        public TextBox age;

        public ComboBox overtime;

        public ComboBox commission;

        public ComboBox familyRubric;

        public TextBox recurring;

        public TextBox payment;

        public TextBox bank;

        public DatePicker notice;

        public CheckBox weekly;

        public (HrRunKind, HrBenefit, ComboBox, TextBox)[] benefitInputs;

        public HumanResourcesView view;

        public HrContract previous;

        internal bool IsContractType(HrContractType item)
        {
            return item.Id == value.TypeId;
        }

        internal bool IsHourlyMethod(Option<HrHourlyMethod> item)
        {
            return item.Value == value.HourlyMethod;
        }

        internal string FormatRecurring(HrRecurringRubric item)
        {
            return string.Join(";", [
                rubrics.SingleOrDefault((HrRubric rubric) => rubric.Id == item.RubricId)?.Code ?? $"#{item.RubricId}",
                item.Quantity.ToString(OperationsUi.Culture),
                item.Value.ToString(OperationsUi.Culture),
                item.Month]);
        }

        internal (HrRunKind Kind, HrBenefit Existing, ComboBox Rubric, TextBox Value) BenefitInput(HrRunKind kind)
        {
            HrBenefit hrBenefit = value.Benefits.FirstOrDefault((HrBenefit item) => item.Kind == kind);
            string label = RunKinds.Single((Option<HrRunKind> item) => item.Value == kind).Label;
            return (kind, hrBenefit, PickOptionalRubric(form, label, rubrics, hrBenefit?.RubricId),
                form.Input(kind == HrRunKind.FixedBenefit ? "Compensação fixa" : "Percentagem base", kind == HrRunKind.FixedBenefit ? hrBenefit?.FixedValue ?? decimal.Zero : hrBenefit?.BasePercent ?? decimal.Zero, 24, false));
        }

        internal decimal ReadDecimal(TextBox input, string path)
        {
            return form.ReadField(input, delegate
            {
                return Number(input.Text, path);
            });
        }

        internal int ReadInteger(TextBox input, string path)
        {
            int same = form.ReadField(input, delegate
            {
                return HotelForm.Integer(input, path);
            });
            return same;
        }

        internal HrContract BuildContract()
        {
            return value with
            {
                EmployeeId = form.ReadField(worker, SelectedEmployee).Id,
                TypeId = form.ReadField(type, SelectedType).Id,
                Start = form.ReadField(start, StartDate),
                End = OptionalDate(end),
                Role = form.ReadField(role, RequiredRole),
                Category = category.Text.Trim(),
                Workplace = place.Text.Trim(),
                MonthlySalary = ReadDecimal(salary, "vencimento base"),
                Currency = currency.Text.Trim().ToUpperInvariant(),
                WeekdayHours = ReadDecimal(week, "horas por dia útil"),
                SaturdayHours = ReadDecimal(saturday, "horas ao sábado"),
                SundayHours = ReadDecimal(sunday, "horas ao domingo"),
                HourlyMethod = ((Option<HrHourlyMethod>)hourlyMode.SelectedItem).Value,
                FixedHourlyRate = ReadDecimal(hourly, "valor hora fixo"),
                OvertimeFactor = ReadDecimal(extra, "multiplicador extra"),
                RequiresAttendance = attendance.IsChecked == true,
                WithholdIrt = irt.IsChecked == true,
                WithholdInss = inss.IsChecked == true,
                VacationDays = ReadInteger(holidayDays, "dias de férias"),
                FamilyAllowance = ReadDecimal(family, "abono por dependente"),
                DependentAgeLimit = ReadInteger(age, "idade limite de dependência"),
                OvertimeRubricId = RubricId(overtime),
                CommissionRubricId = RubricId(commission),
                FamilyRubricId = RubricId(familyRubric),
                Recurring = form.ReadField(recurring, ReadRecurringRubrics).Select(gtp).ToArray(),
                PaymentMethod = payment.Text.Trim(),
                BankAccount = bank.Text.Trim(),
                MigrationReview = OptionalDate(end).HasValue ? "" : value.MigrationReview,
                NoticeDate = OptionalDate(notice),
                WeeklyAdvance = weekly.IsChecked == true,
                Benefits = benefitInputs.Where(zi.gfz.gix).Select(gtq).ToArray()
            };
        }

        internal HrEmployee SelectedEmployee()
        {
            return HotelForm.Selected<HrEmployee>(worker, "Seleccione um funcionário.");
        }

        internal HrContractType SelectedType()
        {
            return HotelForm.Selected<HrContractType>(type, "Seleccione um tipo de contrato.");
        }

        internal DateOnly StartDate()
        {
            return Date(start, "início");
        }

        internal string RequiredRole()
        {
            return HotelForm.RequiredText(role, "função");
        }

        internal IReadOnlyList<HrRecurringRubric> ReadRecurringRubrics()
        {
            return ReadRecurring(recurring.Text, rubrics);
        }
    }
}
