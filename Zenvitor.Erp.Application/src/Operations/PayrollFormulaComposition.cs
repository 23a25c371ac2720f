/*
 * Evaluates payroll rubric compositions, where an ordered list of steps each combines a running
 * value with a constant, an allowed variable or another rubric's value. ValidateConfiguration
 * walks the referenced rubrics depth-first and rejects cycles, unusable targets, mixed formula
 * modes, and depth or size over the limits. PreviewRubric runs that validation first, then
 * evaluates through PreviewCore with a memoised resolver for referenced rubrics, and WithTotal
 * multiplies the unit result by quantity and factor. The Preview methods report failures inside
 * the result, while Evaluate and EvaluateRubric raise them as HrException.
 */
using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Cálculo puro da composição estruturada de rubricas.
///
/// As parcelas são aplicadas pela ordem configurada e os resultados
/// intermédios ficam visíveis em cada passo.
/// </summary>
public static class PayrollFormulaComposition
{
	/// <summary>
	/// Lê valores monetários também a partir de JSON string e escreve-os como
	/// string, preservando o formato textual dos montantes.
	/// </summary>
	internal const JsonNumberHandling ExactDecimalJson = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString;
	public const string PolicyVersion = "zenvitor.payroll.composition.v1";
	public const int MaximumSteps = 64;
	public const int MaximumDepth = 16;
	public const int MaximumRubrics = 128;
	public const int MaximumGraphSteps = 4096;
	/// <summary>
	/// CheckValue tests every starting value, constant, operand, intermediate result, fixed value,
	/// quantity, factor and total against this bound.
	/// </summary>
	public static readonly decimal MaximumValue = 1_000_000_000_000m;

	/// <summary>
	/// A step variable is accepted only if its trimmed, upper-invariant form equals an entry here
	/// ordinally. QUANTIDADE is excluded because quantity is applied in the total, outside the
	/// composition.
	/// </summary>
	public static IReadOnlyList<string> Variables { get; } = PayrollFormula.Variables.Where(name => name != "QUANTIDADE").ToArray();

	/// <summary>Valida a estrutura pura de uma composição.</summary>
	public static void ValidateSteps(IReadOnlyList<HrFormulaStep> steps)
	{
		// A null list or more than 64 steps is rejected, but an empty list passes.
		if (steps == null || steps.Count > MaximumSteps)
			throw new HrException($"A composição pode conter até {MaximumSteps} parcelas.");
		foreach (var step in steps) ValidateStep(step);
	}

	/// <summary>Valida as rubricas referenciadas, ciclos e profundidade.</summary>
	public static void ValidateConfiguration(HrRubric rubric, IReadOnlyDictionary<long, HrRubric> catalog)
	{
		if (rubric.FormulaSteps == null || rubric.Formula == null || rubric.LegacyFormula == null)
			throw new HrException("A definição de uma rubrica está incompleta.");
		// A rubric without steps is not walked here. If it has a text or VB6 formula,
		// PreviewRubric rejects it separately.
		if (rubric.FormulaSteps.Count == 0) return;

		// visiting holds the rubrics on the current path, for cycle detection. completed and
		// heights memoise finished subgraphs, so a rubric shared by several steps is walked once.
		// Its height counts the levels from it down, including itself.
		var visiting = new HashSet<long>();
		var completed = new HashSet<long>();
		var heights = new Dictionary<long, int>();
		// nodes counts distinct rubrics walked, and totalSteps sums their steps. Reused subgraphs
		// are not counted again.
		var nodes = 0;
		var totalSteps = 0;

		// reference is false only for the root, which may lack a fixed value.
		void Visit(HrRubric current, int depth, bool reference)
		{
			if (depth > MaximumDepth)
				throw new HrException("A fórmula excede o limite de níveis entre rubricas.");
			if (current.FormulaSteps == null || current.Formula == null || current.LegacyFormula == null)
				throw new HrException("A definição de uma rubrica está incompleta.");
			// Resolve in PreviewRubric starts each referenced rubric from its FixedValue, so one
			// is required here.
			if (reference && (!current.Active || !current.FixedValue.HasValue))
				throw new HrException($"A rubrica referenciada {current.Code} deve estar activa e ter valor próprio definido.");
			if (current.FixedValue.HasValue)
				CheckValue(current.FixedValue.Value);

			if (completed.Contains(current.Id))
			{
				// A reused subgraph must still fit below its new position. For example, height 3
				// reached at depth 15 gives 15 + 3 - 1 = 17, which exceeds 16 and is rejected.
				if (depth + heights[current.Id] - 1 > MaximumDepth)
					throw new HrException("A fórmula excede o limite de níveis entre rubricas.");
				return;
			}
			if (visiting.Contains(current.Id))
				throw new HrException($"Referência circular na composição de {current.Code}.");

			nodes++;
			if (nodes > MaximumRubrics)
				throw new HrException("A composição excede o limite de rubricas referenciadas.");
			// A rubric without steps is a leaf of height 1. A referenced leaf with a text or VB6
			// formula is refused because only its fixed value would be used.
			if (current.FormulaSteps.Count == 0)
			{
				if (reference && (current.Formula.Length > 0 || current.LegacyFormula.Count > 0))
					throw new HrException($"A rubrica {current.Code} usa fórmula de texto ou VB6 sem um resultado unitário confirmado.");
				heights[current.Id] = 1;
				completed.Add(current.Id);
				return;
			}
			// A rubric with steps must not also carry a text or VB6 formula.
			if (current.Formula.Length > 0 || current.LegacyFormula.Count > 0)
				throw new HrException("Escolha apenas um modo: parcelas, fórmula de texto ou fórmula VB6. As fórmulas existentes não são convertidas automaticamente.");
			if (!visiting.Add(current.Id))
				throw new HrException($"Referência circular na composição de {current.Code}.");
			// Removing the id in finally keeps visiting equal to the current path as the walk
			// unwinds.
			try
			{
				totalSteps += current.FormulaSteps.Count;
				if (totalSteps > MaximumGraphSteps)
					throw new HrException("A composição excede o limite de complexidade entre rubricas.");
				ValidateSteps(current.FormulaSteps);
				var childHeight = 1;
				foreach (var referenced in current.FormulaSteps.Where(item => item.Operand.Kind == HrFormulaOperandKind.Rubric))
				{
					var targetId = referenced.Operand.RubricId!.Value;
					// A reference to the root's id uses the rubric passed in, not its catalog
					// entry. A catalog entry stored under a different id counts as unavailable.
					var target = targetId == rubric.Id ? rubric : catalog.GetValueOrDefault(targetId);
					if (target == null || target.Id != targetId)
						throw new HrException($"A rubrica referenciada #{targetId} está indisponível.");
					Visit(target, depth + 1, true);
					// A child of height 2 makes this rubric's height 3.
					childHeight = Math.Max(childHeight, heights[target.Id] + 1);
				}
				heights[current.Id] = childHeight;
				completed.Add(current.Id);
			}
			finally { visiting.Remove(current.Id); }
		}

		// The root starts at depth 1, so at most 16 rubric levels are allowed.
		Visit(rubric, 1, false);
	}

	/// <summary>Calcula a prévia passo a passo.</summary>
	public static HrFormulaEvaluationResult Preview(
		decimal? initial,
		IReadOnlyList<HrFormulaStep> steps,
		IReadOnlyDictionary<string, decimal>? variables = null,
		IReadOnlyDictionary<long, decimal>? rubricValues = null) =>
		PreviewCore(initial, steps, variables, id => rubricValues is not null && rubricValues.TryGetValue(id, out var value) ? value : throw new HrException($"Falta o valor confirmado da rubrica #{id}."));

	/// <summary>
	/// Preview's resolver throws HrException for a rubric missing from rubricValues. PreviewCore
	/// records that as the failing step, and only here does it become an exception.
	/// </summary>
	public static decimal Evaluate(decimal initial, IReadOnlyList<HrFormulaStep> steps, IReadOnlyDictionary<string, decimal>? variables = null, IReadOnlyDictionary<long, decimal>? rubricValues = null)
	{
		var result = Preview(initial, steps, variables, rubricValues);
		if (!result.Succeeded) throw new HrException(result.Error);
		return result.Result!.Value;
	}

	/// <summary>
	/// Prévia de uma rubrica que calcula também as rubricas referenciadas.
	/// Referências circulares e profundidades excessivas são recusadas antes
	/// do cálculo.
	/// </summary>
	public static HrFormulaEvaluationResult PreviewRubric(
		HrRubric rubric,
		IReadOnlyDictionary<long, HrRubric> catalog,
		decimal? postingValue,
		IReadOnlyDictionary<string, decimal>? variables = null,
		decimal? quantity = null,
		decimal? factor = null)
	{
		// The rubric's own fixed value takes precedence over the posting value as the starting
		// value.
		var initial = rubric.FixedValue ?? postingValue;
		// On a validation error every step is reported as blocked. WithTotal then only records
		// quantity and factor, because the result has not succeeded.
		try { ValidateConfiguration(rubric, catalog); }
		catch (HrException error) { return WithTotal(Failed(initial, rubric.FormulaSteps, error.Message), quantity, factor); }
		if (rubric.FormulaSteps.Count == 0 && (rubric.Formula.Length > 0 || rubric.LegacyFormula.Count > 0))
			return WithTotal(Failed(initial, rubric.FormulaSteps, "A fórmula de texto ou VB6 não tem um resultado unitário confirmado para esta prévia."), quantity, factor);

		// The copy is case-insensitive, so caller keys differing only in case collapse, and the
		// last one enumerated wins.
		var context = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
		if (variables != null)
			foreach (var pair in variables) context[pair.Key] = pair.Value;
		// VALOR always reflects the posting value. A VALOR entry among the caller's variables is
		// removed when there is no posting value.
		if (postingValue.HasValue) context["VALOR"] = postingValue.Value; else context.Remove("VALOR");
		// memo makes each referenced rubric evaluate once per preview. A rubric is appended to
		// references only after its own evaluation, so nested references appear before the rubric
		// that used them.
		var memo = new Dictionary<long, HrFormulaEvaluationResult>();
		var references = new List<HrFormulaReferenceResult>();

		decimal Resolve(long id)
		{
			if (!memo.TryGetValue(id, out var referenced))
			{
				// Validation already confirmed that the id exists in the catalog and that the
				// target has a fixed value, so the indexer and the null-forgiving access cannot
				// fail here.
				var target = id == rubric.Id ? rubric : catalog[id];
				// Each referenced rubric sees VALOR as its own fixed value rather than the posting
				// value, and it shares the other variables.
				var contextForTarget = new Dictionary<string, decimal>(context, StringComparer.OrdinalIgnoreCase)
				{
					["VALOR"] = target.FixedValue!.Value
				};
				// Resolve passes itself down for nested references. Recursion ends because
				// validation rejected cycles.
				referenced = target.FormulaSteps.Count > 0
					? PreviewCore(target.FixedValue, target.FormulaSteps, contextForTarget, Resolve)
					: new HrFormulaEvaluationResult(target.FixedValue, Array.Empty<HrFormulaStepResult>()) { Result = target.FixedValue };
				memo.Add(id, referenced);
				references.Add(new HrFormulaReferenceResult(id, target.Code, referenced.InitialValue, referenced.Result, referenced.Error, referenced.Steps)
				{
					RubricVersion = target.Version,
					FormulaSteps = SnapshotSteps(target.FormulaSteps)
				});
			}
			// A failed evaluation is memoised too, so every later step referencing it fails with
			// the same cause.
			if (!referenced.Succeeded) throw new HrException($"A rubrica referenciada #{id} não pôde ser calculada: {referenced.Error}");
			return referenced.Result!.Value;
		}

		// References are attached after the core run because Resolve fills the list during it.
		var result = PreviewCore(initial, rubric.FormulaSteps, context, Resolve) with { References = references.AsReadOnly() };
		return WithTotal(result, quantity, factor);
	}

	/// <summary>
	/// Calcula a rubrica, que é o caso normal no recibo. A operação falha de
	/// forma explícita se a composição, a variável ou uma rubrica referenciada
	/// não puder ser apurada com segurança.
	/// </summary>
	public static HrFormulaEvaluationResult EvaluateRubric(
		HrRubric rubric,
		IReadOnlyDictionary<long, HrRubric> catalog,
		decimal? postingValue,
		IReadOnlyDictionary<string, decimal>? variables = null,
		decimal? quantity = null,
		decimal? factor = null)
	{
		var result = PreviewRubric(rubric, catalog, postingValue, variables, quantity, factor);
		if (!result.Succeeded) throw new HrException(result.Error);
		// A missing or invalid total is an error only when quantity or factor was supplied.
		// Otherwise the TotalError set by WithTotal is left in the result.
		if ((quantity.HasValue || factor.HasValue) && !result.TotalSucceeded)
			throw new HrException(result.TotalError);
		return result;
	}

	private static HrFormulaEvaluationResult PreviewCore(
		decimal? initial,
		IReadOnlyList<HrFormulaStep> steps,
		IReadOnlyDictionary<string, decimal>? variables,
		Func<long, decimal> resolve)
	{
		// These checks repeat ValidateSteps because Preview reaches this method without prior
		// validation.
		if (steps == null || steps.Count > MaximumSteps)
			return Failed(initial, steps, $"A composição pode conter até {MaximumSteps} parcelas.");
		if (!initial.HasValue)
			return Failed(initial, steps, "Indique o valor próprio da rubrica ou o valor do lançamento para iniciar a prévia.");

		var results = new List<HrFormulaStepResult>();
		decimal? current;
		string error;
		// An out-of-range starting value fails before any step runs, with all steps blocked.
		try { CheckValue(initial.Value); }
		catch (HrException ex) { return Failed(initial, steps, ex.Message); }
		current = initial.Value;
		error = "";
		for (var index = 0; index < steps.Count; index++)
		{
			// After the first error, each remaining step is recorded as blocked with no values.
			if (error.Length > 0)
			{
				results.Add(new HrFormulaStepResult(index + 1, null, null, null, "", Blocked: true));
				continue;
			}
			decimal? operand = null;
			try
			{
				var step = steps[index];
				// Each step is revalidated here, since Preview callers may skip ValidateStep.
				ValidateStep(step);
				decimal next;
				switch (step.Operand.Kind)
				{
					case HrFormulaOperandKind.Constant:
						operand = step.Operand.Constant;
						next = operand.Value;
						break;
					case HrFormulaOperandKind.Variable:
						next = ResolveVariable(step.Operand.Variable, variables);
						operand = next;
						break;
					case HrFormulaOperandKind.Rubric:
						operand = resolve(step.Operand.RubricId!.Value);
						next = operand.Value;
						break;
					default:
						throw new HrException("Seleccione um tipo de parcela válido.");
				}
				CheckValue(operand.Value);
				// Apply can throw OverflowException or DivideByZeroException from decimal
				// arithmetic. The filter below turns them into step messages, and any other
				// exception type propagates.
				next = Apply(current.Value, step.Operation, operand.Value);
				CheckValue(next);
				// Each row records the value before the step, the operand and the value after it.
				results.Add(new HrFormulaStepResult(index + 1, current, operand, next, "", false));
				current = next;
			}
			catch (Exception ex) when (ex is HrException || ex is OverflowException || ex is DivideByZeroException)
			{
				error = ex is DivideByZeroException ? "A parcela divide por zero." :
					ex is OverflowException ? "O cálculo da parcela excedeu o limite numérico." : ex.Message;
				// A failing row keeps the value it started from and the operand if it was
				// resolved, but it has no result.
				results.Add(new HrFormulaStepResult(index + 1, current, operand, null, error, false));
			}
		}
		// Result is null whenever any step failed. The last step's current value is returned only
		// on full success.
		return new HrFormulaEvaluationResult(initial, results.AsReadOnly())
		{
			Result = error.Length != 0 ? null : current.Value,
			Error = error
		};
	}

	/// <summary>
	/// For example, a result of 12.345 with quantity 2 and factor 1.5 gives a total of 37.035. That
	/// rounds to 37.04 because midpoints are rounded away from zero.
	/// </summary>
	private static HrFormulaEvaluationResult WithTotal(HrFormulaEvaluationResult result, decimal? quantity, decimal? factor)
	{
		var updated = result with { Quantity = quantity, Factor = factor };
		if (!result.Succeeded) return updated;
		// The total needs both quantity and factor. Without them the unit result stays valid, and
		// only TotalError is set.
		if (!quantity.HasValue || !factor.HasValue)
			return updated with { TotalError = "Indique quantidade e factor para obter o total provável." };
		try
		{
			// A zero or negative quantity is rejected, but a factor of zero is allowed.
			if (quantity <= 0 || factor < 0) throw new HrException("A quantidade deve ser positiva e o factor não pode ser negativo.");
			CheckValue(quantity.Value);
			CheckValue(factor.Value);
			var total = result.Result!.Value * quantity.Value * factor.Value;
			CheckValue(total);
			return updated with { Total = total, RoundedTotal = decimal.Round(total, 2, MidpointRounding.AwayFromZero) };
		}
		catch (Exception ex) when (ex is HrException || ex is OverflowException)
		{
			return updated with { TotalError = ex is OverflowException ? "O total excedeu o limite numérico." : ex.Message };
		}
	}

	/// <summary>
	/// One blocked row is produced per step, up to 64. A null step list yields no rows.
	/// </summary>
	private static HrFormulaEvaluationResult Failed(decimal? initial, IReadOnlyList<HrFormulaStep> steps, string error) =>
		new(initial, ((steps ?? Array.Empty<HrFormulaStep>()).Take(MaximumSteps)).Select((_, index) => new HrFormulaStepResult(index + 1, null, null, null, "", true)).ToArray()) { Error = error };

	private static void ValidateStep(HrFormulaStep step)
	{
		// Enum.IsDefined rejects integer values cast to the enums that match no named member.
		if (step == null || !Enum.IsDefined<HrFormulaOperation>(step.Operation) || step.Operand == null || !Enum.IsDefined<HrFormulaOperandKind>(step.Operand.Kind))
			throw new HrException("Seleccione uma operação e um tipo de parcela válidos.");
		var operand = step.Operand;
		// Variable must be non-null for every kind. For constant and rubric steps it must be
		// empty.
		if (operand.Variable == null) throw new HrException("A variável da parcela é inválida.");
		var valid = operand.Kind switch
		{
			HrFormulaOperandKind.Constant => operand.Constant is not null && operand.Variable.Length == 0 && operand.RubricId is null,
			HrFormulaOperandKind.Variable => operand.Constant is null && operand.RubricId is null && Variables.Contains(operand.Variable.Trim().ToUpperInvariant(), StringComparer.Ordinal),
			HrFormulaOperandKind.Rubric => operand.Constant is null && operand.Variable.Length == 0 && operand.RubricId is > 0,
			_ => false
		};
		if (!valid) throw new HrException("A parcela deve indicar apenas uma constante, variável permitida ou rubrica. A quantidade é aplicada no total, fora da composição.");
		// Constants are range-checked at validation, and operands are checked again when
		// evaluated.
		if (operand.Constant is { } constant) CheckValue(constant);
	}

	private static decimal ResolveVariable(string name, IReadOnlyDictionary<string, decimal>? variables)
	{
		// The lookup uses the dictionary's own comparer. Preview callers supplying an ordinal
		// dictionary must therefore use upper-case keys, whereas PreviewRubric's context ignores
		// case.
		var normalized = name.Trim().ToUpperInvariant();
		if (variables != null && variables.TryGetValue(normalized, out var value)) return value;
		throw new HrException($"Falta o valor de {normalized} neste contexto de cálculo.");
	}

	/// <summary>
	/// With left 200 and right 10, PercentOf gives 20, AddPercent gives 220 and SubtractPercent
	/// gives 180.
	/// </summary>
	private static decimal Apply(decimal left, HrFormulaOperation operation, decimal right)
	{
		return operation switch
		{
			HrFormulaOperation.Add => left + right,
			HrFormulaOperation.Subtract => left - right,
			HrFormulaOperation.Multiply => left * right,
			HrFormulaOperation.Divide => left / right,
			HrFormulaOperation.PercentOf => left * right / 100m,
			HrFormulaOperation.AddPercent => left + left * right / 100m,
			HrFormulaOperation.SubtractPercent => left - left * right / 100m,
			_ => throw new HrException("Operação de fórmula desconhecida.")
		};
	}

	private static void CheckValue(decimal value)
	{
		// The bounds are inclusive, so exactly 1 000 000 000 000 or its negative passes.
		if (value < -MaximumValue || value > MaximumValue)
			throw new HrException("Um valor da composição excede o limite de 1 000 000 000 000.");
	}

	/// <summary>
	/// Each step is copied with a separately copied operand record, so the reference results hold
	/// their own step records.
	/// </summary>
	internal static IReadOnlyList<HrFormulaStep> SnapshotSteps(IReadOnlyList<HrFormulaStep> steps) =>
		Array.AsReadOnly(steps.Select(step => step with { Operand = step.Operand with { } }).ToArray());
}

/// <summary>Erro de regra de negócio do HR.</summary>
public sealed class HrException : InvalidOperationException
{
	/// <summary>
	/// Because it derives from InvalidOperationException, handlers for that type also catch it.
	/// PreviewCore filters on HrException specifically.
	/// </summary>
	public HrException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Permissões do utilizador corrente nesta instalação.</summary>
public sealed record HrAccess(
	bool Employees,
	bool Time,
	bool Settings,
	bool Payroll,
	bool Payments,
	bool EditEmployees,
	bool EditTime,
	bool EditSettings,
	bool ClosePayroll,
	bool RegisterPayments);
