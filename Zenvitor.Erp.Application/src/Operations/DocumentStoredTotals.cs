namespace Zenvitor.Erp.Application.Operations;

/// <summary>Totais armazenados da última versão criada, quando existe.</summary>
/// <param name="Total">Total armazenado, quando existe.</param>
/// <param name="Tax">Imposto armazenado, quando existe.</param>
/// <param name="Discount">Desconto armazenado, quando existe.</param>
/// <param name="Paid">Montante pago/liquidado quando há recibo.</param>
/// <param name="Charges">Juros e moratórias acordados no documento.</param>
public sealed record DocumentStoredTotals(
    decimal? Total,
    decimal? Tax,
    decimal? Discount,
    decimal? Paid,
    decimal? Charges);
