/*
 * Draws a person silhouette, a round head above a rounded shoulder shape, laid out in a 100 by 100
 * design square that is scaled uniformly and centered in the space the element gets. Measuring
 * asks for at most 100 per side and treats infinite space as 100. Changing Fill triggers a redraw.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed class AvatarGlyph : FrameworkElement
{
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill),
        typeof(Brush),
        typeof(AvatarGlyph),
        new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(218, 224, 229)), FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Geometry Shoulders = CreateShoulders();

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        return new Size(
            Math.Min(100d, double.IsInfinity(availableSize.Width) ? 100d : availableSize.Width),
            Math.Min(100d, double.IsInfinity(availableSize.Height) ? 100d : availableSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize) => finalSize;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // For a 200 by 100 size, the scale is 1, and the next step shifts the square 50 to the
        // right to center it.
        var scale = Math.Min(RenderSize.Width, RenderSize.Height) / 100d;
        // A zero size, such as a collapsed element, draws nothing.
        if (scale <= 0d)
        {
            return;
        }

        drawingContext.PushTransform(new TranslateTransform((RenderSize.Width - (scale * 100d)) / 2d, (RenderSize.Height - (scale * 100d)) / 2d));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.DrawEllipse(Fill, null, new Point(50, 28), 17.5, 17.5);
        drawingContext.DrawGeometry(Fill, null, Shoulders);
        // The pops undo the scale and then the translation, one for each push.
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static Geometry CreateShoulders()
    {
        var geometry = Geometry.Parse("M15 86 C15 66 29 54 50 54 C71 54 85 66 85 86 C85 89 82 91 79 91 L21 91 C18 91 15 89 15 86 Z");
        // Freezing makes the geometry read-only, so every instance can share the single static
        // copy.
        geometry.Freeze();
        return geometry;
    }
}
