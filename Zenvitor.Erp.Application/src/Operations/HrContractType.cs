/*
 * Contract-type record; expiry alerts default to 30 days, trial and notice days to zero.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrContractType(string Code, string Name, bool FixedTerm) : HrRecord {
    public int ExpiryAlertDays { get; init; } = 30;
    public int TrialDays { get; init; }
    public int NoticeDays { get; init; }
}
