/*
 * Stores a window's placement in a form that survives changes in monitor layout and scaling, then
 * turns it back into pixel bounds. Capture keeps the size in device-independent units (pixels
 * divided by the monitor scale) and the position as fractions of the space the window can move
 * within the work area. Resolve picks the monitor with the saved id, or else ranks the valid
 * monitors. It then fits the size to the constraints and the work area and applies the fractions
 * again. Nearest uses the same ranking.
 */
namespace Zenvitor.Erp.Desktop.Controls;

public sealed record PlacementMonitor(string Id, PlacementBounds WorkArea, double ScaleX = 1d, double ScaleY = 1d, bool Primary = false)
{
    /// <summary>
    /// The 0.5 to 8 scale range keeps the divisions by scale in Capture and Resolve away from zero.
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(Id)
        && Id.Length <= 128
        && WorkArea is { IsValid: true }
        && double.IsFinite(ScaleX) && ScaleX is >= 0.5 and <= 8
        && double.IsFinite(ScaleY) && ScaleY is >= 0.5 and <= 8;
}

public sealed record RememberedWindowPlacement(string MonitorId, PlacementBounds NormalBounds, double WidthDip, double HeightDip,
    double HorizontalFraction, double VerticalFraction, RememberedWindowState State)
{
    public bool IsValid => MonitorId is { Length: > 0 and <= 128 }
        && NormalBounds is { IsValid: true }
        && double.IsFinite(WidthDip) && WidthDip is > 0 and <= 100_000
        && double.IsFinite(HeightDip) && HeightDip is > 0 and <= 100_000
        && double.IsFinite(HorizontalFraction) && HorizontalFraction is >= 0 and <= 1
        && double.IsFinite(VerticalFraction) && VerticalFraction is >= 0 and <= 1
        && Enum.IsDefined(State);
}

public sealed record PlacementConstraints(double MinWidth = 0, double MinHeight = 0,
    double MaxWidth = double.PositiveInfinity, double MaxHeight = double.PositiveInfinity);

public sealed record ResolvedWindowPlacement(PlacementMonitor Monitor, PlacementBounds Bounds,
    double WidthDip, double HeightDip, RememberedWindowState State);

public static class WindowPlacementGeometry
{
    public static RememberedWindowPlacement Capture(PlacementBounds normalBounds, PlacementMonitor monitor, RememberedWindowState state)
    {
        if (!normalBounds.IsValid || !monitor.IsValid || !Enum.IsDefined(state))
            throw new ArgumentException("Geometria da janela inválida.");
        var work = monitor.WorkArea;
        // Example: left 300 and width 800 on a work area at left 0, width 1920, scale 1.25 give
        // WidthDip 640 and HorizontalFraction 300 / 1120 ≈ 0.268.
        return new RememberedWindowPlacement(monitor.Id, normalBounds, normalBounds.Width / monitor.ScaleX,
            normalBounds.Height / monitor.ScaleY, Fraction(normalBounds.Left - work.Left, work.Width - normalBounds.Width),
            Fraction(normalBounds.Top - work.Top, work.Height - normalBounds.Height), state);
    }

    public static ResolvedWindowPlacement Resolve(RememberedWindowPlacement placement, IReadOnlyList<PlacementMonitor> monitors,
        PlacementConstraints constraints, double? currentWidthDip = null, double? currentHeightDip = null, bool positionOnly = false)
    {
        if (!placement.IsValid) throw new ArgumentException("Posição guardada inválida.", nameof(placement));
        var available = monitors.Where(m => m.IsValid).ToArray();
        if (available.Length == 0) throw new ArgumentException("Nenhum monitor disponível.", nameof(monitors));
        var exact = available.FirstOrDefault(m => m.Id.Equals(placement.MonitorId, StringComparison.OrdinalIgnoreCase));
        // With no id match, the monitor with the largest overlapping area wins. Ties go to the
        // nearest work-area centre, then to the primary monitor.
        var target = exact ?? available.OrderByDescending(m => Overlap(placement.NormalBounds, m.WorkArea)).ThenBy(m => Distance(placement.NormalBounds, m.WorkArea)).ThenByDescending(m => m.Primary).First();
        var work = target.WorkArea;
        // In positionOnly mode the current size is kept when given. The limit is the work area
        // converted to DIP, so a 1920-pixel area at scale 1.25 allows at most 1536.
        var width = Fit(positionOnly ? (currentWidthDip ?? placement.WidthDip) : placement.WidthDip, constraints.MinWidth, constraints.MaxWidth, work.Width / target.ScaleX);
        var height = Fit(positionOnly ? (currentHeightDip ?? placement.HeightDip) : placement.HeightDip, constraints.MinHeight, constraints.MaxHeight, work.Height / target.ScaleY);
        var pixelWidth = width * target.ScaleX; var pixelHeight = height * target.ScaleY;
        // The fraction places the window within the free space, so 0.5 with 1920 - 800 free pixels
        // gives an offset of 560. A window wider than the area is pinned to its left edge.
        var left = work.Left + Math.Max(0, work.Width - pixelWidth) * placement.HorizontalFraction;
        var top = work.Top + Math.Max(0, work.Height - pixelHeight) * placement.VerticalFraction;
        return new ResolvedWindowPlacement(target, new PlacementBounds(left, top, pixelWidth, pixelHeight), width, height,
            positionOnly ? RememberedWindowState.Normal : placement.State);
    }

    /// <summary>
    /// With no valid monitor, First throws InvalidOperationException, unlike the ArgumentException
    /// raised by Resolve.
    /// </summary>
    public static PlacementMonitor Nearest(PlacementBounds bounds, IReadOnlyList<PlacementMonitor> monitors) => monitors.Where(m => m.IsValid)
        .OrderByDescending(m => Overlap(bounds, m.WorkArea)).ThenBy(m => Distance(bounds, m.WorkArea)).ThenByDescending(m => m.Primary).First();

    private static double Fit(double desired, double minimum, double maximum, double available)
    {
        // Non-positive or non-finite limits are ignored. The minimum is capped at the available
        // space, and the maximum is raised to the minimum if needed. An unusable desired size
        // falls back to the maximum.
        var min = double.IsFinite(minimum) && minimum > 0 ? Math.Min(minimum, available) : 0;
        var max = double.IsFinite(maximum) && maximum > 0 ? Math.Min(maximum, available) : available;
        max = Math.Max(min, max);
        return Math.Clamp(double.IsFinite(desired) && desired > 0 ? desired : max, min, max);
    }
    /// <summary>
    /// Travel is zero or negative when the window fills or exceeds the work area, and the fraction
    /// is then 0.
    /// </summary>
    private static double Fraction(double offset, double travel) => travel <= 0 ? 0d : Math.Clamp(offset / travel, 0d, 1d);
    private static double Overlap(PlacementBounds a, PlacementBounds b) => Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left)) * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));
    /// <summary>
    /// Squared distance between centres is used, because only the ordering matters.
    /// </summary>
    private static double Distance(PlacementBounds a, PlacementBounds b) => Math.Pow(a.Left + a.Width / 2 - b.Left - b.Width / 2, 2) + Math.Pow(a.Top + a.Height / 2 - b.Top - b.Height / 2, 2);
}
