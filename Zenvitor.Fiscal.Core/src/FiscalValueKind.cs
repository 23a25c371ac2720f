/*
 * Selects how a rule's value becomes tax: percentage, per-line, or per-unit.
 */
namespace Zenvitor.Fiscal.Core;

public enum FiscalValueKind { Percent, Fixed, PerUnit }
