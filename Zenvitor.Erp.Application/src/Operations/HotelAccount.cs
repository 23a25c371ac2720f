/*
 * Holds a hotel stay's account lines and derives its money totals from them. Debits are split into
 * lodging, tourism and extras by each line's flags, and all credits are subtracted to give the
 * balance.
 */
using System.Collections.Generic;
using System.Linq;
using Zenvitor.Fiscal.Core;

namespace Zenvitor.Erp.Application.Operations;

public sealed record HotelReceptionEntry(string Category, string Description, string Document, decimal Amount);

/// <summary>Projects a hotel stay into receptionist-owned money lines without inventing invoice or fiscal data.</summary>
public sealed record HotelAccount(HotelStay Stay, IReadOnlyList<HotelAccountLine> Lines, IReadOnlyList<HotelExpenseType> ExpenseTypes, bool CanPostDebits, bool CanPostCredits, bool LodgingVatKnown, HotelTourismEstimate Tourism, bool TourismPosted, string SuggestedTourismArticle)
{
    public decimal Lodging => Lines.Where(line => line.IsLodging).Sum(line => line.Debit);
    public decimal TourismCharges => Lines.Where(line => line.IsTourism).Sum(line => line.Debit);
    /// <summary>
    /// Extras are debits on lines flagged neither lodging nor tourism.
    /// </summary>
    public decimal Extras => Lines.Where(line => !line.IsLodging && !line.IsTourism).Sum(line => line.Debit);
    public decimal Credits => Lines.Sum(line => line.Credit);
    /// <summary>
    /// For example, lodging 100, tourism 5, extras 20 and credits 50 give a balance of 75.
    /// </summary>
    public decimal Balance => Lodging + TourismCharges + Extras - Credits;
    public bool CanPrepareReception { get; init; }
}

public sealed record HotelReceptionSettlement(int DocumentId, decimal Paid, bool Settled)
{
    /// <summary>
    /// Defaults to document 0, nothing paid and not settled.
    /// </summary>
    public HotelReceptionSettlement() : this(0, 0m, false)
    {
    }
}
