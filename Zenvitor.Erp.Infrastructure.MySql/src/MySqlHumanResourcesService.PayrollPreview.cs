/*
 * Builds a payroll preview for a run: it loads employees, contracts, closed periods, attendance,
 * vacations, adjustments, dependents, rubrics, holidays and fiscal policies, then computes one
 * slip per eligible employee through PayrollCalculation.Calculate. The public PreviewAsync
 * overloads check payroll access and the run inside ReadAsync, then pass its connection and
 * transaction to PreviewPayrollAsync. During reconciliation, recorded VB6 contracts and run totals
 * replace migrated contract values and supply a tax carry. The helper queries read VB6 salary
 * history, benefit runs and earlier tax. The result carries a SHA-256 fingerprint of the run,
 * slips and issues.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    /// <summary>
    /// Shortcut for a regular month: wraps the month in an HrRun of kind Monthly and defers to the
    /// run overload.
    /// </summary>
    public Task<HrPayrollDraft> PreviewAsync(DateOnly month, CancellationToken token = default)
        => PreviewAsync(new HrRun(HrRunKind.Monthly, month), token);
    public Task<HrPayrollDraft> PreviewAsync(HrRun run, CancellationToken token = default)
        => ReadAsync((db, tx, access) =>
        {
            // Access is checked before the run is validated, so a caller without payroll access
            // gets the permission message whatever run it sent.
            Require(access.Payroll, "Sem permissão para calcular a folha.");
            ValidateRun(run);
            return PreviewPayrollAsync(run, db, tx, token);
        }, token);

    /// <summary>
    /// The reconciliation flag drops the VB6-activity warning and the migration-review check. Both
    /// dictionaries are keyed by the employee's legacy id, and both may be null.
    /// </summary>
    private static async Task<HrPayrollDraft> PreviewPayrollAsync(HrRun run, DbConnection db, DbTransaction tx, CancellationToken token, bool reconciliation = false,
        IReadOnlyDictionary<int, ReplayContract>? recordedContracts = null, IReadOnlyDictionary<int, Vb6Totals>? recordedRuns = null)
    {
        var month = run.Month;
        var monthEnd = PayrollCalculation.MonthEnd(month);
        var employees = await Load<HrEmployee>(db, tx, null, null, null, token);
        // Contracts are grouped per employee; an employee with none gets an empty group, not a
        // missing key.
        var contracts = (await Load<HrContract>(db, tx, null, null, monthEnd, token)).ToLookup(item => item.EmployeeId);
        // Closed periods (status 1) from January of the run's year through the run month, in id
        // order; they feed the prior runs below.
        var periods = await Rows<PeriodRow>(db, tx, """
SELECT id AS Id,period_month AS Month,CAST(status AS SIGNED) AS Status,data AS Data,actor AS Operator,reason AS Reason,
    CAST(run_kind AS SIGNED) AS Kind,run_date AS RunDate
FROM zenvitor_hr_periods WHERE status=1 AND period_month BETWEEN @first AND @month ORDER BY id
""", new { first = SqlDate(new DateOnly(month.Year, 1, 1)), month = SqlDate(month) }, token);
        // Each closed period's stored JSON slips are flattened into prior-run entries tagged with
        // that period's run kind and month, then grouped by employee. A null deserialization
        // counts as no slips.
        var priorRuns = periods.Where(row => row.Month.Year == month.Year).SelectMany(row =>
                 (JsonSerializer.Deserialize<HrPayslip[]>(row.Data, Json) ?? Array.Empty<HrPayslip>()).Select(slip => new HrPriorRun((HrRunKind)row.Kind, DateOnly.FromDateTime(row.Month), slip)))
             .ToLookup(item => item.Slip.EmployeeId);
        var attendances = (await Load<HrAttendance>(db, tx, null, month, monthEnd, token)).ToLookup(item => item.EmployeeId);
        var vacations = (await Load<HrVacation>(db, tx, null, month, monthEnd, token)).ToLookup(item => item.EmployeeId);
        var adjustments = (await Load<HrAdjustment>(db, tx, null, month, monthEnd, token)).ToLookup(item => item.EmployeeId);
        var dependents = (await Load<HrDependent>(db, tx, null, null, null, token)).ToLookup(item => item.EmployeeId);
        var rubrics = await Load<HrRubric>(db, tx, null, null, null, token);
        // Holiday dates become a set, so repeated dates collapse.
        var holidays = (await Load<HrHoliday>(db, tx, null, month, monthEnd, token)).Select(item => item.Date).ToHashSet();
        // Policies in force by the month, newest first within each fiscal group, so FirstOrDefault
        // at the calculation takes the latest; a group with none yields null.
        var policies = (await Load<HrFiscalPolicy>(db, tx, null, null, month, token)).Where(item => item.EffectiveFrom <= month).OrderByDescending(item => item.EffectiveFrom).ToLookup(item => item.Group);
        // Counts non-annulled VB6 runs in the month, using the payment date when Data is null. The
        // range is half-open: for a run in March it covers March 1 up to but not including April
        // 1.
        var activeLegacy = await Scalar<int>(db, tx, """
SELECT COUNT(*) FROM rhprocessamentos WHERE Anulado=0 AND
    ((Data>=@from AND Data<@next) OR (Data IS NULL AND DataPagamento>=@from AND DataPagamento<@next))
""", new { from = SqlDate(month), next = SqlDate(month.AddMonths(1)) }, token);
        var drafts = new List<HrPayslip>();
        var warnings = new List<HrPayrollIssue>();
        // Only a warning: employees are still calculated.
        if (activeLegacy > 0 && !reconciliation) warnings.Add(new HrPayrollIssue("Folha VB6", "Existem processamentos VB6 activos no período. Use um mês posterior à transição."));
        // Ordering by code (case-insensitive), then id, keeps slips and warnings in a stable
        // order, which the fingerprint depends on.
        foreach (var employee in employees.OrderBy(employee => employee.Code, StringComparer.OrdinalIgnoreCase).ThenBy(employee => employee.Id))
        {
            token.ThrowIfCancellationRequested();
            // Every closed slip of this employee earlier in the year, across all run kinds.
            var prior = priorRuns[employee.Id].ToArray();
            // An employee with a posted monthly or supplements slip for this month is skipped from a
            // new monthly or supplements run.
            if (prior.Any(item => item.Month == month && item.Kind is HrRunKind.Monthly or HrRunKind.Supplements) && run.Kind is HrRunKind.Monthly or HrRunKind.Supplements) continue;
            // Informal contracts are dropped here. The != comparison is ordinal and
            // case-sensitive, so only the exact text INFORMAL matches.
            var selected = contracts[employee.Id].Where(contract => contract.FiscalGroup != HrDefaults.InformalGroup).ToArray();
            // A termination run leaves out contracts still carrying migration-review text, instead
            // of failing on them below.
            if (run.Kind == HrRunKind.Termination) selected = selected.Where(contract => contract.MigrationReview.Length == 0).ToArray();
            // The recorded VB6 contract is replayed only when exactly one contract is left, the
            // employee has a legacy id with a recorded contract, and the legacy type matches while
            // the legacy id differs.
            if (selected.Length == 1 && employee.LegacyId is { } legacyId &&
                recordedContracts?.GetValueOrDefault(legacyId) is { } recorded &&
                selected[0].LegacyTypeId == recorded.Type && selected[0].LegacyId != recorded.Id)
                selected[0] = ApplyHistoricalContract(selected[0], recorded);
            if (selected.Length == 0)
            {
                // Without a contract, the employee is skipped quietly unless a monthly run finds
                // live adjustments, attendance or approved vacations.
                if (run.Kind != HrRunKind.Monthly ||
                    (!adjustments[employee.Id].Any(item => !item.Cancelled) &&
                     !attendances[employee.Id].Any(item => !item.Cancelled) &&
                     !vacations[employee.Id].Any(item => item.Status == HrVacationStatus.Approved)))
                    continue;
                // Reached only on a monthly run with such entries; the employee still gets no
                // slip.
                warnings.Add(new HrPayrollIssue(employee.Name, "Existem lançamentos de RH sem contrato em vigor."));
                continue;
            }
            try
            {
                // Outside reconciliation, any contract with review text fails this employee with
                // that text as the message; the catch below turns it into a warning.
                if (!reconciliation) foreach (var contract in selected) Require(contract.MigrationReview.Length == 0, contract.MigrationReview);
                // The last selected contract chooses the fiscal policy group.
                var current = selected[^1];
                var commissions = new List<HrCommission>();
                foreach (var contract in selected.Where(item => item.CommissionRubricId is not null))
                {
                    // Any commissioned contract needs a linked seller with a positive id; one
                    // missing link fails the whole employee.
                    Require(employee.SellerId is > 0, "Associe a ficha de vendedor ao funcionário.");
                    // The commission window is the month clipped to the contract. For example, a
                    // contract running from the 10th to the 20th gives a window of the 10th to the
                    // 20th. The day after the clipped end is passed as the upper bound.
                    var commissionStart = contract.Start > month ? contract.Start : month;
                    var commissionEnd = contract.EffectiveEnd is { } contractEnd && contractEnd < monthEnd ? contractEnd : monthEnd;
                    var selectedRows = await Commissions(db, tx, employee.SellerId.Value, commissionStart, commissionEnd.AddDays(1), token);
                    // Every sale row must match the contract currency (ignoring case) and carry a
                    // rate above 0 and at most 100. Otherwise the employee is reported rather than
                    // paid partly.
                    Require(selectedRows.All(item => string.Equals(item.Currency, contract.Currency, StringComparison.OrdinalIgnoreCase)), "Há vendas em moeda diferente do contrato. Confira os objectivos e a moeda do processamento.");
                    Require(selectedRows.All(item => item.Percent is > 0 and <= 100), "Há um objectivo de vendedor com taxa de comissão inválida.");
                    // Each row is tagged with the contract that earned it, so several commissioned
                    // contracts stay apart.
                    commissions.AddRange(selectedRows.Select(item => item with { ContractId = contract.Id }));
                }
                // The recorded VB6 totals for this employee, if reconciliation supplied any.
                var legacyPayroll = employee.LegacyId is { } legacyRunKey && recordedRuns?.GetValueOrDefault(legacyRunKey) is { } legacyRun ? legacyRun : null;
                var referenceDate = legacyPayroll?.ReferenceDate is { } end ? DateOnly.FromDateTime(end) : (DateOnly?)null;
                // The legacy reference date wins. Otherwise a monthly run uses its end and other
                // runs use their date.
                var historyEnd = referenceDate ?? (run.Kind == HrRunKind.Monthly ? run.End : run.Date);
                // VB6 salary history is only read for employees with a legacy id.
                var history = employee.LegacyId is { } historyEmployee
                    ? await SalaryHistory(db, tx, historyEmployee, historyEnd, token)
                    : Array.Empty<HrSalaryHistory>();
                // When any rubric uses a legacy formula, this system's closed monthly base
                // salaries before the run date are appended after the VB6 history.
                if (rubrics.Any(item => item.LegacyFormula.Count > 0))
                    history = history.Concat(await CurrentSalaryHistory(db, tx, employee.Id, run.Date, token)).ToArray();
                // Benefit balances are only read for vacation-pay, thirteenth, fourteenth and
                // termination runs of legacy employees; every other case passes an empty
                // dictionary.
                var priorBenefits = employee.LegacyId is { } legacyEmployee && run.Kind is HrRunKind.VacationPay or HrRunKind.Thirteenth or HrRunKind.Fourteenth or HrRunKind.Termination
                    ? await LegacyBenefitBalances(db, tx, legacyEmployee, historyEnd, token)
                    : new Dictionary<HrRunKind, int>();
                // Earlier VB6 tax is carried only when the recorded run has exactly one record;
                // otherwise every carry amount is zero.
                var priorTax = legacyPayroll is { Records: 1 } ? await PriorLegacyTax(db, tx, legacyPayroll, run, token) : new HrTaxCarry(0, 0, 0, 0, 0);
                // FirstEmployment takes the earliest start over all the employee's contracts,
                // informal ones included. The set is never empty here, since at least one contract
                // was selected.
                var slip = PayrollCalculation.Calculate(new(month, employee, selected, attendances[employee.Id].ToArray(), vacations[employee.Id].ToArray(), dependents[employee.Id].ToArray(), adjustments[employee.Id].ToArray(), holidays, rubrics, policies[current.FiscalGroup].FirstOrDefault(), commissions)
                { Run = run, Prior = prior, History = history, FirstEmployment = contracts[employee.Id].Min(item => item.Start), LegacyBenefitDaysUsed = priorBenefits, ReferenceDate = referenceDate, TaxCarry = priorTax });
                // Non-monthly runs keep a slip only if some amount is nonzero. Monthly runs keep
                // every slip.
                if (run.Kind == HrRunKind.Monthly || slip.Gross != 0 || slip.OtherDeductions != 0 || slip.Irt != 0 || slip.EmployeeInss != 0 || slip.AdvanceApplied != 0) drafts.Add(slip);
            }
            catch (HrException exception) { warnings.Add(new HrPayrollIssue(employee.Name, exception.Message)); }
        }
        // An empty preview always carries at least this issue.
        if (drafts.Count == 0 && warnings.Count == 0) warnings.Add(new HrPayrollIssue("Folha", "Não existem contratos em vigor neste mês."));
        // The fingerprint hashes the run, slips and issues, serialized with the shared Json
        // options. Any change in an amount, a message or their order changes the hex string.
        var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { run, slips = drafts, issues = warnings }, Json)));
        return new(month, drafts, warnings, fingerprint) { Kind = run.Kind, RunDate = run.Date };
    }

    /// <summary>
    /// Contracts of this fiscal group stay out of the payroll. No table or contract type sets it;
    /// an operator marks a contract with it.
    /// </summary>
    private static class HrDefaults
    {
        /// <summary>
        /// Compared with a contract's FiscalGroup by exact text.
        /// </summary>
        public const string InformalGroup = "INFORMAL";
    }

    /// <summary>
    /// The VB6 contract that the reconciled run used, replayed onto the migrated one: its salary and
    /// the amounts behind the negative legacy operands, which the recurring items carry.
    /// </summary>
    private static HrContract ApplyHistoricalContract(HrContract contract, ReplayContract recorded)
    {
        // A copy of the contract's legacy values in which the recorded amounts overwrite, or add,
        // the keys -23 and -40 to -45; the contract's own dictionary is not modified.
        var values = new Dictionary<int, decimal>(contract.LegacyValues)
        {
            [-23] = recorded.NetSalary, [-40] = recorded.Food, [-41] = recorded.Transport, [-42] = recorded.RoleAllowance,
            [-43] = recorded.CashAllowance, [-44] = recorded.Bonus, [-45] = recorded.Retainer
        };
        // Recurring items whose legacy operand is among these keys take the replayed amount; other
        // items keep their value.
        return contract with
        {
            LegacyId = recorded.Id, MonthlySalary = recorded.Salary, LegacyValues = values,
            Recurring = contract.Recurring.Select(item => item.LegacyOperand is { } operand && values.TryGetValue(operand, out var value)
                ? item with { Value = value } : item).ToArray()
        };
    }

    /// <summary>
    /// The VB6 monthly salaries up to the date, each with the unjustified absence days of its month
    /// (rubrics flagged FALTA and not FERIAS), as the migration reads them.
    /// </summary>
    private static async Task<IReadOnlyList<HrSalaryHistory>> SalaryHistory(DbConnection db, DbTransaction tx, int employee, DateOnly through, CancellationToken token)
        => (await Rows<SalaryHistoryRow>(db, tx, """
SELECT COALESCE(p.Data,p.DataPagamento) AS Date,CAST(COALESCE(p.Vencimentos,0) AS DECIMAL(20,2)) AS Salary,
    CAST(COALESCE((SELECT SUM(a.Quant) FROM rhAlteracoesMensais a JOIN rh_rubricas r ON r.ID=a.idRubrica
        WHERE a.idFuncionario=p.idFuncionario AND a.Justificada=0 AND r.FALTA<>0 AND r.FERIAS=0
          AND a.Data>=DATE_FORMAT(COALESCE(p.Data,p.DataPagamento),'%Y-%m-01')
          AND a.Data<DATE_ADD(DATE_FORMAT(COALESCE(p.Data,p.DataPagamento),'%Y-%m-01'),INTERVAL 1 MONTH)),0) AS SIGNED) AS AbsentDays
FROM rhprocessamentos p WHERE p.Anulado=0 AND COALESCE(p.idTipoProcessamento,0)=0 AND p.idFuncionario=@employee
  AND COALESCE(p.Data,p.DataPagamento)<=@through ORDER BY Date,p.id
""", new { employee, through = SqlDate(through) }, token))
            .Select(row => new HrSalaryHistory(DateOnly.FromDateTime(row.Date), row.Salary, (int)row.AbsentDays)).ToArray();

    /// <summary>
    /// The base salary of the employee's closed monthly slips before the date.
    /// </summary>
    private static async Task<IReadOnlyList<HrSalaryHistory>> CurrentSalaryHistory(DbConnection db, DbTransaction tx, long employeeId, DateOnly before, CancellationToken token)
        => (await Rows<PeriodRow>(db, tx, PeriodSql + " WHERE status=1 AND run_kind=0 AND period_month<@before ORDER BY period_month",
                new { before = SqlDate(before) }, token))
            .SelectMany(row => (JsonSerializer.Deserialize<HrPayslip[]>(row.Data, Json) ?? []).Where(slip => slip.EmployeeId == employeeId)
                .Select(slip => new HrSalaryHistory(DateOnly.FromDateTime(row.Month), slip.Lines.Where(line => line.Code == "VENCIMENTO").Sum(line => line.Amount))))
            .ToArray();

    /// <summary>
    /// VB6 keeps no benefit days, so a VB6 run of a benefit kind earlier in the year counts as the
    /// year's whole entitlement (no contract grants more than 366 days).
    /// </summary>
    private static async Task<Dictionary<HrRunKind, int>> LegacyBenefitBalances(DbConnection db, DbTransaction tx, int employee, DateOnly through, CancellationToken token)
    {
        // One aggregate row counting non-annulled VB6 runs of each benefit kind from January 1 of
        // the date's year through the date. The HrRunKind numbers are matched directly against
        // idTipoProcessamento.
        var row = (await Rows<BenefitHistoryRow>(db, tx, """
SELECT CAST(COUNT(CASE WHEN idTipoProcessamento=@vacation THEN 1 END) AS SIGNED) AS Vacation,
    CAST(COUNT(CASE WHEN idTipoProcessamento=@thirteenth THEN 1 END) AS SIGNED) AS Thirteenth,
    CAST(COUNT(CASE WHEN idTipoProcessamento=@fourteenth THEN 1 END) AS SIGNED) AS Fourteenth
FROM rhprocessamentos WHERE Anulado=0 AND idFuncionario=@employee
  AND COALESCE(Data,DataPagamento)>=@first AND COALESCE(Data,DataPagamento)<=@through
""", new { employee, vacation = (int)HrRunKind.VacationPay, thirteenth = (int)HrRunKind.Thirteenth, fourteenth = (int)HrRunKind.Fourteenth,
            first = SqlDate(new DateOnly(through.Year, 1, 1)), through = SqlDate(through) }, token)).Single();
        // Any run of a kind maps to 366 used days, otherwise 0. For example, one thirteenth-month
        // run in June gives Thirteenth 366, VacationPay 0 and Fourteenth 0.
        return new() { [HrRunKind.VacationPay] = row.Vacation > 0 ? 366 : 0, [HrRunKind.Thirteenth] = row.Thirteenth > 0 ? 366 : 0,
            [HrRunKind.Fourteenth] = row.Fourteenth > 0 ? 366 : 0 };
    }

    /// <summary>
    /// What the employee's earlier VB6 runs of the same month already taxed, carried into the
    /// replayed run.
    /// </summary>
    private static async Task<HrTaxCarry> PriorLegacyTax(DbConnection db, DbTransaction tx, Vb6Totals legacy, HrRun run, CancellationToken token)
        => (await Rows<HrTaxCarry>(db, tx, """
SELECT CAST(COALESCE(SUM(SalarioIliquido),0) AS DECIMAL(20,2)) AS IrtBase,CAST(COALESCE(SUM(ABS(IRT)),0) AS DECIMAL(20,2)) AS Irt,
    CAST(COALESCE(SUM(SalarioIliquido),0) AS DECIMAL(20,2)) AS InssBase,CAST(COALESCE(SUM(ABS(INSS)),0) AS DECIMAL(20,2)) AS WorkerInss,
    CAST(COALESCE(SUM(ABS(INSSe)),0) AS DECIMAL(20,2)) AS EmployerInss
FROM rhprocessamentos WHERE Anulado=0 AND idFuncionario=@employee AND id<@first
  AND COALESCE(Data,DataPagamento)>=@from AND COALESCE(Data,DataPagamento)<@until
""", new { employee = legacy.Employee, first = legacy.FirstId, from = SqlDate(run.Month), until = SqlDate(run.Month.AddMonths(1)) }, token)).Single();
}
