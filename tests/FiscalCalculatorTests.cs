/*
 * Works one two-line sales document through FiscalCalculator and pins each line's net, tax and
 * total plus the document totals. The document covers a line discount, a global discount, a
 * percentage VAT rule and a fixed stamp rule.
 */
using Zenvitor.Fiscal.Core;

namespace Zenvitor.Tests;

public class FiscalCalculatorTests
{
    [Fact]
    public void Two_lines_with_percent_and_fixed_taxes_and_a_global_discount()
    {
        var context = new FiscalContext("AO-1", "AGT", "2026.1", new DateOnly(2026, 3, 1));
        var vat = new FiscalRule("IVA14", "1", 14m);
        // With FiscalValueKind.Fixed, 50 is an amount added to the line's tax, not a percentage.
        var stamp = new FiscalRule("SELO", "1", 50m, FiscalValueKind.Fixed);
        var input = new FiscalDocumentInput(context,
            [new FiscalLineInput("1", 2m, 100m, 10m, [vat]), new FiscalLineInput("2", 1m, 300m, 0m, [vat, stamp])],
            GlobalDiscountPercent: 5m);

        var result = new FiscalCalculator().Calculate(input);

        // Line 1: 200 gross, 20 line discount, 9 global discount, 171 net, 23.94 VAT.
        Assert.Equal(171m, result.Lines[0].Net);
        Assert.Equal(23.94m, result.Lines[0].Tax);
        Assert.Equal(194.94m, result.Lines[0].Total);
        // Line 2: 300 gross, 15 global discount, 285 net, 39.90 VAT plus the 50 stamp.
        Assert.Equal(89.90m, result.Lines[1].Tax);
        Assert.Equal(374.90m, result.Lines[1].Total);
        // Gross is 200 + 300; the discount is 20 + 9 + 15 = 44.
        Assert.Equal(500m, result.Gross);
        Assert.Equal(44m, result.Discount);
        // Tax is 23.94 + 89.90, and the total is the net 171 + 285 = 456 plus that tax.
        Assert.Equal(113.84m, result.Tax);
        Assert.Equal(569.84m, result.Total);
    }
}
