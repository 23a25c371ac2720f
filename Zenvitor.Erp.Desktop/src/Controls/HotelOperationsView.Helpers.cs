/*
 * Supplies shared helpers for the hotel operations view: money formatting, a right-aligned dash
 * placeholder, a flow-document table-row builder, small records for filter choices and map
 * dragging, and a day-grid element. TrackLines paints one column per night from a start date and
 * shades today and weekends behind the day dividers.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

// Faz parte de Zenvitor.Erp.Desktop.Controls.HotelOperationsView (partial).
internal sealed partial class HotelOperationsView
{
    /// <summary>
    /// N2 gives group separators and exactly two decimals in OperationsUi.Culture, so 1234.5
    /// becomes 1,234.50 under an English-style culture.
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("N2", OperationsUi.Culture);
    private static System.Windows.Controls.TextBlock Dash(double size = 13)
    {
        var text = OperationsUi.Text("—", size); text.TextAlignment = TextAlignment.Right; return text;
    }
    private static void Row(bool header, string[] values, System.Windows.Documents.TableRowGroup group)
    {
        var row = new System.Windows.Documents.TableRow();
        if (header) { row.FontWeight = FontWeights.SemiBold; row.Background = OperationsUi.Brush("#EEF3F7"); }
        // Each value becomes one cell, and zeroing the paragraph margin leaves the cell padding
        // alone to set spacing.
        foreach (var value in values) row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(value)) { Margin = new Thickness(0) }) { Padding = new Thickness(5, 4, 5, 4) });
        group.Rows.Add(row);
    }

    private sealed record StatusFilter(HotelStayStatus? Status, string Name);
    private sealed record ChannelFilter(HotelBookingChannel? Channel, string Name);
    private sealed record MapDrag(HotelOperationsView Source, HotelStay Stay, int Offset, bool Resize);
    private sealed class TrackLines(DateTime start, int nights) : FrameworkElement
    {
        private static readonly Brush Weekend = OperationsUi.Brush("#F0F4F7");
        private static readonly Brush Today = OperationsUi.Brush("#E5F4F0");
        private static readonly Pen Border = new(OperationsUi.Brush("#DCE5EB"), 1);
        protected override void OnRender(System.Windows.Media.DrawingContext drawing)
        {
            // A white fill over the whole render size comes first so that shading and lines draw
            // on top of it.
            drawing.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(RenderSize));
            for (var offset = 0; offset < nights; offset++)
            {
                var day = start.AddDays(offset);
                // Columns sit side by side, so night 3 starts at three DayWidths from the left.
                var x = offset * DayWidth;
                if (day == HotelCalendar.Today || day.DayOfWeek is System.DayOfWeek.Saturday or System.DayOfWeek.Sunday)
                {
                    // When today falls on a weekend, today's brush wins.
                    drawing.DrawRectangle(day == HotelCalendar.Today ? Today : Weekend, null, new Rect(x, 0, DayWidth, ActualHeight));
                }
                drawing.DrawLine(Border, new Point(x, 0), new Point(x, ActualHeight));
            }
            // The half-pixel offset keeps the 1-pixel bottom line inside the element instead of
            // half clipped below it.
            drawing.DrawLine(Border, new Point(0, ActualHeight - 0.5), new Point(ActualWidth, ActualHeight - 0.5));
        }
    }
}
