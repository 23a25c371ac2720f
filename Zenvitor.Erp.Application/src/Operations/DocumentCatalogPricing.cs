using Zenvitor.Fiscal.Core;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>Converte o preço de catálogo para o preço de unidade da linha documental sem mutar o catálogo.</summary>
public static class DocumentCatalogPricing
{
    public static decimal ToEntryPrice(decimal netPrice, decimal taxRate, bool pricesIncludeTax) => Prepare(netPrice, taxRate, pricesIncludeTax).Price;

    /// <summary>Normaliza o preço antes do motor fiscal e sinaliza quando o cálculo produziu montante acima da precisão fiscal.</summary>
    public static DocumentCatalogEntryPrice Prepare(decimal netPrice, decimal taxRate, bool pricesIncludeTax)
    {
        // Either negative value throws.
        if (netPrice < 0m || taxRate < 0m) throw new ArgumentOutOfRangeException(nameof(netPrice), "O preço e a taxa devem ser não negativos.");
        // Eight decimals is the boundary precision. For example, 1.123456789 becomes 1.12345679
        // and WasRounded is true.
        var boundaryPrice = Decimal.Round(netPrice, 8, MidpointRounding.AwayFromZero);
        if (!pricesIncludeTax) return new DocumentCatalogEntryPrice(boundaryPrice, boundaryPrice != netPrice);
        // For a tax-inclusive entry, one unit at the net price runs through the calculator at 8
        // decimals, and its total becomes the entry price.
        var result = new FiscalCalculator().Calculate(new FiscalDocumentInput(
            new FiscalContext("catalogue-selection", "neutral", "catalogue-price-v1", new DateOnly(2000, 1, 1), 8),
            [new FiscalLineInput("unit", 1m, netPrice, 0m, [new FiscalRule("catalogue-tax", "catalogue-price-v1", taxRate, FiscalValueKind.Percent, false)])], 0m, 0m));
        // Also flags rounding when any unrounded trace amount carries more than 8 decimals.
        return new DocumentCatalogEntryPrice(result.Total,
            boundaryPrice != netPrice || result.Trace.Any(trace => Decimal.Round(trace.UnroundedAmount, 8, MidpointRounding.AwayFromZero) != trace.UnroundedAmount));
    }
}

public readonly record struct DocumentCatalogEntryPrice(decimal Price, bool WasRounded);
