/*
 * Computes one employee's payslip for a payroll run, using contracts, attendance, vacations,
 * holidays, rubrics, monthly adjustments and earlier slips of the same month, without any I/O.
 * Calculate handles each contract segment that overlaps the run period. For each segment it
 * measures time with Measure, builds a dictionary of formula variables and adds rubrics through
 * the local AddRubric helper, which appends to a shared entries list. The entries are then grouped
 * into payslip lines. INSS and IRT are computed on the cumulative month base, and whatever earlier
 * slips and the tax carry already withheld is subtracted. Every validation failure goes through
 * Require and throws HrException.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>Pure payroll checks and calculations. No I/O lives here.</summary>
public static class PayrollCalculation
{
    /// <summary>First day of the month containing the date.</summary>
    public static DateOnly MonthOf(DateOnly date) => new(date.Year, date.Month, 1);

    /// <summary>Last calendar day of a contractual month.</summary>
    public static DateOnly MonthEnd(DateOnly month)
        => new(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));

    /// <summary>Current office date in Angola (UTC+1 year-round).</summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1));

    /// <summary>All days in a closed interval.</summary>
    public static IEnumerable<DateOnly> Days(DateOnly start, DateOnly end)
    {
        // Steps by day number, so both ends are included: an end three days after start yields
        // four days, and an end before start yields nothing.
        for (var day = start.DayNumber; day <= end.DayNumber; day++) yield return DateOnly.FromDayNumber(day);
    }

    /// <summary>
    /// Both bounds are inclusive, and a null EffectiveEnd makes the contract open-ended through
    /// DateOnly.MaxValue.
    /// </summary>
    public static bool Covers(HrContract contract, DateOnly day)
        => contract.Start <= day && (contract.EffectiveEnd ?? DateOnly.MaxValue) >= day;

    /// <summary>
    /// Worked hours for one attendance record, used by Measure for presence days.
    /// </summary>
    public static decimal AttendanceHours(HrAttendance attendance)
    {
        // A record with no entry or no exit counts as zero hours.
        if (attendance.Entry is not { } entry || attendance.Exit is not { } exit) return 0;
        // Elapsed minutes minus the break, in hours: 08:00 to 17:00 with a 60-minute break gives
        // (540 - 60) / 60 = 8.
        return ((decimal)(exit - entry).TotalMinutes - attendance.BreakMinutes) / 60m;
    }

    /// <summary>
    /// Completed years of age on the given date.
    /// </summary>
    public static int AgeAt(DateOnly birth, DateOnly date)
    {
        var years = date.Year - birth.Year;
        // Subtracts one when the birthday has not yet come in the target year: someone born on the
        // 15th of a month, measured on the 14th of that month fourteen years later, is 13.
        return birth.AddYears(years) <= date ? years : years - 1;
    }

    /// <summary>
    /// Brackets must run from zero without gaps, each Lower one above the previous Upper, and only
    /// the last bracket may have an open Upper. An empty list passes here, so callers check the
    /// count first. For example, 0..100000, 100001..150000, 150001..open is accepted.
    /// </summary>
    public static void ValidateBrackets(IReadOnlyList<HrBracket> brackets)
    {
        if (brackets.Count == 0) return;
        long expectedLower = 0;
        for (var index = 0; index < brackets.Count; index++)
        {
            var bracket = brackets[index];
            // On the first pass expectedLower is zero, so the table must start at zero.
            Require(bracket.Lower == expectedLower && (bracket.Upper is null || bracket.Upper >= bracket.Lower),
                "Os escalões de IRT devem começar em zero e ser consecutivos.");
            // ExcessOver may not exceed Lower, so basis minus ExcessOver inside ProgressiveTax is
            // never negative for a basis that falls in this bracket.
            Require(bracket.Percent is >= 0 and <= 100 && bracket.FixedAmount >= 0
                    && bracket.ExcessOver >= 0 && bracket.ExcessOver <= bracket.Lower,
                "O escalão de IRT contém uma taxa, parcela ou limite inválido.");
            // The null-Upper test must be true exactly at the last index. Rejecting long.MaxValue
            // keeps the +1 below from overflowing.
            Require(bracket.Upper is null == (index == brackets.Count - 1) && bracket.Upper != long.MaxValue,
                "O último escalão de IRT deve ter limite superior em aberto.");
            // The next bracket must start one above this Upper.
            if (bracket.Upper is not null) expectedLower = checked(bracket.Upper.Value + 1);
        }
    }

    /// <summary>
    /// Base-salary rubric built in code rather than taken from input.Rubrics, so it never goes
    /// through AddRubric or formula evaluation. Its entry is added directly with the salary share
    /// as quantity.
    /// </summary>
    private static readonly HrRubric BaseSalary = new(
        "VENCIMENTO", "Vencimento base", HrRubricKind.Earning,
        AppliesIrt: true, AppliesInss: true, IrtExemption: 0m, Formula: "") { ExemptsSalary = true };

    /// <summary>
    /// Produces the payslip in a fixed order: run setup and validation, then per-contract time and
    /// rubrics, then monthly adjustments, then line grouping, then cumulative INSS and IRT, then
    /// net.
    /// </summary>
    public static HrPayslip Calculate(HrPayrollInput input)
    {
        // With no run supplied, a monthly run for input.Month is assumed.
        var run = input.Run ?? new HrRun(HrRunKind.Monthly, input.Month);
        var start = run.Start;
        var end = run.End;
        // Formulas and benefits use this date. It defaults to the period end for monthly runs and
        // to the run date for the other kinds.
        var calculationDate = input.ReferenceDate ?? (run.Kind == HrRunKind.Monthly ? end : run.Date);
        var termination = run.Kind == HrRunKind.Termination;
        var weekly = run.Kind == HrRunKind.Weekly;
        // Slips already produced for this same month, which the taxes, benefits and adjustments
        // below are reconciled against.
        var priorRuns = input.Prior.Where(item => item.Month == run.Month).ToArray();
        // After a monthly run, or any slip that settled salary, a termination run no longer pays
        // base salary.
        var settlementAlreadyFinal = priorRuns.Any(item => item.Kind == HrRunKind.Monthly || item.Slip.SettlesSalary);
        var includesBaseSalary = run.Kind == HrRunKind.Monthly || weekly || (termination && !settlementAlreadyFinal);
        // Supplement and termination runs still measure time and pay implicit amounts even when
        // base salary is excluded. When this is false, Measure is skipped and all time totals stay
        // zero.
        var includesImplicitAmounts = includesBaseSalary || termination || run.Kind == HrRunKind.Supplements;
        // Contracts overlapping the run period, ordered by start. The last one, latest, supplies
        // currency, payment data and tax settings for the whole slip.
        var contracts = input.Contracts.Where(contract => contract.Start <= end
            && (contract.EffectiveEnd ?? DateOnly.MaxValue) >= start).OrderBy(contract => contract.Start).ToArray();
        Require(contracts.Length > 0, "O funcionário não tem contrato em vigor no mês.");
        var latest = contracts[^1];
        // Taxes are computed once using latest, so every segment must share its currency,
        // withholding flags and fiscal group.
        Require(contracts.All(c => c.Currency == latest.Currency
            && c.WithholdIrt == latest.WithholdIrt && c.WithholdInss == latest.WithholdInss
            && c.FiscalGroup == latest.FiscalGroup),
            "O mês contém uma mudança de moeda ou regime fiscal. Regularize os períodos contratuais antes de fechar.");
        var policy = input.Policy;
        if (latest.WithholdIrt || latest.WithholdInss)
        {
            // Any withholding requires an AOA contract, and a policy for country AO with the same
            // group that took effect on or before the period start within the same year.
            Require(latest.Currency == "AOA", "Os impostos angolanos exigem que o contrato esteja em AOA.");
            Require(policy is { Country: "AO" } && policy.Group == latest.FiscalGroup
                && policy.EffectiveFrom <= start && policy.EffectiveFrom.Year == start.Year,
                "Cadastre o regime fiscal com referência e vigência para este grupo e mês.");
        }
        if (latest.WithholdIrt)
        {
            // IRT needs a non-empty, valid bracket table.
            Require(policy.Brackets.Count > 0, "Cadastre os escalões de IRT do mês.");
            ValidateBrackets(policy.Brackets);
        }
        // Cancelled records are dropped. ToDictionary throws if two remaining records share a
        // date.
        var attendance = input.Attendance.Where(item => !item.Cancelled).ToDictionary(item => item.Date);
        // Checked only when base salary is paid: every attendance day inside the period must fall
        // under some contract.
        Require(!includesBaseSalary || attendance.Keys.Where(day => day >= start && day <= end)
            .All(day => contracts.Any(contract => Covers(contract, day))),
            "Existem registos de ponto fora do contrato.");
        // Approved vacations are clipped to the period, so one outside the period yields no days.
        // Each remaining day must fall under a contract.
        Require(!includesBaseSalary || input.Vacations.Where(item => item.Status == HrVacationStatus.Approved)
            .SelectMany(item => Days(item.Start > start ? item.Start : start, item.End < end ? item.End : end))
            .All(day => contracts.Any(contract => Covers(contract, day))),
            "Existem férias aprovadas fora do contrato.");
        // Rubrics are keyed by id, and a duplicate id throws here.
        var rubrics = input.Rubrics.ToDictionary(item => item.Id);
        var entries = new List<(HrRubric rubric, decimal quantity, decimal amount)>();
        var formulaCalculations = new List<HrFormulaPayrollTrace>();
        // Days paid per benefit kind on this slip. Later runs in the same year read these values
        // back from earlier slips.
        var benefitDays = new Dictionary<HrRunKind, int>();
        var consumedAdjustments = new List<long>();
        var totals = new TimeTotals();
        // One entry per contract segment. AddRubric finds a segment's contract by the reference
        // identity of its variables dictionary.
        var segments = new List<(HrContract Contract, Dictionary<string, decimal> Variables)>();
        foreach (var contract in contracts)
        {
            // The contract's dates are clipped to the run period.
            var contractStart = contract.Start > start ? contract.Start : start;
            var contractEnd = contract.EffectiveEnd is { } ended && ended < end ? ended : end;
            // Because contracts are sorted by start, checking only the previous segment is enough
            // to detect overlap.
            Require(segments.Count == 0 || !Covers(segments[^1].Contract, contractStart),
                "Há contratos sobrepostos no mês.");
            // Scheduled hours across the whole calendar month of run.Month, not just the run
            // period; holidays count as zero.
            var scheduledMonthHours = Days(run.Month, MonthEnd(run.Month)).Sum(day => ScheduledHours(contract, day, input.Holidays));
            // For runs without base salary, attendance is not required, so missing attendance
            // records are treated as scheduled work.
            var measured = !includesImplicitAmounts
                ? new TimeTotals()
                : Measure(includesBaseSalary ? contract : contract with { RequiresAttendance = false },
                    contractStart, contractEnd, attendance, input.Vacations, input.Holidays);
            totals.Add(measured);
            // Segment share of the month's schedule: 88 of 176 hours gives 0.5. If the month has
            // no scheduled hours, calendar days are used instead: 15 days against an end.Day of 30
            // gives 0.5.
            var periodShare = scheduledMonthHours > 0 ? measured.ScheduledHours / scheduledMonthHours
                : (decimal)(contractEnd.DayNumber - contractStart.DayNumber + 1) / end.Day;
            // Unpaid hours are removed from the share: 0.5 - 8/176 is about 0.4545.
            var attendanceShare = periodShare - (scheduledMonthHours > 0 ? measured.UnpaidHours / scheduledMonthHours : 0);
            // Five weekdays plus Saturday and Sunday hours.
            var weeklyHours = 5 * contract.WeekdayHours + contract.SaturdayHours + contract.SundayHours;
            // Under the monthly-schedule method, overtime cannot be priced when the month has no
            // scheduled hours.
            Require(measured.OvertimeHours == 0 || scheduledMonthHours > 0 || contract.HourlyMethod != HrHourlyMethod.MonthlySchedule,
                "O mês tem horas extra sem horas previstas. Use o método anual ou um valor hora fixo no contrato.");
            // The default (annual) method spreads twelve salaries over 52 weeks: 176000 × 12 / (52
            // × 40) is about 1015.38.
            var hourlyRate = contract.HourlyMethod switch
            {
                HrHourlyMethod.MonthlySchedule => scheduledMonthHours > 0 ? contract.MonthlySalary / scheduledMonthHours : 0m,
                HrHourlyMethod.Fixed => contract.FixedHourlyRate,
                _ => contract.MonthlySalary * 12 / (52 * weeklyHours)
            };
            // LegacyProcessDays overrides the count of days with scheduled hours in the month.
            // SALARIO_DIA and the benefit daily rate divide by this count.
            var processDays = contract.LegacyProcessDays
                ?? Days(run.Month, MonthEnd(run.Month)).Count(day => ScheduledHours(contract, day, input.Holidays) > 0);
            // Dependents are counted only if eligible, already born by the segment end, and under
            // the contract's age limit on that date.
            var dependentCount = input.Dependents.Count(item => item.Eligible && item.BirthDate <= contractEnd
                && AgeAt(item.BirthDate, contractEnd) < contract.DependentAgeLimit);
            var commission = input.Commissions.Where(item => item.ContractId == contract.Id).Sum(item => item.Amount);
            // Variables available to the formulas of this segment. AddRubric also writes
            // QUANTIDADE and VALOR into this dictionary.
            var variables = new Dictionary<string, decimal>
            {
                ["SALARIO_BASE"] = contract.MonthlySalary,
                ["SALARIO_DIA"] = processDays > 0 ? contract.MonthlySalary / processDays : 0m,
                ["SALARIO_HORA"] = hourlyRate,
                ["PROPORCAO"] = attendanceShare,
                ["PROPORCAO_CONTRATO"] = periodShare,
                ["DIAS_PREVISTOS"] = measured.ScheduledDays,
                ["DIAS_TRABALHADOS"] = measured.WorkedDays,
                ["DIAS_FERIAS"] = measured.VacationDays,
                ["HORAS_PREVISTAS"] = measured.ScheduledHours,
                ["HORAS_TRABALHADAS"] = measured.WorkedHours,
                ["HORAS_EXTRA"] = measured.OvertimeHours,
                ["HORAS_FALTA"] = measured.UnpaidHours,
                ["DEPENDENTES"] = dependentCount,
                ["COMISSAO"] = commission
            };
            // The segment is added before any rubric, since AddRubric looks it up in segments.
            segments.Add((contract, variables));

            if (includesBaseSalary)
            {
                // Schedule over the run period only, used as the denominator for weekly runs.
                var scheduledHours = Days(start, end).Sum(day => ScheduledHours(contract, day, input.Holidays));
                // Weekly share: with 40 hours scheduled, 4 unpaid, a period schedule of 40 and
                // Weeks 4, the share is 0.9 / 4 = 0.225 of monthly salary.
                var salaryShare = weekly && scheduledHours > 0
                    ? ((measured.ScheduledHours - measured.UnpaidHours) / scheduledHours) / run.Weeks
                    : attendanceShare;
                // Only for a non-weekly segment that spans the whole period with positive
                // LegacyProcessDays: 22 days × 8 hours with 16 unpaid gives 1 - 16/176, about
                // 0.909, floored at zero.
                if (!weekly && contract.LegacyProcessDays is > 0 && contractStart == start && contractEnd == end)
                    salaryShare = Math.Max(0m,
                        1m - measured.UnpaidHours / (contract.LegacyProcessDays.Value * Math.Max(1m, contract.WeekdayHours)));
                // Quantity holds the share, and the amount is salary × share rounded to cents.
                entries.Add((BaseSalary, salaryShare, Money(contract.MonthlySalary * salaryShare)));
            }
            // Overtime hours need an overtime rubric. It is priced at the hourly rate times
            // OvertimeFactor, with the hours as quantity.
            if (includesBaseSalary && measured.OvertimeHours > 0)
            {
                if (contract.OvertimeRubricId is { } overtimeId)
                    AddRubric(overtimeId, measured.OvertimeHours, hourlyRate * contract.OvertimeFactor, variables);
                else if (includesBaseSalary && measured.OvertimeHours > 0)
                    throw new HrException("Configure a rubrica de horas extra no contrato.");
            }
            // FamilyRubricId must be set whenever FamilyAllowance is positive and dependents
            // exist. The value per dependent is prorated by attendanceShare.
            if ((includesBaseSalary || run.Kind == HrRunKind.Supplements)
                && contract.FamilyAllowance > 0 && dependentCount > 0)
                AddRubric(contract.FamilyRubricId!.Value, dependentCount,
                    contract.FamilyAllowance * attendanceShare, variables);
            // Commissions tied to this contract are added once, with quantity 1.
            if (commission != 0 && contract.CommissionRubricId is { } commissionRubricId)
                AddRubric(commissionRubricId, 1, commission, variables);
            // Month 0 items apply to every run. Month-specific items apply only in non-weekly runs
            // starting in that month, and only on the latest contract.
            if (includesBaseSalary || run.Kind == HrRunKind.Supplements)
                foreach (var assigned in contract.Recurring.Where(item => item.Month == 0
                    || (!weekly && item.Month == start.Month && contract == latest)))
            {
                // Contract allowances override the rubric's tax flags and bypass the run-kind
                // check in AddRubric.
                HrRecurringRubric? allowance = assigned.ContractAllowance ? assigned : null;
                // Every-month items are prorated by periodShare, or by 1/Weeks in weekly runs.
                // Month-specific items are paid in full.
                var assignedFactor = assigned.Month == 0
                    ? weekly ? 1m / run.Weeks : periodShare
                    : 1m;
                // Attendance-based proration replaces the factor except in weekly runs.
                if (assigned.ProRateByAttendance && !weekly)
                    assignedFactor = attendanceShare;
                AddRubric(assigned.RubricId, assigned.Quantity, assigned.Value, variables,
                    assignedFactor, useRunFlags: allowance is null, allowance);
            }

            // Required rubrics that apply to the run kind and are not already recurring on this
            // contract are added for each segment, with quantity and value 1.
            foreach (var required in rubrics.Values.Where(item => item.Required && item.AppliesTo(run.Kind)
                && contract.Recurring.All(assigned => assigned.RubricId != item.Id)))
                AddRubric(required.Id, 1m, 1m, variables);

            // Benefits are paid only on the latest contract. Termination runs also pay
            // thirteenth-month and vacation-pay benefits.
            if (contract.Id == latest.Id) foreach (var benefit in contract.Benefits.Where(item => item.Kind == run.Kind
                || (termination && item.Kind is HrRunKind.Thirteenth or HrRunKind.VacationPay)))
            {
                // For terminations, entitlement is counted up to the contract end when it has one.
                var todate = termination ? contract.EffectiveEnd ?? calculationDate : calculationDate;
                var firstWork = input.FirstEmployment ?? contract.Start;
                // Months are counted inclusively: from March to September of the same year gives
                // 7.
                var monthsWorked = Math.Max(0, (todate.Year - firstWork.Year) * 12 + todate.Month - firstWork.Month + 1);
                // Two days per month worked, capped at VacationDays, with the full VacationDays
                // from 12 months on: 7 months against 22 days gives 14. Termination-kind benefits
                // get 1.
                var eligibleDays = benefit.Kind == HrRunKind.Termination ? 1 : Math.Min(contract.VacationDays, monthsWorked >= 12 ? contract.VacationDays : monthsWorked * 2);
                // Days already paid this year: the LegacyBenefitDaysUsed carry plus BenefitDays
                // recorded on every earlier slip of the run's year.
                var alreadyPaid = input.LegacyBenefitDaysUsed.GetValueOrDefault(benefit.Kind)
                    + input.Prior.Where(item => item.Month.Year == run.Month.Year)
                        .Sum(item => item.Slip.BenefitDays.GetValueOrDefault(benefit.Kind));
                var remaining = Math.Max(0, eligibleDays - alreadyPaid);
                // Nothing is left to pay, so no rubric is added and benefitDays is not set.
                if (remaining == 0) continue;
                // When LegacyValues has key -23, that value replaces the monthly salary in the
                // NetPercent term.
                var legacySalary = contract.LegacyValues.GetValueOrDefault(-23, contract.MonthlySalary);
                // Daily rate is the fixed value plus (salary × BasePercent + that amount ×
                // NetPercent) / processDays / 100: 220000 at 100 percent over 22 days gives 10000.
                var dailyBenefitRate = benefit.FixedValue + (processDays == 0 ? 0m
                    : (contract.MonthlySalary * benefit.BasePercent + legacySalary * benefit.NetPercent) / processDays / 100m);
                // useRunFlags is false, so the benefit is added even if the rubric's AppliesTo
                // excludes this run kind.
                AddRubric(benefit.RubricId, remaining, dailyBenefitRate, variables, useRunFlags: false);
                benefitDays[benefit.Kind] = remaining;
            }
        }

        // Monthly changes are applied once in calendar order. Unknown ids and dates
        // outside contracts are hard validation errors rather than silently ignored.
        var consumed = priorRuns.Where(item => item.Kind != HrRunKind.Weekly)
            .SelectMany(item => item.Slip.AdjustmentIds).ToHashSet();
        // Ids recorded on earlier weekly slips are not in the consumed set, so those adjustments
        // are processed again in this run.
        foreach (var change in input.Adjustments.Where(item => !item.Cancelled
            && item.Date >= start && item.Date <= end && !consumed.Contains(item.Id)))
        {
            // When no segment covers the date, the default tuple has a null owner and Require
            // rejects it.
            var (owner, variables) = segments.FirstOrDefault(item => Covers(item.Contract, change.Date));
            Require(owner is not null, $"Existe uma alteração mensal fora do contrato em {change.Date:dd/MM/yyyy}.");
            // A known rubric that does not apply to this run kind is skipped without being marked
            // consumed, so a later run can still pay it. An unknown id reaches AddRubric and
            // throws there.
            if (rubrics.TryGetValue(change.RubricId, out var changedRubric) && !changedRubric.AppliesTo(run.Kind)) continue;
            AddRubric(change.RubricId, change.Quantity, change.Value, variables);
            consumedAdjustments.Add(change.Id);
        }

        // Exemption entries carry zero amounts, but their tax flags switch off the matching base
        // on every line.
        var exemptions = entries.Where(entry => entry.rubric.Kind == HrRubricKind.Exemption)
            .Select(entry => entry.rubric).ToArray();
        var irtExempt = exemptions.Any(item => item.AppliesIrt);
        var inssExempt = exemptions.Any(item => item.AppliesInss);
        var lines = new List<HrPayrollLine>();
        // Grouping on tax flags as well as id keeps an allowance with overridden flags on a
        // separate line from the same rubric.
        foreach (var group in entries.GroupBy(entry => (entry.rubric.Id, entry.rubric.AppliesIrt,
            entry.rubric.AppliesInss, entry.rubric.IrtExemption)))
        {
            var rubric = group.First().rubric;
            // The base salary line is dropped when any exemption entry has ExemptsSalary.
            if (rubric == BaseSalary && exemptions.Any(item => item.ExemptsSalary)) continue;
            var amount = group.Sum(entry => entry.amount);
            // IRT base is the amount minus the rubric exemption, floored at zero. INSS base is
            // floored at zero, so deductions add nothing to either base.
            lines.Add(new HrPayrollLine(rubric.Code, rubric.Name, group.Sum(entry => entry.quantity), amount,
                rubric.AppliesIrt && !irtExempt ? Math.Max(0, amount - rubric.IrtExemption) : 0m,
                rubric.AppliesInss && !inssExempt ? Math.Max(0, amount) : 0m));
        }
        // Negative lines are deductions: they are totalled apart and turned positive.
        var earnings = lines.Where(line => line.Amount >= 0).Sum(line => line.Amount);
        var otherDeductions = -lines.Where(line => line.Amount < 0).Sum(line => line.Amount);

        // VB6 settles weekly and corrective payroll against the full month.
        var settlesSalary = includesBaseSalary && !weekly;
        // Weekly slips of the month are settled only by a salary-paying run that is not weekly
        // itself.
        var weeklySettlements = settlesSalary
            ? priorRuns.Where(item => item.Kind == HrRunKind.Weekly).Select(item => item.Slip).ToArray()
            : [];
        // Weekly pay, net of its own deductions, is subtracted from net as an advance.
        var weeklyGross = weeklySettlements.Sum(item => item.Gross - item.OtherDeductions);
        // Cumulative INSS base from the carry and all earlier slips of this month.
        var inssBaseGross = input.TaxCarry.InssBase + priorRuns.Sum(item => item.Slip.InssBase);
        // Weekly slip bases are already in inssBaseGross through priorRuns, so they are removed
        // from the current base to avoid counting them twice.
        var inssCurrent = latest.WithholdInss ? lines.Sum(line => line.InssBase)
            - weeklySettlements.Sum(item => item.InssBase) : 0m;
        // Rate on the cumulative base minus INSS already withheld: 300000 at 3 percent is 9000,
        // and with 2000 withheld before this slip takes 7000. A contract percentage overrides the
        // policy percentage.
        var employeeInss = !latest.WithholdInss ? 0m
            : Money(Math.Max(0, inssCurrent + inssBaseGross)
                * (latest.EmployeeInssPercent ?? policy.EmployeeInssPercent) / 100m)
            - priorRuns.Sum(item => item.Slip.EmployeeInss) - input.TaxCarry.WorkerInss;
        var employerInss = !latest.WithholdInss ? 0m
            : Money(Math.Max(0, inssCurrent + inssBaseGross)
                * (latest.EmployerInssPercent ?? policy.EmployerInssPercent) / 100m)
            - priorRuns.Sum(item => item.Slip.EmployerInss) - input.TaxCarry.EmployerInss;
        // Cumulative IRT base works the same way as the INSS base above.
        var irtBaseGross = input.TaxCarry.IrtBase + priorRuns.Sum(item => item.Slip.IrtBase);
        var deductInss = policy?.DeductEmployeeInssFromIrt == true;
        // When the policy deducts employee INSS, this slip's INSS and the weekly slips' INSS are
        // removed from the base.
        var irtCurrent = latest.WithholdIrt ? lines.Sum(line => line.IrtBase)
            - weeklySettlements.Sum(item => item.IrtBase + (deductInss ? item.EmployeeInss : 0m))
            - (deductInss ? employeeInss : 0) : 0m;
        // Tax on the cumulative base minus IRT already withheld, so a correction run withholds
        // only the difference.
        var irt = latest.WithholdIrt
            ? CalculateIrt(Math.Max(0, irtCurrent + irtBaseGross), policy)
              - priorRuns.Sum(item => item.Slip.Irt) - input.TaxCarry.Irt : 0m;
        var net = earnings - otherDeductions - irt - employeeInss - weeklyGross;
        // A negative net is rejected instead of being issued.
        Require(net >= 0, "O salário líquido é negativo. Reveja as deduções.");
        return new HrPayslip(input.Employee.Id, input.Employee.Code, input.Employee.Name, input.Employee.TaxId,
            input.Employee.SocialSecurityNumber, latest.PaymentMethod, latest.BankAccount, latest.Currency,
            totals.ScheduledDays, totals.WorkedDays, totals.VacationDays,
            MeasureHours(totals.ScheduledHours), MeasureHours(totals.WorkedHours),
            MeasureHours(totals.OvertimeHours), MeasureHours(totals.UnpaidHours),
            earnings, otherDeductions, irtCurrent, irt, inssCurrent, employeeInss, employerInss, net,
            policy?.Reference ?? "", lines, input.Commissions)
        {
            AdvanceApplied = weeklyGross,
            OriginBankAccountId = latest.OriginBankAccountId,
            LegacyEntityId = input.Employee.LegacyEntityId ?? input.Employee.SellerId,
            ContractId = latest.Id,
            SettlesSalary = settlesSalary,
            BenefitDays = benefitDays,
            AdjustmentIds = consumedAdjustments,
            FormulaCalculations = formulaCalculations.AsReadOnly()
        };

        // Local helper keeps every operand resolution in one place.
        void AddRubric(long id, decimal quantity, decimal value, Dictionary<string, decimal> variables,
            decimal defaultFactor = 1m, bool useRunFlags = true, HrRecurringRubric? allowance = null)
        {
            // The rubric must exist and be active even when the run-kind check below would skip
            // it.
            if (!rubrics.TryGetValue(id, out var rubric) || !rubric.Active)
                throw new HrException($"A rubrica {id} está indisponível. Reveja os lançamentos e o contrato.");
            // These variables are written before the skip, so they stay in the segment dictionary
            // for later rubrics.
            variables["QUANTIDADE"] = quantity;
            variables["VALOR"] = value;
            if (useRunFlags && !rubric.AppliesTo(run.Kind)) return;
            // Allowance flags that are null keep the rubric's own setting.
            if (allowance is not null)
                rubric = rubric with
                {
                    AppliesIrt = allowance.AppliesIrt ?? rubric.AppliesIrt,
                    AppliesInss = allowance.AppliesInss ?? rubric.AppliesInss,
                    IrtExemption = allowance.IrtExemption ?? rubric.IrtExemption
                };
            // A null FormulaSteps throws. An empty list means no visual formula.
            var steps = rubric.FormulaSteps
                ?? throw new HrException($"A composição da rubrica {rubric.Code} está indisponível.");
            var usesVisualFormula = steps.Count > 0;
            // With neither a visual nor a text or migrated formula, and for every allowance, the
            // value is quantity × value × factor.
            var usesLegacyExactValue = !usesVisualFormula
                && (allowance is not null || (rubric.Formula.Length == 0 && rubric.LegacyFormula.Count == 0));
            // The owning contract is the segment whose dictionary is this exact instance.
            var owner = segments.Last(item => ReferenceEquals(item.Variables, variables)).Contract;
            var visualResult = usesVisualFormula
                ? PayrollFormulaComposition.EvaluateRubric(rubric, rubrics, value, variables, quantity, defaultFactor)
                : null;
            // Order of choice: visual result, then exact value, then migrated formula scaled by
            // quantity, value and factor, then the text formula, which sees only the variables.
            // Exact example: quantity 2, no FixedValue, value 5000, factor 0.5 gives 5000.
            var computed = visualResult is not null ? visualResult.Total.Value
                : usesLegacyExactValue ? quantity * (allowance is not null ? value : rubric.FixedValue ?? value) * defaultFactor
                    : rubric.LegacyFormula.Count > 0 && rubric.Formula.Length == 0
                        ? LegacyFormulaValue(rubric, owner, variables, new HashSet<int>()) * quantity * value * defaultFactor
                        : PayrollFormula.Evaluate(rubric.Formula, variables);
            // Exemption and Information rubrics contribute no amount. Migrated deductions without
            // a visual formula are made positive before the sign is applied.
            if (rubric.Kind is HrRubricKind.Exemption or HrRubricKind.Information) computed = 0;
            else if (!usesVisualFormula && rubric.LegacyId is not null && rubric.Kind == HrRubricKind.Deduction)
                computed = Math.Abs(computed);
            // Amounts must stay within one trillion, and only Information rubrics may be negative
            // before the deduction sign is applied.
            Require(Math.Abs(computed) <= 1_000_000_000_000m
                && (rubric.Kind == HrRubricKind.Information || computed >= 0),
                $"A rubrica {rubric.Code} produziu um valor inválido.");
            // Deductions are stored negative, and this sign is how later code tells them apart.
            var amount = Money(rubric.Kind == HrRubricKind.Deduction ? -computed : computed);
            // For exact values the factor is folded into the quantity shown on the line.
            var entryQuantity = usesLegacyExactValue ? quantity * defaultFactor : quantity;
            entries.Add((rubric, entryQuantity, amount));
            // Only visual formulas leave a calculation trace on the slip.
            if (visualResult is not null)
                formulaCalculations.Add(new HrFormulaPayrollTrace(rubric.Id, rubric.Code,
                    quantity, defaultFactor, visualResult, computed, amount)
                {
                    RubricVersion = rubric.Version,
                    RootSteps = PayrollFormulaComposition.SnapshotSteps(steps)
                });
        }

        // Evaluates a migrated VB6 formula; positive operands refer to other migrated rubrics.
        decimal LegacyFormulaValue(HrRubric rubric, HrContract contract, Dictionary<string, decimal> variables,
            HashSet<int> visiting)
        {
            // A rubric without LegacyId uses 0 as its key in the cycle set.
            var legacyId = rubric.LegacyId.GetValueOrDefault();
            // A rubric already on the current evaluation path means a cycle.
            Require(visiting.Add(legacyId), $"Referência circular na fórmula VB6 de {rubric.Code}.");
            try
            {
                // The base value is FixedValue or 1. Days come from LegacyProcessDays or the
                // scheduled days of the segment.
                return HrLegacyFormula.Calculate(rubric.FixedValue ?? 1m, rubric.Kind, rubric.LegacyFormula,
                    calculationDate, ResolveOperand,
                    contract.LegacyProcessDays ?? variables["DIAS_PREVISTOS"], variables["DIAS_TRABALHADOS"]);
            }
            finally
            {
                // Removing the id on exit lets sibling operands reference the same rubric without
                // being taken for a cycle.
                visiting.Remove(legacyId);
            }

            decimal ResolveOperand(int operand)
            {
                // Operand 0 contributes zero. A positive operand is another rubric with that
                // LegacyId, evaluated recursively. A negative operand goes to LegacyOperand.
                if (operand == 0) return 0;
                if (operand > 0)
                {
                    var referenced = rubrics.Values.FirstOrDefault(item => item.LegacyId == operand)
                        ?? throw new HrException($"A fórmula de {rubric.Code} referencia a rubrica VB6 #{operand}, que não foi migrada.");
                    return LegacyFormulaValue(referenced, contract, variables, visiting);
                }
                return LegacyOperand(operand, contract, variables, input, run);
            }
        }
    }

    /// <summary>Evaluates historical VB6 variables.</summary>
    private static decimal LegacyOperand(int operand, HrContract contract,
        IReadOnlyDictionary<string, decimal> values, HrPayrollInput input, HrRun run)
    {
        // The VB6 period is inclusive at both ends: September counts as one month.
        var referenceDate = input.ReferenceDate ?? (run.Kind == HrRunKind.Monthly ? run.End : run.Date);
        // Months are counted inclusively, as in Calculate's benefit count.
        var employed = input.FirstEmployment ?? contract.Start;
        var monthsWorked = Math.Max(0, (referenceDate.Year - employed.Year) * 12 + referenceDate.Month - employed.Month + 1);
        // In the year employment began, months since hire are used; in later years, the reference
        // month number is used. Hired in March of an earlier year and referenced in September
        // gives 9.
        var monthCount = referenceDate.Year == employed.Year ? monthsWorked : referenceDate.Month;
        // Defaults to 22 when the contract sets no process days.
        var processDays = contract.LegacyProcessDays ?? 22;
        // Any operand not listed falls back to LegacyExternalValues, then to the contract's
        // LegacyValues, and otherwise throws.
        decimal result = operand switch
        {
            -4 => values["DIAS_TRABALHADOS"],
            -5 => 5,
            -6 => 7,
            -7 => 60,
            -8 => 30,
            -9 => processDays,
            -10 => input.Employee.BirthDate is { } birth ? referenceDate.Year - birth.Year : 0,
            -11 => monthsWorked / 12,
            -12 => monthsWorked,
            -13 => monthCount,
            -14 => monthCount * processDays,
            -15 => input.History.Sum(item => item.AbsentDays),
            -16 => BusinessDays(new DateOnly(referenceDate.Year, 1, 1), new DateOnly(referenceDate.Year, 12, 31)),
            -17 => BusinessDays(run.Month, MonthEnd(run.Month)),
            -18 => BusinessDays(referenceDate, MonthEnd(run.Month)),
            -19 => contract.EffectiveEnd is { } contractEnd ? BusinessDays(referenceDate, contractEnd) : 0,
            -20 => values["SALARIO_HORA"],
            -21 => contract.MonthlySalary / processDays,
            -22 => contract.MonthlySalary,
            -63 => values["COMISSAO"],
            // -30/-31/-32 average the last twelve/six/three months;
            // -35/-36/-37 add the two largest values in 24/12/6 months.
            -30 or -31 or -32 => History(operand == -30 ? 12 : operand == -31 ? 6 : 3)
                .DefaultIfEmpty().Average(),
            -35 or -36 or -37 => History(operand == -35 ? 24 : operand == -36 ? 12 : 6)
                .OrderDescending().Take(2).Sum(),
            _ => input.LegacyExternalValues.TryGetValue(operand, out var legacyValue) ? legacyValue
                : contract.LegacyValues.TryGetValue(operand, out var value) ? value
                : throw new HrException($"A fórmula usa o operando VB6 {operand}. Falta confirmar a sua origem antes do processamento.")
        };
        // Business days exclude weekends and listed holidays, both ends included.
        int BusinessDays(DateOnly from, DateOnly to) => Days(from, to).Count(day =>
            day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !input.Holidays.Contains(day));
        // History items dated within the window months before the reference date, the reference
        // date itself excluded.
        IEnumerable<decimal> History(int window) => input.History
            .Where(item => item.Date >= referenceDate.AddMonths(-window) && item.Date < referenceDate)
            .Select(item => item.Salary);
        return result;
    }



    /// <summary>
    /// A holiday has zero scheduled hours; any other day takes the contract's hours for its
    /// weekday.
    /// </summary>
    private static decimal ScheduledHours(HrContract contract, DateOnly day, IReadOnlySet<DateOnly> holidays)
        => holidays.Contains(day) ? 0 : contract.HoursOn(day.DayOfWeek);

    /// <summary>
    /// Counts scheduled, worked, vacation, overtime and unpaid time day by day over one segment.
    /// </summary>
    private static TimeTotals Measure(HrContract contract, DateOnly start, DateOnly end,
        IReadOnlyDictionary<DateOnly, HrAttendance> attendance, IReadOnlyList<HrVacation> vacations,
        IReadOnlySet<DateOnly> holidays)
    {
        var totals = new TimeTotals();
        foreach (var day in Days(start, end))
        {
            var scheduled = ScheduledHours(contract, day, holidays);
            totals.ScheduledHours += scheduled;
            if (scheduled > 0) totals.ScheduledDays++;
            // A day counts as vacation when any approved vacation covers it. It must have no
            // attendance record and adds no worked or unpaid hours.
            var onVacation = vacations.Any(item => item.Status == HrVacationStatus.Approved
                && item.Start <= day && day <= item.End);
            attendance.TryGetValue(day, out var record);
            if (onVacation)
            {
                if (record is not null) throw new HrException($"Há ponto e férias aprovadas em {day:dd/MM/yyyy}.");
                if (scheduled > 0) totals.VacationDays++;
                continue;
            }
            // A missing record on a scheduled day throws only when attendance is required.
            // Otherwise the day is taken as worked as scheduled.
            if (record is null && scheduled > 0 && contract.RequiresAttendance)
                throw new HrException($"Falta registar o ponto em {day:dd/MM/yyyy}.");
            // A presence record uses its clocked hours. Any other status counts as zero worked
            // hours.
            var worked = record?.Status == HrAttendanceKind.Presence
                ? AttendanceHours(record) : record is null ? scheduled : 0m;
            if (worked > 0) totals.WorkedDays++;
            totals.WorkedHours += worked;
            // Overtime is the excess over the day's schedule: 10 worked against 8 scheduled adds
            // 2.
            totals.OvertimeHours += Math.Max(0, worked - scheduled);
            // Justified absences are paid like worked time, so their schedule is
            // not simultaneously treated as unpaid.
            if (record?.Status != HrAttendanceKind.PaidAbsence)
                totals.UnpaidHours += Math.Max(0, scheduled - worked);
        }
        return totals;
    }

    /// <summary>
    /// IRT lookup uses the policy's brackets and its threshold mode.
    /// </summary>
    private static decimal CalculateIrt(decimal basis, HrFiscalPolicy policy)
        => ProgressiveTax(basis, policy.Brackets, policy.UseExactIrtThresholds);

    /// <summary>
    /// Previews a monthly IRPS withholding from the monthly brackets of the received draft.
    /// </summary>
    public static decimal PreviewIrpsMonthly(decimal basis, DateOnly date, HrIrpsDraft draft)
    {
        // The basis must be non-negative and have at most two decimals.
        Require(basis >= 0 && basis == decimal.Round(basis, 2), "Indique uma base mensal válida em kwanzas.");
        Require(date >= draft.PlannedFrom && date.Year == draft.Year,
            "O rascunho seleccionado pertence a outro período.");
        Require(draft.MonthlyBrackets.Count > 0, "O rascunho seleccionado ainda não tem escalões.");
        ValidateBrackets(draft.MonthlyBrackets);
        // The first monthly bracket must be the exempt one.
        var first = draft.MonthlyBrackets[0];
        // The first bracket must end at 150000 with zero rate and zero fixed amount.
        Require(first.Upper == 150_000m && first.Percent == 0 && first.FixedAmount == 0,
            "O primeiro escalão do rascunho deve corresponder à isenção mensal da apresentação.");
        return ProgressiveTax(basis, draft.MonthlyBrackets, exactThresholds: true);
    }

    /// <summary>
    /// Picks the first bracket whose Upper holds the basis, then applies its fixed amount plus its
    /// rate on the excess.
    /// </summary>
    private static decimal ProgressiveTax(decimal basis, IReadOnlyList<HrBracket> brackets, bool exactThresholds)
    {
        // Without exact thresholds, cents are dropped for the lookup only, so 150000.40 stays in a
        // bracket ending at 150000.
        var roundedForLookup = exactThresholds ? basis : Math.Floor(basis);
        var bracket = brackets.First(item => item.Upper is null || roundedForLookup <= item.Upper);
        // With fixed 1000, ExcessOver 100000 and 10 percent, a basis of 120000 gives 1000 + 2000 =
        // 3000.
        return Money(bracket.FixedAmount + Math.Max(0, basis - bracket.ExcessOver) * bracket.Percent / 100m);
    }

    /// <summary>
    /// Half-cent values round away from zero: 0.005 becomes 0.01.
    /// </summary>
    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Hours on the slip are rounded to four decimals.
    /// </summary>
    private static decimal MeasureHours(decimal value) => decimal.Round(value, 4, MidpointRounding.AwayFromZero);
    internal static void Require(bool condition, string message) { if (!condition) throw new HrException(message); }

    /// <summary>
    /// Mutable accumulator. Measure fills one per segment, and Calculate adds them into the slip
    /// totals.
    /// </summary>
    private sealed class TimeTotals
    {
        public int ScheduledDays { get; set; }
        public int WorkedDays { get; set; }
        public int VacationDays { get; set; }
        public decimal ScheduledHours { get; set; }
        public decimal WorkedHours { get; set; }
        public decimal OvertimeHours { get; set; }
        public decimal UnpaidHours { get; set; }

        /// <summary>
        /// Adds every counter of the other instance into this one.
        /// </summary>
        public void Add(TimeTotals other)
        {
            ScheduledDays += other.ScheduledDays;
            WorkedDays += other.WorkedDays;
            VacationDays += other.VacationDays;
            ScheduledHours += other.ScheduledHours;
            WorkedHours += other.WorkedHours;
            OvertimeHours += other.OvertimeHours;
            UnpaidHours += other.UnpaidHours;
        }
    }
}
