/*
 * Immutable payroll line value with quantity, amount and two base figures.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Record equality compares all six fields by value.
/// </summary>
public sealed record HrPayrollLine(
    string Code,
    string Name,
    decimal Quantity,
    decimal Amount,
    decimal IrtBase,
    decimal InssBase);
