/*
 * Builds and applies a migration plan that moves legacy employment contracts and unjustified
 * absences into the new HR tables. PrepareLaborHistoryAsync only reads. It compares legacy
 * contract and monthly change rows with what is already archived or recorded, and returns
 * snapshots, review issues and expected counts. ApplyLaborHistoryAsync then writes that plan in
 * the same caller-supplied transaction: it archives each contract once, inserts or updates absence
 * records keyed by AbsenceKey, and audits each write. ReadAbsenceSnapshot is the shared gate that
 * decides whether a stored absence JSON is usable by both steps.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    /// <summary>
    /// The eligible dictionary maps legacy employee id to the new employee record. Conflicting rows
    /// are added to issues and left out of the plan instead of failing the call.
    /// </summary>
    private async Task<LaborHistoryPlan> PrepareLaborHistoryAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction tx, IReadOnlyDictionary<int, HrEmployee> eligible, CancellationToken token)
    {
        List<HrLegacyMigrationIssue> issues = [];
        // With no eligible employees every IN list would be empty, so an empty plan with zero
        // counts is returned before any query.
        if (eligible.Count == 0) return new([], [], issues, 0, 0, 0);
        int[] ids = eligible.Keys.ToArray();
        // Dates are cast to text so the raw values, including ones that are not valid dates, reach
        // the snapshot unchanged. The contract type join is LEFT, so a missing type still yields a
        // row, with empty hour values.
        var contractRows = await LegacyRows(db, tx, """
SELECT c.id,c.idFuncionario,c.idTipoContrato,CAST(c.DataInicio AS CHAR) DataInicio,
    CAST(c.DataContratacao AS CHAR) DataContratacao,CAST(c.DataFim AS CHAR) DataFim,
    CAST(c.DataDemissao AS CHAR) DataDemissao,CAST(c.DataAlteracao AS CHAR) DataAlteracao,
    r.idContratoActual,t.HorasDia,t.HorasSabado,t.HorasDomingo
FROM rhcontratosfuncionario c JOIN rhfuncionarios r ON r.id=c.idFuncionario
LEFT JOIN rhcontratos t ON t.id=c.idTipoContrato
WHERE c.id>0 AND c.idFuncionario IN @ids ORDER BY c.idFuncionario,c.id
""", token, new { ids });
        List<LaborContractSnapshot> contracts = [];
        foreach (var group in contractRows.GroupBy(row => row.Int("idFuncionario")))
        {
            LegacyRow[] rows = group.ToArray();
            // idContratoActual comes from the employee join, so every row in the group carries the
            // same value and the first is enough.
            int actual = rows.Select(row => row.Int("idContratoActual")).FirstOrDefault();
            // A contract is effective when its start is valid and not after today. The start is
            // DataInicio, or DataContratacao when DataInicio is blank. Neither its end nor its
            // termination date may be invalid or already past.
            LegacyRow[] effective = rows.Where(row => LaborStart(row) is { } start
                && start <= PayrollCalculation.Today
                && (row.Raw("DataInicio").Length > 0 ? !row.HasInvalidDate("DataInicio") : !row.HasInvalidDate("DataContratacao"))
                && !row.HasInvalidDate("DataFim") && !row.HasInvalidDate("DataDemissao")
                && (row.Day("DataFim") is null || row.Day("DataFim") >= PayrollCalculation.Today)
                && (row.Day("DataDemissao") is null || row.Day("DataDemissao") >= PayrollCalculation.Today)).ToArray();
            // If idContratoActual is 0 and exactly one contract is effective, for example id 7,
            // then 7 becomes current. With two effective contracts, none is marked current.
            if (actual <= 0 && effective.Length == 1) actual = effective[0].Int("id");
            foreach (LegacyRow row in rows)
            {
                int id = row.Int("id");
                // LaborStart already substituted the hiring date for the blank raw start; this
                // issue records that substitution.
                if (row.Raw("DataInicio").Length is 0 && row.Day("DataContratacao") is not null)
                    issues.Add(new("Histórico laboral", id, "A data de início estava em falta; foi usada a data de contratação, identificada na origem."));
                HrEmploymentHistoryPeriod period = new(id, LaborStart(row), row.Day("DataFim"), row.Day("DataDemissao"), id == actual, "VB6")
                {
                    RawStart = row.Raw("DataInicio"), RawHiring = row.Raw("DataContratacao"), RawEnd = row.Raw("DataFim"), RawTermination = row.Raw("DataDemissao"),
                    HasInvalidDates = row.HasInvalidDate("DataInicio") || row.Raw("DataInicio").Length is 0 && row.HasInvalidDate("DataContratacao") || row.HasInvalidDate("DataFim") || row.HasInvalidDate("DataDemissao"),
                    ChangedAt = LaborChangedAt(row.Raw("DataAlteracao")), WeekdayHours = row.OptionalValue("HorasDia"), SaturdayHours = row.OptionalValue("HorasSabado"), SundayHours = row.OptionalValue("HorasDomingo")
                };
                // Contracts with bad or missing dates are still planned; the issue flags them so
                // that no seniority date is made up.
                if (period.HasInvalidDates || period.Start is null) issues.Add(new("Histórico laboral", id, "As datas deste vínculo necessitam de revisão; não são inventadas datas para a antiguidade."));
                contracts.Add(new(id, group.Key, Positive(row.Int("idTipoContrato")), period));
            }
        }
        // Archives are looked up both by employee and by contract id, so a contract already
        // archived under another employee is also found.
        var archives = await Rows<LaborArchiveRow>(db, tx, "SELECT source_id SourceId,employee_source_id LegacyEmployeeId,CAST(source_data AS CHAR) Data\nFROM zenvitor_hr_legacy_contract_history WHERE employee_source_id IN @ids OR source_id IN @contractIds", new { ids, contractIds = contracts.Select(item => item.SourceId).ToArray() }, token);
        // ToDictionary throws if two archive rows share a source id.
        Dictionary<int, LaborArchiveRow> byArchiveId = archives.ToDictionary(item => item.SourceId);
        contracts = contracts.Where(item =>
        {
            // A contract whose archive names a different legacy employee is dropped and reported,
            // so the apply step never touches that archive.
            if (!byArchiveId.TryGetValue(item.SourceId, out LaborArchiveRow? archive) || archive.LegacyEmployeeId == item.LegacyEmployeeId) return true;
            issues.Add(new("Histórico laboral", item.SourceId, "Existe um arquivo com uma associação diferente; foi preservado para revisão e não foi sobrescrito."));
            return false;
        }).ToList();
        // The LEFT JOIN keeps changes whose rubric is missing; their FALTA and FERIAS flags are
        // then null, so they cannot become candidates.
        var rawAbsences = await LegacyRows(db, tx, """
SELECT a.ID,CAST(a.Data AS CHAR) Data,a.idFuncionario,a.idRubrica,a.Justificada,a.Quant,a.Un,r.Unidade,
    r.FALTA,r.FERIAS
FROM rhAlteracoesMensais a LEFT JOIN rh_rubricas r ON r.ID=a.idRubrica
WHERE a.ID>0 AND a.idFuncionario IN @ids ORDER BY a.ID
""", token, new { ids });
        // targetIds are new-system ids, while sourceKeys also find records keyed to these legacy
        // absences but attached to other employees.
        long[] targetIds = eligible.Values.Select(item => item.Id).ToArray();
        string[] sourceKeys = rawAbsences.Select(row => AbsenceKey(row.Int("ID"))).ToArray();
        var targetAbsences = await Rows<LaborAbsenceRow>(db, tx, """
SELECT id Id,employee_id EmployeeId,record_key `Key`,CAST(data AS CHAR) Data
FROM zenvitor_hr_records WHERE kind=12 AND (employee_id IN @targetIds OR record_key IN @sourceKeys)
""", new { targetIds, sourceKeys }, token);
        // Keys compare case-insensitively, as in ReadAbsenceSnapshot; duplicate keys make
        // ToDictionary throw.
        Dictionary<string, LaborAbsenceRow> oldByKey = targetAbsences.Where(item => item.Key is not null).ToDictionary(item => item.Key!, StringComparer.OrdinalIgnoreCase);
        List<LaborAbsenceSnapshot> absences = [];
        foreach (LegacyRow row in rawAbsences)
        {
            // The absence query filtered on the same ids, so the owner lookup finds every
            // idFuncionario.
            int id = row.Int("ID"); HrEmployee owner = eligible[row.Int("idFuncionario")]; string key = AbsenceKey(id);
            if (oldByKey.TryGetValue(key, out LaborAbsenceRow? existing) && existing.EmployeeId != owner.Id)
            { issues.Add(new("Falta injustificada", id, "A referência já pertence a outra ficha C#; o vínculo foi preservado para revisão.")); continue; }
            // A candidate needs Justificada exactly 0, FALTA nonzero and FERIAS exactly 0. A null
            // Justificada or FERIAS disqualifies the row.
            bool candidate = row.OptionalValue("Justificada") == 0m && row.OptionalValue("FALTA") is not (null or 0m) && row.OptionalValue("FERIAS") == 0m;
            // Non-candidates are kept only when a record already exists, so an earlier import is
            // re-snapshotted with a review note. New non-candidates are ignored.
            if (candidate || existing is not null)
            {
                LaborAbsenceSnapshot? oldSnapshot = existing is null ? null : ReadAbsenceSnapshot(existing);
                if (existing is not null && (oldSnapshot is null || oldSnapshot.LegacyEmployeeId != owner.LegacyId))
                { issues.Add(new("Falta injustificada", id, "O snapshot existente não é legível; foi preservado e deve ser revisto.")); continue; }
                // Candidates get an empty review. Otherwise the note says whether the source now
                // marks the absence justified or just no longer qualifies it.
                string review = candidate ? "" : row.OptionalValue("Justificada") is not (null or 0m) ? "A origem identifica agora uma falta justificada; deixou de ser descontada." : "A origem deixou de identificar inequivocamente uma falta injustificada fora de férias; desconto suspenso para revisão.";
                string unit = First(row.Str("Un"), row.Str("Unidade"));
                LaborAbsenceSnapshot snapshot = new(id, owner.LegacyId!.Value, owner.Id, row.Raw("Data"), row.Day("Data"), row.Value("Quant"), unit, candidate, row.HasInvalidDate("Data"), review);
                // Invalid candidates still enter the plan with IsUnjustified true; the issue asks
                // for the data to be checked.
                if (candidate && (snapshot.HasInvalidDate || snapshot.Date is null || snapshot.Quantity <= 0))
                    issues.Add(new("Falta injustificada", id, "Confira a data e a quantidade; dados inválidos não são descontados."));
                absences.Add(snapshot);
            }
        }
        // Maps each legacy absence id to its current legacy owner, to find stored snapshots whose
        // source row vanished or moved.
        Dictionary<int, int> rawOwner = rawAbsences.ToDictionary(row => row.Int("ID"), row => row.Int("idFuncionario"));
        foreach (LaborAbsenceRow existing in targetAbsences.Where(item => targetIds.Contains(item.EmployeeId ?? 0)))
        {
            LaborAbsenceSnapshot? old = ReadAbsenceSnapshot(existing);
            if (old is null) continue;
            // A stored snapshot is orphaned when its source id is gone or now belongs to another
            // legacy employee.
            if (!rawOwner.TryGetValue(old.SourceId, out int legacyId) || legacyId != old.LegacyEmployeeId)
            {
                // It is kept only when the snapshot's legacy employee is still eligible and maps
                // to the same new employee; otherwise it stays untouched.
                if (!eligible.TryGetValue(old.LegacyEmployeeId, out HrEmployee? expected) || expected.Id != old.EmployeeId) continue;
                // The preserved copy has IsUnjustified false, so it stops counting as a deduction.
                absences.Add(old with { IsUnjustified = false, Review = "O registo já não está disponível na origem; desconto suspenso para revisão." });
                issues.Add(new("Falta injustificada", old.SourceId, "O registo deixou de estar disponível na origem; o snapshot foi preservado com aviso, sem descontar dias não confirmados."));
            }
        }
        // New means no record has the key. Updated means the stored snapshot is readable and
        // differs by record equality. Unchanged snapshots count in neither.
        int newAbsences = absences.Count(item => oldByKey.ContainsKey(AbsenceKey(item.SourceId)) is false);
        int updatedAbsences = absences.Count(item => oldByKey.TryGetValue(AbsenceKey(item.SourceId), out LaborAbsenceRow? old) && ReadAbsenceSnapshot(old) is { } previous && previous != item);
        // The contract count includes only contracts not yet archived.
        return new(contracts, absences, issues, contracts.Count(item => byArchiveId.ContainsKey(item.SourceId) is false), newAbsences, updatedAbsences);
    }

    /// <summary>
    /// Absence state is re-read per key inside the caller's transaction, so these counts can differ
    /// from the plan's if rows changed in between.
    /// </summary>
    private async Task<LaborHistoryApplied> ApplyLaborHistoryAsync(System.Data.Common.DbConnection db, System.Data.Common.DbTransaction tx, OperatorProfile actor, LaborHistoryPlan plan, CancellationToken token)
    {
        int contractsCreated = 0, absencesCreated = 0, absencesUpdated = 0;
        foreach (LaborContractSnapshot item in plan.Contracts)
        {
            // INSERT IGNORE never overwrites an existing archive. When the row is ignored,
            // affected is 0 and no audit is written.
            int affected = await Execute(db, tx, """
INSERT IGNORE INTO zenvitor_hr_legacy_contract_history(source_id,employee_source_id,source_data,reason)
VALUES(@source,@employee,@data,'Histórico laboral mínimo para apuramento de dias de vínculo; sem valores financeiros.')
""", new { source = item.SourceId, employee = item.LegacyEmployeeId, data = JsonSerializer.Serialize(item, Json) }, token);
            if (affected != 0) { contractsCreated++; await Audit(db, tx, actor, "Importar vínculo laboral", item.SourceId, $"Funcionário VB6={item.LegacyEmployeeId}; contrato={item.SourceId}; datas e jornada; sem valores financeiros", token); }
        }
        foreach (LaborAbsenceSnapshot item in plan.Absences)
        {
            string key = AbsenceKey(item.SourceId);
            // SingleOrDefault throws if two kind-12 records share the key.
            IReadOnlyList<LaborAbsenceRow> existing = await Rows<LaborAbsenceRow>(db, tx, "SELECT id Id,employee_id EmployeeId,record_key `Key`,CAST(data AS CHAR) Data\nFROM zenvitor_hr_records WHERE kind=12 AND record_key=@key", new { key }, token);
            LaborAbsenceRow? old = existing.SingleOrDefault();
            string json = JsonSerializer.Serialize(item, Json);
            if (old is null)
            {
                // An absence is a single day, so start and end both take SqlDate of the snapshot
                // date.
                await Execute(db, tx, "INSERT INTO zenvitor_hr_records(kind,employee_id,record_key,start_date,end_date,data)\nVALUES(12,@employee,@key,@date,@date,@data)", new { employee = item.EmployeeId, key, date = SqlDate(item.Date), data = json }, token);
                absencesCreated++;
            }
            else
            {
                // These checks repeat the plan's ownership and readability tests against the row
                // as it is now. Their messages describe the migration being cancelled.
                Require(old.EmployeeId == item.EmployeeId, "A ausência pertence a outra ficha; a migração foi cancelada para preservar o vínculo.");
                LaborAbsenceSnapshot? oldSnapshot = ReadAbsenceSnapshot(old);
                Require(oldSnapshot is not null, "O snapshot da ausência não é legível; reveja-o antes de aplicar alterações.");
                Require(oldSnapshot!.LegacyEmployeeId == item.LegacyEmployeeId && oldSnapshot.SourceId == item.SourceId, "A origem da ausência não pode ser transferida silenciosamente entre funcionários.");
                // An identical snapshot skips both the update and the audit, so repeated runs add
                // no audit entries.
                if (oldSnapshot == item) continue;
                await Execute(db, tx, "UPDATE zenvitor_hr_records SET start_date=@date,end_date=@date,data=@data,version=version+1 WHERE id=@id AND kind=12", new { id = old.Id, date = SqlDate(item.Date), data = json }, token);
                absencesUpdated++;
            }
            // The audit is keyed by the new employee id, with invariant formatting; a missing date
            // appears as "por rever".
            await Audit(db, tx, actor, old is null ? "Importar falta injustificada" : "Rever falta injustificada", item.EmployeeId, $"VB6={item.SourceId}; data={item.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "por rever"}; injustificada={item.IsUnjustified}; quantidade={item.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)} {item.Unit}", token);
        }
        return new(contractsCreated, absencesCreated, absencesUpdated);
    }

    /// <summary>
    /// Delegates to the private overload through ReadAsync, which supplies the connection,
    /// transaction and access value.
    /// </summary>
    public Task<HrEmploymentHistoryResult> GetEmploymentHistoryAsync(long employeeId, DateOnly? asOf = null, CancellationToken token = default)
        => ReadAsync((db, tx, access) => GetEmploymentHistoryAsync(db, tx, employeeId, access, asOf, token), token);

    /// <summary>
    /// A non-empty but unparseable DataInicio yields null rather than falling back to the hiring
    /// date.
    /// </summary>
    private static DateOnly? LaborStart(LegacyRow row) => row.Raw("DataInicio").Length > 0 ? row.Day("DataInicio") : row.Day("DataContratacao");
    /// <summary>
    /// An empty or unparseable change timestamp becomes null; RoundtripKind keeps any offset or
    /// kind given in the text.
    /// </summary>
    private static DateTime? LaborChangedAt(string raw) => DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value) ? value : null;
    /// <summary>
    /// For id 42 the key is "VB6-AUS:42"; invariant culture keeps the digits free of culture
    /// formatting.
    /// </summary>
    private static string AbsenceKey(int id) => $"VB6-AUS:{id.ToString(CultureInfo.InvariantCulture)}";
    private static HrEmploymentAbsence ToEmploymentAbsence(LaborAbsenceSnapshot item) => new(item.SourceId, item.Date, item.Quantity, item.Unit, item.IsUnjustified, "VB6") { HasInvalidDate = item.HasInvalidDate };
    /// <summary>
    /// Any JSON that fails to parse or fails the checks returns null, and callers treat that as
    /// unreadable.
    /// </summary>
    private static LaborAbsenceSnapshot? ReadAbsenceSnapshot(LaborAbsenceRow row)
    {
        try
        {
            LaborAbsenceSnapshot? snapshot = JsonSerializer.Deserialize<LaborAbsenceSnapshot>(row.Data, Json);
            // Only schema version 1 with positive ids and non-null text fields is accepted, and
            // only when the row's employee and key match the snapshot, so a snapshot copied onto
            // another row is rejected.
            return snapshot is not null && snapshot.SourceId > 0 && snapshot.EmployeeId > 0 && snapshot.LegacyEmployeeId > 0
                && snapshot.SchemaVersion is 1 && snapshot.Unit is not null && snapshot.RawDate is not null && snapshot.Review is not null
                && row.EmployeeId == snapshot.EmployeeId && string.Equals(row.Key, AbsenceKey(snapshot.SourceId), StringComparison.OrdinalIgnoreCase) ? snapshot : null;
        }
        catch (JsonException) { return null; }
    }
}
