/*
 * Stores HR records and payroll periods in MySQL, inside the transaction each caller passes in.
 * Save checks permission, the optimistic version, the employee and whether the record's months are
 * closed, then writes the record as JSON plus the columns that Range derives, and audits the
 * write. Closing a run calculates the preview again and stores its payslips as a period with
 * status 1, and voiding later moves that row to status 2. ReadPeriod rebuilds a stored period from
 * its payslip JSON and its payment rows.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Modules.Administration;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    /// <summary>
    /// Builds, without writing anything, the list of fiscal policies to copy into a year; for 2025
    /// the target is 2025-01-01 and the date passed to Load is 2025-12-31.
    /// </summary>
    private static async Task<IReadOnlyList<HrFiscalPolicyImportEntry>> PlanFiscalPolicyCopy(DbConnection db, DbTransaction tx, HrAccess access, int year, CancellationToken cancellationToken)
    {
        Require(access.EditSettings, "Sem permissão para copiar tabelas de IRT.");
        Require(year is >= 1901 and <= 2199, "Seleccione um ano válido para copiar as tabelas de IRT.");
        var target = new DateOnly(year, 1, 1);
        var current = await Load<HrFiscalPolicy>(db, tx, null, null, target.AddYears(1).AddDays(-1), cancellationToken);
        // Country and group pairs that already have a policy for the target year are skipped, so a
        // copy never duplicates one.
        var existing = current.Where(policy => policy.Year == year).Select(policy => (policy.Country, policy.Group)).ToHashSet();
        var copies = new List<HrFiscalPolicyImportEntry>();
        // Only earlier years are candidates, grouped per country and group and sorted so the plan
        // comes out in a stable order.
        foreach (var group in current.Where(policy => policy.Year < year).GroupBy(policy => (policy.Country, policy.Group)).OrderBy(group => group.Key.Country).ThenBy(group => group.Key.Group))
        {
            // The copy starts from the group's latest effective policy; a group whose latest
            // policy has no brackets gets no copy.
            var latest = group.MaxBy(policy => policy.EffectiveFrom);
            if (latest.Brackets.Count == 0 || existing.Contains(group.Key)) continue;
            var reference = $"Cópia de {latest.Year} · {latest.Reference}";
            // A zero Id and Version make Save treat the copy as a new record, and the new start
            // date puts it in the target year.
            var next = latest with { Id = 0, Version = 0, EffectiveFrom = target, Reference = Limit(reference, 255) };
            next.Validate();
            copies.Add(new(next, HrFiscalPolicyImportStatus.New));
        }
        return copies;
    }

    private static async Task<long> Save<T>(DbConnection db, DbTransaction tx, OperatorProfile actor, HrAccess access, T record, CancellationToken cancellationToken) where T : HrRecord
    {
        var kind = Kind(typeof(T));
        Require(CanWrite(kind, access), "Sem permissão para alterar estes dados de RH.");
        // An Id of zero means an insert; otherwise the stored copy is read so its version and
        // dates can be compared.
        var previous = record.Id == 0 ? null : await Get<T>(db, tx, record.Id, cancellationToken);
        // Optimistic concurrency: a new record must carry version 0 and an edit must carry the
        // version it was read with.
        Require(previous is null ? record.Version == 0 : previous.Version == record.Version,
            "O registo foi alterado por outro operador. Actualize a lista.");
        var range = Range(record);
        if (range.Employee.HasValue)
            await Get<HrEmployee>(db, tx, range.Employee.GetValueOrDefault(), cancellationToken);
        if (previous is not null)
        {
            var before = Range(previous);
            Require(before.Employee == range.Employee, "O funcionário de um lançamento existente é fixo.");
            // For attendance, vacation and adjustments the old dates are checked too, so an entry
            // can't be moved out of a closed month.
            if (kind is HrRecordKind.Attendance or HrRecordKind.Vacation or HrRecordKind.Adjustment)
                await EnsureOpen(db, tx, before, cancellationToken);
        }
        if (kind is HrRecordKind.Attendance or HrRecordKind.Vacation or HrRecordKind.Adjustment)
            await EnsureOpen(db, tx, range, cancellationToken);
        await Validate(db, tx, record, previous, cancellationToken);
        // Id and version are cleared from the JSON because they live in their own columns; the
        // `with` copy keeps the runtime type, which is cast back to T.
        var data = JsonSerializer.Serialize((T)((HrRecord)record with { Id = 0, Version = 0 }), Json);
        var parameters = new
        {
            record.Id, record.Version, kind = (int)kind, range.Employee, range.Key,
            startDate = SqlDate(range.Start), endDate = SqlDate(range.End), data,
        };
        long id;
        if (record.Id == 0)
        {
            await Execute(db, tx, """
                INSERT INTO zenvitor_hr_records(kind,employee_id,record_key,start_date,end_date,data)
                VALUES (@kind,@Employee,@Key,@startDate,@endDate,@data)
                """, parameters, cancellationToken);
            // LAST_INSERT_ID is read on the same connection, so it returns the id of the insert
            // just made.
            id = await Scalar<long>(db, tx, "SELECT LAST_INSERT_ID()", null, cancellationToken);
        }
        else
        {
            // The version condition makes the update miss when another operator has saved first,
            // and each successful write bumps the version; employee_id is left alone, matching the
            // fixed-employee rule.
            var rows = await Execute(db, tx, """
                UPDATE zenvitor_hr_records SET record_key=@Key,start_date=@startDate,end_date=@endDate,data=@data,version=version+1
                WHERE id=@Id AND version=@Version
                """, parameters, cancellationToken);
            // Zero affected rows here means the record changed after the version check above.
            Require(rows == 1, "O registo foi alterado por outro operador.");
            id = record.Id;
        }
        // The action label comes from the incoming Id, so a new record is logged as created under
        // the id it has just received.
        await Audit(db, tx, actor, record.Id == 0 ? "Criar registo" : "Actualizar registo", id, kind.ToString(), cancellationToken);
        return id;
    }

    private static async Task<HrPayrollPeriod> ReadPeriod(DbConnection db, DbTransaction tx, PeriodRow row, CancellationToken cancellationToken)
    {
        // The closed payslips are the stored JSON snapshot, not a fresh calculation; null JSON is
        // treated as an unreadable period.
        var payslips = JsonSerializer.Deserialize<HrPayslip[]>(row.Data, Json)
            ?? throw new HrException("A folha fechada está ilegível.");
        // Each payment is joined to its period's latest non-reversal bank movement for that
        // employee, then to any movement reversing it; both joins are left joins, so missing
        // movements come back as nulls.
        var payments = await Rows<PaymentRow>(db, tx, """
            SELECT p.employee_id AS EmployeeId,p.payment_date AS Date,p.reference AS Reference,p.actor AS Operator,p.reversed AS Reversed,
                b.movement_id AS BankMovementId,b.bank_account_id AS BankAccountId,r.movement_id AS ReversalMovementId
            FROM zenvitor_hr_payments p
            LEFT JOIN zenvitor_hr_bank_movements b ON b.id=(SELECT MAX(m.id) FROM zenvitor_hr_bank_movements m
                WHERE m.period_id=p.period_id AND m.employee_id=p.employee_id AND m.reversal_of IS NULL)
            LEFT JOIN zenvitor_hr_bank_movements r ON r.reversal_of=b.movement_id
            WHERE p.period_id=@Id ORDER BY p.employee_id
            """, new { row.Id }, cancellationToken);
        return new(
            row.Id,
            DateOnly.FromDateTime(row.Month),
            (HrPeriodStatus)row.Status,
            payslips,
            [.. payments.Select(item => new HrPayment(item.EmployeeId, DateOnly.FromDateTime(item.Date), item.Reference, item.Operator, item.Reversed)
                {
                    BankAccountId = item.BankAccountId,
                    BankMovementId = item.BankMovementId,
                    ReversalMovementId = item.ReversalMovementId,
                })],
            row.Operator,
            row.Reason)
        {
            // Kind and run date are stored as columns; a null run date stays null.
            Kind = (HrRunKind)row.Kind,
            RunDate = row.RunDate is { } runDate ? DateOnly.FromDateTime(runDate) : null,
        };
    }

    /// <summary>
    /// The columns a record is found by: its employee, its unique key within the kind and the dates
    /// that the list filters read. Records with no dates always match a date-less list.
    /// </summary>
    private static RecordRange Range(HrRecord record) => record switch
    {
        HrEmployee item => new(null, item.Code.Trim(), null, null),
        HrContract item => new(item.EmployeeId, null, item.Start, item.EffectiveEnd),
        HrDependent item => new(item.EmployeeId, null, null, null),
        HrAttendance item => new(item.EmployeeId, null, item.Date, item.Date),
        HrVacation item => new(item.EmployeeId, null, item.Start, item.End),
        HrAdjustment item => new(item.EmployeeId, null, item.Date, item.Date),
        HrRubric item => new(null, item.Code.Trim(), null, null),
        HrFiscalPolicy item => new(null, $"{item.Country}/{item.Group}/{item.EffectiveFrom:yyyy-MM-dd}", item.EffectiveFrom, null),
        HrHoliday item => new(null, item.Date.ToString("yyyy-MM-dd"), item.Date, item.Date),
        HrContractType item => new(null, item.Code.Trim(), null, null),
        HrIrpsDraft item => new(null, null, item.PlannedFrom, null),
        _ => throw new ArgumentException("Tipo de registo de RH desconhecido.", nameof(record))
    };

    /// <summary>
    /// A record dated in a month that has a closed payroll is protected.
    /// </summary>
    private static async Task EnsureOpen(DbConnection db, DbTransaction tx, RecordRange range, CancellationToken token)
    {
        // A record without a start date is not tied to any month, so it is never blocked.
        if (range.Start is not { } start) return;
        // Every month from the start to the end (or just the start month) is checked, and a closed
        // period of any run kind in that span blocks the write; a vacation from 28 March to 3
        // April checks both March and April.
        Require(await Scalar<int>(db, tx, "SELECT COUNT(*) FROM zenvitor_hr_periods WHERE status=1 AND period_month BETWEEN @first AND @last",
            new { first = SqlDate(PayrollCalculation.MonthOf(start)), last = SqlDate(PayrollCalculation.MonthOf(range.End ?? start)) }, token) == 0,
            "O período já foi processado/fechado. O registo está protegido.");
    }

    /// <summary>
    /// The run must have a defined kind and a valid date before any query uses it.
    /// </summary>
    private static void ValidateRun(HrRun run)
        => Require(Enum.IsDefined(run.Kind) && ValidDate(run.Date), "Seleccione um processamento e uma data válidos.");
    private static void ValidateMonth(DateOnly month)
        => Require(ValidDate(month), "Seleccione um mês válido.");

    /// <summary>
    /// A period id with no row is reported as no longer available rather than returning null.
    /// </summary>
    private static async Task<HrPayrollPeriod> ById(DbConnection db, DbTransaction tx, long id, CancellationToken token)
        => await ReadPeriod(db, tx, (await Rows<PeriodRow>(db, tx, PeriodSql + " WHERE id=@id", new { id }, token)).SingleOrDefault()
            ?? throw new HrException("A folha já não está disponível. Actualize o RH."), token);

    /// <summary>
    /// A bare month is read as the monthly run for that month.
    /// </summary>
    public Task<HrPayrollPeriod?> GetPeriodAsync(DateOnly month, CancellationToken token = default)
        => GetPeriodAsync(new HrRun(HrRunKind.Monthly, month), token);
    /// <summary>
    /// The run's latest period: the closed one, or else the last voided one.
    /// </summary>
    public Task<HrPayrollPeriod?> GetPeriodAsync(HrRun run, CancellationToken token = default)
        => ReadAsync<HrPayrollPeriod?>(async (db, tx, access) =>
        {
            // Either payroll or payment access is enough to read a period.
            Require(access.Payroll || access.Payments, "Sem permissão para consultar a folha.");
            ValidateRun(run);
            // Sorting on status=1 first puts the closed period at the top, with the newest id
            // breaking ties, so voided periods show only when nothing is closed.
            var row = (await Rows<PeriodRow>(db, tx, PeriodSql + RunFilter + " ORDER BY status=1 DESC,id DESC LIMIT 1",
                new { month = SqlDate(run.Month), kind = (int)run.Kind, slot = SqlDate(run.Slot) }, token)).SingleOrDefault();
            return row is null ? null : await ReadPeriod(db, tx, row, token);
        }, token);

    public Task CloseAsync(DateOnly month, string fingerprint, CancellationToken token = default)
        => CloseAsync(new HrRun(HrRunKind.Monthly, month), fingerprint, token);
    /// <summary>
    /// The preview is calculated again in the closing transaction and must be the one the operator
    /// checked (same fingerprint), with slips and no issues. Its payslips are stored as the period.
    /// </summary>
    public Task CloseAsync(HrRun run, string fingerprint, CancellationToken token = default)
        => WriteAsync(async (db, tx, actor, access) =>
        {
            Require(access.ClosePayroll, "Sem permissão para fechar a folha.");
            ValidateRun(run);
            var key = new { month = SqlDate(run.Month), kind = (int)run.Kind, slot = SqlDate(run.Slot) };
            // Only one closed period may exist per run key, so a second close is refused until the
            // first is voided.
            Require(await Scalar<int>(db, tx, "SELECT COUNT(*) FROM zenvitor_hr_periods" + RunFilter + " AND status=1", key, token) == 0,
                "Este processamento já está fechado. Consulte a folha guardada.");
            // The preview is calculated again inside this transaction, so the stored slips reflect
            // the data as it is when closing.
            var draft = await PreviewPayrollAsync(run, db, tx, token);
            Require(draft.Fingerprint == fingerprint && draft.Slips.Count > 0 && draft.Issues.Count == 0,
                "A folha mudou desde a prévia ou tem pendências. Calcule-a de novo.");
            // The period is stored closed at once with an empty reason; the reason is filled in
            // only by a void.
            await Execute(db, tx, "INSERT INTO zenvitor_hr_periods(period_month,status,data,actor,reason,run_kind,run_date,run_slot)\n" +
                "VALUES (@month,1,@data,@Login,'',@kind,@date,@slot)",
                new { key.month, data = JsonSerializer.Serialize(draft.Slips, Json), actor.Login, key.kind, date = SqlDate(run.Date), key.slot }, token);
            var id = await Scalar<long>(db, tx, "SELECT LAST_INSERT_ID()", null, token);
            // The audit detail records run kind, run date and payslip count.
            await Audit(db, tx, actor, "Fechar folha", id, $"{run.Kind} · {run.Date:yyyy-MM-dd} · {draft.Slips.Count} recibos", token);
            return id;
        }, token);

    /// <summary>
    /// Only a closed period whose payments are all reversed can be voided; it stays stored with its
    /// reason, and the run can be closed again.
    /// </summary>
    public Task VoidAsync(long periodId, string reason, CancellationToken token = default)
        => WriteAsync(async (db, tx, actor, access) =>
        {
            Require(access.ClosePayroll, "Sem permissão para anular a folha.");
            // The reason must pass ValidText with a limit of 255 and is stored trimmed.
            Require(ValidText(reason, 255), "Indique o motivo da anulação.");
            var period = await ById(db, tx, periodId, token);
            // All() is true for an empty list, so a closed period with no payments can be voided
            // directly.
            Require(period.Status == HrPeriodStatus.Closed && period.Payments.All(item => item.Reversed),
                "Só é possível anular uma folha fechada sem pagamentos activos. Estorne-os primeiro.");
            // The status=1 condition keeps the update from touching a period that is not closed.
            await Execute(db, tx, "UPDATE zenvitor_hr_periods SET status=2,reason=@reason,actor=@Login WHERE id=@periodId AND status=1",
                new { reason = reason.Trim(), actor.Login, periodId }, token);
            await Audit(db, tx, actor, "Anular folha", periodId, reason.Trim(), token);
            return periodId;
        }, token);
}
