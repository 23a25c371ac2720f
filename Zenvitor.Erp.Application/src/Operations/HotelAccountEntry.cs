/*
 * Describes one hotel account entry with its stay, kind, date, pricing fields and notes;
 * EligibleLodgingPercent is zero when omitted.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HotelAccountEntry(
    Guid OperationId,
    HotelStay Stay,
    HotelAccountEntryKind Kind,
    DateTime Date,
    string Description,
    string Article,
    int ExpenseTypeId,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    string Notes,
    decimal EligibleLodgingPercent = 0m);
