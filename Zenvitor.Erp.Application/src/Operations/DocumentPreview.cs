namespace Zenvitor.Erp.Application.Operations;

/// <summary>Resultado completo da pré-visualização em memória.</summary>
/// <param name="Lines">Totais calculados por linha.</param>
/// <param name="Gross">Soma dos brutos antes de desconto global.</param>
/// <param name="Discount">Total de descontos, incluindo resíduos de rateio.</param>
/// <param name="Net">Base tributável do documento.</param>
/// <param name="Tax">Soma dos impostos calculados.</param>
/// <param name="Withholding">Soma das retenções na fonte calculadas.</param>
/// <param name="Charges">Juros e moratórias aplicadas ao total do documento.</param>
/// <param name="Total">Total final.</param>
/// <param name="EngineVersion">Versão ativa do motor fiscal.</param>
/// <param name="RuleSetVersion">Versão ativa do conjunto de regras.</param>
/// <param name="Warnings">Avisos não bloqueantes, por exemplo ausência de regra explícita.</param>
/// <param name="Trace">Rastreamento detalhado quando solicitado.</param>
public sealed record DocumentPreview(
    IReadOnlyList<DocumentLinePreview> Lines,
    decimal Gross,
    decimal Discount,
    decimal Net,
    decimal Tax,
    decimal Withholding,
    decimal Charges,
    decimal Total,
    string EngineVersion,
    string RuleSetVersion,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<DocumentTaxTrace>? Trace = null)
{
    /// <summary>Resíduo de arredondamento técnico do preview; nunca é o total de regularização do documento.</summary>
    public decimal Rounding { get; init; }
}
