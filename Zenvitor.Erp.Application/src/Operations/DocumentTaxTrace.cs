namespace Zenvitor.Erp.Application.Operations;

/// <summary>Cálculo aplicado a uma linha durante a pré-visualização.</summary>
/// <param name="LineKey">Chave temporária enviada pelo cliente.</param>
/// <param name="RuleId">Identificador da regra aplicada.</param>
/// <param name="RuleVersion">Versão da regra aplicada.</param>
/// <param name="Explanation">Texto explicativo do motor de regras.</param>
/// <param name="UnroundedBase">Base antes de arredondamento fiscal final.</param>
/// <param name="UnroundedAmount">Montante antes de arredondamento fiscal final.</param>
public sealed record DocumentTaxTrace(
    string LineKey,
    string RuleId,
    string RuleVersion,
    string Explanation,
    decimal UnroundedBase,
    decimal UnroundedAmount);
