using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Modules.Administration;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    private static async Task<IReadOnlyList<HrFiscalPolicyImportEntry>> CopyYearAsync(DbConnection db, DbTransaction tx, HrAccess access, int year, CancellationToken cancellationToken)
    {
        Require(access.EditSettings, "Sem permissão para copiar tabelas de IRT.");
        Require(year is >= 1901 and <= 2199, "Seleccione um ano válido para copiar as tabelas de IRT.");
        var target = new DateOnly(year, 1, 1);
        // The end date is the last day of the target year. For example, 2025 gives 1 Jan 2026
        // minus one day, which is 31 Dec 2025.
        var current = await Load<HrFiscalPolicy>(db, tx, null, null, target.AddYears(1).AddDays(-1), cancellationToken);
        // Pairs that already have a policy in the target year are skipped, so running the copy
        // twice adds nothing.
        var existing = current.Where(policy => policy.Year == year).Select(policy => (policy.Country, policy.Group)).ToHashSet();
        var copies = new List<HrFiscalPolicyImportEntry>();
        // Only earlier years are sources. Ordering by country and group keeps the result order
        // stable.
        foreach (var group in current.Where(policy => policy.Year < year).GroupBy(policy => (policy.Country, policy.Group)).OrderBy(group => group.Key.Country).ThenBy(group => group.Key.Group))
        {
            var latest = group.MaxBy(policy => policy.EffectiveFrom);
            // A group is skipped when its latest policy has no brackets.
            if (latest.Brackets.Count == 0 || existing.Contains(group.Key)) continue;
            var reference = $"Cópia de {latest.Year} · {latest.Reference}";
            // Resetting Id and Version makes the copy a new record rather than an update of its
            // source.
            var next = latest with { Id = 0, Version = 0, EffectiveFrom = target, Reference = Limit(reference, 255) };
            next.Validate();
            copies.Add(new(next, HrFiscalPolicyImportStatus.Create));
        }
        return copies;
    }

    private static async Task<long> Save<T>(DbConnection db, DbTransaction tx, HrAccess access, T record, OperatorProfile actor, CancellationToken cancellationToken) where T : HrRecord
    {
        var kind = Kind(typeof(T));
        Require(CanWrite(kind, access), "Sem permissão para alterar estes dados de RH.");
        var previous = record.Id == 0 ? null : await Get<T>(db, tx, record.Id, cancellationToken);
        // Optimistic concurrency: a new record must carry version 0, and an existing one must
        // match the stored version.
        Require(previous is null ? record.Version == 0 : previous.Version == record.Version,
            "O registo foi alterado por outro operador. Actualize a lista.");
        var range = Range(record);
        if (range.Employee.HasValue)
            await Get<HrEmployee>(db, tx, range.Employee.GetValueOrDefault(), cancellationToken);
        if (previous is not null)
        {
            var before = Range(previous);
            Require(before.Employee == range.Employee, "O funcionário de um lançamento existente é fixo.");
            // The stored range is checked as well as the new one, so an entry can be moved neither
            // out of nor into a closed period.
            if (kind is HrRecordKind.Hour or HrRecordKind.Absence or HrRecordKind.EmployeeLoan or HrRecordKind.Adjustment)
                await EnsureOpen(db, tx, before, cancellationToken);
        }
        if (kind is HrRecordKind.Hour or HrRecordKind.Absence or HrRecordKind.EmployeeLoan or HrRecordKind.Adjustment)
            await EnsureOpen(db, tx, range, cancellationToken);
        await Validate(db, tx, record, previous, cancellationToken);
        // Id and Version are stored in their own columns, so they are zeroed in the JSON. The cast
        // back to T makes the serializer write all of T's members, not only HrRecord's.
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
            id = await Scalar<long>(db, tx, "SELECT LAST_INSERT_ID()", null, cancellationToken);
        }
        else
        {
            var rows = await Execute(db, tx, """
                UPDATE zenvitor_hr_records SET record_key=@Key,start_date=@startDate,end_date=@endDate,data=@data,version=version+1
                WHERE id=@Id AND version=@Version
                """, parameters, cancellationToken);
            // The version filter matches no row if another write bumped the version after the read
            // above.
            Require(rows == 1, "O registo foi alterado por outro operador.");
            id = record.Id;
        }
        // The action follows the incoming Id, while id holds the newly generated one on insert.
        await Audit(db, tx, actor, record.Id == 0 ? "Criar registo" : "Actualizar registo", id, kind.ToString(), cancellationToken);
        return id;
    }

    private static async Task<HrPayrollPeriod> ReadPeriod(DbConnection db, DbTransaction tx, PeriodRow row, CancellationToken cancellationToken)
    {
        var payslips = JsonSerializer.Deserialize<HrPayslip[]>(row.Data, Json)
            ?? throw new HrException("A folha fechada está ilegível.");
        // Each payment joins the latest non-reversal bank movement for its period and employee,
        // plus any movement reversing it. Both stay null when none exists.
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
            Kind = (HrRunKind)row.Kind,
            RunDate = row.RunDate is { } runDate ? DateOnly.FromDateTime(runDate) : null,
        };
    }
}
