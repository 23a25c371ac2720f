/*
 * Builds a year's calendar of vacation or monthly-adjustment events, and holds the shared working
 * state for migrating VB6 records. LoadYearCalendarAsync loads employees, processed months and the
 * chosen record kind. It drops cancelled rows and rows whose employee is missing, then marks each
 * event that overlaps a processed month as closed. LegacyMigrationScope keeps the maps and sets
 * that the migration steps share: Visit walks rubric formula dependencies depth-first to build
 * rubricOrder, and ResolveOrStageAsync reuses linked records or stages new ones. Every reference
 * field starts as null! and must be set before any member is used.
 */
using System.Data.Common;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    private static async Task<HrYearCalendar> LoadYearCalendarAsync(int year, HrCalendarKind kind, DbConnection db, DbTransaction tx,
        HrAccess access, CancellationToken token)
    {
        Require(access.Time, "Sem permissão para consultar o calendário de RH.");
        // Both checks throw through Require: the access flag first, then a year outside 1900–2199
        // or an undefined calendar kind.
        Require(year is >= 1900 and <= 2199 && Enum.IsDefined(kind), "Seleccione um ano e um calendário válidos.");
        var yearStart = new DateOnly(year, 1, 1); var yearEnd = new DateOnly(year, 12, 31);
        var people = (await Load<HrEmployee>(db, tx, null, null, null, token)).ToDictionary(row => row.Id);
        // Only periods with status 1 count as processed; their months decide below whether an
        // event is shown as closed.
        var processed = (await Rows<DateTime>(db, tx, "SELECT DISTINCT period_month FROM zenvitor_hr_periods WHERE status=1", null, token))
            .Select(DateOnly.FromDateTime).ToArray();
        HrRecord[] rows = kind == HrCalendarKind.Vacation
            ? (await Load<HrVacation>(db, tx, null, yearStart, yearEnd, token)).Where(item => item.Status != HrVacationStatus.Cancelled).Cast<HrRecord>().ToArray()
            : (await Load<HrAdjustment>(db, tx, null, yearStart, yearEnd, token)).Where(item => !item.Cancelled).Cast<HrRecord>().ToArray();
        // Rubric names are needed only to label adjustments, so vacation calendars skip this load
        // and use an empty map.
        var rubricById = kind == HrCalendarKind.Adjustment
            ? (await Load<HrRubric>(db, tx, null, null, null, token)).ToDictionary(row => row.Id)
            : new Dictionary<long, HrRubric>();
        var events = new List<HrCalendarEvent>();
        foreach (var adjustment in rows)
        {
            // Rows hold either vacations or adjustments, so each field is read by testing the
            // runtime type.
            var employeeId = adjustment is HrVacation vacation ? vacation.EmployeeId : ((HrAdjustment)adjustment).EmployeeId;
            // Records whose employee is not among the loaded employees are left out of the
            // calendar.
            if (!people.TryGetValue(employeeId, out var employee)) continue;
            var start = adjustment is HrVacation occurrence ? occurrence.Start : ((HrAdjustment)adjustment).Date;
            // An adjustment covers one day, so its end equals its start.
            var end = adjustment is HrVacation closing ? closing.End : start;
            // An adjustment whose rubric is not found falls back to the generic label.
            var label = adjustment is HrVacation ? "Férias" : rubricById.GetValueOrDefault(((HrAdjustment)adjustment).RubricId)?.Name ?? "Alteração mensal";
            // Vacations read "Aprovadas" only when approved and "Planeadas" otherwise; adjustments
            // read "Não processado". A closed event overrides any of these.
            var status = adjustment is HrVacation approved ? approved.Status == HrVacationStatus.Approved ? "Aprovadas" : "Planeadas" : "Não processado";
            // An event is closed when some processed month starts no later than the event's end
            // month and ends on or after the event's start.
            var closed = processed.Any(month => month <= PayrollCalculation.MonthOf(end) && PayrollCalculation.MonthEnd(month) >= start);
            events.Add(new(kind, adjustment.Id, adjustment.Version, employee.Id, employee.Code, employee.Name,
                employee.Department.Trim(), start, end, label, closed ? "Processado / fechado" : status, closed, adjustment));
        }
        // Sorting by start, employee name and id gives a stable order. EditTime tells the caller
        // whether the calendar may be edited.
        return new HrYearCalendar(year, kind,
            events.OrderBy(item => item.Start).ThenBy(item => item.EmployeeName).ThenBy(item => item.Id).ToArray(), access.EditTime);
    }

    private sealed class LegacyMigrationScope
    {
        public DateOnly today;
        /// <summary>
        /// Maps (kind, VB6 id) to the local id of a record migrated earlier.
        /// </summary>
        public Dictionary<(string, int), long> links = null!;
        public List<HrLegacyMigrationIssue> issues = null!;
        /// <summary>
        /// Caches one staged result per (kind, VB6 id), so repeat calls return the same record.
        /// </summary>
        public Dictionary<(string, int), MigrationRecord> stages = null!;
        /// <summary>
        /// Provisional id counter, advanced each time a new record is staged.
        /// </summary>
        public long virtualId;
        public Dictionary<long, HrContractType> targetTypes = null!;
        public Dictionary<long, HrRubric> targetRubrics = null!;
        public Dictionary<long, HrContract> targetContracts = null!;
        public IReadOnlyList<HrEmployee> employees = null!;
        public DbConnection db = null!;
        public DbTransaction tx = null!;
        public CancellationToken token;
        public ILookup<string, LegacyRow> codeLookup = null!;
        public ILookup<int, LegacyRow> formulas = null!;
        /// <summary>
        /// blocked, visited and visiting track each rubric's depth-first state: failed, finished,
        /// or on the current path.
        /// </summary>
        public HashSet<int> blocked = null!;
        public HashSet<int> visited = null!;
        public Dictionary<int, LegacyRow> rawRubrics = null!;
        public HashSet<int> visiting = null!;
        /// <summary>
        /// Lists rubric ids with dependencies before the rubrics that use them.
        /// </summary>
        public List<int> rubricOrder = null!;
        public Dictionary<int, HrRubric> importedRubrics = null!;
        public HashSet<int> badTypeIds = null!;
        public HashSet<long> neededTypeIds = null!;
        public HashSet<long> neededRubricIds = null!;
        public Dictionary<long, HrRubric> allRubrics = null!;

        internal bool IsOperational(LegacyRow row) => OperationalPeriod(row, today);

        /// <summary>
        /// A row with no end date, or one ending today or later, counts as current.
        /// </summary>
        internal bool IsCurrent(LegacyRow row) => row.Day("DataFim") is not { } through || through >= today;

        internal int? LegacyRubricId(string code)
        {
            // An empty code means no rubric is referenced, which is not an error.
            if (code.Length == 0) return null;
            var matches = codeLookup[code].ToArray();
            // Exactly one VB6 row must carry the code; none or several throw.
            if (matches.Length != 1)
                throw new HrException(matches.Length == 0 ? "A rubrica VB6 '" + code + "' não está disponível." : "O código de rubrica VB6 '" + code + "' é ambíguo.", null);
            var id = matches[0].Int("ID");
            Require(id > 0, "A rubrica VB6 tem um identificador inválido.");
            return id;
        }

        internal HrRubric? LinkedRubric(int id) =>
            links.TryGetValue(("Rubrica", id), out var localId) && targetRubrics.TryGetValue(localId, out var rubric) && rubric.LegacyId == id
                ? rubric : null;

        internal IReadOnlyList<HrLegacyFormulaStep> FormulaSteps(int id)
        {
            var rubric = LinkedRubric(id);
            if (rubric is null)
                return formulas[id].Select(row => new HrLegacyFormulaStep(row.Int("id"), row.Str("Operacao1"), row.Int("Valor1"),
                    row.Str("Operacao2"), row.Int("Valor2"), row.Day("DataIni"), row.Day("DataFim"))).ToArray();
            // An already linked rubric uses its stored formula, limited to steps still current.
            return rubric.LegacyFormula.Where(row => row.Through is not { } through || through >= today).ToArray();
        }

        internal bool Visit(int id)
        {
            // Failures are cached, so a blocked rubric is reported only once.
            if (blocked.Contains(id)) return false;
            if (visited.Contains(id)) return true;
            // A rubric that is neither in the raw VB6 rows nor linked cannot be resolved.
            if (!rawRubrics.ContainsKey(id) && LinkedRubric(id) is null)
            {
                issues.Add(new HrLegacyMigrationIssue("Rubrica", id, "Dependência de fórmula VB6 indisponível."));
                blocked.Add(id);
                return false;
            }
            // A failed Add means the id is already on the current path, which is a cycle.
            if (!visiting.Add(id))
            {
                issues.Add(new HrLegacyMigrationIssue("Fórmula", id, "Referência circular de rubricas VB6. A configuração não foi copiada."));
                blocked.Add(id);
                return false;
            }
            var valid = true;
            // Dates are checked only on raw rows, because linked rubrics already hold converted
            // steps.
            foreach (var row in LinkedRubric(id) is not null ? Enumerable.Empty<LegacyRow>() : formulas[id])
            {
                if (row.HasInvalidDate("DataIni") || row.HasInvalidDate("DataFim"))
                {
                    issues.Add(new HrLegacyMigrationIssue("Fórmula", row.Int("id"), "Vigência de fórmula inválida."));
                    valid = false;
                }
            }
            foreach (var step in FormulaSteps(id))
                foreach (var dependency in FormulaDependencies(step))
                    if (!Visit(dependency)) valid = false;
            // Leaving the path before returning keeps later visits from other branches from being
            // reported as cycles.
            visiting.Remove(id);
            if (!valid)
            {
                blocked.Add(id);
                return false;
            }
            visited.Add(id);
            // The id is added only after all its dependencies, so rubricOrder is a post-order.
            rubricOrder.Add(id);
            return true;
        }

        internal long? ImportedRubricId(string code)
        {
            var legacyId = LegacyRubricId(code);
            if (legacyId is null) return null;
            // Throws when the rubric was not imported, for example because Visit blocked it.
            Require(importedRubrics.TryGetValue(legacyId.Value, out var rubric), "A rubrica ou uma dependência não pôde ser preparada: " + code + ".");
            return rubric!.Id;
        }

        internal bool IsValidType(int id) => !badTypeIds.Contains(id);

        internal bool IsCurrent(HrLegacyFormulaStep step) => step.Through is not { } through || through >= today;

        /// <summary>
        /// A record already linked in the map is reused as it stands; a link whose record is gone
        /// is reported and nothing is recreated. Otherwise the record is staged under a provisional
        /// id, once per source.
        /// </summary>
        internal Task<T?> ResolveOrStageAsync<T>(string kind, int sourceId, T record, Dictionary<long, T> targets) where T : HrRecord
        {
            // Staged entries win, so a second call for the same source returns the first result.
            if (stages.TryGetValue((kind, sourceId), out var staged)) return Task.FromResult((T?)staged.Record);
            if (links.TryGetValue((kind, sourceId), out var linkedId))
            {
                if (!targets.TryGetValue(linkedId, out var existing))
                {
                    issues.Add(new HrLegacyMigrationIssue(kind, sourceId, "O mapa VB6 aponta para um registo C# indisponível. Não foi criada outra versão."));
                    return Task.FromResult<T?>(null);
                }
                // An existing record is staged as it stands, with a false flag that new stagings
                // leave off.
                stages[(kind, sourceId)] = new(kind, sourceId, existing, false);
                return Task.FromResult<T?>(existing);
            }
            // The record is copied with the next provisional id; with virtualId at 5, this record
            // gets 5 and the counter moves to 6.
            var next = (T)((HrRecord)record with { Id = virtualId++ });
            stages[(kind, sourceId)] = new(kind, sourceId, next);
            return Task.FromResult<T?>(next);
        }
    }
}
