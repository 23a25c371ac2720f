/*
 * Checks vacation bookings against dates, overlaps, attendance, contracts and the yearly
 * allowance, and runs HR writes under a per-database named lock inside a repeatable-read
 * transaction. ValidateVacation takes the caller's connection and transaction, the same pair that
 * Change passes to its work delegate. Change checks that editing is on, takes the lock, checks the
 * operator's access, runs the work, re-reads the session, commits and releases the lock. MySQL
 * errors become HrException messages.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Dapper;
using MySqlConnector;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Modules.Administration;
using Zenvitor.Erp.Security;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    private static async Task ValidateVacation(HrVacation vacation, DbConnection db, DbTransaction tx, CancellationToken token)
    {
        // The span may be 0 to 365 days, so a one-day booking (Start equals End) passes and End
        // before Start fails. Notes are limited to 255 characters.
        Require(ValidDate(vacation.Start) && ValidDate(vacation.End) && vacation.End.DayNumber - vacation.Start.DayNumber is >= 0 and <= 365 && Enum.IsDefined(vacation.Status) && vacation.Notes.Length <= 255,
            "Confira as datas e o estado das férias.");
        // Cancelled bookings skip the overlap and allowance checks.
        if (vacation.Status == HrVacationStatus.Cancelled) return;
        var existing = await Load<HrVacation>(db, tx, vacation.EmployeeId, default, default, token);
        Require(!existing.Any(item => OverlapsActiveVacation(vacation, item)), "Há uma marcação de férias sobreposta.");
        if (vacation.Status == HrVacationStatus.Approved)
        {
            var attendance = await Load<HrAttendance>(db, tx, vacation.EmployeeId, vacation.Start, vacation.End, token);
            // An employee with no attendance rows in the span passes, because All is true on an
            // empty list.
            Require(attendance.All(item => item.Cancelled), "Cancele os registos de ponto antes de aprovar as férias.");
            var contracts = await Load<HrContract>(db, tx, vacation.EmployeeId, default, default, token);
            // Every day of the booking must lie in a contract that has no End or ends on or after
            // that day.
            Require(PayrollCalculation.Days(vacation.Start, vacation.End).All(day => contracts.Any(item => item.Start <= day && (item.End is not { } end || end >= day))), "As férias aprovadas devem decorrer na vigência de um contrato.");
            // Holiday dates go into a set once, so the per-day checks in the loop below are simple
            // lookups.
            var holidays = (await Load<HrHoliday>(db, tx, null, null, null, token)).Select(item => item.Date).ToHashSet();
            // A booking that crosses New Year, such as Dec 28 to Jan 3, is checked against each
            // year's allowance separately.
            for (var year = vacation.Start.Year; year <= vacation.End.Year; year++)
            {
                var first = new DateOnly(year, 1, 1); var last = new DateOnly(year, 12, 31);
                // The limit comes from the last loaded contract that overlaps the year. Each year
                // in the loop holds a booked day, and the check above proved a contract covers
                // that day, so a match always exists.
                var limit = contracts.Last(item => (item.End is not { } end || end >= first) && last >= item.Start).VacationDays;
                // Other approved bookings plus this one, clipped to the year, count Monday to Saturday
                // without holidays. Monday to the next Monday with no holiday gives 7 days.
                var days = existing.Where(item => item.Status == HrVacationStatus.Approved && item.Id != vacation.Id).Append(vacation).Sum(item =>
                    PayrollCalculation.Days(Max(first, item.Start), Min(last, item.End)).Count(day => day.DayOfWeek is >= DayOfWeek.Monday and <= DayOfWeek.Saturday && !holidays.Contains(day)));
                Require(days <= limit, $"As férias excedem o limite anual do contrato em {year} ({days}/{limit} dias úteis).");
            }
        }
    }

    private async Task<T> Change<T>(Func<DbConnection, DbTransaction, OperatorProfile, HrAccess, Task<T>> work, CancellationToken token)
    {
        // Read-only mode refuses the change before any connection is opened.
        Require(editingEnabled, "A ligação a esta empresa está em modo de leitura.");
        var actor = await Actor(token);
        try
        {
            await using var db = await connections.OpenConnectionAsync(token);
            // The lock name is built from a hash of the current schema name, so the lock applies
            // per database. The call waits up to 15 seconds and returns 1 only when the lock is
            // acquired.
            var locked = await db.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT GET_LOCK(CONCAT('zenvitor_hr_',LEFT(SHA2(DATABASE(),256),48)),15)", cancellationToken: token));
            Require(locked == 1, "Outro posto está a alterar os dados de RH. Actualize e tente novamente.");
            try
            {
                // The transaction starts only after the lock is held.
                await using var tx = await db.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, token);
                var access = await Access(db, tx, actor, true, token);
                Require(access.EditEmployees || access.EditTime || access.EditSettings || access.ClosePayroll || access.RegisterPayments, "O perfil do operador não pode alterar dados de RH.");
                var value = await work(db, tx, actor, access);
                // The operator is read again after the work runs. If the session changed, Require
                // throws before CommitAsync, and the transaction is disposed without being
                // committed.
                var current = await Actor(token);
                Require(current.Id == actor.Id && current.Login.Equals(actor.Login, StringComparison.OrdinalIgnoreCase), "A sessão mudou durante a operação. Autentique-se novamente.");
                await tx.CommitAsync(token);
                return value;
            }
            finally
            {
                // MySQL named locks belong to the session, so the release must run on this same
                // connection. If the release fails, the connection is closed instead.
                if (db.State == System.Data.ConnectionState.Open)
                {
                    try
                    {
                        await db.ExecuteScalarAsync<int?>("SELECT RELEASE_LOCK(CONCAT('zenvitor_hr_',LEFT(SHA2(DATABASE(),256),48)))");
                    }
                    catch (DbException)
                    {
                        await db.CloseAsync();
                    }
                }
            }
        }
        catch (MySqlException ex) when (ex.Number == 1062)
        {
            // 1062 is MySQL's duplicate-key error.
            throw new HrException("Já existe um registo com a mesma identificação. Actualize a lista.", null);
        }
        catch (MySqlException ex) when (ex.Number is 1205 or 1213)
        {
            // 1205 is a lock wait timeout and 1213 is a deadlock. Both get the same message as a
            // busy lock.
            throw new HrException("Outro posto está a alterar os dados de RH. Actualize e tente novamente.", null);
        }
        catch (DbException ex)
        {
            // Any other database error keeps the original exception as the inner cause.
            throw new HrException("A operação de RH falhou. Confirme a migração e os acessos MySQL e actualize a lista.", ex);
        }
    }
}
