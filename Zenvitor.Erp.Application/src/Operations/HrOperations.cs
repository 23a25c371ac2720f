/*
 * Defines immutable HR payroll records: vacation map rows, employee adjustments, pay rubrics and
 * brackets. A rubric can hold its formula as grid steps, text or legacy steps, and it decides
 * which run kinds it applies to.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrVacationMapRow(HrVacation Vacation, int WorkingDays);

public sealed record HrAdjustment(
    long EmployeeId,
    DateOnly Date,
    long RubricId,
    decimal Quantity,
    decimal Value,
    string Notes,
    bool Cancelled = false)
    : HrRecord;

public sealed record HrRubric(
    string Code,
    string Name,
    HrRubricKind Kind,
    bool AppliesIrt,
    bool AppliesInss,
    decimal IrtExemption,
    string Formula,
    bool Active = true)
    : HrRecord
{
    public int? LegacyId { get; init; }
    public IReadOnlyList<HrLegacyFormulaStep> LegacyFormula { get; init; } = [];
    public IReadOnlyList<HrFormulaStep> FormulaSteps { get; init; } = [];

    /// <summary>
    /// Grid steps take priority over the text formula, which takes priority over legacy steps. With
    /// none of them, the summary falls back to quantity × value.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FormulaSummary =>
        FormulaSteps is { Count: > 0 } ? $"Grelha · {FormulaSteps.Count} operações"
        : Formula.Length > 0 ? Formula
        : LegacyFormula.Count > 0 ? $"VB6 · {LegacyFormula.Count} passos"
        : "Quantidade × valor";
    public IReadOnlyList<HrRunKind> RunKinds { get; init; } = [];
    /// <summary>
    /// This value can be read from a JSON number or a string, and it is always written as a string.
    /// </summary>
    [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString | System.Text.Json.Serialization.JsonNumberHandling.WriteAsString)]
    public decimal? FixedValue { get; init; }
    public bool Required { get; init; }
    public bool ExemptsSalary { get; init; }
    public bool UsesRunKinds { get; init; }
    /// <summary>
    /// If UsesRunKinds is set or any kind is listed, only listed kinds match, so a set flag with an
    /// empty list matches nothing. Otherwise only monthly runs match.
    /// </summary>
    public bool AppliesTo(HrRunKind kind) => UsesRunKinds || RunKinds.Count > 0 ? RunKinds.Contains(kind) : kind == HrRunKind.Monthly;
}

public sealed record HrBracket(
    long Lower,
    long? Upper,
    decimal FixedAmount,
    decimal Percent,
    decimal ExcessOver);
