/*
 * Static helpers and one import routine for the HR service share a caller-supplied connection and
 * transaction. The helpers cover several checks: a reconciliation status for each payroll line, a
 * search for circular references between pay-item formulas, tests for vacation overlap and
 * contract coverage, and a permission gate in front of record loading. The import routine brings
 * in one VB6 employee. It either links an existing HR record to that employee or creates a new
 * record, then writes the legacy map and an audit entry.
 */
using System.Data.Common;
using System.Globalization;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    /// <summary>
    /// The status is picked by the first case that applies: no old sheet, then a missing original
    /// value, then a missing current value, then a comparison that allows a 0.01 tolerance. For
    /// example, 100.00 against 100.01 gives "Conforme", and 100.00 against 100.02 gives
    /// "Diferença".
    /// </summary>
    private static void Add(List<HrReconciliationLine> lines, string code, string name, object? old, string metric, decimal? original, decimal? current)
    => lines.Add(new(code, name, metric, original, current, old is null ? "Sem folha VB6" : (original is null ? "Valor VB6 indisponível" : (current is null ? "Sem cálculo C#" : (Math.Abs(original.Value - current.Value) <= .01m ? "Conforme" : "Diferença")))));

    /// <summary>
    /// A FormulaSteps value of null fails the pattern, so rubrics without formulas never count.
    /// </summary>
    private static bool HasOtherFormula(HrRubric candidate, HrRubric item) => item.Id != candidate.Id && item.FormulaSteps is { Count: > 0 };

    /// <summary>
    /// Walks the formula references breadth-first, starting at current, and returns true as soon as
    /// any step names target. Example: if A uses B, B uses C and target is C, the walk dequeues A,
    /// enqueues B, then finds C inside B. Rubric ids that are missing from catalog are still
    /// compared with target but are not followed any further.
    /// </summary>
    private static bool ReferencesRubric(Dictionary<long, HrRubric> catalog, HrRubric current, long target, HashSet<long> visited)
    {
        var pending = new Queue<HrRubric>();
        pending.Enqueue(current);
        while (pending.TryDequeue(out var rubric))
        {
            // Because visited belongs to the caller, a rubric reached here or in an earlier call
            // with the same set is skipped. This also ends loops that never reach target.
            if (!visited.Add(rubric.Id) || rubric.FormulaSteps is null) continue;
            foreach (var step in rubric.FormulaSteps)
            {
                // Only operands of kind Rubric with a RubricId are followed. Null steps and other
                // operands are ignored.
                if (step?.Operand is not { Kind: HrFormulaOperandKind.Rubric, RubricId: { } rubricId }) continue;
                if (rubricId == target) return true;
                if (catalog.TryGetValue(rubricId, out var next)) pending.Enqueue(next);
            }
        }
        return false;
    }

    /// <summary>
    /// Both bounds are inclusive, so a vacation that ends on the day this one starts still overlaps
    /// it. Cancelled entries and the vacation itself are ignored.
    /// </summary>
    private static bool OverlapsActiveVacation(HrVacation vacation, HrVacation item)
        => item.Id != vacation.Id && item.Status != HrVacationStatus.Cancelled && item.Start <= vacation.End && item.End >= vacation.Start;

    /// <summary>
    /// With an empty contract list this is always false.
    /// </summary>
    private static bool CoveredByContract(IReadOnlyList<HrContract> contracts, DateOnly day) => contracts.Any(contract => PayrollCalculation.Covers(contract, day));

    private static bool IsOtherMarkedVacation(HrVacation vacation, HrVacation item) => item.Id != vacation.Id && item.Status == HrVacationStatus.Planned;

    /// <summary>
    /// A null EffectiveEnd means the contract has no end. Both bounds are inclusive.
    /// </summary>
    private static bool ContractActiveBetween(HrContract item, DateOnly first, DateOnly last)
        => item.Start <= last && (item.EffectiveEnd is null || item.EffectiveEnd.Value >= first);

    private static async Task<IReadOnlyList<T>> LoadWithAccessAsync<T>(DbConnection db, DbTransaction tx, HrAccess access, long? employeeId, DateOnly? from, DateOnly? through, CancellationToken token) where T : HrRecord
    {
        var kind = Kind(typeof(T));
        // Users with time, payroll or payments access get the whole employee list. The employee
        // and date filters are ignored in that case.
        if (kind == HrRecordKind.Employee && !access.Employees)
        {
            Require(access.Time || access.Payroll || access.Payments, "Sem acesso à lista de funcionários.");
            return (await Load<HrEmployee>(db, tx, null, null, null, token)).Select(item => (T)(HrRecord)item).ToArray();
        }
        // Other record kinds fall back to CanRead.
        var allowed = kind switch
        {
            HrRecordKind.Holiday => access.Settings || access.Time || access.Employees,
            HrRecordKind.Contract => access.Employees,
            _ => CanRead(kind, access)
        };
        Require(allowed, "Sem permissão para consultar estes dados de RH.");
        return await Load<T>(db, tx, employeeId, from, through, token);
    }

    private async Task<HrLegacyEmployeeImportItem> ImportVb6EmployeeAsync(DbConnection db, DbTransaction tx, OperatorProfile actor, HrAccess access, int id, HrLegacySellerPolicy sellerPolicy, CancellationToken token)
    {
        Require(access.EditEmployees, "O perfil actual não permite importar funcionários VB6.");
        var source = await EmployeeImportSourceAsync(db, tx, id, token);
        Require(source is not null, "A ficha de funcionário VB6 deixou de estar disponível.");
        var rows = await Load<HrEmployee>(db, tx, null, null, null, token);
        // Matches on LegacyId across every employee record.
        var matches = rows.Where(item => item.LegacyId == id).ToArray();
        Require(matches.Length <= 1, "A referência VB6 está associada a várias fichas de RH. Resolva a ambiguidade antes de importar.");
        var mapped = await Scalar<long?>(db, tx, "SELECT record_id FROM zenvitor_hr_legacy_map WHERE source_kind=@kind AND source_id=@id", new { kind = "Funcionário", id }, token);
        if (matches.Length == 1)
        {
            var existing = matches[0];
            // The existing record and the legacy map must agree. If no map row exists yet, one is
            // created and audited.
            Require(mapped is null || mapped.Value == existing.Id, "O mapa VB6 e a ficha de RH não identificam o mesmo funcionário.");
            if (mapped is null) { await MapImportedEmployee(db, tx, id, existing.Id, token); await Audit(db, tx, actor, "Vincular funcionário VB6", existing.Id, $"VB6={id}; ficha já existente", token); }
            await RequireImportAccess(db, tx, actor, false, token);
            // The existing record is left unchanged and is returned as already imported.
            return new(id, existing.Code, existing.Name, HrLegacyEmployeeImportStatus.AlreadyImported, existing.Id, existing.SellerId, "O funcionário já estava importado. A ficha existente foi preservada.");
        }
        // A map row without a matching record blocks the import.
        Require(mapped is null, "Existe um mapa VB6 sem uma ficha de funcionário compatível. Repare o vínculo antes de importar.");
        var code = source!.Code.Trim(); var messages = new List<string>();
        // A blank source code becomes "VB6-" followed by the id, so id 42 gives "VB6-42".
        if (code.Length == 0) { code = $"VB6-{id.ToString(CultureInfo.InvariantCulture)}"; messages.Add($"O número VB6 estava vazio; foi usado o código {code}."); }
        // Codes are compared trimmed and ignoring case against every existing record.
        Require(!rows.Any(item => item.Code.Trim().Equals(code, StringComparison.OrdinalIgnoreCase)), "O código do funcionário já está utilizado por outra ficha de RH. Não foi criada uma cópia.");
        var seller = await ResolveImportSeller(db, tx, source, rows, sellerPolicy, actor, token);
        if (seller.Message.Length > 0) messages.Add(seller.Message);
        DateOnly? birthDate = ImportBirthDate(source.BirthDateText, messages);
        // The resolved seller id is stored as both LegacyEntityId and SellerId.
        var employee = new HrEmployee(code, source.Name.Trim()) { LegacyId = id, LegacySourceEntityId = source.LegacyEntityId, LegacyEntityId = seller.Id, SellerId = seller.Id, TaxId = source.TaxId, IdentityNumber = source.IdentityNumber, BirthDate = birthDate, SocialSecurityNumber = source.SocialSecurityNumber, Address = source.Address };
        var newId = await Save(db, tx, actor, access, employee, token);
        // Mapping and auditing use the id returned by Save, so they must come after it.
        await MapImportedEmployee(db, tx, id, newId, token);
        await Audit(db, tx, actor, "Importar funcionário VB6", newId, $"VB6={id}; entidade origem={employee.LegacySourceEntityId?.ToString(CultureInfo.InvariantCulture) ?? "—"}; vendedor={seller.Id?.ToString(CultureInfo.InvariantCulture) ?? "—"}; criado={seller.Created}; política={sellerPolicy}", token);
        await RequireImportAccess(db, tx, actor, seller.Created, token);
        // Notes collected along the way are added after the base message, separated by spaces.
        string message = "Funcionário importado." + (messages.Count == 0 ? "" : " " + string.Join(" ", messages));
        return new(id, employee.Code, employee.Name, HrLegacyEmployeeImportStatus.Imported, newId, seller.Id, message) { SellerCreated = seller.Created };
    }
}
