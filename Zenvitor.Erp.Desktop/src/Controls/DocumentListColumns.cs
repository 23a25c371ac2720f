/*
 * Builds WPF DataGrid column styling in code for a document list. Two helpers wrap an existing
 * text column's element style with extra setters or triggers. State creates a read-only template
 * column that pairs a status icon with the state text. Every trigger is a DataTrigger on a
 * property of the row's data item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Zenvitor.Erp.Desktop.Controls;

internal static class DocumentListColumns
{
    public static void StyleOrigins(DataGridTextColumn column)
    {
        // Basing the new style on the current ElementStyle keeps the column's earlier setters.
        // Assigning it back replaces the old style.
        var style = new Style(typeof(TextBlock), column.ElementStyle);
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        // Binding the tooltip to OriginTooltip on the row item keeps the full text reachable once
        // the ellipsis cuts it.
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding("OriginTooltip")));
        column.ElementStyle = style;
    }

    public static void StyleTotal(DataGridTextColumn column)
    {
        var style = new Style(typeof(TextBlock), column.ElementStyle);
        var cancelled = Trigger("IsCancelled", true);
        cancelled.Setters.Add(new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough));
        style.Triggers.Add(cancelled);
        column.ElementStyle = style;
    }

    public static DataGridTemplateColumn State()
    {
        Brush red = OperationsUi.Brush("#A61936");
        var present = new FrameworkElementFactory(typeof(StackPanel));
        present.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        present.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));
        present.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The tooltip is set on the whole panel, so hovering either the icon or the text shows
        // AgtMessage.
        present.SetBinding(FrameworkElement.ToolTipProperty, new Binding("AgtMessage"));

        var icon = new FrameworkElementFactory(typeof(LineIcon));
        icon.SetValue(FrameworkElement.WidthProperty, 21.0);
        icon.SetValue(FrameworkElement.HeightProperty, 20.0);
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        icon.SetValue(LineIcon.StrokeProperty, red);
        var iconStyle = new Style(typeof(LineIcon));
        // The icon starts collapsed and only the IsCancelled trigger makes it visible. The
        // credit-note trigger changes Kind alone, so nothing shows unless IsCancelled is also
        // true.
        iconStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        var iconCancelled = Trigger("IsCancelled", true);
        iconCancelled.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible));
        iconCancelled.Setters.Add(new Setter(LineIcon.KindProperty, "Cancelled"));
        iconStyle.Triggers.Add(iconCancelled);
        // This trigger is added after the IsCancelled one, so when both flags are true the later
        // trigger wins and Kind becomes CancelledNC.
        var iconCreditCancelled = Trigger("IsCancelledByCreditNote", true);
        iconCreditCancelled.Setters.Add(new Setter(LineIcon.KindProperty, "CancelledNC"));
        iconStyle.Triggers.Add(iconCreditCancelled);
        icon.SetValue(FrameworkElement.StyleProperty, iconStyle);
        present.AppendChild(icon);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("DisplayState"));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var textStyle = new Style(typeof(TextBlock));
        // IsCancelled comes last, so a cancelled row turns red even when its AgtState is
        // Validated.
        foreach ((string property, object value, Brush color) in new (string, object, Brush)[]
        {
            ("AgtState", Application.Operations.DocumentAgtState.Validated, OperationsUi.Brush("#17633C")),
            ("AgtState", Application.Operations.DocumentAgtState.Invalid, red),
            ("IsCancelled", true, red)
        })
        {
            var trigger = Trigger(property, value);
            trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, color));
            textStyle.Triggers.Add(trigger);
        }

        text.SetValue(FrameworkElement.StyleProperty, textStyle);
        present.AppendChild(text);
        var column = new DataGridTemplateColumn();
        column.Header = "Estado";
        column.Width = 305;
        // A template column has no binding to sort by, so DisplayState is named explicitly.
        column.SortMemberPath = "DisplayState";
        column.IsReadOnly = true;
        column.CellTemplate = new DataTemplate { VisualTree = present };
        return column;
    }

    /// <summary>
    /// The setters apply while the named property of the row item equals value.
    /// </summary>
    private static DataTrigger Trigger(string property, object value) => new()
    {
        Binding = new Binding(property),
        Value = value
    };
}
