/*
 * Pins the Angolan IRPS preview: its scenario list, its tax estimates, the social deduction
 * ceiling and the filing deadlines. Each test calls static IrpsPreview members directly with fixed
 * dates and amounts, so no database or shared state is involved.
 */
using Zenvitor.Fiscal.Angola;

namespace Zenvitor.Tests;

public class FiscalAngolaTests
{
    [Fact]
    public void Every_case_has_one_scenario_with_a_label()
    {
        // Assert.Single with a predicate fails on zero or on two scenarios for a case, so each
        // enum value must appear exactly once and carry a non-blank label.
        foreach (var kind in Enum.GetValues<IrpsCase>())
            Assert.False(string.IsNullOrWhiteSpace(Assert.Single(IrpsPreview.Scenarios, item => item.Case == kind).Label));
    }

    [Fact]
    public void Estimates_go_through_the_fiscal_calculator_above_the_exemption()
    {
        var day = new DateOnly(2026, 6, 30);
        // A bonus equal to the base salary is taxed at 10% by the calculator; rent at 25% of 60%.
        var bonus = IrpsPreview.Estimate(IrpsCase.HolidayOrChristmasBonus, 300_000m, day, 300_000m);
        Assert.Equal((300_000m, 30_000m), (bonus.Basis, bonus.Tax));
        var rent = IrpsPreview.Estimate(IrpsCase.RentWithAccounting, 1_000_000m, day);
        Assert.Equal((600_000m, 150_000m), (rent.Basis, rent.Tax));
        // With a base salary of 250,000, the 300,000 bonus gets no tax figure, and the estimate
        // leaves Tax null.
        Assert.Null(IrpsPreview.Estimate(IrpsCase.HolidayOrChristmasBonus, 300_000m, day, 250_000m).Tax);
        // Monthly employment up to the exemption pays nothing; above it needs the table.
        Assert.Equal(0m, IrpsPreview.Estimate(IrpsCase.MonthlyEmployment, 150_000m, day).Tax);
        Assert.Null(IrpsPreview.Estimate(IrpsCase.MonthlyEmployment, 150_000.01m, day).Tax);
        // An amount with a third decimal place, 1.005, is rejected rather than estimated.
        Assert.Throws<ArgumentOutOfRangeException>(() => IrpsPreview.Estimate(IrpsCase.Services, 1.005m, day));
    }

    [Fact]
    public void Social_deduction_is_capped()
    {
        Assert.Equal(1_200_000m, IrpsPreview.SocialDeductionCeiling(5_000_000m, 2_000_000m, 0m, 0m));
        Assert.Equal(600_000m, IrpsPreview.SocialDeductionCeiling(2_000_000m, 500_000m, 200_000m, 100_000m));
    }

    [Fact]
    public void Deadlines_move_back_over_weekends_and_holidays()
    {
        // The holiday set holds Tuesday 31 March 2026, which the second row moves back to Monday
        // 30 March. The fourth date, Saturday 28 February 2026, becomes Friday 27 February in the
        // third row.
        var rows = IrpsPreview.Deadlines(new DateOnly(2026, 2, 1), new DateOnly(2026, 2, 1), new DateOnly(2026, 3, 10),
            new DateOnly(2026, 2, 28), new HashSet<DateOnly> { new(2026, 3, 31) });
        Assert.Equal(new DateOnly?[] { new(2027, 3, 15), new(2026, 3, 30), new(2026, 2, 27), new(2027, 3, 31), new(2026, 4, 30) },
            rows.Select(row => row.Due).ToArray());
        // With the fourth date null, the third row has no due date at all.
        Assert.Null(IrpsPreview.Deadlines(new DateOnly(2026, 2, 1), new DateOnly(2026, 2, 1), new DateOnly(2026, 3, 10), null, new HashSet<DateOnly>())[2].Due);
    }
}
