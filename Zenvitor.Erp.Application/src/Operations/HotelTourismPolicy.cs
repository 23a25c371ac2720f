/*
 * Estimates tourism nights for a stay and the tax owed on them. Estimate caps the nights by an
 * allowance counted from the first arrival and drops nights before EffectiveFrom. The resulting
 * estimate then applies an eligible percentage and Rate, rounding each step to cents.
 */
namespace Zenvitor.Erp.Application.Operations;

public static class HotelTourismPolicy
{
    public const int MaximumNights = 7;
    public const decimal Rate = 5m;
    public static DateTime EffectiveFrom { get; } = new(2026,07,29);
    public static HotelTourismEstimate Estimate(DateTime firstArrival, DateTime arrival, DateTime departure, decimal dailyLodging)
    {
        // Days since firstArrival use up the allowance. An arrival three days after it leaves 4
        // nights, and the value never goes below 0.
        var remaining=Math.Max(0,MaximumNights-(arrival.Date-firstArrival.Date).Days);
        var effective=arrival.Date<EffectiveFrom?EffectiveFrom:arrival.Date;
        // A 10-night stay with 7 nights remaining that starts 2 days before EffectiveFrom gives
        // min(10,7)-2 = 5 nights. Negative daily lodging becomes 0.
        return new(Math.Max(0,Math.Min((departure.Date-arrival.Date).Days,remaining)-(effective-arrival.Date).Days),Math.Max(0,dailyLodging));
    }
    public static decimal Money(decimal value) => decimal.Round(value,2,MidpointRounding.AwayFromZero);
}
public sealed record HotelTourismEstimate(int Nights,decimal DailyLodging)
{
    public decimal Basis(decimal eligiblePercent)=>HotelTourismPolicy.Money(DailyLodging*Nights*eligiblePercent/100m);
    /// <summary>
    /// For daily lodging 100, 5 nights and 80%, the basis is 400.00 and the amount is 20.00.
    /// </summary>
    public decimal Amount(decimal eligiblePercent)=>HotelTourismPolicy.Money(Basis(eligiblePercent)*HotelTourismPolicy.Rate/100m);
}
