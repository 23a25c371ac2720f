/*
 * Checks proposed article values, optionally against the snapshot loaded earlier, and returns the
 * first Portuguese error message found, or null when every check passes. With no original, every
 * rule applies as for a new article. With an original, most range checks apply only to fields
 * whose value differs, so an out-of-range value already stored does not block a save when it is
 * sent back unchanged. The code is the exception and must stay identical. Checks run in a fixed
 * order and the first failure wins.
 */
using System.Globalization;

namespace Zenvitor.Erp.Application.Operations;

public static class ArticleEditValidation
{
    /// <summary>
    /// Throws ArgumentNullException when values is null; a null original means the article is new.
    /// </summary>
    public static string? Validate(ArticleEditSnapshot? original, ArticleEditValues values)
    {
        ArgumentNullException.ThrowIfNull(values);

        if (values.OperationId == Guid.Empty)
            return "A operação de gravação não é válida. Reabra a ficha.";

        if (string.IsNullOrWhiteSpace(values.Code) || values.Code.Length > 20)
            return "Indique um código de artigo até 20 caracteres.";

        // Control characters are always rejected, but surrounding spaces only for new articles, so
        // an existing code that already has them still passes while unchanged.
        if (values.Code.Any(char.IsControl) || (original is null && values.Code != values.Code.Trim()))
            return "O código não pode conter controlos nem espaços no início ou no fim.";

        if (string.IsNullOrWhiteSpace(values.Designation) || values.Designation.Length > 200)
            return "Indique a designação do artigo até 200 caracteres.";

        // The comparison is ordinal, so even a case change such as "abc" to "ABC" is rejected.
        if (original is not null && !string.Equals(original.Values.Code, values.Code, StringComparison.Ordinal))
            return "O código de um artigo existente não pode ser alterado, pois identifica movimentos históricos.";

        foreach (var (value, max, label) in new[]
        {
            (values.Ean, 25, "EAN"),
            (values.Description, 255, "Descrição"),
            (values.References, 255, "Referências"),
            (values.ManufacturerReference, 255, "Referência do fabricante"),
            (values.Model, 255, "Modelo"),
            (values.ShortDescription, 255, "Descrição curta"),
            (values.Message, 255, "Mensagem"),
            (values.StockBarcode, 80, "Código de barras de stock"),
            (values.WholesaleBarcode, 80, "Código de barras de compra"),
            (values.RetailBarcode, 80, "Código de barras de venda")
        })
        {
            // A null field passes, because a lifted comparison with null is false.
            if (value?.Length > max)
                return $"{label}: máximo de {max} caracteres.";
        }

        foreach (var (value, label) in new[]
        {
            (values.MinimumStock, "Stock mínimo"),
            (values.IdealStock, "Stock ideal"),
            (values.Length, "Comprimento"),
            (values.Width, "Largura"),
            (values.Height, "Altura"),
            (values.Area, "Área"),
            (values.Volume, "Volume"),
            (values.GrossWeight, "Peso bruto"),
            (values.Points, "Pontos")
        })
        {
            // Null passes, since "is < 0" is false for null; for example a stored MinimumStock of
            // -5 sent again as -5 passes, while changing it to -4 fails.
            if (value is < 0 && Changed(original, values, label)) return $"{label} não pode ser negativo.";
        }

        if (original is null || values.WarrantyDays != original.Values.WarrantyDays)
        {
            // The short.MaxValue bound is the 32767 in the message; null passes.
            if (values.WarrantyDays is < 0 or > short.MaxValue)
                return "Garantia e prazo de devolução admitem de 0 a 32767 dias.";
        }
        if (original is null || values.ReturnDays != original.Values.ReturnDays)
        {
            if (values.ReturnDays is < 0 or > short.MaxValue)
                return "Garantia e prazo de devolução admitem de 0 a 32767 dias.";
        }

        if (original is null || values.Withholding != original.Values.Withholding)
        {
            // Only whole percentages pass: 12.5 truncates to 12 and fails, while 12.0 equals its
            // truncation and passes.
            if (values.Withholding is < 0 or > 100 || (values.Withholding is not null && values.Withholding != decimal.Truncate(values.Withholding.Value)))
                return "A retenção admite uma percentagem inteira entre 0 e 100.";
        }
        if (original is null || values.MaximumDiscount != original.Values.MaximumDiscount)
        {
            if (values.MaximumDiscount is < 0 or > 100)
                return "O desconto máximo deve estar entre 0 e 100%.";
        }

        if (original is null || values.PreparationTime != original.Values.PreparationTime)
        {
            // A blank time is accepted; "23:59:59" passes, while "1.00:00:00" parses as one day
            // and fails.
            if (!string.IsNullOrWhiteSpace(values.PreparationTime)
                && (!TimeSpan.TryParse(values.PreparationTime, CultureInfo.InvariantCulture, out var time)
                    || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1)))
                return "Indique o tempo de preparação no formato HH:mm:ss, inferior a 24 horas.";
        }

        if (values.Prices.Count > 500)
            return "A ficha admite até 500 contextos de preço.";

        // This runs before the row loop, because SingleOrDefault there throws when two original
        // rows share a RowId; a null original yields null here, which is not true.
        if (original?.Values.Prices
                .Where(p => p.RowId is not null)
                .GroupBy(p => p.RowId)
                .Any(g => g.Count() > 1) == true)
            return "A ficha original de preços não é válida. Volte a abrir o artigo.";

        // Rows without a RowId are left out, so any number of them may be sent.
        if (values.Prices.Where(p => p.RowId is not null).GroupBy(p => p.RowId).Any(g => g.Count() > 1))
            return "Existem linhas de preço repetidas.";

        foreach (var row in values.Prices)
        {
            if (row.Lot?.Length > 150 || row.Color?.Length > 255)
                return "Lote: máximo 150 caracteres; cor: máximo 255.";
            // A row with no RowId or no match gets a null existing, so all three of its prices are
            // checked.
            var existing = original?.Values.Prices.SingleOrDefault(p => p.RowId is not null && p.RowId == row.RowId);
            foreach (var (value, oldValue) in new[] { (row.Price1, existing?.Price1), (row.Price2, existing?.Price2), (row.Price3, existing?.Price3) })
            {
                // An unchanged price on a matched row is skipped, so a stored negative price may
                // be kept; a null price fails "< 0" and passes.
                if (existing is not null && value == oldValue) continue;
                if (value < 0)
                    return "Os novos preços líquidos não podem ser negativos.";
            }
        }

        return null;
    }

    /// <summary>
    /// The label picks the field, so it must match the loop's labels exactly; an unknown label
    /// counts as changed, which keeps the check on.
    /// </summary>
    private static bool Changed(ArticleEditSnapshot? original, ArticleEditValues values, string field)
        => original is null || field switch
        {
            "Stock mínimo" => original.Values.MinimumStock != values.MinimumStock,
            "Stock ideal" => original.Values.IdealStock != values.IdealStock,
            "Comprimento" => original.Values.Length != values.Length,
            "Largura" => original.Values.Width != values.Width,
            "Altura" => original.Values.Height != values.Height,
            "Área" => original.Values.Area != values.Area,
            "Volume" => original.Values.Volume != values.Volume,
            "Peso bruto" => original.Values.GrossWeight != values.GrossWeight,
            "Pontos" => original.Values.Points != values.Points,
            _ => true
        };
}
