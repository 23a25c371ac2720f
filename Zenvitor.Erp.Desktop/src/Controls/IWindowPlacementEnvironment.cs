/*
 * Window-side steps behind an interface: list a window's monitors, capture its placement, and
 * apply a resolved placement with two flags.
 */
using System.Windows;

namespace Zenvitor.Erp.Desktop.Controls;

public interface IWindowPlacementEnvironment
{
    IReadOnlyList<PlacementMonitor> GetMonitors(Window window);

    WindowPlacementSnapshot Capture(Window window);

    void Apply(Window window, ResolvedWindowPlacement placement, bool positionOnly, bool restoreState);
}
