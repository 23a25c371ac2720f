/*
 * Holds one immutable hotel account line with its posted amount, direction and links to an invoice
 * or advance. Derived properties put the amount into a debit or credit column and label the line
 * for display.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record HotelAccountLine
{
    public int Id { get; init; }
    public DateTime? Date { get; init; }
    public string Description { get; init; } = "";
    public string Article { get; init; } = "";
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal VatRate { get; init; }
    public decimal DiscountPercent { get; init; }
    public decimal Amount { get; init; }
    public string Direction { get; init; } = "";
    public int InvoiceId { get; init; }
    public int AdvanceId { get; init; }
    public bool IsAdvance { get; init; }
    public int InvoiceLineId { get; init; }
    public bool Voided { get; init; }
    public HotelAccountEntryKind? PostedKind { get; init; }
    public int TourismNights { get; init; }
    public decimal? TourismBase { get; init; }
    public bool IsTourism { get; init; }
    public bool IsLodging { get; init; }
    public decimal RunningBalance { get; init; }
    /// <summary>
    /// Amount counts only when Direction is exactly "D" and the line is not voided. A voided line
    /// or one with another direction adds zero to both Debit and Credit.
    /// </summary>
    public decimal Debit => Direction == "D" && !Voided ? Amount : 0m;
    public decimal Credit => Direction == "C" && !Voided ? Amount : 0m;
            /// <summary>
            /// A positive InvoiceId wins; otherwise AdvanceId is used. For example, InvoiceId 0 and
            /// AdvanceId 12 give 12.
            /// </summary>
            public int DocumentId => InvoiceId > 0 ? InvoiceId : AdvanceId;
    /// <summary>
    /// The checks run in a fixed order, so a voided advance reads "Anulado". Any direction other
    /// than "C" or "D" falls through to "Por classificar".
    /// </summary>
    public string Kind => Voided ? "Anulado" : IsAdvance ? "Adiantamento" : IsTourism ? "Turismo" : IsLodging ? "Alojamento" : Direction == "C" ? "Crédito" : Direction == "D" ? "Débito" : "Por classificar";
};
