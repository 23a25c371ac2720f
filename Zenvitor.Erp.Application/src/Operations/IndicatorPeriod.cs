/*
 * Describes a reporting period as a whole year or one month, derives its inclusive date bounds and
 * labels, and checks the year and month ranges.
 */
using System;
using System.Globalization;

namespace Zenvitor.Erp.Application.Operations;

public sealed record IndicatorPeriod(int Year, int? Month)
{
    public DateTime From => new(Year, Month ?? 1, 1);
    /// <summary>
    /// Month 2 of 2024 ends on 29 February, while a null month spans 1 January to 31 December.
    /// </summary>
    public DateTime To => Month is int month
        ? new DateTime(Year, month, DateTime.DaysInMonth(Year, month))
        : new DateTime(Year, 12, 31);

    public string Label => Month is int month
        ? new DateTime(Year, month, 1).ToString("MMMM yyyy", CultureInfo.GetCultureInfo("pt-AO"))
        : $"Ano {Year} · completo";

    public string RangeText => $"{From:dd/MM/yyyy} a {To:dd/MM/yyyy}";

    /// <summary>
    /// Takes the date at a fixed UTC+1 offset, whatever the machine's time zone.
    /// </summary>
    public static DateTime LuandaToday => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(1)).Date;

    public static IndicatorPeriod CurrentMonth
    {
        get
        {
            var today = LuandaToday;
            return new IndicatorPeriod(today.Year, today.Month);
        }
    }

    /// <summary>
    /// A null month passes; the method returns an error message, or null when the period is valid.
    /// </summary>
    public string? Validate()
        => Year is < 1000 or > 9998 || Month is < 1 or > 12
            ? "Seleccione um ano entre 1000 e 9998 e um mês válido ou o ano completo."
            : null;
}
