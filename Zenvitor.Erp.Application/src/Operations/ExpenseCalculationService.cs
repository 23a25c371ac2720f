/*
 * Defines the row, page and save-result records for expenses, plus a static service that checks
 * and reconciles expense amounts. ReconcileLineAmount takes one edited field of a line, rebuilds
 * the other two so that net plus tax equals total, and throws ArgumentException on bad input.
 * Calculate sums every line of a draft into a preview and collects problems as messages instead of
 * throwing. Both enforce the same limit: amounts below 10^20 with at most 8 decimal places.
 * FinancialRubricOption is a separate id-and-name option with an optional parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.Erp.Application.Operations;

public sealed record ExpenseListRow(
    ExpenseKey Key, DateTime Date, string Reference, string Supplier, string Currency,
    decimal? NetAmount, decimal? TaxAmount, decimal? TotalAmount, string State)
{
    /// <summary>
    /// Defaults to an empty string, so a row built without a type name never carries null.
    /// </summary>
    public string TypeName { get; init; } = "";
}

public sealed record ExpensePage(IReadOnlyList<ExpenseListRow> Rows, long TotalRows, int Page, int PageSize, IReadOnlyList<string> Warnings);

public sealed record ExpenseSaveResult(ExpenseSaveStatus Status, string Message, long? Id = null, long? Version = null);

public static class ExpenseCalculationService
{
    public static ExpenseLineDraft ReconcileLineAmount(ExpenseLineDraft line, ExpenseLineAmountField field, decimal input)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Legacy snapshot lines are rejected before any amount is checked.
        if (line.IsLegacySnapshot)
        {
            throw new ArgumentException("Os montantes históricos não podem ser recalculados.");
        }
        // 10^20 as an exclusive bound allows 20 integer digits. The rounding comparison rejects
        // more than 8 decimals, so 1.123456789 fails and 1.12345678 passes.
        static void Amount(decimal value)
        {
            if (value < 0m || value >= 100_000_000_000_000_000_000m || decimal.Round(value, 8) != value)
            {
                throw new ArgumentException("Introduza um montante não negativo, com até 20 algarismos inteiros e 8 casas decimais.");
            }
        }
        Amount(input);
        decimal net;
        decimal tax;
        decimal total;
        try
        {
            // The stored component that is kept is validated before it is reused. For Total, an
            // input of 121 with tax 21 gives net 100. A total below the tax is rejected, so net
            // never goes negative.
            switch (field)
            {
                case ExpenseLineAmountField.Net:
                    Amount(line.TaxAmount);
                    net = input;
                    tax = line.TaxAmount;
                    total = net + tax;
                    break;
                case ExpenseLineAmountField.Tax:
                    Amount(line.NetAmount);
                    net = line.NetAmount;
                    tax = input;
                    total = net + tax;
                    break;
                case ExpenseLineAmountField.Total:
                    Amount(line.TaxAmount);
                    tax = line.TaxAmount;
                    if (input < tax) throw new ArgumentException("O total declarado não pode ser inferior ao imposto declarado.");
                    total = input;
                    net = total - tax;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(field));
            }
        }
        catch (OverflowException) { throw new ArgumentException("Os montantes excedem a precisão disponível."); }
        // The derived values are checked again because two valid parts can still sum to 10^20 or
        // more, for example two values of 6×10^19.
        Amount(net); Amount(tax); Amount(total);
        return line with { NetAmount = net, TaxAmount = tax, TotalAmount = total };
    }

    public static ExpensePreview Calculate(ExpenseDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var issues = new List<string>();
        // This early return reports zero totals but still echoes the draft's withholding.
        if (draft.Lines is null || draft.Lines.Count is < 1 or > 500)
        {
            return new(0m, 0m, 0m, draft.WithholdingAmount, 0m, new[] { "Introduza de 1 a 500 rubricas." }, Array.Empty<string>());
        }
        decimal net = 0m, tax = 0m, gross = 0m, payable = 0m;
        try
        {
            foreach (var line in draft.Lines)
            {
                if (line is null) issues.Add("Uma rubrica está incompleta.");
                else
                {
                    // Invalid lines only add messages and are still summed below, so the preview
                    // totals always reflect the declared values.
                    if (line.NetAmount < 0m || line.TaxAmount < 0m || line.TotalAmount <= 0m) issues.Add("Cada rubrica precisa de valores não negativos e de um total positivo.");
                    if (line.NetAmount + line.TaxAmount != line.TotalAmount) issues.Add("O valor líquido e o imposto devem reconciliar com o total declarado em cada rubrica.");
                    foreach (var value in new[] { line.NetAmount, line.TaxAmount, line.TotalAmount })
                    {
                        if (Math.Abs(value) >= 100_000_000_000_000_000_000m || decimal.Round(value, 8) != value) issues.Add("Os valores admitem até 20 algarismos inteiros e 8 casas decimais, sem arredondamento silencioso.");
                    }
                    net += line.NetAmount;
                    tax += line.TaxAmount;
                    gross += line.TotalAmount;
                }
            }
            // Withholding is bounded by the summed gross. With gross 123 and withholding 23,
            // payable becomes 100.
            if (draft.WithholdingAmount < 0m || draft.WithholdingAmount > gross) issues.Add("A retenção deve estar entre zero e o total do documento.");
            if (draft.WithholdingAmount != decimal.Round(draft.WithholdingAmount, 8)) issues.Add("A retenção admite até 8 casas decimais.");
            payable = gross - draft.WithholdingAmount;
            // Each total that breaks the limit adds the same text, and the Distinct call on return
            // collapses the repeats.
            foreach (var value in new[] { net, tax, gross, payable })
            {
                if (Math.Abs(value) >= 100_000_000_000_000_000_000m) issues.Add("Os totais excedem os 20 algarismos inteiros disponíveis.");
            }
        }
        catch (OverflowException)
        {
            issues.Add("Os totais excedem a precisão disponível.");
        }
        return new(net, tax, gross, draft.WithholdingAmount, payable, issues.Distinct().ToArray(),
            new[] { "Valores declarados do documento de origem; o registo não emite factura, não produz SAF-T e não executa pagamentos." });
    }
}

public sealed record FinancialRubricOption(int Id, string Name, int? ParentId = null)
{
    /// <summary>
    /// Gives id 0, an empty name and no parent.
    /// </summary>
    public FinancialRubricOption() : this(0, "", null)
    {
    }
}
