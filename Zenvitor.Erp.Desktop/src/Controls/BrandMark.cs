/*
 * Draws a fixed vector mark from four frozen path geometries laid out in a 46×50 design box.
 * Measuring asks for no more than 44×48. Rendering scales the box uniformly to fit the arranged
 * size, centres it, and paints the layers back to front.
 */
namespace Zenvitor.Erp.Desktop.Controls;

using System.Windows;
using System.Windows.Media;

public sealed class BrandMark : FrameworkElement
{
    /// <summary>
    /// Each geometry is parsed and frozen once in a static field, so every instance shares it and
    /// rendering never re-parses path text.
    /// </summary>
    private static readonly Geometry Silhouette = Frozen("M45 13 C40 3 32 0 23 1 C9 2 1 14 1 27 C1 41 10 49 23 49 C33 49 40 43 44 35 L34 31 C31 37 27 40 22 39 C15 38 12 32 13 25 C14 17 19 12 25 11 C30 10 34 12 36 15 Z");
    private static readonly Geometry LightRibbon = Frozen("M45 13 C40 2 29 -2 19 3 C9 8 7 20 9 30 C8 17 17 7 27 8 C34 8 39 10 45 13 Z");
    private static readonly Geometry InnerRibbon = Frozen("M12 25 C13 35 19 38 27 37 C33 36 38 32 42 28 L34 27 C30 31 26 33 22 32 C17 31 14 29 12 25 Z");
    private static readonly Geometry BottomRibbon = Frozen("M2 31 C4 43 13 49 24 49 C34 49 40 43 44 35 L34 31 C28 40 12 47 2 31 Z");

    /// <summary>
    /// Each dimension is capped at 44×48. An infinite available dimension, as inside a StackPanel,
    /// falls back to the cap, because layout cannot accept an infinite desired size.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Min(44, double.IsInfinity(availableSize.Width) ? 44 : availableSize.Width),
            Math.Min(48, double.IsInfinity(availableSize.Height) ? 48 : availableSize.Height));

    protected override Size ArrangeOverride(Size finalSize) => finalSize;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Uniform scale that fits the 46×50 box in both directions. At 29×33 this gives min(0.630,
        // 0.66) = 0.630.
        var scale = Math.Min(RenderSize.Width / 46, RenderSize.Height / 50);
        // With an empty render size nothing is drawn, and no transform is pushed, so the pops
        // below are skipped too.
        if (scale <= 0)
        {
            return;
        }

        // Pushed before the scale, so the offset is in element units. At 29×33 the scaled box is
        // 29×31.5, which gives offsets of 0 and about 0.74.
        drawingContext.PushTransform(new TranslateTransform(
            (RenderSize.Width - 46 * scale) / 2,
            (RenderSize.Height - 50 * scale) / 2));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.DrawGeometry(
            new SolidColorBrush(Color.FromRgb(224, 0, 48)),
            null,
            Silhouette);
        drawingContext.DrawGeometry(
            new LinearGradientBrush(Color.FromRgb(255, 82, 111), Color.FromRgb(237, 8, 59), 40),
            null,
            LightRibbon);
        drawingContext.DrawGeometry(
            new SolidColorBrush(Color.FromRgb(255, 40, 83)),
            null,
            InnerRibbon);
        drawingContext.DrawGeometry(
            new LinearGradientBrush(Color.FromRgb(187, 0, 39), Color.FromRgb(250, 13, 66), 0),
            null,
            BottomRibbon);
        // Each Pop removes one pushed transform, in reverse order: first the scale, then the
        // translation.
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static Geometry Frozen(string path)
    {
        var geometry = Geometry.Parse(path);
        geometry.Freeze();
        return geometry;
    }
}
