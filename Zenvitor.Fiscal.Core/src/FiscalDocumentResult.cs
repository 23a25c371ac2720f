/*
 * Holds the document totals, per-line results and trace that the calculator returns.
 */
namespace Zenvitor.Fiscal.Core;

public sealed record FiscalDocumentResult(
    string EngineVersion,
    FiscalContext Context,
    IReadOnlyList<FiscalLineResult> Lines,
    decimal Gross,
    decimal Discount,
    decimal Net,
    decimal Tax,
    decimal Withholding,
    decimal Charges,
    decimal Total,
    IReadOnlyList<FiscalTrace> Trace);

/// <summary>
/// Thrown for any invalid input, exposing a short machine-readable code.
/// </summary>
public sealed class FiscalCalculationException(string code, string message) : ArgumentException(message)
{
    public string Code { get; } = code;
}
