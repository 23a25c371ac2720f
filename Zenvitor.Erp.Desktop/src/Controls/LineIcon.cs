/*
 * Draws a named single-stroke outline icon on a 24-unit design grid, scaled uniformly and centred
 * in whatever space the element is given. A static, case-insensitive table of frozen geometries is
 * parsed once from path markup and shared by every instance. Rendering picks an entry by Kind,
 * falls back to Box for unknown names, and strokes it with an unfilled round-capped pen.
 */
using System.Windows;
using System.Windows.Media;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Ícone vectorial de traço único. A escala é uniforme para preservar a proporção do ícone original.
/// </summary>
public sealed class LineIcon : FrameworkElement
{
    /// <summary>
    /// Kind, Stroke and StrokeThickness are registered with AffectsRender, so setting any of them
    /// reruns OnRender without re-measuring. The defaults give a Box icon in SlateGray at 1.45
    /// design units.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(string), typeof(LineIcon), new FrameworkPropertyMetadata("Box", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(LineIcon), new FrameworkPropertyMetadata(Brushes.SlateGray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(LineIcon), new FrameworkPropertyMetadata(1.45, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Built by the static initializer and shared by all instances, so the path strings are parsed
    /// only once. A malformed string would surface as a TypeInitializationException on first use of
    /// LineIcon.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Geometry> Shapes = BuildShapes();

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Desired size is capped at 24 on each axis and falls back to 24 when the parent offers
        // infinite room; for example, a 16 by 40 offer yields 16 by 24. Here side holds the width.
        double side = Math.Min(24, double.IsInfinity(availableSize.Width) ? 24 : availableSize.Width);
        double height = Math.Min(24, double.IsInfinity(availableSize.Height) ? 24 : availableSize.Height);
        return new Size(side, height);
    }

    /// <summary>
    /// Accepts whatever size the parent arranges, which can exceed the measured 24 when the element
    /// is stretched; OnRender reads RenderSize, so the icon grows with it.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize) => finalSize;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Lookup ignores case because of the table's comparer, so "print" finds Print; any name
        // not in the table draws Box instead of leaving the element blank.
        if (!Shapes.TryGetValue(Kind, out Geometry? geometry)) geometry = Shapes["Box"];
        // The divisor reserves StrokeThickness design units beyond the 24-unit grid so the centred
        // stroke is not clipped at the edges. At 24 by 24 with the default thickness, scale is 24
        // / 25.45 ≈ 0.943; at 48 by 24 the smaller side still governs, keeping the icon's
        // proportions.
        double scale = Math.Min(RenderSize.Width, RenderSize.Height) / (24d + StrokeThickness);
        // A zero render width or height gives a scale of zero, and then nothing is drawn.
        if (scale <= 0) return;

        // Pushed before the scale, so the offsets are in element pixels: the scaled grid spans
        // scale × 24 and the rest is split evenly. At 24 by 24 that is (24 − 22.63) / 2 ≈ 0.68 on
        // each axis; at 48 by 24 the horizontal offset is about 12.68.
        drawingContext.PushTransform(new TranslateTransform((RenderSize.Width - scale * 24) / 2, (RenderSize.Height - scale * 24) / 2));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        // The thickness is in design units and is scaled along with the geometry. Round caps turn
        // the very short segments in several definitions, such as M12 7 L12 7.2, into dots, and
        // round joins soften polyline corners.
        Pen pen = new(Stroke, StrokeThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // The null brush leaves closed figures such as Star or Box as outlines, never filled.
        drawingContext.DrawGeometry(null, pen, geometry);
        // Each Pop removes one pushed transform, newest first, restoring the context's transform
        // stack.
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static IReadOnlyDictionary<string, Geometry> BuildShapes()
    {
        // Path markup in a 24 by 24 space using M, L, H, C, A and Z commands. Full circles are
        // written as two half arcs between opposite points: M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1
        // 22 12 draws a radius-10 circle centred on 12,12.
        Dictionary<string, string> definitions = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Print"] = "M6 8 L6 2 18 2 18 8 M6 18 L3 18 3 8 21 8 21 18 18 18 M6 14 L18 14 18 22 6 22 Z M17 11 L18 11",
            ["Info"] = "M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12 M12 7 L12 7.2 M12 11 L12 18",
            ["Cancelled"] = "M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12 M5 19 L19 5",
            ["CancelledNC"] = "M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12 M5 19 L8 16 M16 8 L19 5 M6.5 15 L6.5 9 10.5 15 10.5 9 M17.3 9.5 C15 8 13 9.5 13 12 C13 14.5 15 16 17.3 14.5",
            ["Copy"] = "M8 7 L22 7 22 22 8 22 Z M4 17 L2 17 2 2 16 2 16 4",
            ["Trash"] = "M3 6 L21 6 M9 6 L9 2 15 2 15 6 M5 6 L6 22 18 22 19 6 M10 10 L10 18 M14 10 L14 18",
            ["ArrowUp"] = "M12 21 L12 3 M5 10 L12 3 19 10",
            ["ArrowDown"] = "M12 3 L12 21 M5 14 L12 21 19 14",
            ["Eye"] = "M1 12 C7 1 17 1 23 12 C17 23 7 23 1 12 Z M16 12 A4 4 0 1 1 8 12 A4 4 0 1 1 16 12",
            ["Pdf"] = "M5 2 L14 2 20 8 20 22 5 22 Z M14 2 L14 8 20 8 M7 17 C11 13 15 10 12 9 C9 9 10 18 17 17 M8 19 L16 13",
            ["Grid"] = "M3 3 L9 3 9 9 3 9 Z M15 3 L21 3 21 9 15 9 Z M3 15 L9 15 9 21 3 21 Z M15 15 L21 15 21 21 15 21 Z",
            ["Tag"] = "M3 3 L13 3 22 12 12 22 3 13 Z M7 7 L7.2 7.2",
            ["Message"] = "M3 3 L21 3 21 18 9 18 3 23 Z M7 8 L7.2 8 M12 8 L12.2 8 M17 8 L17.2 8",
            ["Truck"] = "M2 4 L15 4 15 18 2 18 Z M15 9 L20 9 23 14 23 18 15 18 M8 19 A2.5 2.5 0 1 1 3 19 A2.5 2.5 0 1 1 8 19 M22 19 A2.5 2.5 0 1 1 17 19 A2.5 2.5 0 1 1 22 19",
            ["Home"] = "M2 10.5 L12 2.5 22 10.5 M5 9 L5 21 10 21 10 14 14 14 14 21 19 21 19 9",
            ["Users"] = "M15.5 21 L15.5 18.5 C15.5 15.4 13.3 13 9.5 13 C5.7 13 3.5 15.4 3.5 18.5 L3.5 21 M9.5 10.5 C12.2 10.5 13.5 8.8 13.5 6.5 C13.5 4.2 12.2 2.5 9.5 2.5 C6.8 2.5 5.5 4.2 5.5 6.5 C5.5 8.8 6.8 10.5 9.5 10.5 Z M16 3 C21 2.5 22 9.7 17 10.5 M18 13 C21 13.4 22 15.5 22 18 L22 21",
            ["File"] = "M5 2 L14 2 20 8 20 22 5 22 Z M14 2 L14 8 20 8 M8 12 L16 12 M8 16 L16 16 M8 19 L13 19",
            ["Box"] = "M3 6.5 L12 2 21 6.5 21 17.5 12 22 3 17.5 Z M3 6.5 L12 11 21 6.5 M12 11 L12 22 M7.5 4.2 L16.5 8.8 16.5 13",
            ["Barcode"] = "M3 6 L3 18 M6 6 L6 18 M9 6 L9 18 M13 6 L13 18 M15 6 L15 18 M18 6 L18 18 M21 6 L21 18",
            ["Folder"] = "M2 6 L9 6 11 8 22 8 22 19 2 19 Z M2 10 L22 10",
            ["Cart"] = "M2 3 L5 3 7.7 15.5 19 15.5 22 6 5.7 6 M8 15.5 L7 18.5 19 18.5 M10 21 A1.3 1.3 0 1 1 7.4 21 A1.3 1.3 0 1 1 10 21 M20 21 A1.3 1.3 0 1 1 17.4 21 A1.3 1.3 0 1 1 20 21",
            ["Receive"] = "M3 15 L3 21 21 21 21 15 M9 3 L15 3 15 10 18 10 12 16 6 10 9 10 Z",
            ["Pay"] = "M3 15 L3 21 21 21 21 15 M12 17 L12 3 M7 8 L12 3 17 8",
            ["Pos"] = "M4 10 L20 10 22 15 22 21 2 21 2 15 Z M5 2 L11 2 11 8 5 8 Z M15 2 L20 2 20 5 15 5 Z M14 8 L20 8 M6 14 L12 14 12 18 6 18 Z M16 14 L18 14 M16 17 L18 17",
            ["Hotel"] = "M3 21 L3 4 21 4 21 21 M3 17 L21 17 M6 8 L10 8 10 11 6 11 Z M14 8 L18 8 18 11 14 11 Z M6 14 L18 14",
            ["Team"] = "M7 10 A3.5 3.5 0 1 1 7.1 10 M17 10 A3.5 3.5 0 1 1 17.1 10 M1 21 L1 17 C1 13 3 12 7 12 C11 12 13 13 13 17 L13 21 M16 12 C20 12 23 13 23 17 L23 21",
            ["Treasury"] = "M2 10 L22 10 M3 10 L3 21 21 21 21 10 M5 10 L5 5 10 5 10 10 M14 10 L14 2 19 2 19 10 M7 13 L7 18 M12 13 L12 18 M17 13 L17 18",
            ["Chart"] = "M3 21 L3 5 8 5 8 21 Z M9.5 21 L9.5 10 14.5 10 14.5 21 Z M16 21 L16 2 21 2 21 21 Z",
            ["Settings"] = "M9 2 L15 2 15.8 5.2 18 6.5 21.1 5.6 23 10.8 20.4 13 20 15.5 21.6 18.2 17.2 22 14.6 20.1 12 20 9.5 22 5 18.3 6 15.2 5.4 12.8 2 11.2 3.7 5.8 7 6.4 9 5 Z M16.5 12 A4.5 4.5 0 1 1 7.5 12 A4.5 4.5 0 1 1 16.5 12",
            ["Star"] = "M12 2 L15 8 22 9 17 14 18.2 21 12 17.7 5.8 21 7 14 2 9 9 8 Z",
            ["Bell"] = "M4 17 L6 14 6 9 C6 5.4 8 4 12 4 C16 4 18 5.4 18 9 L18 14 20 17 Z M9 20 C9.5 23 14.5 23 15 20 M12 2 L12 4",
            ["Clock"] = "M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12 M12 6 L12 12 16 14",
            ["Help"] = "M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12 M8.7 8 C8.7 4.5 16 4.5 16 8 C16 10 12 11 12 14 M12 18 L12 18.2",
            ["Bolt"] = "M14 1 L5 13 11 13 9 23 20 10 13 10 Z",
            ["Search"] = "M17 10 A7 7 0 1 1 3 10 A7 7 0 1 1 17 10 M15 15 L22 22",
            ["ChevronRight"] = "M9 5 L16 12 9 19",
            ["ChevronLeft"] = "M15 5 L8 12 15 19",
            ["ChevronDown"] = "M5 9 L12 16 19 9",
            ["SwapCompanies"] = "M3 7 H21 M16 2 L21 7 16 12 M21 17 H3 M8 12 L3 17 8 22",
            ["Close"] = "M5 5 L19 19 M19 5 L5 19",
            ["Pin"] = "M7 3 L17 3 M9 3 L9 9 6 13 18 13 15 9 15 3 M12 13 L12 22",
            ["Plus"] = "M12 4 L12 20 M4 12 L20 12",
            ["AddSquare"] = "M3 3 L21 3 21 21 3 21 Z M12 7 L12 17 M7 12 L17 12",
            ["Spinner"] = "M7 8 L12 3 17 8 M7 16 L12 21 17 16",
            ["Menu"] = "M4 6 L20 6 M4 12 L20 12 M4 18 L20 18",
            ["Calendar"] = "M3 5 L21 5 21 22 3 22 Z M3 10 L21 10 M7 2 L7 7 M17 2 L17 7 M7 14 L9 14 M13 14 L17 14 M7 18 L9 18 M13 18 L17 18",
            ["Drag"] = "M8 5 L8 5.2 M8 12 L8 12.2 M8 19 L8 19.2 M16 5 L16 5.2 M16 12 L16 12.2 M16 19 L16 19.2",
            ["Refresh"] = "M20 7 L20 2 M20 7 L15 7 M20 7 C16 -1 3 1 3 11 C3 20 15 25 21 16",
            ["DoubleLeft"] = "M12 5 L5 12 12 19 M20 5 L13 12 20 19",
            ["Minimize"] = "M5 12 L19 12",
            ["Maximize"] = "M5 5 L19 5 19 19 5 19 Z",
            ["Check"] = "M4 12 L9 17 20 6",
            ["Edit"] = "M4 16 L3 22 9 21 21 9 16 4 Z M14 6 L19 11",
            ["Wallet"] = "M4 6 L18 3 19 6 M4 6 L20 6 C21.1 6 22 6.9 22 8 L22 10 M22 17 L22 20 C22 21.1 21.1 22 20 22 L4 22 C2.9 22 2 21.1 2 20 L2 8 C2 6.9 2.9 6 4 6 Z M22 10 L17 10 C15.3 10 14 11.3 14 13.5 C14 15.7 15.3 17 17 17 L22 17 Z M17 13.5 L17.2 13.5",
            ["CreditCard"] = "M4 4 L20 4 C21.1 4 22 4.9 22 6 L22 18 C22 19.1 21.1 20 20 20 L4 20 C2.9 20 2 19.1 2 18 L2 6 C2 4.9 2.9 4 4 4 Z M2 9 L22 9 M6 15 L9 15 M13 15 L16 15",
            ["User"] = "M16.5 6.5 A4.5 4.5 0 1 1 7.5 6.5 A4.5 4.5 0 1 1 16.5 6.5 M3.5 22 L3.5 19 C3.5 14.7 6.6 12.5 12 12.5 C17.4 12.5 20.5 14.7 20.5 19 L20.5 22 Z",
            ["Phone"] = "M5.2 2.5 L9 6.3 6.9 9 C8.2 12.8 11.2 15.8 15 17.1 L17.7 15 21.5 18.8 L19.6 21.2 C18.8 22.2 17.3 22.2 16.1 21.8 C8.9 19.6 4.4 15.1 2.2 7.9 C1.8 6.7 1.8 5.2 2.8 4.4 Z",
            ["Mail"] = "M3 5 L21 5 C21.6 5 22 5.4 22 6 L22 18 C22 18.6 21.6 19 21 19 L3 19 C2.4 19 2 18.6 2 18 L2 6 C2 5.4 2.4 5 3 5 Z M2 6 L12 13 22 6",
            ["MapPin"] = "M19.5 9.5 C19.5 15 12 22 12 22 C12 22 4.5 15 4.5 9.5 A7.5 7.5 0 1 1 19.5 9.5 Z M15 9.5 A3 3 0 1 1 9 9.5 A3 3 0 1 1 15 9.5",
            ["Coins"] = "M17 5 C17 6.7 13.9 8 10 8 C6.1 8 3 6.7 3 5 C3 3.3 6.1 2 10 2 C13.9 2 17 3.3 17 5 Z M3 5 L3 9 C3 10.7 6.1 12 10 12 C13.9 12 17 10.7 17 9 L17 5 M3 9 L3 13 C3 14.7 6.1 16 10 16 M3 13 L3 17 C3 18.7 6.1 20 10 20 M11 13 C11 14.7 13.2 16 16 16 C18.8 16 21 14.7 21 13 C21 11.3 18.8 10 16 10 C13.2 10 11 11.3 11 13 Z M11 13 L11 17 C11 18.7 13.2 20 16 20 C18.8 20 21 18.7 21 17 L21 13 M11 17 L11 20 C11 21.3 13.2 22 16 22 C18.8 22 21 21.3 21 20 L21 17",
            ["Paperclip"] = "M8 7 L8 17 C8 19.5 12 19.5 12 17 L12 5 C12 0.8 5 0.8 5 5 L5 17 C5 24 16 24 16 17 L16 6",
            ["Save"] = "M3 2 L18 2 22 6 22 22 2 22 2 2 Z M7 2 L7 9 17 9 17 2 M6 22 L6 14 18 14 18 22 M14 4 L14 7",
            ["Shield"] = "M12 2 L21 6 21 12 C21 17 17 20.5 12 23 C7 20.5 3 17 3 12 L3 6 Z M7.5 12 L10.5 15 16.5 9",
            ["More"] = "M5 12 A1 1 0 1 1 3 12 A1 1 0 1 1 5 12 M13 12 A1 1 0 1 1 11 12 A1 1 0 1 1 13 12 M21 12 A1 1 0 1 1 19 12 A1 1 0 1 1 21 12",
            ["PersonAdd"] = "M14 6 A4 4 0 1 1 6 6 A4 4 0 1 1 14 6 M2 22 L2 18 C2 14.5 4.5 12 9 12 C11 12 12.5 12.5 13.6 13.5 M18 13 L18 23 M13 18 L23 18"
        };
        // Aliases copy another entry's markup, so each one is parsed into its own geometry. They
        // must follow the initializer, because reading a missing key such as File would throw
        // KeyNotFoundException.
        definitions["Document"] = definitions["File"];
        definitions["History"] = definitions["Clock"];
        definitions["Attachment"] = definitions["Paperclip"];
        definitions["Account"] = definitions["Coins"];
        definitions["Location"] = definitions["MapPin"];

        // This comparer is what makes the Kind lookup in OnRender case-insensitive; the comparer
        // on definitions does not carry over.
        Dictionary<string, Geometry> shapes = new(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in definitions)
        {
            Geometry geometry = Geometry.Parse(definition.Value);
            // Freezing makes each geometry immutable, so the single static instance can be
            // rendered by every LineIcon, including ones on other threads.
            geometry.Freeze();
            shapes[definition.Key] = geometry;
        }
        return shapes;
    }
}
