namespace Zenvitor.Erp.Application.Operations;

/// <summary>Totais de uma linha em pré-visualização, sem persistir registos fiscais.</summary>
/// <param name="Gross">Bruto da linha depois de quantidade, preço e desconto da linha.</param>
/// <param name="LineDiscount">Desconto total afeto à linha, incluindo desconto global rateado.</param>
/// <param name="GlobalDiscount">Parcela do desconto global aplicada a esta linha.</param>
/// <param name="Base">Base tributável após desconto global, quando aplicável.</param>
/// <param name="Tax">Imposto calculado com a versão ativa do motor.</param>
/// <param name="Withholding">Retenção na fonte calculada com a versão ativa do motor.</param>
/// <param name="Total">Total da linha com imposto deduzido da retenção.</param>
public sealed record DocumentLinePreview(
    Guid Key,
    decimal Gross,
    decimal LineDiscount,
    decimal GlobalDiscount,
    decimal Base,
    decimal Tax,
    decimal Withholding,
    decimal Total);
