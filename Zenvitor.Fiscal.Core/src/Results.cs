/*
 * Declares immutable result records for fiscal calculations: one record per applied tax, one per
 * line that holds its own list of tax results, and a trace entry tying a line to a rule version.
 */
namespace Zenvitor.Fiscal.Core;

public sealed record FiscalTaxResult(
  string RuleId,
  string RuleVersion,
  decimal Base,
  decimal Value,
  decimal Amount,
  bool IncludedInPrice,
  bool Withholding,
  int CalculationOrder);

public sealed record FiscalLineResult(
  string Key,
  decimal Gross,
  decimal LineDiscount,
  decimal GlobalDiscount,
  decimal Net,
  decimal Tax,
  decimal Withholding,
  decimal Total,
  decimal RoundingAdjustment,
  IReadOnlyList<FiscalTaxResult> Taxes);

/// <summary>
/// Unlike the other two records, the base and amount stored here are named as unrounded values,
/// next to a text explanation.
/// </summary>
public sealed record FiscalTrace(
  string LineKey,
  string RuleId,
  string RuleVersion,
  string Explanation,
  decimal UnroundedBase,
  decimal UnroundedAmount);
