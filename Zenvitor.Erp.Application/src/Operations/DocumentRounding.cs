/*
 * Adds, checks and strips a single technical rounding line on a document draft so that its total
 * becomes a whole currency unit, but only when the gap is exactly one minor unit. Apply strips any
 * existing adjustment, recalculates the base preview with DocumentCalculationService and derives
 * the target through TryAdjustment. It then appends a fixed-shape line carrying a snapshot of that
 * calculation and checks the result with the preview-based Validate. Reconcile reruns Apply on a
 * reopened draft and drops the adjustment when it no longer fits. Rule breaches are raised as
 * ArgumentException; Apply turns them into failed results, while both Validate overloads let them
 * propagate.
 */
namespace Zenvitor.Erp.Application.Operations;

using System;
using System.Linq;

/// <summary>
/// On failure, Draft is the input draft from Apply or the draft without its adjustment from
/// Reconcile, and the totals stay zero when the failure came from an exception.
/// </summary>
public sealed record DocumentRoundingResult(
    bool Succeeded,
    DocumentDraft Draft,
    string Message,
    decimal BaseTotal = 0m,
    decimal TargetTotal = 0m,
    decimal Adjustment = 0m);

/// <summary>
/// Adds an exact technical line when a committed currency reduction would otherwise invalidate a source.
/// The service never changes descriptions, taxes, quantities, prices, movements, or the selected currency.
/// </summary>
public sealed class DocumentRoundingService
{
    /// <summary>
    /// Written into every new snapshot and compared by Validate, so changing it makes each stored
    /// adjustment fail until it is recalculated.
    /// </summary>
    public const string PolicyVersion = "whole-minor-unit-preview-v1";
    /// <summary>
    /// ValidateShape requires this code and the description below verbatim, so an adjustment line
    /// with any other value is rejected.
    /// </summary>
    public const string AdjustmentCode = "ARREDONDAMENTO";
    public const string AdjustmentDescription = "Acerto técnico de arredondamento";

    /// <summary>
    /// An existing adjustment contributes only its key, so re-applying keeps the line identity
    /// while the amount comes from the fresh base preview. When targetTotal is given, it must equal
    /// the computed whole-unit target, e.g. 100 for a base of 99.99.
    /// </summary>
    public DocumentRoundingResult Apply(
        DocumentDraft draft,
        string companyKey,
        string ruleSetVersion,
        int currencyDecimals = 2,
        decimal? targetTotal = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        try
        {
            CheckIdentities(draft);

            // Only active adjustment lines count, and a second one is refused rather than merged.
            var existing = draft.Lines.Where(line => !line.IsRemoved && line.Kind == DocumentLineKind.RoundingAdjustment).ToArray();
            if (existing.Length > 1) throw Invalid("Só é permitido um acerto de arredondamento no documento.");
            if (existing.Length == 1) ValidateShape(existing[0]);

            // Remove drops every adjustment line, removed or not, so the preview reflects only the
            // other lines.
            var baseDraft = Remove(draft);
            var preview = new DocumentCalculationService().Calculate(baseDraft, companyKey, ruleSetVersion, currencyDecimals);
            // On this failure TargetTotal repeats the base total and no adjustment is reported.
            if (!TryAdjustment(preview.Total, currencyDecimals, out var target, out var adjustment))
                return new DocumentRoundingResult(false, draft, "O total só pode ser arredondado à unidade quando a diferença corresponde exactamente à menor unidade da moeda.", preview.Total, preview.Total, 0m);
            if (targetTotal.HasValue && targetTotal.Value != target)
                return new DocumentRoundingResult(false, draft, "O alvo indicado não corresponde ao arredondamento permitido à unidade mais próxima.", preview.Total, target);
            // These checks run after the arithmetic, so a total that cannot be rounded reports
            // that reason first.
            if (string.IsNullOrWhiteSpace(baseDraft.Header.CurrencyCode))
                throw Invalid("Seleccione a moeda antes de efectuar o acerto.");
            if (baseDraft.Header.ReturnProposalId is not null)
                throw Invalid("O rascunho de devolução vinculado preserva os valores da origem e não admite acertos de arredondamento.");
            // baseDraft holds no adjustment lines, so any active line here is not an adjustment.
            if (!baseDraft.Lines.Any(line => !line.IsRemoved))
                throw Invalid("O acerto exige pelo menos uma linha comercial.");

            // The signed adjustment goes into UnitPrice with quantity one; it is negative when the
            // base is rounded down, e.g. 100.01 gives -0.01.
            var line = new DocumentLine
            {
                Key = existing.Length == 1 ? existing[0].Key : Guid.NewGuid(),
                Kind = DocumentLineKind.RoundingAdjustment,
                Code = AdjustmentCode,
                Description = AdjustmentDescription,
                Quantity = 1,
                UnitPrice = adjustment,
                RoundingSnapshot = new(
                    PolicyVersion,
                    baseDraft.Header.CurrencyCode.Trim().ToUpperInvariant(),
                    currencyDecimals,
                    preview.Total,
                    target,
                    adjustment)
            };
            // The line is appended after the remaining lines of a draft already stripped of older
            // adjustments.
            var updated = baseDraft with { Lines = [.. baseDraft.Lines, line] };
            // Running the full validator applies the same rules a later reopen will, so an invalid
            // result falls into the catch below.
            Validate(updated, preview, currencyDecimals);
            return new DocumentRoundingResult(
                true,
                updated,
                "Acerto técnico de arredondamento aplicado à prévia; as bases e os impostos foram preservados.",
                preview.Total,
                target,
                adjustment);
        }
        catch (ArgumentException exception)
        {
            // Rule breaches from CheckIdentities, ValidateShape, TryAdjustment and Validate land
            // here and return the untouched input draft.
            return new DocumentRoundingResult(false, draft, exception.Message);
        }
        catch (OverflowException)
        {
            // Decimal arithmetic past its range also ends with the untouched input draft.
            return new DocumentRoundingResult(false, draft, "O valor excede a precisão suportada para o acerto.");
        }
    }

    /// <summary>
    /// Resolves a previously persisted adjustment for an opened draft. If the underlying draft changed,
    /// the adjustment is removed explicitly and the replacement preview is returned for reconciliation.
    /// </summary>
    public DocumentRoundingResult Reconcile(
        DocumentDraft draft,
        string companyKey,
        string ruleSetVersion,
        int currencyDecimals = 2)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // With no active adjustment nothing is recalculated and the draft is returned as a
        // success.
        if (!draft.Lines.Any(line => !line.IsRemoved && line.Kind == DocumentLineKind.RoundingAdjustment))
            return new DocumentRoundingResult(true, draft, "O documento não contém um acerto de arredondamento.");

        var result = Apply(draft, companyKey, ruleSetVersion, currencyDecimals);
        // On failure the adjustment is stripped and the message prefixed; both totals carry the
        // failed base total, which is zero when Apply failed by exception.
        return result.Succeeded ? result : new DocumentRoundingResult(false, Remove(draft), "O acerto anterior foi retirado. " + result.Message, result.BaseTotal, result.BaseTotal);
    }

    public DocumentDraft Remove(DocumentDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The filter checks kind only, so adjustment lines marked removed are dropped too.
        return draft with { Lines = [.. draft.Lines.Where(line => line.Kind != DocumentLineKind.RoundingAdjustment)] };
    }

    /// <summary>
    /// Validates that a persisted adjustment still matches the regenerated base preview.
    /// </summary>
    public decimal Validate(DocumentDraft draft, string companyKey, string ruleSetVersion, int currencyDecimals = 2)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The preview is built without the adjustment, the same way Apply computed it.
        var preview = new DocumentCalculationService().Calculate(Remove(draft), companyKey, ruleSetVersion, currencyDecimals);
        return Validate(draft, preview, currencyDecimals);
    }

    /// <summary>
    /// Validates the adjustment against a regenerated base preview without recalculating commercial lines.
    /// </summary>
    public decimal Validate(DocumentDraft draft, DocumentPreview basePreview, int currencyDecimals = 2)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(basePreview);
        CheckIdentities(draft);

        var all = draft.Lines.Where(line => !line.IsRemoved).ToArray();
        var rows = all.Where(line => line.Kind == DocumentLineKind.RoundingAdjustment).ToArray();
        // Returns zero when there is no active adjustment; otherwise it returns the checked
        // adjustment amount or throws.
        if (rows.Length == 0) return 0m;
        if (rows.Length != 1) throw Invalid("Só é permitido um acerto de arredondamento no documento.");

        var line = rows[0];
        ValidateShape(line);
        if (!all.Any(item => item.Kind == DocumentLineKind.Item))
            throw Invalid("O acerto exige pelo menos uma linha comercial.");
        if (draft.Header.ReturnProposalId is not null)
            throw Invalid("O rascunho de devolução vinculado não admite acertos de arredondamento.");
        // A preview with its own rounding or containing the adjustment's key was computed with the
        // adjustment included and would count it twice.
        if (basePreview.Rounding != 0m || basePreview.Lines.Any(item => item.Key == line.Key))
            throw Invalid("A validação do acerto exige uma prévia sem ajustes.");
        if (string.IsNullOrWhiteSpace(draft.Header.CurrencyCode))
            throw Invalid("Seleccione a moeda antes de efectuar o acerto.");

        var snapshot = line.RoundingSnapshot!;
        // The snapshot stores the trimmed, upper-cased code, so the header is trimmed and compared
        // without regard to case.
        if (snapshot.PolicyVersion != PolicyVersion || snapshot.CurrencyDecimals != currencyDecimals
            || !string.Equals(snapshot.CurrencyCode, draft.Header.CurrencyCode.Trim(), StringComparison.OrdinalIgnoreCase))
            throw Invalid("A moeda, a precisão ou a versão do acerto mudou; retire ou recalcule o acerto.");
        if (!TryAdjustment(basePreview.Total, currencyDecimals, out var target, out var adjustment))
            throw Invalid("O total actual não permite um acerto de uma única unidade mínima da moeda.");
        // Every stored figure must equal the freshly derived one, so any line change that moves
        // the base total invalidates the adjustment.
        if (line.UnitPrice != adjustment || snapshot.BaseTotal != basePreview.Total || snapshot.TargetTotal != target || snapshot.Adjustment != adjustment)
            throw Invalid("O acerto está desactualizado ou excede a diferença permitida; retire ou recalcule o acerto.");
        return adjustment;
    }

    /// <summary>
    /// Rounds half away from zero to a whole unit and accepts only a gap of exactly one minor unit.
    /// With 2 decimals the unit is 0.01: 99.99 gives target 100 and adjustment 0.01, 100.01 gives
    /// -0.01, 99.98 fails at 0.02 and 100.00 fails at 0.
    /// </summary>
    private static bool TryAdjustment(decimal total, int decimals, out decimal target, out decimal adjustment)
    {
        if (decimals is < 0 or > 8) throw Invalid("Precisão monetária inválida para o acerto.");
        target = decimal.Round(total, 0, MidpointRounding.AwayFromZero);
        adjustment = target - total;
        var minimumUnit = decimal.One;
        // Repeated division by 10 keeps the minor unit exact in decimal, e.g. 0.01 for 2 decimals.
        for (var index = 0; index < decimals; index++) minimumUnit /= 10;
        // A total with more decimals than the currency allows, or a currency with no decimals, is
        // never adjusted; target and adjustment are still set for callers that report them.
        if (decimal.Round(total, decimals, MidpointRounding.AwayFromZero) != total || decimals == 0)
            return false;
        return Math.Abs(adjustment) == minimumUnit;
    }

    private static void CheckIdentities(DocumentDraft draft)
    {
        // Only active lines count toward the 10,000 cap and the key checks, so a removed line may
        // share a key with an active one.
        var rows = draft.Lines.Where(line => !line.IsRemoved).ToArray();
        if (rows.Length > 10000
            || rows.Any(line => line.Key == Guid.Empty)
            || rows.Select(line => line.Key).Distinct().Count() != rows.Length)
            throw Invalid("As linhas devem ter identificadores únicos e válidos; limite de 10.000 linhas.");
        // Undefined kinds are rejected, and item lines may not carry rounding metadata.
        if (rows.Any(line => !Enum.IsDefined(line.Kind) || (line.Kind == DocumentLineKind.Item && line.RoundingSnapshot is not null)))
            throw Invalid("O tipo de linha ou os metadados de arredondamento são inválidos.");
    }

    private static void ValidateShape(DocumentLine line)
    {
        // Requires a snapshot, quantity one, the fixed code and description, and every article,
        // unit, pricing, discount, tax, withholding, warehouse, person, project, date, text,
        // stored-amount and return field left unset, so the line carries nothing beyond its
        // amount.
        if (line.RoundingSnapshot is null || line.Quantity != 1 || line.Code != AdjustmentCode || line.Description != AdjustmentDescription
            || line.ArticleId is not null || line.LegacyLineId is not null || line.Unit != "" || line.UnitId is not null || line.UnitFactor is not null
            || line.CatalogPriceListId is not null || line.CatalogPriceTier is not null || line.CatalogNetUnitPrice is not null
            || line.DiscountPercent != 0m || line.DiscountAmount is not null || line.TaxDefinitionId is not null || (line.PreviewTaxRate ?? 0m) != 0m || line.WithholdingPercent != 0m
            || line.WarehouseId is not null || line.SalespersonId is not null || line.ProjectId is not null || line.DeliveryDate is not null
            || line.Notes != "" || line.Lot != "" || line.Color != "" || line.SerialNumber != ""
            || line.DeliveredQuantity is not null || line.StoredLineTotal is not null || line.StoredTaxAmount is not null || line.StoredDiscountAmount is not null
            || line.ReturnSourceDocumentId is not null || line.ReturnSourceLineId is not null || line.ReturnSourceQuantityFactor is not null)
            throw Invalid("A linha técnica deve ter quantidade um, sem artigo, armazém, imposto, retenção, desconto ou movimentos associados.");
    }

    /// <summary>
    /// Apply catches ArgumentException, so every breach built here becomes a failed result there.
    /// </summary>
    private static ArgumentException Invalid(string message) => new(message);
}
