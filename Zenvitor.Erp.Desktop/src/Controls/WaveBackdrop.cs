/*
 * Draws a fixed decorative backdrop of three families of thin cubic-Bézier curves, designed in a
 * 1120 by 240 space and stretched to whatever size layout gives the element. Rendering clips to
 * the element's bounds and scales the design space. It then draws each family by linearly morphing
 * one curve's control points from a first shape to a last shape.
 */
namespace Zenvitor.Erp.Desktop.Controls;

using System.Windows;
using System.Windows.Media;

public sealed class WaveBackdrop : FrameworkElement
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // Each unbounded axis falls back to the design size on its own, so a 600-wide column with
        // infinite height measures as 600 by 240.
        return new Size(
            double.IsInfinity(availableSize.Width) ? 1120 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 240 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize) => finalSize;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Returning before any Push keeps the two Pops at the end balanced and avoids a zero scale
        // factor.
        if (RenderSize.Width <= 0 || RenderSize.Height <= 0)
        {
            return;
        }

        drawingContext.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        // Pen thickness is scaled too, so a 0.5 stroke on a 2240 by 240 element is 1.0 wide
        // horizontally but 0.5 vertically.
        drawingContext.PushTransform(new ScaleTransform(RenderSize.Width / 1120, RenderSize.Height / 240));

        const int crimsonCount = 36;
        for (var index = 0; index < crimsonCount; index++)
        {
            // Progress runs from 0 on the first curve to exactly 1 on the last, so those two
            // curves take the offsets at their end values; with 36 curves each step is 1/35.
            var progress = index / (crimsonCount - 1.0);
            var geometry = Wave(
                new Point(-30, 230 - (progress * 144)),
                new Point(130, 140 - (progress * 170)),
                new Point(220, 5 + (progress * 94)),
                new Point(370, 155 - (progress * 53)),
                new Point(610, 405 - (progress * 160)),
                new Point(700, 182 + (progress * 80)),
                new Point(875, 105 - (progress * 75)),
                new Point(1000, 40 - (progress * 40)),
                new Point(1100, 80 - (progress * 65)),
                new Point(1160, 130 - (progress * 80)));
            // Alpha fades linearly from 27 on the first curve to 10 on the last.
            var alpha = (byte)(10 + (17 * (1 - progress)));
            drawingContext.DrawGeometry(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(alpha, 130, 139, 153)), 0.5),
                geometry);
        }

        const int goldCount = 32;
        for (var index = 0; index < goldCount; index++)
        {
            var progress = index / (goldCount - 1.0);
            var geometry = Wave(
                new Point(-30, 249 - (progress * 146)),
                new Point(72, 243 - (progress * 130)),
                new Point(165, 3 + (progress * 65)),
                new Point(275, 86 + (progress * 35)),
                new Point(500, 253 + (progress * 75)),
                new Point(545, 340 - (progress * 15)),
                new Point(737, 202 - (progress * 68)),
                new Point(900, 45 - (progress * 78)),
                new Point(1010, -12 + (progress * 32)),
                new Point(1160, 89 - (progress * 58)));
            // Squaring front-loads the fade: 35 at progress 0, 17 at progress 0.5 (17.75 truncated
            // by the byte cast) and 12 at the end.
            var alpha = (byte)(12 + (23 * Math.Pow(1 - progress, 2)));
            drawingContext.DrawGeometry(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(alpha, 226, 6, 53)), index == goldCount - 1 ? 0.8 : 0.5),
                geometry);
        }

        const int ivoryCount = 22;
        for (var index = 0; index < ivoryCount; index++)
        {
            var progress = index / (ivoryCount - 1.0);
            var geometry = Wave(
                new Point(-30, 254 - (progress * 35)),
                new Point(130, 178 - (progress * 120)),
                new Point(220, 10 - (progress * 30)),
                new Point(366, 16 + (progress * 85)),
                new Point(515, 38 + (progress * 110)),
                new Point(530, 205 + (progress * 40)),
                new Point(719, 194 + (progress * 36)),
                new Point(920, 181 + (progress * 45)),
                new Point(1070, 11 + (progress * 115)),
                new Point(1160, 41 + (progress * 130)));
            // This family brightens instead, with alpha rising from 8 to 12.
            drawingContext.DrawGeometry(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb((byte)(8 + (progress * 4)), 211, 20, 61)), 0.45),
                geometry);
        }

        // Pops the scale first and then the clip, in reverse push order.
        drawingContext.Pop();
        drawingContext.Pop();
    }

    /// <summary>
    /// Builds an open, unfilled path from start through consecutive groups of three points, each
    /// group being two control points and an end point; the ten-point calls above give three
    /// segments, and any trailing one or two points are ignored.
    /// </summary>
    private static StreamGeometry Wave(Point start, params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(start, false, false);
            for (var index = 0; index + 2 < points.Length; index += 3)
            {
                context.BezierTo(points[index], points[index + 1], points[index + 2], true, false);
            }
        }

        // Freezing makes the geometry read-only, so WPF need not track changes to it.
        geometry.Freeze();
        return geometry;
    }
}
