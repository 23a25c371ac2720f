/*
 * Computes each line's taxes in several steps. It checks the context and lines, keeps only the
 * rules in force on the fiscal date, and orders them so dependencies come first. Each rule becomes
 * a linear pair of coefficients over the line's pre-tax base. When taxes are included in the
 * price, that base is solved backwards from the discounted price. Rounded included taxes are then
 * reconciled against the rounded price through an explicit difference. Line results and one trace
 * entry per applied rule roll up into the document totals.
 */
namespace Zenvitor.Fiscal.Core;

/// <summary>Motor neutro, determinístico e auditável; impostos retidos nunca alteram o preço.</summary>
public sealed class FiscalCalculator
{
    public const string EngineVersion = "1.1.0-neutral-preview";

    public FiscalDocumentResult Calculate(FiscalDocumentInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var context = input.Context;
        // Rejects a blank company or rule-set key and a decimal count outside 0..8, which every
        // rounding in N uses.
        if (string.IsNullOrWhiteSpace(context.CompanyKey) || string.IsNullOrWhiteSpace(context.RuleSetVersion) || context.CurrencyDecimals is < 0 or > 8)
            throw Invalid("CONTEXT", "Contexto fiscal ou arredondamento inválido.");
        // Keys are compared ordinally, so keys differing only by letter case count as distinct.
        if (input.Lines.Count > 10_000 || input.Lines.Select(line => line.Key).Distinct(StringComparer.Ordinal).Count() != input.Lines.Count)
            throw Invalid("LINES", "As linhas devem ter identificadores únicos; limite de 10.000 linhas.");
        Percent(input.GlobalDiscountPercent);

        var results = new List<FiscalLineResult>();
        var traces = new List<FiscalTrace>();

        foreach (var line in input.Lines)
        {
            // A line discount amount takes precedence, and DiscountPercent is only range-checked
            // when no amount is given.
            if (line.LineDiscountAmount is null) Percent(line.DiscountPercent);
            else if (line.LineDiscountAmount < 0m) throw Invalid("DISCOUNT_AMOUNT", "O desconto em valor deve ser positivo ou zero.");
            if (string.IsNullOrWhiteSpace(line.Key)) throw Invalid("LINE_KEY", "Identificador da linha em falta.");
            // Caps a line at 64 rules, each with at most 64 distinct dependencies; a repeated
            // dependency would be summed twice in the coefficients below.
            if (line.Rules.Count > 64 || line.Rules.Any(rule => (rule.Dependencies?.Count ?? 0) > 64 || (rule.Dependencies is { } dependencies && dependencies.Distinct(StringComparer.Ordinal).Count() != (rule.Dependencies?.Count ?? 0))))
                throw Invalid("COMPLEXITY", "Limite de 64 regras e dependências únicas por linha.");
            var selected = line.Rules.Where(rule => InVigor(rule, context.FiscalDate)).ToArray();
            // Two in-force rules with the same Id are rejected here; otherwise building the Id
            // dictionary in Order would fail.
            if (selected.GroupBy(rule => rule.Id, StringComparer.Ordinal).Any(group => group.Count() != 1))
                throw Invalid("AMBIGUOUS_RULE", "Regras fiscais sobrepostas ou ambíguas.");
            // A withheld tax cannot be included in the price, because included taxes are carved
            // out of the price while withholding is subtracted from the total.
            if (selected.Any(rule => string.IsNullOrWhiteSpace(rule.Id) || string.IsNullOrWhiteSpace(rule.Version) || rule.Value < 0m || rule.IncludedInPrice && rule.Withholding))
                throw Invalid("RULE", "Regra fiscal inválida ou retenção incluída no preço.");

            var ordered = Order(selected);
            // Each rule's tax is held as includedPrice × base + adjustedBase, where base is the
            // still-unknown pre-tax amount; e.g. 10% applied over a 20% rule gives 0.10 × (1 +
            // 0.20) = 0.12 of base.
            var coefficients = new Dictionary<string, (decimal includedPrice, decimal adjustedBase)>(StringComparer.Ordinal);
            foreach (var rule in ordered)
            {
                var dependencies = rule.Dependencies ?? [];
                if (rule.Kind != FiscalValueKind.Percent && dependencies.Count != 0) throw Invalid("FIXED_DEPENDENCY", "Imposto fixo não pode declarar uma base percentual dependente.");
                var includedCoefficient = rule.Kind == FiscalValueKind.Percent
                    ? (rule.Value / 100m) * (1m + dependencies.Sum(id => coefficients[id].includedPrice))
                    : 0m;
                // Per-unit and fixed amounts do not scale with the base, so they go wholly into
                // the constant term; Fixed takes the quantity's sign, so a negative quantity gives
                // a negative amount and zero gives nothing.
                var adjustedCoefficient = rule.Kind switch
                {
                    FiscalValueKind.Percent => (rule.Value / 100m) * dependencies.Sum(id => coefficients[id].adjustedBase),
                    FiscalValueKind.PerUnit => line.Quantity * rule.Value,
                    FiscalValueKind.Fixed => Math.Sign(line.Quantity) * rule.Value,
                    _ => throw Invalid("RULE_KIND", "Método fiscal não suportado.")
                };
                coefficients.Add(rule.Id, (includedCoefficient, adjustedCoefficient));
            }

            var gross = N(line.Quantity * line.UnitPrice, context);
            // An amount discount takes the sign of gross so negative lines get a negative
            // discount; a zero gross yields zero discount.
            var lineDiscount = line.LineDiscountAmount is { } amount ? Math.Sign(gross) * N(amount, context) : N(gross * line.DiscountPercent / 100m, context);
            if (Math.Abs(lineDiscount) > Math.Abs(gross)) throw Invalid("DISCOUNT_AMOUNT", "O desconto em valor excede o valor bruto da linha.");
            // The global percentage applies after the line discount: gross 100, line discount 10
            // and 5% global give 4.50 and a base of 85.50.
            var globalDiscount = N((gross - lineDiscount) * input.GlobalDiscountPercent / 100m, context);
            var postDiscountBase = gross - lineDiscount - globalDiscount;

            var includedRules = ordered.Where(rule => rule.IncludedInPrice).ToArray();
            var includedDivisor = 1m + includedRules.Sum(rule => coefficients[rule.Id].includedPrice);
            if (includedDivisor <= 0m) throw Invalid("INCLUDED_BASE", "Não foi possível resolver os impostos incluídos.");
            // Solves discounted price = base × divisor + included constants for base; 122.00 with
            // one included 22% rule gives 122 / 1.22 = 100, with 22 of tax.
            var baseBeforeIncluded = (postDiscountBase - includedRules.Sum(rule => coefficients[rule.Id].adjustedBase)) / includedDivisor;

            var taxes = new List<FiscalTaxResult>();
            var unrounded = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var sequence = 0;
            foreach (var rule in ordered)
            {
                var (includedCoefficient, adjustedCoefficient) = coefficients[rule.Id];
                var ruleUnrounded = includedCoefficient * baseBeforeIncluded + adjustedCoefficient;
                // Percent rules report the pre-tax base plus their unrounded dependency taxes,
                // per-unit rules the quantity, and fixed rules 1, -1 or 0.
                var appliedBase = rule.Kind == FiscalValueKind.Percent
                    ? baseBeforeIncluded + (rule.Dependencies ?? []).Sum(id => unrounded[id])
                    : rule.Kind == FiscalValueKind.PerUnit ? line.Quantity : Math.Sign(line.Quantity);
                unrounded.Add(rule.Id, ruleUnrounded);
                // Each tax is rounded on its own, and sequence numbers the rules from 1 within the
                // line in dependency order.
                taxes.Add(new(rule.Id, rule.Version, appliedBase, rule.Value, N(ruleUnrounded, context), rule.IncludedInPrice, rule.Withholding, ++sequence));
                traces.Add(new(line.Key, rule.Id, rule.Version, $"{rule.Kind}; dependências: {string.Join(",", rule.Dependencies ?? [])}; arredondamento {context.CurrencyDecimals}/{context.Rounding}.", appliedBase, ruleUnrounded));
            }

            var net = N(baseBeforeIncluded, context);
            var difference = 0m;
            if (includedRules.Length > 0)
            {
                // Net becomes rounded price minus rounded included taxes so they add up exactly;
                // without included rules net stays the rounded base and difference stays zero.
                var target = N(postDiscountBase, context) - taxes.Where(tax => tax.IncludedInPrice).Sum(tax => tax.Amount);
                difference = target - net;
                net = target;
                if (difference != 0m) traces.Add(new(line.Key, "rounding", context.RuleSetVersion, "Diferença explícita na base para reconciliar o preço com impostos incluídos.", baseBeforeIncluded, difference));
            }

            // Withheld taxes are kept apart and subtracted from the line total instead of added.
            var tax = taxes.Where(tax => !tax.Withholding).Sum(tax => tax.Amount);
            var withholding = taxes.Where(tax => tax.Withholding).Sum(tax => tax.Amount);
            results.Add(new(line.Key, N(gross, context), N(lineDiscount, context), N(globalDiscount, context), net, tax, withholding, net + tax - withholding, difference, taxes));
        }

        var charges = N(input.Charges, context);
        // Totals sum the rounded line values; charges are rounded once and added only to Total,
        // outside any tax.
        return new(EngineVersion, context, results, results.Sum(line => line.Gross), results.Sum(line => line.LineDiscount + line.GlobalDiscount), results.Sum(line => line.Net), results.Sum(line => line.Tax), results.Sum(line => line.Withholding), charges, results.Sum(line => line.Total) + charges, traces);
    }

    /// <summary>
    /// Depth-first topological sort: state 1 marks a rule on the current path and 2 a finished one,
    /// so meeting a 1 again means a cycle; visiting in ordinal Id order keeps the output
    /// deterministic.
    /// </summary>
    private static IReadOnlyList<FiscalRule> Order(IReadOnlyList<FiscalRule> rules)
    {
        var byId = rules.ToDictionary(rule => rule.Id, StringComparer.Ordinal);
        var state = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new List<FiscalRule>();
        void Visit(FiscalRule rule)
        {
            if (state.TryGetValue(rule.Id, out var current)) { if (current == 1) throw Invalid("CYCLE", "Dependência fiscal circular."); return; }
            state[rule.Id] = 1;
            foreach (var dependency in rule.Dependencies ?? [])
            {
                // Only in-force rules reach here, so a dependency on an expired rule fails just
                // like one on an unknown Id.
                if (!byId.TryGetValue(dependency, out var dependent)) throw Invalid("MISSING_DEPENDENCY", "Uma dependência fiscal não está vigente ou não existe.");
                Visit(dependent);
            }
            state[rule.Id] = 2;
            result.Add(rule);
        }
        foreach (var rule in rules.OrderBy(rule => rule.Id, StringComparer.Ordinal)) Visit(rule);
        return result;
    }

    private static decimal N(decimal value, FiscalContext context) =>
        decimal.Round(value, context.CurrencyDecimals, context.Rounding);

    /// <summary>
    /// EffectiveFrom is inclusive, EffectiveUntil exclusive, and a null bound leaves that side
    /// open.
    /// </summary>
    private static bool InVigor(FiscalRule rule, DateOnly date) =>
        (rule.EffectiveFrom is not { } from || from <= date) && (rule.EffectiveUntil is not { } until || date < until);

    /// <summary>
    /// Both 0 and 100 are accepted.
    /// </summary>
    private static void Percent(decimal value) { if (value < 0m || value > 100m) throw Invalid("DISCOUNT", "O desconto deve estar entre 0 e 100 por cento."); }
    /// <summary>
    /// Every validation failure is raised as FiscalCalculationException with its code kept beside
    /// the message.
    /// </summary>
    private static FiscalCalculationException Invalid(string code, string message) => new(code, message);
}
