/*
 * Value types for print layout: optional styling flags for an element, and a rectangle given by
 * its origin and size.
 */
using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed record PrintElementStyle(
    string? Fill = null,
    string? Border = null,
    double Padding = 0,
    double Radius = 0,
    bool LeftRule = false,
    bool CenterVertically = false,
    string? HeaderFill = null,
    string? HeaderText = null,
    bool TaxTable = false,
    bool CurrencySuffix = false,
    bool OmitEmptyFields = false,
    bool FitText = false);

internal readonly record struct PrintBounds(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// JsonIgnore keeps the derived Right and Bottom values out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public double Right => X + Width;

    [JsonIgnore]
    public double Bottom => Y + Height;
}
