/*
 * Records and reverses employee salary payments against closed payroll periods, and compares a
 * payroll run with the totals kept in the VB6 processing tables. Payment writes go through
 * WriteAsync, which hands RegisterPayment the connection, transaction, acting operator and access
 * rights. RegisterPayment checks the period and the employee's earlier payment, upserts the
 * payment row, optionally posts and links a treasury movement, then audits. Reconcile reads legacy
 * totals and contracts, replays them through PreviewPayrollAsync, and lists each figure that
 * differs or exists on only one side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Common;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    /// <summary>
    /// This entry point never involves treasury: accountId is null and bankingRequested is false,
    /// so a payment that already has a bank movement is refused at the treasury check.
    /// </summary>
    public Task SetPaymentAsync(long periodId, long employeeId, DateOnly date, string reference, bool reverse, CancellationToken token = default)
        => SetPayment(periodId, employeeId, date, reference, reverse, null, false, token);
    Task SetPayment(long periodId, long employeeId, DateOnly date, string reference, bool reverse, int? accountId, bool bankingRequested, CancellationToken token)
        => WriteAsync((db, tx, actor, access) => RegisterPayment(db, tx, access, periodId, employeeId, date, reference, reverse, actor, token, accountId, bankingRequested), token);

    async Task<long> RegisterPayment(DbConnection db, DbTransaction tx, HrAccess access, long periodId, long employeeId, DateOnly date, string reference, bool reverse,
        OperatorProfile actor, CancellationToken token, int? accountId = null, bool bankingRequested = false)
    {
        Require(access.RegisterPayments, "Sem permissão para registar pagamentos.");
        var period = await ById(db, tx, periodId, token);
        // A payment can only be recorded against a closed period, for an employee who has a slip in
        // it, dated from the period month up to today.
        var validDate = period.Status == HrPeriodStatus.Closed && period.Slips.Any(slip => slip.EmployeeId == employeeId)
            && date >= period.Month && date <= PayrollCalculation.Today;
        Require(validDate && ValidText(reference, 120), "Confira a folha, a data do movimento e a referência do pagamento ou estorno.");
        // SingleOrDefault throws if the period holds more than one payment for the employee.
        var existing = period.Payments.SingleOrDefault(item => item.EmployeeId == employeeId);
        // Repeating an identical request returns before any write or audit. For a banked payment
        // the account must also match, so paying again with the same date and reference but
        // another account falls through and is refused below.
        if (existing is not null && existing.Reversed == reverse && existing.Date == date && existing.Reference == reference
            && (!bankingRequested || reverse || existing.BankAccountId == accountId))
            return periodId;
        // A reversal needs a live payment and a date not earlier than that payment. A new payment
        // needs no payment or a reversed one, so pay, reverse, pay again is allowed.
        Require(reverse ? existing is not null && !existing.Reversed && date >= existing.Date : existing is null || existing.Reversed,
            "O pagamento já foi registado ou não está disponível para estorno.");
        // Payments linked to a treasury movement can only be changed through the banking path.
        Require(bankingRequested || existing?.BankMovementId is null, "Use a tesouraria para este pagamento.");
        if (reverse && existing!.BankMovementId.HasValue)
        {
            Require(bankingRequested, "Estorne este pagamento através da tesouraria.");
            // A reversal goes back to the account of the original movement, replacing any account
            // passed in.
            accountId = existing.BankAccountId;
        }
        Require(!bankingRequested || (accountId is > 0), "Seleccione a conta de tesouraria do pagamento.");
        // On a key conflict the existing row is updated, so paying again after a reversal
        // overwrites its date, reference, actor and reversed flag; period and employee are not
        // updated.
        await Execute(db, tx,
            @"INSERT INTO zenvitor_hr_payments(period_id,employee_id,payment_date,reference,actor,reversed)
VALUES (@periodId,@employeeId,@date,@reference,@Login,@reverse) AS incoming
ON DUPLICATE KEY UPDATE payment_date=incoming.payment_date,reference=incoming.reference,actor=incoming.actor,reversed=incoming.reversed", new
            { periodId, employeeId, date = SqlDate(date), reference, actor.Login, reverse }, token);
        if (accountId is { } bank)
        {
            // The earlier check guarantees at least one slip for the employee; Single also throws
            // if there are several.
            var slip = period.Slips.Single(item => item.EmployeeId == employeeId);
            var reversalOf = reverse ? existing!.BankMovementId : null;
            // A banked reversal whose original has no movement reaches here with reversalOf null
            // and is refused, after the payment row was already written in this transaction.
            Require(!reverse || reversalOf.HasValue, "Este pagamento não tem um movimento de tesouraria para estornar.");
            var movementId = await PostBankMovement(db, tx, actor, slip, bank, date, reference, reversalOf, periodId, token);
            // Links the new movement to this period and employee; for a reversal, reversal_of
            // points to the movement being undone.
            await Execute(db, tx,
                @"INSERT INTO zenvitor_hr_bank_movements(period_id,employee_id,bank_account_id,movement_id,reversal_of)
VALUES (@periodId,@employeeId,@bank,@movementId,@reversalOf)",
                new { periodId, employeeId, bank, movementId, reversalOf }, token);
        }
        // The audit label follows the reverse flag, and the detail joins employee id, date and
        // reference.
        await Audit(db, tx, actor, reverse ? "Estornar pagamento" : "Registar pagamento", periodId,
            $"{employeeId} · {date:yyyy-MM-dd} · {reference}", token);
        return periodId;
    }

    public Task<HrReconciliation?> ReconcileAsync(HrRun run, CancellationToken token = default)
        => ReadAsync<HrReconciliation?>(async (db, tx, access) => await Reconcile(db, tx, access, run, token), token);

    async Task<HrReconciliation> Reconcile(DbConnection db, DbTransaction tx, HrAccess access, HrRun run, CancellationToken token)
    {
        Require(access.Payroll, "Sem permissão para conferir a folha VB6.");
        ValidateRun(run);
        // Legacy totals per VB6 employee for non-annulled records of the run kind. The upper bound
        // is End plus one day and exclusive, so a run ending on the 30th still includes records
        // dated the 30th. Gross prefers the sum of positive item totals on the linked document,
        // then SalarioIliquido, then TotalPagamentos; NULLIF makes a zero fall through. Net
        // prefers the absolute document total, else payments minus discounts minus advances. Taxes
        // are summed as absolute values.
        var historical = await Rows<Vb6Totals>(db, tx, @"WITH selected AS (
    SELECT p.id,p.Data,p.DataPagamento,p.idFuncionario,p.idDocumento,p.Vencimentos,p.SalarioIliquido,p.TotalPagamentos,p.TotalDescontos,
        p.descAdiantamentos,p.IRT,p.INSS,p.INSSe
    FROM rhprocessamentos p WHERE p.Anulado=0 AND COALESCE(p.idTipoProcessamento,0)=@kind
        AND p.idFuncionario>0 AND COALESCE(p.Data,p.DataPagamento)>=@from AND COALESCE(p.Data,p.DataPagamento)<@until
), earnings AS (
    SELECT l.FACTURA_ID AS DocumentId,SUM(GREATEST(COALESCE(l.TOTAL_ITEM,0),0)) AS Gross
    FROM facturas_itens l JOIN (SELECT DISTINCT idDocumento FROM selected WHERE idDocumento>0) d
        ON d.idDocumento=l.FACTURA_ID
    WHERE l.DocAnulado=0 AND l.linhaRemovida=0 GROUP BY l.FACTURA_ID
)
SELECT p.idFuncionario AS Employee,COUNT(*) AS Records,MIN(p.id) AS FirstId,
    MIN(COALESCE(p.Data,p.DataPagamento)) AS ReferenceDate,
    CAST(COALESCE(SUM(p.Vencimentos),0) AS DECIMAL(20,2)) AS Salary,
    CAST(SUM(COALESCE(e.Gross,NULLIF(p.SalarioIliquido,0),NULLIF(p.TotalPagamentos,0))) AS DECIMAL(20,2)) AS Gross,
    CAST(COALESCE(SUM(ABS(p.IRT)),0) AS DECIMAL(20,2)) AS Irt,
    CAST(COALESCE(SUM(ABS(p.INSS)),0) AS DECIMAL(20,2)) AS WorkerInss,
    CAST(COALESCE(SUM(ABS(p.INSSe)),0) AS DECIMAL(20,2)) AS EmployerInss,
    CAST(SUM(COALESCE(ABS(f.TOTAL),
        NULLIF(p.TotalPagamentos,0)-COALESCE(p.TotalDescontos,0)-ABS(COALESCE(p.descAdiantamentos,0)))) AS DECIMAL(20,2)) AS Net
FROM selected p LEFT JOIN facturas f ON f.ID=p.idDocumento AND f.ANULADA=0
LEFT JOIN earnings e ON e.DocumentId=f.ID GROUP BY p.idFuncionario",
            new { kind = (int)run.Kind, from = SqlDate(run.Start), until = SqlDate(run.End.AddDays(1)) }, token);
        var legacy = historical.ToDictionary(item => item.Employee);
        var employees = await Load<HrEmployee>(db, tx, token: token);
        // Contracts used by each employee's legacy records in the range. Employees whose records
        // point to more than one contract are dropped, so only unambiguous contracts are replayed.
        var replayContracts = (await Rows<ReplayContract>(db, tx, @"SELECT DISTINCT p.idFuncionario AS Employee,c.id AS Id,c.idTipoContrato AS Type,
    CAST(COALESCE(c.SalarioBase,0) AS DECIMAL(20,6)) AS Salary,
    CAST(COALESCE(c.SalarioLiquido,0) AS DECIMAL(20,6)) AS NetSalary,
    CAST(COALESCE(c.SubsAlimentacao,0) AS DECIMAL(20,6)) AS Food,
    CAST(COALESCE(c.SubsTransporte,0) AS DECIMAL(20,6)) AS Transport,
    CAST(COALESCE(c.SubsFuncao,0) AS DECIMAL(20,6)) AS RoleAllowance,
    CAST(COALESCE(c.SubsFalha,0) AS DECIMAL(20,6)) AS CashAllowance,
    CAST(COALESCE(c.Premio,0) AS DECIMAL(20,6)) AS Bonus,
    CAST(COALESCE(c.Avenca,0) AS DECIMAL(20,6)) AS Retainer
FROM rhprocessamentos p JOIN rhcontratosfuncionario c ON c.id=p.idFuncionarioContrato AND c.idFuncionario=p.idFuncionario
WHERE p.Anulado=0 AND COALESCE(p.idTipoProcessamento,0)=@kind AND p.idFuncionario>0
  AND COALESCE(p.Data,p.DataPagamento)>=@from AND COALESCE(p.Data,p.DataPagamento)<@until",
            new { kind = (int)run.Kind, from = SqlDate(run.Start), until = SqlDate(run.End.AddDays(1)) }, token))
                .GroupBy(item => item.Employee).Where(group => group.Select(item => item.Id).Distinct().Count() == 1)
                .ToDictionary(group => group.Key, group => group.First());
        var draft = await PreviewPayrollAsync(run, db, tx, token, true, recordedContracts: replayContracts,
            recordedRuns: legacy);
        // ToDictionary throws if the draft holds two slips for one employee.
        var current = draft.Slips.ToDictionary(item => item.EmployeeId);
        var byLegacyId = employees.Where(item => item.LegacyId.HasValue).ToDictionary(item => item.LegacyId!.Value);
        var lines = new List<HrReconciliationLine>();
        void Add(string code, string name, Vb6Totals? old, HrPayslip? slip)
        {
            void Compare(string label, decimal? expected, decimal? actual)
            {
                // When either side is missing, the difference is null and the figure is always
                // listed. Equal figures are skipped, while an expected 500 with no slip is listed.
                var difference = expected.HasValue && actual.HasValue ? Money(actual.Value - expected.Value) : (decimal?)null;
                // The type-qualified call reaches the static Add, because the bare name here would
                // resolve to this local function.
                if (expected is null || actual is null || difference != 0)
                    MySqlHumanResourcesService.Add(lines, code, name, old, label, expected, actual);
            }
            // Salary compares only slip lines coded VENCIMENTO against the legacy Vencimentos sum.
            Compare("Vencimento", old?.Salary, slip?.Lines.Where(item => item.Code == "VENCIMENTO").Sum(item => item.Amount));
            Compare("Bruto", old?.Gross, slip?.Gross);
            Compare("IRT", old?.Irt, slip?.Irt);
            Compare("INSS trabalhador", old?.WorkerInss, slip?.EmployeeInss);
            Compare("INSS empresa", old?.EmployerInss, slip?.EmployerInss);
            Compare("Líquido", old?.Net, slip?.Net);
        }
        foreach (var totals in historical)
        {
            // A legacy employee id that matches no current employee is shown as VB6 plus the id
            // with an empty name, and its figures are listed with no actual value.
            var employee = byLegacyId.GetValueOrDefault(totals.Employee);
            var payslip = employee is null ? null : current.GetValueOrDefault(employee.Id);
            Add(employee?.Code ?? $"VB6-{totals.Employee}", employee?.Name ?? "", totals, payslip);
        }
        // Employees with a draft slip but no matching legacy totals get every figure listed with
        // no expected value.
        foreach (var item in employees.Where(item => current.ContainsKey(item.Id) && (item.LegacyId is not { } id || !legacy.ContainsKey(id))))
            Add(item.Code, item.Name, null, current[item.Id]);
        // The record count sums legacy rows, not employees; checked makes an overflow throw
        // instead of wrapping.
        return new HrReconciliation(run, checked((int)historical.Sum(item => item.Records)), current.Count, lines, draft.Issues);
    }
}
