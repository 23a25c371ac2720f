/*
 * Defines the serializable records that carry the outcome of an HR formula evaluation and the
 * payroll trace that wraps it for one rubric. Decimal amounts are written to JSON as strings, and
 * can be read back from either strings or numbers. Evaluation success and total success are not
 * stored; they are computed from the error texts and the nullable values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Application.Operations;

public sealed record HrFormulaEvaluationResult(
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    decimal? InitialValue,
    IReadOnlyList<HrFormulaStepResult> Steps)
{
    public string PolicyVersion { get; init; } = "zenvitor.payroll.composition.v1";
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    public decimal? Result { get; init; }
    public string Error { get; init; } = "";
    /// <summary>
    /// A null Result with an empty Error still counts as a failure, because both conditions must
    /// hold.
    /// </summary>
    public bool Succeeded => Error.Length == 0 && Result is not null;
    public IReadOnlyList<HrFormulaReferenceResult> References { get; init; } = [];

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    public decimal? Quantity { get; init; }
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    public decimal? Factor { get; init; }
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    public decimal? Total { get; init; }
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    public decimal? RoundedTotal { get; init; }
    public string TotalError { get; init; } = "";
    /// <summary>
    /// Builds on Succeeded, so a set Total with empty TotalError still yields false whenever Error
    /// is non-empty.
    /// </summary>
    public bool TotalSucceeded => Succeeded && Total is not null && TotalError.Length == 0;
}

public sealed record HrFormulaPayrollTrace(
    long RubricId,
    string RubricCode,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    decimal Quantity,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    decimal Factor,
    HrFormulaEvaluationResult Evaluation,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    decimal UnroundedAmount,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    decimal PostedAmount)
{
    /// <summary>
    /// Unless initialized, RubricVersion stays 0 and RootSteps is an empty list.
    /// </summary>
    public int RubricVersion { get; init; }
    public IReadOnlyList<HrFormulaStep> RootSteps { get; init; } = [];
}
