/*
 * Builds a non-fiscal preview of a document draft. Live item lines go through the fiscal
 * calculator with legacy preview parameters, and the calculator's line results, totals and trace
 * are mapped back into a DocumentPreview with warnings attached. The rounding service then checks
 * the preview, and any non-zero rounding is added as an explicit adjustment line.
 */
using Zenvitor.Fiscal.Core;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>Apresentação local não fiscal.</summary>
public sealed class DocumentCalculationService
{
    /// <summary>
    /// The decimals value sets the calculator's precision and is also passed to the rounding check,
    /// so both use the same scale.
    /// </summary>
    public DocumentPreview Calculate(DocumentDraft draft, string companyKey, string ruleSetVersion, int decimals = 2)
    {
        // A null draft throws here, before any line or header field is read.
        ArgumentNullException.ThrowIfNull(draft);
        // Only live item lines are taxed. Rounding-adjustment lines are left out here and appended
        // after the rounding check.
        var lines = draft.Lines.Where(static line => !line.IsRemoved && line.Kind == DocumentLineKind.Item).ToArray();
        // Each line gets one percent tax rule. A missing tax definition becomes "unconfigured" and
        // a missing rate becomes 0. A withholding rule is added only when the withholding percent
        // is non-zero. The header's tax-inclusive flag applies to the tax rule and not to
        // withholding, and freight plus other charges are passed as one charges amount.
        var result = new FiscalCalculator().Calculate(new FiscalDocumentInput(
            new FiscalContext(companyKey, "legacy-preview", ruleSetVersion, DateOnly.FromDateTime(draft.Header.Date), decimals),
            lines.Select(line => new FiscalLineInput(line.Key.ToString("D"), line.Quantity, line.UnitPrice, line.DiscountPercent,
                [new FiscalRule(line.TaxDefinitionId ?? "unconfigured", "legacy-preview", line.PreviewTaxRate ?? 0m, FiscalValueKind.Percent, draft.Header.PricesIncludeTax),
                    .. line.WithholdingPercent == 0m ? Array.Empty<FiscalRule>() : [new FiscalRule("withholding", "legacy-preview", line.WithholdingPercent, FiscalValueKind.Percent, false, true)]],
                line.DiscountAmount)).ToArray(),
            draft.Header.GlobalDiscountPercent, draft.Header.Freight + draft.Header.OtherCharges));
        // This warning is always present, so every preview carries at least one warning.
        var warnings = new List<string> { "Prévia técnica com parâmetros do legado; nenhum pacote fiscal de jurisdição foi validado. A emissão fiscal permanece bloqueada." };
        // These are the lines that were taxed at rate 0 under the "unconfigured" rule above.
        if (lines.Any(static line => line.TaxDefinitionId is null)) warnings.Add("Existem linhas sem definição fiscal configurada; rever antes de qualquer emissão futura.");
        if (result.Charges != 0m) warnings.Add("Encargos apresentados sem incidência fiscal adicional configurada.");
        // Line keys were formatted with "D" above, so Guid.Parse restores the original keys.
        var preview = new DocumentPreview(result.Lines.Select(line => new DocumentLinePreview(Guid.Parse(line.Key), line.Gross, line.LineDiscount, line.GlobalDiscount, line.Net, line.Tax, line.Withholding, line.Total)).ToArray(),
            result.Gross, result.Discount, result.Net, result.Tax, result.Withholding, result.Charges, result.Total, result.EngineVersion, result.Context.RuleSetVersion, warnings,
            result.Trace.Select(item => new DocumentTaxTrace(item.LineKey, item.RuleId, item.RuleVersion, item.Explanation, item.UnroundedBase, item.UnroundedAmount)).ToArray());
        // The rounding service compares the draft against the calculated preview at the same
        // precision.
        var rounding = new DocumentRoundingService().Validate(draft, preview, decimals);
        // Zero rounding returns the preview as calculated, without an adjustment line, its warning
        // or its trace entry.
        if (rounding == 0m) return preview;
        // Reached only for a non-zero rounding. Single throws unless exactly one live
        // rounding-adjustment line exists.
        var marker = draft.Lines.Single(static line => !line.IsRemoved && line.Kind == DocumentLineKind.RoundingAdjustment);
        // The adjustment changes only Total, Rounding, warnings and trace. Gross, discount, net,
        // tax and withholding stay as calculated.
        return preview with
        {
            Lines = [.. preview.Lines, new DocumentLinePreview(marker.Key, 0m, 0m, 0m, 0m, 0m, 0m, rounding)],
            Total = preview.Total + rounding,
            Rounding = rounding,
            Warnings = [.. preview.Warnings, "Acerto técnico explícito de arredondamento, sem incidência fiscal ou movimento de stock; emissão fiscal bloqueada."],
            Trace = [.. preview.Trace ?? Array.Empty<DocumentTaxTrace>(), new DocumentTaxTrace(marker.Key.ToString("D"), "document-rounding", "whole-minor-unit-preview-v1",
                FormattableString.Invariant($"Acerto técnico de {preview.Total} para {preview.Total + rounding}; menor unidade da moeda, precisão {decimals}. Bases, impostos e descontos preservados."), preview.Total, rounding)]
        };
    }
}
