/*
 * Builds an employee's employment history as of a reference date and hands it to
 * HrEmploymentHistoryMath.Calculate. If the employee has a positive legacy id, it first requires
 * that this id and the legacy map point to this record alone. It then merges archived contract
 * snapshots with the live legacy data from PrepareLaborHistoryAsync, and saved absence snapshots
 * with unsaved legacy absences. C# contracts and attendance are added on top. Data problems are
 * collected as issue messages, while permission, date and mapping checks fail through Require.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Dapper;
using MySqlConnector;
using Zenvitor.Erp.Application.Operations;
 
namespace Zenvitor.Erp.Infrastructure.MySql;
 
public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    public async Task<HrEmploymentHistoryResult> GetEmploymentHistoryAsync(
        DbConnection db,
        DbTransaction tx,
        long employeeId,
        HrAccess access,
        DateOnly? asOf,
        CancellationToken token)
    {
        Require(access.Employees, "Sem permissão para consultar o histórico laboral.");
        var referenceDate = asOf ?? PayrollCalculation.Today;
        // A null asOf means today; the date must fall in years 1900–2199 and not be after today.
        Require(referenceDate.Year is >= 1900 and <= 2199 && referenceDate <= PayrollCalculation.Today, "Indique uma data de referência válida que não seja futura.");
 
        var employee = await Get<HrEmployee>(db, tx, employeeId, token);
        var issues = new List<string>();
        var periods = new List<HrEmploymentHistoryPeriod>();
        var absences = new List<HrEmploymentAbsence>();
        // A null or non-positive legacy id becomes 0, which skips the whole legacy branch.
        var legacyId = employee.LegacyId is { } sourceId && sourceId > 0 ? sourceId : 0;
        if (legacyId > 0)
        {
            // Loads every employee and requires exactly one with this legacy id, so two C# records
            // sharing legacy id 7 stop the query here.
            Require((await Load<HrEmployee>(db, tx, null, null, null, token)).Where(item => item.LegacyId == legacyId).ToArray().Length == 1, "A referência VB6 pertence a mais de uma ficha C#; resolva a ambiguidade antes de consultar o vínculo.");
            var mapped = await Scalar<long?>(db, tx, "SELECT record_id FROM zenvitor_hr_legacy_map WHERE source_kind='Funcionário' AND source_id=@legacy", new { legacy = legacyId }, token);
            // A missing map row is accepted; only a row pointing at a different record fails.
            Require(mapped is null || mapped == employeeId, "O mapa VB6 e a ficha C# identificam pessoas diferentes; reveja a associação.");
 
            var salarySnapshot = await PrepareLaborHistoryAsync(db, tx, new Dictionary<int, HrEmployee> { [legacyId] = employee }, token);
            issues.AddRange(salarySnapshot.Issues.Select(item => $"{item.Area} #{item.LegacyId}: {item.Message}"));
            // Keyed by source id so each archived row can find and remove its live counterpart;
            // ToDictionary throws on duplicate source ids.
            var archived = salarySnapshot.Contracts.ToDictionary(item => item.SourceId);
            var archiveRows = await Rows<LaborArchiveRow>(
                db,
                tx,
                """
                SELECT source_id SourceId,employee_source_id LegacyEmployeeId,CAST(source_data AS CHAR) Data
                FROM zenvitor_hr_legacy_contract_history WHERE employee_source_id=@legacy ORDER BY source_id
                """,
                new { legacy = legacyId },
                token);
            foreach (var row in archiveRows)
            {
                if (ReadContractSnapshot(row, issues) is not { } contract) continue;
                // The archived snapshot supplies the period, but whether it is current comes from
                // the live legacy row; an archived contract absent from the live data is never
                // current.
                var current = archived.TryGetValue(row.SourceId, out var salaryRow) && salaryRow.Period.IsCurrent;
                periods.Add(contract.Period with { IsCurrent = current });
                archived.Remove(row.SourceId);
            }
            // Live legacy contracts with no archived row are added as they stand.
            periods.AddRange(archived.Values.Select(item => item.Period));
 
            var rows = await Rows<LaborAbsenceRow>(
                db,
                tx,
                """
                SELECT id Id,employee_id EmployeeId,record_key `Key`,CAST(data AS CHAR) Data
                FROM zenvitor_hr_records WHERE kind=12 AND employee_id=@employeeId ORDER BY id
                """,
                new { employeeId },
                token);
            var savedIds = new HashSet<int>();
            foreach (var row in rows)
            {
                // Rows that fail to parse or belong to another employee or legacy id are skipped
                // with an issue instead of being counted.
                if (ReadAbsenceSnapshot(row) is not { } snapshot || snapshot.EmployeeId != employeeId || snapshot.LegacyEmployeeId != legacyId)
                {
                    issues.Add("Existe um snapshot de ausência com uma associação ou estrutura inválida; o desconto fica por rever.");
                    continue;
                }
                savedIds.Add(snapshot.SourceId);
                absences.Add(ToEmploymentAbsence(snapshot));
                if (snapshot.Review.Length > 0) issues.Add($"VB6 #{snapshot.SourceId}: {snapshot.Review}");
                // When the live legacy absence with the same source id differs, the saved snapshot
                // is still used but the change is flagged.
                if (salarySnapshot.Absences.FirstOrDefault(item => item.SourceId == snapshot.SourceId) is { } current &&
                    current != snapshot)
                {
                    issues.Add($"VB6 #{snapshot.SourceId}: a ausência mudou na origem. Actualize a migração para rever o snapshot e a justificação com auditoria.");
                }
            }
            // Only legacy absences without a saved snapshot are added, so a saved source id is not
            // counted twice.
            absences.AddRange(salarySnapshot.Absences.Where(item => !savedIds.Contains(item.SourceId)).Select(ToEmploymentAbsence));
        }
 
        foreach (var contract in await Load<HrContract>(db, tx, employeeId, null, null, token))
        {
            // A C# contract counts as current if a current legacy period has the same legacy
            // contract id, or if the contract covers the reference date.
            var current = periods.Any(period => period.LegacyContractId == contract.LegacyId && period.IsCurrent);
            periods.Add(new(
                contract.LegacyId.GetValueOrDefault(),
                contract.Start,
                contract.End,
                contract.TerminationDate,
                current || PayrollCalculation.Covers(contract, referenceDate),
                "C#")
            {
                CSharpContractId = contract.Id,
                WeekdayHours = contract.WeekdayHours,
                SaturdayHours = contract.SaturdayHours,
                SundayHours = contract.SundayHours
            });
        }
 
        var attendance = await Load<HrAttendance>(db, tx, employeeId, null, referenceDate, token);
        // Only unjustified, uncancelled unpaid absences count, each added with a quantity of 1,
        // code "D" and source "C#".
        absences.AddRange(attendance
            .Where(item => item.IsUnjustified && !item.Cancelled && item.Status == HrAttendanceKind.UnpaidAbsence)
            .Select(item => new HrEmploymentAbsence(item.Id, item.Date, 1, "D", true, "C#")));
        return HrEmploymentHistoryMath.Calculate(employeeId, legacyId, referenceDate, periods, issues, absences);
    }
}
