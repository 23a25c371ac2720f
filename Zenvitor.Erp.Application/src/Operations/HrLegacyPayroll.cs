
/*
 * Immutable record holding one legacy payroll's amounts, nullable dates and an annulled flag.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HrLegacyPayroll(
    int Id,
    DateTime? Period,
    DateTime? PaidOn,
    decimal Gross,
    decimal Irt,
    decimal Inss,
    decimal Net,
    bool Annulled);
