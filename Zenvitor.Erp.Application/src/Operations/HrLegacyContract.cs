/*
 * Immutable contract row returned by GetLegacyContractsAsync, with optional dates, role,
 * workplace, currency and decimal pay components.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrLegacyContract(int Id, string Type, DateTime? Start, DateTime? ContractEnd, DateTime? TerminationDate, string FunctionName, string Category, string Workplace, string Currency, decimal Salary, decimal HourlyRate, decimal Food, decimal Transport, decimal Bonus, decimal Allowance);
