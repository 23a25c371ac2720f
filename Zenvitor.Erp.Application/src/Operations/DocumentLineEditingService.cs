/*
 * Edits one document line by setting a percentage discount, setting an amount discount or editing
 * its final total. It returns either the edited line with its recalculated total, or the unchanged
 * line with a displayable message. Every total comes from running a one-line draft through
 * DocumentCalculationService, and calculation exceptions become failures instead of escaping.
 * EditFinalTotal works backwards: it counts unit prices in ticks of 0.00000001, uses two
 * bisections to find the lowest and highest tick that give exactly the target, and returns the
 * middle tick. No state is kept between calls.
 */
using System.Numerics;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>Resultado atómico de uma edição de linha. Message é sempre apresentável.</summary>
public sealed record DocumentLineEditResult(
    bool Succeeded,
    DocumentLine Line,
    string Message,
    decimal? CalculatedTotal = null);

/// <summary>Serviço puro para descontos percentual/em valor e total final de uma linha.</summary>
public sealed class DocumentLineEditingService
{
    /// <remarks>Desconto percentual é zero ou maior e no máximo 100 por cento.</remarks>
    public DocumentLineEditResult SetDiscountPercent(
        DocumentLine line,
        DocumentHeader header,
        decimal value,
        string companyKey,
        string ruleSetVersion,
        int currencyDecimals = 2)
    {
        // The range is inclusive, so 0 and 100 pass and 100.01 fails. Clearing DiscountAmount
        // leaves the percentage as the only discount on the line.
        if (value < 0 || value > 100)
        {
            return Fail(line, "O desconto deve estar entre 0 e 100 por cento.");
        }

        return ForwardEdit(
            line,
            line with { DiscountPercent = value, DiscountAmount = null },
            header,
            companyKey,
            ruleSetVersion,
            currencyDecimals,
            "Desconto percentual actualizado.");
    }

    /// <remarks>Desconto em valor é arredondado na moeda do documento.</remarks>
    public DocumentLineEditResult SetDiscountAmount(
        DocumentLine line,
        DocumentHeader header,
        decimal value,
        string companyKey,
        string ruleSetVersion,
        int currencyDecimals = 2)
    {
        if (value < 0)
        {
            return Fail(line, "O desconto em valor deve ser positivo ou zero.");
        }

        // The precision is checked before decimal.Round so that an invalid precision becomes a
        // message rather than an exception.
        if (currencyDecimals is < 0 or > 8)
        {
            return Fail(line, "Precisão monetária inválida.");
        }

        // AwayFromZero rounds 12.345 at 2 decimals to 12.35. Setting an amount also resets the
        // percentage to 0.
        var rounded = decimal.Round(value, currencyDecimals, MidpointRounding.AwayFromZero);
        return ForwardEdit(
            line,
            line with { DiscountAmount = rounded, DiscountPercent = 0 },
            header,
            companyKey,
            ruleSetVersion,
            currencyDecimals,
            "Desconto em valor actualizado.");
    }

    /// <remarks>
    /// Procura por bissecção, em oito casas decimais, o intervalo de preços cujo total
    /// coincide com o destino e escolhe o ponto médio desse intervalo; rejeita qualquer
    /// total que não seja representável na precisão suportada.
    /// </remarks>
    public DocumentLineEditResult EditFinalTotal(
        DocumentLine line,
        DocumentHeader header,
        decimal targetTotal,
        string companyKey,
        string ruleSetVersion,
        int currencyDecimals = 2)
    {
        // With zero quantity no price changes the total, and the price ceiling below divides by
        // the quantity.
        if (line.Quantity == 0)
        {
            return Fail(line, "Indique uma quantidade diferente de zero antes de editar o total.");
        }

        if (decimal.Round(line.Quantity, 8) != line.Quantity)
        {
            return Fail(line, "A quantidade admite até oito casas decimais.");
        }

        // The target must already be a rounded currency amount: at 2 decimals 10.01 passes and
        // 10.005 fails. The precision test runs first, so Round never sees an invalid precision.
        if (currencyDecimals is < 0 or > 8 ||
            decimal.Round(targetTotal, currencyDecimals, MidpointRounding.AwayFromZero) != targetTotal)
        {
            return Fail(line, "O total deve respeitar as casas decimais da moeda.");
        }

        // Only non-negative prices are searched, so the total's sign must match the quantity's. A
        // zero target is allowed whatever the quantity's sign.
        if (targetTotal != 0 && Math.Sign(targetTotal) != Math.Sign(line.Quantity))
        {
            return Fail(line, "O sinal do total deve acompanhar a quantidade.");
        }

        if (Math.Abs(targetTotal) > MaximumMoney)
        {
            return Fail(line, "O total excede a precisão suportada.");
        }

        var headerReduction = header.GlobalDiscountPercent;
        // Negative discounts, withholding or tax rates, and percentages above 100, are rejected
        // before any search.
        if (headerReduction is < 0 or > 100 ||
            line.DiscountPercent is < 0 or > 100 ||
            line.DiscountAmount < 0 ||
            line.WithholdingPercent is < 0 or > 100 ||
            line.PreviewTaxRate < 0)
        {
            return Fail(line, "Reveja os descontos, imposto e retenção antes de editar o total.");
        }

        try
        {
            // If the current price is already a valid non-negative 8-decimal price that yields the
            // target, the line is returned unchanged.
            if (line.UnitPrice >= 0 &&
                decimal.Round(line.UnitPrice, 8) == line.UnitPrice &&
                TryTotal(line, header, companyKey, ruleSetVersion, currencyDecimals, out var actual) &&
                actual == targetTotal)
            {
                return new DocumentLineEditResult(
                    true, line, "O total já corresponde ao preço actual.", actual);
            }

            // A zero target with no amount discount tries price zero before searching.
            if (targetTotal == 0 && line.DiscountAmount is null or 0)
            {
                var zeroPrice = line with { UnitPrice = 0 };
                if (TryTotal(zeroPrice, header, companyKey, ruleSetVersion, currencyDecimals, out var zeroTotal) &&
                    zeroTotal == 0)
                {
                    return new DocumentLineEditResult(
                        true, zeroPrice, "Preço unitário ajustado ao total zero.", 0);
                }
            }

            var wanted = Math.Abs(targetTotal);
            var quantity = Math.Abs(line.Quantity);
            // When prices exclude tax, a 23% rate gives a multiplier of 1.23. The net amount is
            // then capped at MaximumMoney/1.23, and the price at that divided by the absolute
            // quantity. Math.Max keeps a multiplier below 1 from raising the cap.
            var taxMultiplier = header.PricesIncludeTax ? 1m : 1m + line.PreviewTaxRate.GetValueOrDefault() / 100m;
            var maximumNetBeforeRounding = MaximumMoney / Math.Max(1m, taxMultiplier);
            var maximumPrice = Math.Min(MaximumMoney, maximumNetBeforeRounding / quantity);
            // high is the price ceiling in ticks, and maximumTicks keeps it for the second search.
            var high = new BigInteger(decimal.Floor(maximumPrice * PriceQuantum));
            var maximumTicks = high;
            var low = BigInteger.Zero;
            var request = (line, header, companyKey, ruleSetVersion, currencyDecimals, wanted);
            // If even the ceiling price cannot reach the wanted magnitude, no supported price can.
            if (high <= 0 || !Candidate(high, out _, ref request))
            {
                return Fail(line, "Não existe preço suportado que produza este total com os descontos e impostos seleccionados.");
            }

            // The first search finds the smallest tick whose absolute total reaches the wanted
            // value, assuming totals grow with price. The ceiling is below about 1e28 ticks, under
            // 2^94, so halving ends well within 128 attempts.
            for (var attempts = 0; low < high && attempts++ < 128; )
            {
                // Rounding the midpoint down, together with low = candidate + 1, guarantees
                // progress.
                var candidate = (low + high) / 2;
                if (Candidate(candidate, out _, ref request))
                {
                    high = candidate;
                    continue;
                }

                low = candidate + 1;
            }

            if (low != high)
            {
                return Fail(line, "Não foi possível resolver o preço dentro do limite de cálculo.");
            }

            var lower = high;
            // The first tick reaching the magnitude must hit the target exactly. Otherwise the
            // target falls between two consecutive rounded totals.
            if (!Candidate(lower, out var lowerTotal, ref request) || lowerTotal != targetTotal)
            {
                return Fail(line, "Este total não é representável com preço de oito casas decimais e o arredondamento da moeda.");
            }

            low = lower;
            high = maximumTicks;
            // The second search finds the largest tick that still gives exactly the target.
            for (var attempts = 0; low < high && attempts++ < 128; )
            {
                // The +1 rounds the midpoint up, so low = candidate still progresses and the loop
                // ends.
                var candidate = (low + high + 1) / 2;
                if (Candidate(candidate, out var total, ref request) && total == targetTotal)
                {
                    low = candidate;
                    continue;
                }

                high = candidate - 1;
            }

            if (low != high)
            {
                return Fail(line, "Não foi possível delimitar o arredondamento do preço.");
            }

            // This takes the middle of the matching tick range, rounded up: lower 1000 and low
            // 1003 give 1002.
            var midpoint = (lower + low + 1) / 2;
            var unitPrice = (decimal)midpoint / PriceQuantum;
            var candidateLine = line with { UnitPrice = unitPrice };
            // The chosen price is recalculated once more as a final check before returning.
            if (!TryTotal(candidateLine, header, companyKey, ruleSetVersion, currencyDecimals, out var calculatedTotal) ||
                calculatedTotal != targetTotal)
            {
                return Fail(line, "Este total não é representável com preço de oito casas decimais e o arredondamento da moeda.");
            }

            return new DocumentLineEditResult(
                true,
                candidateLine,
                "Preço unitário ajustado ao total final, incluindo descontos e impostos.",
                calculatedTotal);
        }
        catch (ArgumentException ex)
        {
            // Validation messages from the calculation are passed on to the caller.
            return Fail(line, ex.Message);
        }
        catch (OverflowException)
        {
            return Fail(line, "Os valores excedem a precisão suportada.");
        }
    }

    /// <summary>
    /// One tick is 0.00000001 of a price unit, matching the 8-decimal price precision.
    /// </summary>
    private static readonly decimal PriceQuantum = 100000000m;
    /// <summary>
    /// This is the largest accepted magnitude, with 20 integer digits and 8 decimals.
    /// </summary>
    private static readonly decimal MaximumMoney = 99999999999999999999.99999999m;

    /// <summary>
    /// On failure the original line is returned, so a caller never receives a half-applied edit.
    /// </summary>
    private static DocumentLineEditResult ForwardEdit(
        DocumentLine original,
        DocumentLine edited,
        DocumentHeader header,
        string company,
        string version,
        int decimals,
        string message)
    {
        try
        {
            var total = Total(edited, header, company, version, decimals);
            return new DocumentLineEditResult(true, edited, message, total);
        }
        catch (ArgumentException ex)
        {
            return Fail(original, ex.Message);
        }
        catch (OverflowException)
        {
            return Fail(original, "Os valores excedem a precisão suportada.");
        }
    }

    /// <summary>
    /// Turns argument and overflow failures into false with total 0, so searches can treat them as
    /// ordinary misses.
    /// </summary>
    private static bool TryTotal(
        DocumentLine line,
        DocumentHeader header,
        string company,
        string version,
        int decimals,
        out decimal total)
    {
        try
        {
            total = Total(line, header, company, version, decimals);
            return true;
        }
        catch (ArgumentException)
        {
            total = 0m;
            return false;
        }
        catch (OverflowException)
        {
            total = 0m;
            return false;
        }
    }

    /// <summary>
    /// Builds a draft holding only this line and reads back that line's total from a new
    /// calculation service.
    /// </summary>
    private static decimal Total(
        DocumentLine line,
        DocumentHeader header,
        string company,
        string version,
        int decimals)
    {
        var draft = new DocumentDraft { Header = header, Lines = new[] { line } };
        return new DocumentCalculationService().Calculate(draft, company, version, decimals).Lines.Single().Total;
    }

    private static DocumentLineEditResult Fail(DocumentLine line, string message) =>
        new(false, line, message);

    /// <summary>
    /// Tests one tick count as a unit price and reports whether its absolute total reaches the
    /// wanted magnitude. A failed calculation counts as not reaching it, while total still reports
    /// the computed value.
    /// </summary>
    private static bool Candidate(
        BigInteger ticks,
        out decimal total,
        ref (DocumentLine line,
             DocumentHeader header,
             string companyKey,
             string ruleSetVersion,
             int currencyDecimals,
             decimal wanted) request)
    {
        var candidate = request.line with { UnitPrice = (decimal)ticks / PriceQuantum };
        if (!TryTotal(candidate, request.header, request.companyKey, request.ruleSetVersion, request.currencyDecimals, out total))
        {
            return false;
        }

        return Math.Abs(total) >= request.wanted;
    }
}
