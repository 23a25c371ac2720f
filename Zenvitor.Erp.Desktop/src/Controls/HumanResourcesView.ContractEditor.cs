/*
 * Builds the editor for an employee contract. ContractEditor loads rubrics and contract types,
 * then lays out a three-tab HotelForm seeded from an existing contract or a new blank one. It
 * keeps every control it creates on a ContractForm, whose BuildContract later reads those controls
 * back into a copy of the seeded contract. A renewal is saved with RenewAsync against the
 * preceding contract. TerminationEdit follows the same read-back pattern for the end date, notice
 * date and reason of a contract.
 */
#pragma warning disable CA1416, CS0169, CS8305, CS1998
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Configuration;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView
{
    /// <summary>
    /// Opens a contract in the form that ContractForm reads back. A renewal is saved through RenewAsync
    /// against the contract it follows; the result is true only after a save.
    /// </summary>
    private async Task<bool> ContractEditor(HrContract? existing, HrContract? previous, bool editable)
    {
        // Both lists are loaded before the form is built. The rubrics feed every rubric picker and
        // are also used to turn rubric ids into codes and back.
        IReadOnlyList<HrRubric> rubrics = await _service.ListAsync<HrRubric>(token: _token);
        IReadOnlyList<HrContractType> types = await _service.ListAsync<HrContractType>(token: _token);
        // The title depends on the inputs. With no existing contract it is a new contract. With an
        // existing one and no previous contract it shows the employee's name. With both it is a
        // renewal.
        HotelForm form = new(Owner, existing is null ? "Novo contrato" : previous is null ? "Contrato · " + EmployeeName(existing.EmployeeId) : "Renovação do contrato");
        // A new contract starts from an HrContract built with the shown defaults, including the
        // view's Month and the currency AOA. Every field below is seeded from c.value.
        ContractForm c = new() { value = existing ?? new HrContract(0, 0, Month, null, "", 0m, "AOA"), rubrics = rubrics, form = form, view = this, previous = previous };
        form.AddTab("Vínculo");
        c.worker = PickEmployee(form, c.value.EmployeeId);
        // IsContractType preselects the type whose Id equals the contract's TypeId. FirstOrDefault
        // yields null when none matches.
        c.type = form.Choice("Tipo de contrato", types, types.FirstOrDefault(c.IsContractType), nameof(HrContractType.Name));
        c.start = form.Date("Início", PickerDate(c.value.Start)); c.end = form.Date("Fim", PickerDate(c.value.End));
        c.role = form.Input("Função", c.value.Role, 120); c.category = form.Input("Categoria", c.value.Category, 120); c.place = form.Input("Local de trabalho", c.value.Workplace, 120);
        c.notice = form.Date("Data de aviso prévio", PickerDate(c.value.NoticeDate));
        form.AddTab("Remuneração e horário");
        c.salary = form.Input("Vencimento base", c.value.MonthlySalary); c.currency = form.Input("Moeda", c.value.Currency, 3);
        c.week = form.Input("Horas por dia útil", c.value.WeekdayHours); c.saturday = form.Input("Horas ao sábado", c.value.SaturdayHours); c.sunday = form.Input("Horas ao domingo", c.value.SundayHours);
        // The three hourly-rate methods are offered as fixed options. IsHourlyMethod preselects
        // the one stored on the contract.
        Option<HrHourlyMethod>[] methods = [new(HrHourlyMethod.Annual52, "Anual (52 semanas)"), new(HrHourlyMethod.MonthlySchedule, "Horas do mês"), new(HrHourlyMethod.Fixed, "Valor hora fixo")];
        c.hourlyMode = form.Choice("Valor hora", methods, methods.FirstOrDefault(c.IsHourlyMethod), "Label");
        c.hourly = form.Input("Valor hora fixo", c.value.FixedHourlyRate); c.extra = form.Input("Multiplicador extra", c.value.OvertimeFactor);
        c.attendance = form.Check("Exige registo de ponto", c.value.RequiresAttendance); c.weekly = form.Check("Adiantamento semanal", c.value.WeeklyAdvance);
        c.irt = form.Check("Retém IRT", c.value.WithholdIrt); c.inss = form.Check("Retém INSS", c.value.WithholdInss);
        c.holidayDays = form.Input("Dias de férias", c.value.VacationDays); c.family = form.Input("Abono por dependente", c.value.FamilyAllowance); c.age = form.Input("Idade limite de dependência", c.value.DependentAgeLimit);
        c.payment = form.Input("Modo de pagamento", c.value.PaymentMethod, 60); c.bank = form.Input("Conta bancária", c.value.BankAccount, 120);
        form.AddTab("Rubricas");
        c.overtime = PickOptionalRubric(form, "Horas extra", rubrics, c.value.OvertimeRubricId); c.commission = PickOptionalRubric(form, "Comissão", rubrics, c.value.CommissionRubricId); c.familyRubric = PickOptionalRubric(form, "Abono de família", rubrics, c.value.FamilyRubricId);
        // Recurring rubrics are edited as free text, one line per rubric in the
        // code;quantity;value;month layout written by FormatRecurring. ReadRecurringRubrics parses
        // the text back on save.
        c.recurring = form.Input("Rubricas recorrentes (código;quantidade;valor;mês)", string.Join(Environment.NewLine, c.value.Recurring.Select(c.FormatRecurring)), 4000, true);
        // Each of the five benefit kinds adds a rubric picker and a value box to the Rubricas tab,
        // in this order. BenefitInputs keeps them in the same order for ToBenefit.
        c.benefitInputs = [.. new[] { HrRunKind.Supplements, HrRunKind.VacationPay, HrRunKind.Thirteenth, HrRunKind.Fourteenth, HrRunKind.Termination }.Select(c.BenefitInput)];
        // In read-only mode the form is only shown and nothing is saved, so the result is false.
        if (!editable) { form.ShowReadOnly(); return false; }
        // BuildContract is handed over as the builder. Only a renewal supplies a save delegate,
        // which passes the preceding contract to RenewAsync; otherwise null is passed.
        return Editor(form, c.BuildContract, previous is null ? null : (renewal, token) => _service.RenewAsync(previous, renewal, token));
    }

    /// <summary>
    /// Holds the controls of a termination dialog together with the contract they change.
    /// </summary>
    private sealed class TerminationEdit
    {
        public HrContract value;

        public DatePicker end;

        public DatePicker notice;

        public TextBox reason;

        /// <summary>
        /// Copies the contract with a required termination date, an optional notice date and the
        /// trimmed reason. Date raises its error with the label "cessação" when no end date is
        /// picked. All other fields stay as they were.
        /// </summary>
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

    private sealed partial class ContractForm
    {
        /// <summary>
        /// BuildContract copies this value with `with`, so any contract field that has no control
        /// here keeps its stored value.
        /// </summary>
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

        /// <summary>
        /// One entry per benefit kind: the kind, the contract's existing benefit of that kind or
        /// null, the rubric picker and the value box.
        /// </summary>
        public (HrRunKind, HrBenefit, ComboBox, TextBox)[] benefitInputs;

        public HumanResourcesView view;

        /// <summary>
        /// The contract being renewed, or null when this is not a renewal.
        /// </summary>
        public HrContract previous;

        internal bool IsContractType(HrContractType item)
        {
            return item.Id == value.TypeId;
        }

        internal bool IsHourlyMethod(Option<HrHourlyMethod> item)
        {
            return item.Value == value.HourlyMethod;
        }

        /// <summary>
        /// Writes one recurring line in the text format that ReadRecurring parses. A rubric missing
        /// from the loaded list is written as "#" plus its id, so id 7 would appear as "#7".
        /// SingleOrDefault throws if two loaded rubrics share an id.
        /// </summary>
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
            // Holds the contract's benefit of this kind, or null when it has none. The label comes
            // from RunKinds, and Single throws if the kind is not listed there.
            HrBenefit hrBenefit = value.Benefits.FirstOrDefault((HrBenefit item) => item.Kind == kind);
            string label = RunKinds.Single((Option<HrRunKind> item) => item.Value == kind).Label;
            // A termination benefit edits FixedValue and every other kind edits BasePercent.
            // Either box shows zero when the contract has no benefit of that kind.
            return (kind, hrBenefit, PickOptionalRubric(form, label, rubrics, hrBenefit?.RubricId),
                form.Input(kind == HrRunKind.Termination ? "Compensação fixa" : "Percentagem base", kind == HrRunKind.Termination ? hrBenefit?.FixedValue ?? decimal.Zero : hrBenefit?.BasePercent ?? decimal.Zero, 24, false));
        }

        /// <summary>
        /// Parses the box with Number inside form.ReadField, which ties any parse failure to this
        /// input. The path is the field name given to the parser.
        /// </summary>
        internal decimal ReadDecimal(TextBox input, string path)
        {
            return form.ReadField(input, delegate
            {
                return Number(input.Text, path);
            });
        }

        /// <summary>
        /// Same as ReadDecimal, but parses through HotelForm.Integer.
        /// </summary>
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
            // Required fields go through form.ReadField with the readers below. MigrationReview is
            // cleared once an end date is set and otherwise kept. Only benefits with a rubric
            // chosen are written.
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
                Recurring = form.ReadField(recurring, ReadRecurringRubrics).Select(KeepLegacyFlags).ToArray(),
                PaymentMethod = payment.Text.Trim(),
                BankAccount = bank.Text.Trim(),
                MigrationReview = OptionalDate(end).HasValue ? "" : value.MigrationReview,
                NoticeDate = OptionalDate(notice),
                WeeklyAdvance = weekly.IsChecked == true,
                Benefits = benefitInputs.Where(HasRubric).Select(ToBenefit).ToArray()
            };
        }

        /// <summary>
        /// These readers are passed to form.ReadField. Each one fails with its message when the
        /// control is empty or unselected.
        /// </summary>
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

        /// <summary>A rubric line kept from the contract keeps its legacy flags; only its amounts change.</summary>
        private HrRecurringRubric KeepLegacyFlags(HrRecurringRubric item)
        {
            // A parsed line matches an old one when both RubricId and Month are equal, and the
            // first match wins. For example, an old line for rubric 3 with quantity 1 and value
            // 100, edited to quantity 2 and value 150, keeps every other field of the old line.
            // Lines without a match are used as parsed.
            return value.Recurring.FirstOrDefault(old => old.RubricId == item.RubricId && old.Month == item.Month) is { } old ? old with { Quantity = item.Quantity, Value = item.Value } : item;
        }

        /// <summary>Only benefits with a rubric chosen are kept.</summary>
        private static bool HasRubric((HrRunKind, HrBenefit, ComboBox Rubric, TextBox) item)
        {
            // RubricId returns null when the picker has no rubric selected.
            return RubricId(item.Rubric) is not null;
        }

        /// <summary>The termination benefit is a fixed compensation; the others a percentage of the base salary.</summary>
        private HrBenefit ToBenefit((HrRunKind Kind, HrBenefit Existing, ComboBox Rubric, TextBox Value) item)
        {
            // Reusing the existing benefit keeps its other fields; a new one starts from zero. The
            // `!` holds because HasRubric filtered out entries without a rubric.
            HrBenefit benefit = (item.Existing ?? new HrBenefit(item.Kind, 0, 0m)) with { RubricId = RubricId(item.Rubric)!.Value };
            return item.Kind == HrRunKind.Termination ? benefit with { FixedValue = ReadDecimal(item.Value, "compensação fixa") } : benefit with { BasePercent = ReadDecimal(item.Value, "percentagem base") };
        }
    }
}
