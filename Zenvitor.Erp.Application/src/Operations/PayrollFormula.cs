/*
 * Evaluates payroll rubric formulas with a small recursive-descent parser that handles numbers,
 * named variables, unary signs, parentheses, + - * / and a postfix percent. Parse and arithmetic
 * failures are turned into HrException messages. Validate runs the same parser in syntax-only mode
 * with every listed variable set to 1, so it checks structure and names without real arithmetic.
 * The records after the parser describe a step-based formula form and the per-step and
 * per-reference results, with their nullable decimals written to JSON as strings.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Avalia a substituição da fórmula das rubricas com variáveis seguras.
/// Parênteses, operadores básicos e divisão protegida são as únicas operações expressivas permitidas.
/// </summary>
public static class PayrollFormula
{
    /// <summary>
    /// Validate accepts only these names. Evaluate accepts whatever keys the caller's dictionary
    /// holds, and looks each name up in upper case.
    /// </summary>
    public static IReadOnlyList<string> Variables { get; } = [
        "QUANTIDADE", "VALOR", "SALARIO_BASE", "SALARIO_DIA", "SALARIO_HORA",
        "DIAS_PREVISTOS", "DIAS_TRABALHADOS", "DIAS_FERIAS", "HORAS_PREVISTAS",
        "HORAS_TRABALHADAS", "HORAS_EXTRA", "HORAS_FALTA", "DEPENDENTES", "COMISSAO",
        "PROPORCAO", "PROPORCAO_CONTRATO"];

    public static void Validate(string expression)
    {
        // An empty formula passes validation, but Evaluate would reject it.
        if (expression.Length == 0) return;
        // In syntax-only mode every binary result collapses to 1, so no division or overflow can
        // happen while checking.
        Evaluate(expression, Variables.ToDictionary(name => name, _ => 1m), syntaxOnly: true);
    }

    public static decimal Evaluate(string expression, IReadOnlyDictionary<string, decimal> variables)
        => Evaluate(expression, variables, syntaxOnly: false);

    private static decimal Evaluate(string expression, IReadOnlyDictionary<string, decimal> variables, bool syntaxOnly)
    {
        // The parser uses '\0' as its end-of-input marker, so an embedded NUL character would end
        // parsing early and must be refused.
        if (expression.Length > 240 || expression.Length == 0 || expression.Contains('\0'))
            throw new HrException("A fórmula contém caracteres inválidos ou tem mais de 240 caracteres.");
        // Decimal division by zero and overflow from any level of the parse are caught here and
        // rethrown as HrException.
        try
        {
            var parser = new Parser(expression, variables, syntaxOnly);
            var value = parser.Sum();
            // Any leftover character means parsing stopped at something unknown. For example, "2
            // 3" stops at '3' and is rejected.
            if (parser.Current != '\0') throw new HrException("A fórmula contém um operador ou separador inválido.");
            return value;
        }
        catch (DivideByZeroException)
        {
            throw new HrException("A fórmula da rubrica divide por zero.");
        }
        catch (OverflowException)
        {
            throw new HrException("O cálculo da fórmula excedeu o limite numérico.");
        }
    }

    private sealed class Parser(string expression, IReadOnlyDictionary<string, decimal> variables, bool syntaxOnly)
    {
        private int _position;
        /// <summary>
        /// Reading Current permanently moves _position past whitespace, so each caller sees the
        /// next significant character or '\0' at the end.
        /// </summary>
        public char Current
        {
            get
            {
                while (_position < expression.Length && char.IsWhiteSpace(expression[_position])) _position++;
                return _position >= expression.Length ? '\0' : expression[_position];
            }
        }

        public decimal Sum()
        {
            var value = Product();
            while (Current is '+' or '-')
            {
                var op = expression[_position++];
                var right = Product();
                // Operators fold left to right, so "10-2-3" gives (10-2)-3 = 5.
                value = syntaxOnly ? 1m : op == '+' ? value + right : value - right;
            }
            return value;
        }

        private decimal Product()
        {
            var value = Factor();
            while (Current is '*' or '/')
            {
                var op = expression[_position++];
                var right = Factor();
                // A zero divisor throws DivideByZeroException here, which Evaluate catches.
                value = syntaxOnly ? 1m : op == '*' ? value * right : value / right;
            }
            return value;
        }

        private decimal Factor()
        {
            var current = Current;
            // Unary signs recurse, so "--2" is 2. Because the sign binds inside Factor, "-2*3" is
            // (-2)*3, and "-50%" is -(0.5).
            if (current is '+' or '-')
            {
                _position++;
                var value = Factor();
                return current == '-' ? -value : value;
            }
            decimal number;
            if (current == '(')
            {
                _position++;
                number = Sum();
                if (Current != ')') throw new HrException("Falta fechar um parêntesis na fórmula.");
                _position++;
            }
            else if (char.IsAsciiLetter(current))
            {
                // A name starts with an ASCII letter and continues with letters, digits or '_'. It
                // is upper-cased, so "salario_base" matches SALARIO_BASE.
                var start = _position++;
                while (_position < expression.Length && (char.IsAsciiLetterOrDigit(expression[_position]) || expression[_position] == '_')) _position++;
                var name = expression[start.._position].ToUpperInvariant();
                if (!variables.TryGetValue(name, out number)) throw new HrException($"Variável desconhecida na fórmula: {name}.");
            }
            else
            {
                var start = _position;
                while (_position < expression.Length && (char.IsAsciiDigit(expression[_position]) || expression[_position] is ',' or '.')) _position++;
                // Commas become dots, so "1,5" is 1.5, while "1,5.2" fails. An empty run, such as
                // a stray ")" or "*", also fails. Signs and thousands separators are not accepted
                // by this parse.
                if (!decimal.TryParse(expression[start.._position].Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                    throw new HrException("Introduza um número ou uma variável na fórmula.");
            }
            // The postfix percent divides by 100 and also applies to groups: "SALARIO_BASE*10%"
            // multiplies by 0.1, and "(20+30)%" gives 0.5.
            if (Current == '%') { _position++; number /= 100m; }
            return number;
        }
    }
}

/// <summary>
/// Carries a Kind plus an optional constant, variable name and rubric id. The constant is written
/// to JSON as a string and may be read from a string or a number.
/// </summary>
public sealed record HrFormulaOperand(HrFormulaOperandKind Kind)
{
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    public decimal? Constant { get; init; }
    public string Variable { get; init; } = "";
    public long? RubricId { get; init; }
}

/// <summary>
/// One step of the step-based form, pairing an operation with its operand.
/// </summary>
public sealed record HrFormulaStep(HrFormulaOperation Operation, HrFormulaOperand Operand);

/// <summary>
/// The outcome of one step: its index, the running value before and after, the operand's value,
/// error text, and whether the step was blocked.
/// </summary>
public sealed record HrFormulaStepResult(
    int Index,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] decimal? Before,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] decimal? OperandValue,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] decimal? After,
    string Error,
    bool Blocked);

/// <summary>Referência contratada da composição da amostra; <see cref="Result"/> é o valor revisto pelo motor.</summary>
public sealed record HrFormulaReferenceResult(
    long RubricId,
    string Code,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] decimal? InitialValue,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] decimal? Result,
    string Error,
    IReadOnlyList<HrFormulaStepResult> Steps)
{
    /// <summary>
    /// RubricVersion defaults to 0, PolicyVersion to a fixed composition policy name, and
    /// FormulaSteps to an empty list.
    /// </summary>
    public int RubricVersion { get; init; }
    public string PolicyVersion { get; init; } = "zenvitor.payroll.composition.v1";
    public IReadOnlyList<HrFormulaStep> FormulaSteps { get; init; } = [];
}
