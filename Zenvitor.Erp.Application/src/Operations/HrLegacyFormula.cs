
/*
 * Evaluates imported payroll formulas as an ordered fold over steps, starting from an initial
 * value. Normalize trims and uppercases operators for every other member. Validate checks
 * operators and date ranges up front. Calculate filters steps by date, resolves operand ids
 * through the caller's callback, and routes each step through Apply or, when a second operator is
 * present, ApplyPair.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>Preserves VB6's uppercase, left-to-right formula arithmetic.</summary>
public static class HrLegacyFormula
{
    /// <summary>Normalizes imported operators while preserving VB6's empty and unknown operator semantics.</summary>
    public static string Normalize(string operation) => operation.Trim().ToUpperInvariant();

    /// <summary>Rejects operators whose VB6 meaning is unknown and inverted history bounds.</summary>
    public static void Validate(IEnumerable<HrLegacyFormulaStep> steps)
    {
        foreach (HrLegacyFormulaStep step in steps)
        {
            if (Supported(step.FirstOperation) && Supported(step.SecondOperation)
                && (step.From is not { } from || step.Through is not { } through || from <= through)) continue;
            throw new HrException($"Operação ou vigência VB6 inválida na fórmula {step.Id}.");
        }
    }
    /// <summary>Matches FormulaOp: known empty operators form a value or identity step.</summary>
    public static bool Supported(string op) => Normalize(op) is "+%" or "-%" or "X%" or "ISE" or "%" or "+" or "-" or "/" or "P" or "X" or "";

    public static decimal Calculate(decimal initial, HrRubricKind kind, IEnumerable<HrLegacyFormulaStep> steps, DateOnly date, Func<int, decimal> operand, decimal days, decimal worked)
    {
        decimal result = initial;
        // Applies every date-matching, non-ISE step in ID order.
        foreach (HrLegacyFormulaStep step in steps.OrderBy(step => step.Id).Where(step => !(step.From is { } from && from > date || step.Through is { } through && through < date)))
        {
            string first = Normalize(step.FirstOperation), second = Normalize(step.SecondOperation);
            // An ISE on either operator skips the whole step.
            if (first == "ISE" || second == "ISE") continue;
            if (first.Length == 0) // Empty unary operator starts from zero and applies the row's result sign.
            {
                if (step.FirstOperand == 0 && second.Length == 0) continue; // VB6 leaves a zero unary value unchanged.
                // Operand id zero resolves to zero without calling the callback.
                decimal leftOnly = step.FirstOperand == 0 ? decimal.Zero : operand(step.FirstOperand);
                int unarySign = kind == HrRubricKind.Deduction ? -1 : 1;
                decimal unaryOperand = unarySign * leftOnly;
                // The unary step replaces the running result instead of combining with it; e.g. an
                // earning with operand 50, second operator X with operand 2, and a negative
                // initial value yields -100.
                result = second.Length == 0 ? unaryOperand : unarySign * (initial < decimal.Zero ? -1 : 1) * Apply(unaryOperand, second, operand(step.SecondOperand), days, worked); continue;
            }
            decimal right = operand(step.FirstOperand);
            // With a second operator the right side is reduced first, e.g. first X, second %,
            // operands 200 and 10, result 1000: Apply gives 20, then ApplyPair multiplies to
            // 20000.
            result = second.Length == 0 ? Apply(result, first, right, days, worked) : ApplyPair(result, first, Apply(right, second, operand(step.SecondOperand), days, worked), days, worked);
        }
        return result;
    }

    /// <summary>
    /// Division by zero gives zero, +% and -% here use only the left value, X% and P give zero, and
    /// an unknown operator throws.
    /// </summary>
    private static decimal Apply(decimal left, string op, decimal right, decimal days, decimal worked) => op switch
    {
        "+" => left + right, "-" => left - right, "X" => left * right, "/" => right == decimal.Zero ? decimal.Zero : left / right,
        "%" => left * right / 100m, "+%" => left / 100m, "-%" => -left / 100m, "X%" or "P" => decimal.Zero, "" => left,
        _ => throw new HrException("Operador VB6 desconhecido: " + op + "."),
    };
    /// <summary>
    /// Joins the running result with the reduced right side; P prorates the result by worked over
    /// days, e.g. 3000 / 30 * 20 = 2000.
    /// </summary>
    private static decimal ApplyPair(decimal left, string op, decimal right, decimal days, decimal worked) => op switch
    {
        "/" when right == decimal.Zero => right, "%" => right / 100m, "+%" => left + right / 100m, "-%" => left - right / 100m,
        "X%" => left * right / 100m, "P" when days != decimal.Zero => left / days * worked, "P" => decimal.Zero,
        _ => Apply(left, op, right, days, worked),
    };
}
