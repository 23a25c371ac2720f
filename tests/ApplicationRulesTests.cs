/*
 * Checks the application's calculation and validation rules in memory, with no database: document
 * rounding, IRT table import and payroll, formula preview, purchase planning, the accounting book
 * and employment history. Each test builds its inputs directly and asserts figures that can be
 * traced by hand. IrtCsv feeds both the import test and the payroll test, so editing it moves both
 * sets of expectations.
 */
using Zenvitor.Erp.Application.Accounting;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Tests;

public class ApplicationRulesTests
{
    /// <summary>
    /// A single AOA item at a fixed 14% preview rate, so the unit price alone decides the total
    /// that gets rounded.
    /// </summary>
    private static DocumentDraft Draft(decimal price) => new()
    {
        Header = new DocumentHeader { Date = new DateTime(2026, 3, 2), CurrencyCode = "AOA" },
        Lines = [new DocumentLine { Kind = DocumentLineKind.Item, Description = "Serviço", UnitPrice = price, TaxDefinitionId = "iva:1", PreviewTaxRate = 14m }]
    };

    [Fact]
    public void Document_totals_take_one_minor_unit_rounding_line_only()
    {
        // VAT is 87.71 × 0.14 = 12.2794, rounded to 12.28. Apply reports failure through Succeeded
        // rather than by throwing, and its Draft carries the added rounding line as the second
        // line.
        var rounding = new DocumentRoundingService();
        // 87.71 + 14% VAT (12.28) = 99.99, rounded to 100 by an explicit 0.01 line.
        var applied = rounding.Apply(Draft(87.71m), "AO-1", "2026.1");
        Assert.True(applied.Succeeded, applied.Message);
        var preview = new DocumentCalculationService().Calculate(applied.Draft, "AO-1", "2026.1");
        Assert.Equal((12.28m, 0.01m, 100m), (preview.Tax, preview.Rounding, preview.Total));
        // 87.70 gives 99.98, two minor units away from a whole unit, which is refused.
        Assert.False(rounding.Apply(Draft(87.70m), "AO-1", "2026.1").Succeeded);
        // A stored adjustment that no longer fits its base is rejected.
        var stale = applied.Draft with { Lines = [applied.Draft.Lines[0] with { UnitPrice = 87.70m }, applied.Draft.Lines[1]] };
        // The stale draft keeps the 0.01 line but uses a price of 87.70: 99.98 plus 0.01 is 99.99,
        // which is not a whole unit. Validate throws instead of returning a result.
        Assert.Throws<ArgumentException>(() => rounding.Validate(stale, "AO-1", "2026.1"));
    }

    /// <summary>
    /// One table split over two rows, listed out of order and partly in lower case; the first row's
    /// empty Máximo marks the top bracket.
    /// </summary>
    private const string IrtCsv = """
        País;Ano;Grupo;Vigência;Referência;INSS trabalhador (%);INSS empresa (%);Deduz INSS;Mínimo;Máximo;Parcela fixa;Taxa IRT (%);Excesso de
        AO;2026;A;2026-01-01;Tabela 2026;3;8;Sim;150001;;12500;16;150000
        ao;2026;a;2026-01-01;Tabela 2026;3;8;sim;0;150000;0;0;0
        """;

    [Fact]
    public void Irt_csv_builds_one_policy_per_table_and_names_a_malformed_row()
    {
        // A single policy shows that the two rows merge despite the case differences, and the
        // brackets come back ordered by lower bound.
        var policy = Assert.Single(HrFiscalPolicyCsv.Read(new StringReader(IrtCsv)));
        Assert.Equal(("AO", "A", 3m), (policy.Country, policy.Group, policy.EmployeeInssPercent));
        Assert.Equal([0L, 150_001L], policy.Brackets.Select(bracket => bracket.Lower));
        var error = Assert.Throws<HrException>(() => HrFiscalPolicyCsv.Read(new StringReader(IrtCsv + "\nAO;2026;A;2026-01-01;Tabela 2026;3;8;Sim;0")));
        Assert.StartsWith("Linha 4:", error.Message);
    }

    [Fact]
    public void Monthly_payslip_withholds_inss_then_irt_on_the_net_base()
    {
        var policy = HrFiscalPolicyCsv.Read(new StringReader(IrtCsv))[0];
        var contract = new HrContract(1, 1, new DateOnly(2025, 6, 1), null, "Técnico", 200_000m, "AOA") { Id = 5 };
        var input = new HrPayrollInput(new DateOnly(2026, 2, 1), new HrEmployee("F001", "Ana") { Id = 1 }, [contract], [], [], [], [],
            new HashSet<DateOnly>(), [], policy, []);

        // Employer INSS, 8% of 200,000 = 16,000, is reported but not withheld. Net is 200,000 −
        // 6,000 − 19,540 = 174,460.
        var slip = PayrollCalculation.Calculate(input);

        // INSS 3% of 200,000 = 6,000; IRT on 194,000 = 12,500 + 16% of 44,000 = 19,540.
        Assert.Equal((200_000m, 6_000m, 16_000m, 194_000m, 19_540m, 174_460m),
            (slip.Gross, slip.EmployeeInss, slip.EmployerInss, slip.IrtBase, slip.Irt, slip.Net));
        Assert.Throws<HrException>(() => PayrollCalculation.Calculate(input with { Policy = policy with { Group = "C" } }));
    }

    [Fact]
    public void Formula_preview_runs_steps_and_blocks_those_after_an_error()
    {
        HrFormulaStep Step(HrFormulaOperation operation, decimal value) => new(operation, new HrFormulaOperand(HrFormulaOperandKind.Constant) { Constant = value });
        // Steps act in order on a running value: 10% of 100,000 is 10,000, and adding 50% of that
        // gives 15,000.
        var ok = PayrollFormulaComposition.Preview(100_000m, [Step(HrFormulaOperation.PercentOf, 10), Step(HrFormulaOperation.AddPercent, 50)]);
        Assert.Equal(15_000m, ok.Result);

        // The zero divisor fails step one, so Result is null and the later Add is marked Blocked
        // instead of being run.
        var failed = PayrollFormulaComposition.Preview(100m, [Step(HrFormulaOperation.Divide, 0), Step(HrFormulaOperation.Add, 1)]);
        Assert.Null(failed.Result);
        Assert.Equal("A parcela divide por zero.", failed.Error);
        Assert.True(failed.Steps[1].Blocked);
    }

    [Fact]
    public void Purchase_plan_suggests_up_to_target_and_ranks_abc()
    {
        var today = new DateOnly(2026, 3, 31);
        var filter = new PurchasePlanningFilter(new DateOnly(2026, 1, 1), today, new DateOnly(2025, 1, 1), 1, ReplenishmentRule.Ideal, 30, true, false);
        PurchasePlanningArticle Article(int id) => new(id, "A" + id, "Artigo " + id, "un", true, true, 10m, 50m);
        var plan = PurchasePlanner.Build(filter, today, [Article(1), Article(2), Article(3)],
            [new(1, "AOA", true, 10, 70m), new(2, "AOA", true, 5, 20m), new(3, "AOA", true, 1, 10m)],
            [new(1, "Central", "L1", "", 30m, null), new(1, "Central", "L2", "", 5m, new DateTime(2026, 3, 1)), new(1, "Central", "L3", "", 10m, new DateTime(2026, 4, 10))], []);

        // Stock 45 less 5 expired and 10 expiring leaves 30 available; target 50 suggests 20.
        var first = plan.Items.Single(item => item.ArticleId == 1);
        // Lot L2's date lies before today and L3's lies ten days after it; L1 has no date and
        // counts in full.
        Assert.Equal((45m, 30m, 20m), (first.Stock, first.Available, first.Suggested));
        Assert.Equal([PurchaseAbcClass.A, PurchaseAbcClass.A, PurchaseAbcClass.B], plan.Abc.Select(item => item.Class));
        // Validate returns a message rather than throwing when the range ends after today.
        Assert.NotNull(PurchasePlanner.Validate(filter with { To = today.AddDays(1) }, today));
    }

    [Fact]
    public void Accounting_book_posts_balanced_entries_and_guards_closing_and_reversal()
    {
        var book = AccountingBook.CreateSample();
        var november = book.Summarize(AccountingBook.InitialMonth);
        // The expense of 40,000 + 5,600 VAT keeps the 1,600 non-deductible VAT; one draft remains.
        Assert.Equal((100_000m, 41_600m, 14_000m, 4_000m, 1), (november.Income, november.Expenses, november.OutputVat, november.InputVat, november.Pending));
        Assert.Equal(54_000m, book.Statement("CLI", AccountingBook.InitialMonth).Closing);
        Assert.Throws<AccountingException>(() => book.Close(AccountingBook.InitialMonth));

        var sale = book.Entries.Single(entry => entry.Reference == "FT DEMO/001");
        book.Reverse(sale.Id, new DateOnly(2026, 11, 30), "Erro de registo");
        // Reversing the sale removes its 100,000 plus 14,000 VAT from CLI, taking the closing
        // balance from 54,000 to −60,000.
        Assert.Equal(54_000m - 114_000m, book.Statement("CLI", AccountingBook.InitialMonth).Closing);
        Assert.Throws<AccountingException>(() => book.Reverse(sale.Id, new DateOnly(2026, 11, 30), "De novo"));
        Assert.Throws<AccountingException>(() => book.Prepare(new AccountingOperationInput(AccountingOperation.Receipt,
            new DateOnly(2026, 11, 20), "TES", "RC", "Recebimento", "Cliente", "", 100m, Tax: 14m)));
    }

    [Fact]
    public void Employment_history_merges_adjacent_periods_and_deducts_unjustified_hours()
    {
        var asOf = new DateOnly(2021, 1, 31);
        HrEmploymentHistoryPeriod Period(int id, DateOnly start, DateOnly? end, bool current) =>
            new(id, start, end, null, current, "VB6") { WeekdayHours = 8m };
        var result = HrEmploymentHistoryMath.Calculate(1, 10, asOf,
            [Period(1, new(2020, 1, 1), new(2020, 12, 31), false), Period(2, new(2021, 1, 1), null, true),
             Period(3, new(2019, 1, 1), new(2019, 6, 30), false) with { IsVoided = true }],
            absences: [new(7, new DateOnly(2021, 1, 5), 4m, "horas", true, "VB6"), new(8, new DateOnly(2021, 1, 6), 1m, "D", false, "VB6")]);

        var interval = Assert.Single(result.Intervals);
        Assert.Equal((new DateOnly(2020, 1, 1), asOf), (interval.Start, interval.End));
        // The voided 2019 period is ignored and the others merge into one span: 366 days of 2020
        // plus 31 days of January 2021 gives 397. Record 7's 4 hours over 8 weekday hours is 0.5
        // day; record 8 deducts nothing.
        Assert.Equal((397m, 0.5m, 396.5m), (result.GrossEmploymentDays, result.UnjustifiedAbsenceDays, result.EffectiveDays));
    }
}
