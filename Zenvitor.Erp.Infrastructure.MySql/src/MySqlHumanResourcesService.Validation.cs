/*
 * Checks an HR record before it is saved, choosing the rules by the record's runtime type inside
 * the caller's connection and transaction. Simple records are checked inline against lengths,
 * ranges and dates. Employees, contracts, attendance, vacations, adjustments and rubrics also read
 * related rows through the same transaction. Contract checks load every related row first and then
 * hand them to ValidateContractSnapshot, which does no database access. The old argument carries
 * the saved state when editing and is null when creating; some fields use it to stay fixed once
 * saved.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{
    /// <summary>
    /// Dispatches on the record type. A type with no case here passes with no checks. Each Require
    /// pairs a condition with the message for that record. old is cast with as, so an old value of
    /// another type arrives as null and is treated like a new record.
    /// </summary>
    private static async Task Validate(
        DbConnection db,
        DbTransaction tx,
        HrRecord record,
        HrRecord? old,
        CancellationToken token)
    {
        switch (record)
        {
            case HrEmployee employee:
                // Because && binds tighter than ||, the birth date is either absent, or both valid
                // and not after PayrollCalculation.Today.
                Require(
                    ValidText(employee.Code, 30) && ValidText(employee.Name, 160)
                    && employee.TaxId.Length <= 30 && employee.Department.Length <= 100
                    && employee.IdentityNumber.Length <= 30
                    && employee.SocialSecurityNumber.Length <= 30
                    && employee.Phone.Length <= 80 && employee.Email.Length <= 160
                    && employee.Address.Length <= 255
                    && (!employee.BirthDate.HasValue
                        || ValidDate(employee.BirthDate.Value)
                        && employee.BirthDate.Value <= PayrollCalculation.Today),
                    "Confira o código, nome e dados pessoais do funcionário.");
                // The cheap field checks above run before ValidateEmployee makes its database
                // lookups.
                await ValidateEmployee(db, tx, employee, old as HrEmployee, token);
                break;
            case HrContractType type:
                // Each period is inclusive from 0 to 730 days, so 730 passes and 731 fails.
                Require(
                    ValidText(type.Code, 30) && ValidText(type.Name, 120)
                    && type.ExpiryAlertDays is >= 0 and <= 730
                    && type.NoticeDays is >= 0 and <= 730
                    && type.TrialDays is >= 0 and <= 730,
                    "Confira a identificação e os prazos do tipo de contrato.");
                break;
            case HrContract contract:
                await ValidateContract(db, tx, contract, old as HrContract, token);
                break;
            case HrDependent dependent:
                // The dependent's birth date is required: its year must be 1900 or later and it
                // must not be after today. It is checked by year rather than by ValidDate.
                Require(
                    ValidText(dependent.Name, 120)
                    && ValidText(dependent.Relationship, 50)
                    && dependent.BirthDate.Year >= 1900
                    && dependent.BirthDate <= PayrollCalculation.Today,
                    "Confira os dados do dependente.");
                break;
            case HrAttendance attendance:
                await ValidatePoint(db, tx, attendance, token);
                break;
            case HrVacation vacation:
                await ValidateVacation(vacation, db, tx, token);
                break;
            case HrAdjustment adjustment:
                Require(
                    ValidDate(adjustment.Date) && adjustment.Quantity > 0
                    && ValueAllowed(adjustment.Quantity) && ValueAllowed(adjustment.Value)
                    && adjustment.Notes.Length <= 255,
                    "Confira os valores da alteração mensal.");
                // A cancelled adjustment skips the rubric and contract lookups below, so it can
                // still be saved after its rubric is deactivated.
                if (adjustment.Cancelled) break;
                Require((await Get<HrRubric>(db, tx, adjustment.RubricId, token)).Active,
                    "Seleccione uma rubrica activa.");
                // The adjustment date is passed as both bounds. At least one of the employee's
                // contracts must be returned for that single day.
                Require((await Load<HrContract>(
                        db, tx, adjustment.EmployeeId, adjustment.Date, adjustment.Date, token)).Count > 0,
                    "A data da alteração mensal está fora do contrato.");
                break;
            case HrHoliday holiday:
                Require(
                    ValidDate(holiday.Date) && ValidText(holiday.Name, 120),
                    "Indique a data e a designação do feriado.");
                break;
            case HrRubric rubric:
                // The code is refused when, after trimming and ignoring case, it equals
                // VENCIMENTO. A kind other than Earning or Deduction may not apply IRT or INSS and
                // must have no exemption. Any kind needs AppliesIrt before a nonzero exemption is
                // allowed. For example, an Earning with AppliesIrt false and IrtExemption 100
                // fails the last clause.
                Require(
                    ValidText(rubric.Code, 30)
                        && !rubric.Code.Trim().Equals(
                            "VENCIMENTO",
                            StringComparison.OrdinalIgnoreCase)
                    && ValidText(rubric.Name, 120)
                    && Enum.IsDefined(rubric.Kind) && ValueAllowed(rubric.IrtExemption)
                    && (rubric.Kind is HrRubricKind.Earning or HrRubricKind.Deduction
                        || (!rubric.AppliesIrt && !rubric.AppliesInss
                            && rubric.IrtExemption == 0))
                    && (rubric.AppliesIrt || rubric.IrtExemption == 0),
                    "Confira o código, a incidência e a isenção da rubrica.");
                // Both formula texts are checked on their own before the composition check, which
                // needs the whole rubric catalog.
                PayrollFormula.Validate(rubric.Formula);
                HrLegacyFormula.Validate(rubric.LegacyFormula);
                await ValidateRubricComposition(
                    db, tx, rubric, token);
                break;
            case HrFiscalPolicy policy:
                policy.Validate();
                // When editing, the new and stored policies must produce the same FiscalPolicyKey.
                // A different key needs a new table, as the message says.
                Require(old is not HrFiscalPolicy prior
                    || FiscalPolicyKey(policy) == FiscalPolicyKey(prior),
                    "O país, o grupo e a vigência identificam a tabela. Adicione uma tabela para outra vigência.");
                break;
            case HrIrpsDraft draft:
                // PlannedFrom must be the first day of a month, and at most 100 monthly brackets
                // are accepted before their contents are checked.
                Require(
                    ValidDate(draft.PlannedFrom)
                    && draft.PlannedFrom.Day == 1
                    && ValidText(draft.Reference, 255)
                    && draft.Notes.Length <= 2000
                    && draft.MonthlyBrackets.Count is <= 100,
                    "Confira a data prevista, a fonte e os escalões do rascunho de IRPS.");
                PayrollCalculation.ValidateBrackets(draft.MonthlyBrackets);
                break;
        }
    }

    /// <summary>
    /// Builds the full rubric catalog keyed by Id and puts the unsaved candidate in place of its
    /// stored row, so composition is checked against the edited values.
    /// </summary>
    private static async Task ValidateRubricComposition(
        DbConnection db,
        DbTransaction tx,
        HrRubric candidate,
        CancellationToken token)
    {
        Require(candidate.FormulaSteps is not null,
            "A lista de parcelas da rubrica está indisponível.");
        var catalog = (await Load<HrRubric>(
                db, tx, token: token))
            .ToDictionary(item => item.Id);
        // The indexer overwrites rather than adds. An existing rubric's stored version is
        // replaced, and a new rubric is inserted under its nonpositive Id.
        catalog[candidate.Id] = candidate;
        PayrollFormulaComposition.ValidateConfiguration(candidate, catalog);
        // A rubric that has not been saved yet cannot be referenced by others, so only the
        // candidate itself needs checking.
        if (candidate.Id <= 0)
        {
            return;
        }
        // Every rubric with another formula that reaches the candidate, starting from an empty
        // collection, is revalidated. A change to the candidate could break those formulas even
        // though they were not edited.
        foreach (var rubric in catalog.Values
            .Where(item => HasOtherFormula(candidate, item)))
        {
            if (ReferencesRubric(
                    catalog, rubric, candidate.Id, [])) {
                PayrollFormulaComposition.ValidateConfiguration(
                    rubric, catalog);
            }
        }
    }

    /// <summary>
    /// Keeps the legacy links fixed after the first save, checks that deactivation and any seller
    /// link fit, and makes each legacy or seller link unique across employees.
    /// </summary>
    private static async Task ValidateEmployee(
        DbConnection db,
        DbTransaction tx,
        HrEmployee employee,
        HrEmployee? old,
        CancellationToken token)
    {
        Require(old is null
            || old.LegacyId == employee.LegacyId,
            "A referência VB6 da ficha existente é fixa.");
        Require(old is null
            || old.LegacySourceEntityId == employee.LegacySourceEntityId,
            "A referência de origem à entidade VB6 da ficha existente é fixa.");
        // Only a saved record being deactivated is checked. Any contract returned from today
        // onward blocks it.
        if (!employee.Active && employee.Id > 0)
        {
            Require((await Load<HrContract>(
                    db, tx, employee.Id, PayrollCalculation.Today, token: token))
                    .Count == 0,
                "Termine os contratos em vigor ou futuros antes de desactivar a ficha.");
        }
        // The seller is checked only when new or changed. An unchanged link to a seller later
        // annulled does not block other edits.
        if (employee.SellerId is { } sellerId
            && (old is null || old.SellerId != sellerId))
        {
            // Exactly one row in clientes must have a positive ID, not be annulled, and be flagged
            // as an employee or a third party.
            Require(await Scalar<int>(db, tx,
                    @"SELECT COUNT(*) FROM clientes WHERE ID=@seller AND ID>0
                        AND COALESCE(ClienteAnulado,0)=0
                        AND (COALESCE(TIPO_FUNCIONARIO,0)<>0
                            OR COALESCE(TIPO_TERCEIRO,0)<>0)",
                    new { seller = sellerId }, token) == 1,
                "Seleccione uma ficha de vendedor activa.");
        }
        // Unlike the seller, the legacy reference is checked on every save and must match exactly
        // one rhfuncionarios row.
        if (employee.LegacyId is { } legacyId)
        {
            Require(await Scalar<int>(db, tx,
                    "SELECT COUNT(*) FROM rhfuncionarios WHERE id=@legacy",
                    new { legacy = legacyId }, token) == 1,
                "O funcionário VB6 está indisponível.");
        }
        // All employees are loaded and compared in memory. Id != employee.Id excludes the record
        // itself, so resaving it is not a conflict.
        Require(!(await Load<HrEmployee>(db, tx, token: token)).Any(item =>
            item.Id != employee.Id
            && ((employee.LegacyId is { } externalId && item.LegacyId == externalId)
                || (employee.SellerId is { } linkedSeller
                    && item.SellerId == linkedSeller))),
            "A ficha de vendedor ou de funcionário VB6 já está vinculada a outro funcionário.");
    }

    /// <summary>
    /// Gathers the contract's type, employee, the employee's other contracts, its rubrics and any
    /// predecessor, then runs the snapshot rules.
    /// </summary>
    private static async Task ValidateContract(
        DbConnection db,
        DbTransaction tx,
        HrContract contract,
        HrContract? old,
        CancellationToken token)
    {
        var type = await Get<HrContractType>(db, tx, contract.TypeId, token);
        var employee = await Get<HrEmployee>(db, tx, contract.EmployeeId, token);
        var related = await Load<HrContract>(
            db, tx, contract.EmployeeId, token: token);
        var rubrics = new Dictionary<long, HrRubric>();
        // Distinct stops Dictionary.Add from throwing when the same rubric appears in several
        // places on one contract.
        foreach (var id in ContractRubricIds(contract).Distinct())
        {
            rubrics.Add(id, await Get<HrRubric>(db, tx, id, token));
        }
        // The predecessor is read only when the contract claims to renew one.
        var predecessor = contract.PreviousContractId is { } previousId
            ? await Get<HrContract>(db, tx, previousId, token)
            : null;
        ValidateContractSnapshot(
            contract, old, type, employee, related, rubrics, predecessor);
    }

    /// <summary>
    /// Every rubric a contract names: its fixed items, benefits and recurring items.
    /// </summary>
    private static IEnumerable<long> ContractRubricIds(HrContract contract)
        => new[] { contract.FamilyRubricId, contract.CommissionRubricId, contract.OvertimeRubricId }.OfType<long>()
            .Concat(contract.Benefits.Select(item => item.RubricId)).Concat(contract.Recurring.Select(item => item.RubricId));

    /// <summary>
    /// Applies all contract rules to data already loaded. prior defaults to null, which fails the
    /// renewal rule whenever PreviousContractId is set.
    /// </summary>
    private static void ValidateContractSnapshot(
        HrContract contract,
        HrContract? old,
        HrContractType type,
        HrEmployee employee,
        IReadOnlyList<HrContract> related,
        IReadOnlyDictionary<long, HrRubric> rubrics,
        HrContract? prior = null)
    {
        // For an inactive employee, a contract with no EffectiveEnd fails, because comparing a
        // null date with < gives false.
        Require(employee.Active || contract.EffectiveEnd < PayrollCalculation.Today,
            "A ficha está inactiva. Confira as datas do contrato.");
        // End may not precede Start. A fixed-term type needs an End unless the contract is
        // migrated with a review note. Termination must fall within the contract and have a
        // reason. Notice may not follow the effective end. PreviousContractId may be set only on
        // creation and must then be positive.
        Require(ValidDate(contract.Start)
            && (contract.End is null
                || (ValidDate(contract.End.Value) && contract.End >= contract.Start))
            && (!type.FixedTerm || contract.End is { }
                || (contract.LegacyId is > 0 && contract.MigrationReview.Length>0))
            && (contract.TerminationDate is null
                || (ValidDate(contract.TerminationDate.Value)
                    && contract.TerminationDate >= contract.Start
                    && (contract.End is null
                        || contract.TerminationDate <= contract.End)
                    && ValidText(contract.TerminationReason, 255)))
            && (contract.NoticeDate is null
                || (ValidDate(contract.NoticeDate.Value)
                    && (contract.EffectiveEnd is null
                        || contract.NoticeDate <= contract.EffectiveEnd)))
            && (old is null
                ? contract.PreviousContractId is null or > 0
                : contract.PreviousContractId == old.PreviousContractId),
            "Confira a vigência, a cessação e o aviso do contrato.");
        // A renewal must belong to the same employee and start the day after the predecessor's
        // effective end. For example, a predecessor ending on the 31st requires a start on the 1st
        // of the next month.
        Require(contract.PreviousContractId is not { } supersededId
                || (prior is not null && prior.EmployeeId == contract.EmployeeId
                    && prior.EffectiveEnd is { } priorEnd
                    && contract.Start == priorEnd.AddDays(1)),
            "O contrato deve seguir as datas da renovação.");
        // Currency must be three uppercase ASCII letters. INSS or IRT withholding requires AOA and
        // fiscal group A, unless the contract is migrated. Daily hours are 0–24 each and must sum
        // above zero. A fixed hourly method needs a positive rate, and a family allowance needs a
        // family rubric.
        Require(ValidText(contract.Role, 100) && contract.Category.Length <= 100
            && contract.Workplace.Length <= 120
            && contract.Currency.Length == 3
            && contract.Currency.All(char.IsAsciiLetterUpper)
            && (!(contract.WithholdInss || contract.WithholdIrt)
                || (contract.Currency == "AOA"
                    && (contract.FiscalGroup == "A"
                        || contract.LegacyId is > 0)))
            && ValueAllowed(contract.MonthlySalary) && ValueAllowed(contract.FixedHourlyRate) && Enum.IsDefined(contract.HourlyMethod)
            && (contract.HourlyMethod!=HrHourlyMethod.Fixed
                || contract.FixedHourlyRate > 0)
            && contract.WeekdayHours is >= 0 and <= 24
            && contract.SaturdayHours is >= 0 and <= 24
            && contract.SundayHours is >= 0 and <= 24
            && (contract.WeekdayHours + contract.SaturdayHours
                + contract.SundayHours) > 0
            && contract.OvertimeFactor is >= 1 and <= 10
            && ValueAllowed(contract.FamilyAllowance)
            && contract.DependentAgeLimit is >= 0 and <= 100
            && (contract.FamilyAllowance == 0 || contract.FamilyRubricId > 0)
            && contract.VacationDays is >= 0 and <= 366
            && contract.PaymentMethod.Length <= 60 && contract.BankAccount.Length <= 120
            && contract.Benefits.All(item =>
                item.Kind is HrRunKind.Supplements or HrRunKind.VacationPay
                    or HrRunKind.Thirteenth or HrRunKind.Fourteenth or HrRunKind.Termination
                && item.RubricId > 0
                && item.BasePercent is >= 0 and <= 1000
                && item.NetPercent is >= 0 and <= 1000
                && ValueAllowed(item.FixedValue))
            && contract.Recurring.Count <= 100
            && contract.Recurring.All(item =>
                item.Month is >= 0 and <= 12 && item.Quantity > 0
                && ValueAllowed(item.Quantity) && ValueAllowed(item.Value)),
            "Confira a remuneração, o horário e as rubricas do contrato.");
        // Intervals are inclusive, and a missing end on either side counts as open. An existing
        // contract ending on the 10th conflicts with a new one starting on the 10th but not on the
        // 11th.
        Require(!related.Any(item =>
                item.Id != contract.Id && item.Start <= (contract.EffectiveEnd
                    ?? DateOnly.MaxValue)
                && (item.EffectiveEnd is null || item.EffectiveEnd >= contract.Start)),
            "O funcionário já tem um contrato neste intervalo.");
        // Any existing renewal of this contract must start the day after its effective end. If
        // this contract has no end, the comparison with null is always unequal, so an existing
        // renewal rejects it.
        Require(!related.Any(item => item.PreviousContractId == contract.Id
                && item.Start != (contract.EffectiveEnd is { } end
                    ? end.AddDays(1)
                    : (DateOnly?)null)),
            "O fim do contrato deve respeitar a data da renovação existente.");
        // The fixed items and benefits are selected, but recurring items are not, so only selected
        // rubrics must be earnings.
        var selected = new long?[] { contract.FamilyRubricId,
            contract.CommissionRubricId, contract.OvertimeRubricId }
            .Concat(contract.Benefits.Select(item => (long?)item.RubricId))
            .ToArray();
        foreach (var id in selected.OfType<long>().Concat(
            contract.Recurring
                .Select(item => item.RubricId))
                .Distinct())
        {
            // Every referenced rubric must be present and active. Recurring-only rubrics may be of
            // any kind.
            Require(rubrics.TryGetValue(id, out var rubric)
                && rubric.Active
                && (!selected.Contains(id)
                    || rubric.Kind==HrRubricKind.Earning),
                "Seleccione rubricas activas e use rubricas de abono para horas extra, comissões e agregado.");
        }
    }
}
