/*
 * Produces preview estimates of Angolan IRPS for one income scenario, plus a social-deduction cap
 * and a set of filing deadlines. Estimate looks up the case in the Scenarios table, scales the
 * amount by its BaseShare, and then takes one of three paths. Threshold cases only compare the
 * amount with an exemption. Cases without a rate return no tax. Every other case is priced by
 * FiscalCalculator as a one-line document carrying a single percent rule stamped with Edition.
 * Each IrpsCase needs exactly one Scenarios entry, because the lookup uses Single.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvitor.Fiscal.Core;

namespace Zenvitor.Fiscal.Angola;

/// <summary>
/// Adding a member without a matching Scenarios entry makes Estimate throw for that case, since
/// Single finds no element.
/// </summary>
public enum IrpsCase
{
    MonthlyEmployment,
    AnnualIncome,
    HolidayOrChristmasBonus,
    SmallBusiness,
    SalesFirstSixMonths,
    Services,
    AgricultureOnly,
    NoPermanentEstablishment,
    Capital,
    RentWithAccounting,
    OtherPatrimonialGain,
    CapitalGain,
    UnexplainedWealth
}

public static class IrpsPreview
{
    /// <summary>
    /// Stamped both on the rule and on the context that Estimate builds, so calculated results
    /// carry this edition.
    /// </summary>
    public const string Edition = "AO-IRPS-estudo-2026-12-10";
    /// <summary>
    /// Compared with the raw amount, inclusive: 150,000 is exempt and 150,000.01 is not.
    /// </summary>
    public const decimal MonthlyExemption = 150_000m;
    public const decimal AnnualExemption = 1_800_000m;
    /// <summary>
    /// Used as the SmallBusiness threshold against gross turnover, not against the 30% base.
    /// </summary>
    private const decimal AnnualSmallBusinessTurnover = 6_000_000m;

    /// <summary>
    /// Rate is in percentage points (6.5 means 6.5%) and is passed as a Percent value. BaseShare
    /// is a fraction of the amount entered.
    /// </summary>
    public static IReadOnlyList<IrpsScenario> Scenarios { get; } =
        Array.AsReadOnly(new[]
        {
            new IrpsScenario(IrpsCase.MonthlyEmployment, "A · Trabalho dependente mensal", "Base mensal (Kz)", "Base de rendimento previamente apurada. Acima da isenção é necessária a tabela mensal.", null, 1, false),
            new IrpsScenario(IrpsCase.AnnualIncome, "Limiar anual de isenção", "Rendimento anual (Kz)", "Teste do limiar geral do diapositivo 6 para rendimentos abrangidos.", null, 1, false),
            new IrpsScenario(IrpsCase.HolidayOrChristmasBonus, "A · Subsídio de férias ou de Natal", "Subsídio (Kz)", "Subsídio correspondente a 100% do salário-base.", 10, 1, true),
            new IrpsScenario(IrpsCase.SmallBusiness, "B · Pequeno empresário ou profissional liberal", "Facturação bruta anual (Kz)", "Regime sem contabilidade. A apresentação aplica 30% à facturação bruta anual.", null, .30m, false),
            new IrpsScenario(IrpsCase.SalesFirstSixMonths, "B · Vendas nos primeiros seis meses", "Vendas abrangidas (Kz)", "Contribuinte com contabilidade, vendas dos primeiros seis meses referidos na proposta. Retenção provisória.", 2, 1, true),
            new IrpsScenario(IrpsCase.Services, "B · Prestação de serviços", "Serviço abrangido (Kz)", "Retenção de 6,5%. A natureza provisória ou liberatória carece de confirmação no diploma.", 6.5m, 1, true),
            new IrpsScenario(IrpsCase.AgricultureOnly, "B · Actividade exclusivamente agrícola ou similar", "Rendimento abrangido (Kz)", "Tributação liberatória do rendimento abrangido pelo regime agrícola exclusivo.", 10, 1, false),
            new IrpsScenario(IrpsCase.NoPermanentEstablishment, "B · Sem imputação a estabelecimento estável", "Rendimento abrangido (Kz)", "Rendimento obtido em Angola, não imputável a estabelecimento estável, sem opção de englobamento.", 10, 1, true),
            new IrpsScenario(IrpsCase.Capital, "C · Rendimentos de capitais", "Rendimento de capitais (Kz)", "Introduza apenas o rendimento (juros ou dividendos, por exemplo). A taxa geral da apresentação é 10%; regimes especiais requerem validação.", 10, 1, true),
            new IrpsScenario(IrpsCase.RentWithAccounting, "D · Renda paga por inquilino com contabilidade", "Renda bruta (Kz)", "Retenção de 25% sobre 60% da renda bruta.", 25, .60m, true),
            new IrpsScenario(IrpsCase.OtherPatrimonialGain, "E · Outro incremento patrimonial abrangido", "Incremento tributável (Kz)", "Regra de 10% da apresentação para incrementos sujeitos a retenção. Exclui mais-valias e acréscimos de origem por justificar.", 10, 1, true),
            new IrpsScenario(IrpsCase.CapitalGain, "E · Mais-valia", "Mais-valia apurada (Kz)", "A apresentação excepciona as mais-valias da retenção. A liquidação anual exige as regras de apuramento.", null, 1, false),
            new IrpsScenario(IrpsCase.UnexplainedWealth, "E · Acréscimo patrimonial ou despesa sem justificação", "Valor enquadrado (Kz)", "Cenário de incidência previamente qualificado. O ERP não infere a origem dos fundos.", 30, 1, false)
        });

    /// <summary>
    /// The returned base is always amount times BaseShare. For example, RentWithAccounting with
    /// 1,000,000 gives a base of 600,000, which is sent to the calculator with rate 25. The tax is
    /// 0 for exempt threshold cases, null when it cannot be determined, and otherwise whatever the
    /// calculator returns.
    /// </summary>
    public static IrpsEstimate Estimate(IrpsCase kind, decimal amount,
        DateOnly date, decimal? baseSalary = null)
    {
        CheckMoney(amount);
        var scenario = Scenarios.Single(item => item.Case == kind);
        var incomeBase = amount * scenario.BaseShare;
        switch (kind)
        {
            case IrpsCase.MonthlyEmployment:
            case IrpsCase.AnnualIncome:
            case IrpsCase.SmallBusiness:
            {
                // For example, SmallBusiness at 5,000,000 is within 6,000,000, so the result has
                // tax 0 and a reported base of 1,500,000.
                var exemption = kind == IrpsCase.MonthlyEmployment ? MonthlyExemption : kind == IrpsCase.SmallBusiness ? AnnualSmallBusinessTurnover : AnnualExemption;
                // Above the threshold the tax stays null, because the progressive tables are not
                // modelled here.
                return amount <= exemption
                    ? new IrpsEstimate(incomeBase, 0, "Abrangido pelo limiar de isenção da apresentação.")
                    : new IrpsEstimate(incomeBase, null, "Acima do limiar. O imposto depende da tabela e do enquadramento aplicáveis.");
            }
            case IrpsCase.HolidayOrChristmasBonus:
                // baseSalary is only validated when one is supplied.
                if (baseSalary.HasValue)
                {
                    CheckMoney(baseSalary.Value);
                }
                // The 10% rate is applied only when the bonus exactly equals a non-zero base
                // salary. A bonus of 200,000 against a salary of 200,000 continues, while 150,000
                // against 200,000 returns a null tax.
                if (!baseSalary.HasValue || baseSalary.Value == 0 || amount != baseSalary.Value)
                {
                    return new IrpsEstimate(incomeBase, null, "A taxa apresentada só está especificada para um subsídio igual a 100% do salário-base.");
                }
                // Leaving the switch sends the bonus on to the rate path below.
                break;
        }
        // Among the listed scenarios, only CapitalGain reaches this point with a null Rate,
        // because the threshold cases have already returned.
        if (scenario.Rate is not decimal rate)
        {
            return new IrpsEstimate(incomeBase, null, "Sem retenção neste cenário. Liquidação anual por determinar.");
        }
        // The rule is named after the enum member and passes through the scenario's Withheld flag,
        // which also selects the message returned below.
        var rule = new FiscalRule(kind.ToString(), Edition, rate, FiscalValueKind.Percent,
            IncludedInPrice: false, scenario.Withheld);
        var calculator = new FiscalCalculator();
        var context = new FiscalContext("simulacao", "AO-IRPS", Edition, date);
        // A single line whose amount is incomeBase, so the only tax computed on it is the
        // estimate. The chained Single calls throw unless the calculator yields exactly one line
        // with exactly one tax.
        var line = new FiscalLineInput("1", 1, incomeBase, 0, Rules: [rule]);
        var result = calculator.Calculate(new FiscalDocumentInput(context, [line])).Lines.Single().Taxes.Single();
        return new IrpsEstimate(result.Base, result.Amount,
            scenario.Withheld ? "Retenção estimada." : "Imposto estimado.");
    }

    /// <summary>
    /// The result is the smallest of the eligible total, 30% of annual tax, and 1,200,000,
    /// truncated to cents. With a tax of 5,000,000, 30% is 1,500,000, which is capped to 1,200,000.
    /// Eligible expenses of 800,000 then give 800,000.
    /// </summary>
    public static decimal SocialDeductionCeiling(decimal annualTax, decimal eligibleEducation, decimal eligibleHealth, decimal eligibleRent)
    {
        foreach (var value in new[] { annualTax, eligibleEducation, eligibleHealth, eligibleRent })
        {
            CheckMoney(value);
        }
        return decimal.Round(Math.Min(eligibleEducation + eligibleHealth + eligibleRent,
            Math.Min(annualTax * .30m, 1_200_000m)), 2, MidpointRounding.ToZero);
    }

    /// <summary>
    /// Returns five deadlines in a fixed order. The remuneration map has a null date when
    /// payrollProcessingEnd is absent.
    /// </summary>
    public static IReadOnlyList<IrpsDeadline> Deadlines(DateOnly incomePeriod, DateOnly withholdingPeriod, DateOnly paymentDate, DateOnly? payrollProcessingEnd, IReadOnlySet<DateOnly> holidays)
    {
        // Returns the last calendar day of d's month, for example 28 or 29 in February depending
        // on leap year.
        static DateOnly Last(DateOnly d)
        {
            return new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
        }

        DateOnly Working(DateOnly d)
        {
            // Steps backward, never forward, until the date is a weekday not in holidays. A Sunday
            // 31st with no holidays becomes Friday the 29th.
            while (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || holidays.Contains(d))
            {
                d = d.AddDays(-1);
            }
            return d;
        }
        // 15 March of the following year, kept unadjusted for weekends and holidays, unlike the
        // payment deadline derived from it.
        var annualDate = new DateOnly(incomePeriod.Year + 1, 3, 15);
        return
        [
            new IrpsDeadline("Declaração anual de rendimentos", annualDate, "Dia 15 de Março do ano seguinte ao rendimento."),
            new IrpsDeadline("Mapa de retenção", Working(Last(withholdingPeriod.AddMonths(1))), "Último dia útil do mês seguinte ao período de retenção seleccionado. Confirmar o período do mapa."),
            new IrpsDeadline("Mapa mensal de remuneração", payrollProcessingEnd is { } end ? Working(end) : null, "Último dia útil do processamento. Indique o fim do processamento efectivo."),
            new IrpsDeadline("Pagamento definitivo", Working(Last(annualDate)), "Último dia útil de Março do ano seguinte, segundo a apresentação."),
            new IrpsDeadline("Entrega do imposto retido", Last(paymentDate.AddMonths(1)), "Último dia do mês seguinte ao pagamento, segundo a apresentação. Confirmar se o diploma exige dia útil.")
        ];
    }

    /// <summary>
    /// Accepts zero up to the stated maximum with at most two decimals. A value such as 10.005
    /// fails because rounding to two places changes it.
    /// </summary>
    private static void CheckMoney(decimal amount)
    {
        if (amount < 0 || amount > 999_999_999_999_999.99m || amount != decimal.Round(amount, 2))
        {
            throw new ArgumentOutOfRangeException(nameof(amount),
                "Introduza um montante positivo ou zero, com até duas casas decimais.");
        }
    }
}
