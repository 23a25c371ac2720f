/*
 * Renders an HR annual calendar as fixed-size A3 landscape drawings and sends them to a printer or
 * to a PDF built by hand. CreatePages builds one calendar page with all twelve months. Each day
 * shows up to four coloured bars, one for each distinct group (department or employee) whose
 * events cover that day. Legend pages follow, listing the events 24 per page. Show calls
 * CreatePages, then either asks for a save path and passes the pages to ExportPdf, or scales each
 * page into a FixedDocument for the chosen printer. ExportPdf turns each page into a JPEG at twice
 * its size and writes the PDF objects, cross-reference table and trailer itself.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Printing;
using Microsoft.Win32;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>Página institucional A3 horizontal: 12 meses, legenda e detalhe das marcações da consulta seleccionada.</summary>
public static class HrAnnualCalendarReport
{
    /// <summary>
    /// Page size in device-independent units; 1684 by 1190 halves exactly to the 842 by 595 point
    /// MediaBox in ExportPdf, so each PDF page is this drawing at half scale.
    /// </summary>
    private const double Width = 1684;
    private const double Height = 1190;
    private static readonly Typeface Regular = new("Segoe UI");
    private static readonly Brush Ink = OperationsUi.Brush("#102938");
    private static readonly Brush Muted = OperationsUi.Brush("#526C82");
    private static readonly Brush Red = OperationsUi.Brush("#C5003D");

    /// <summary>
    /// Grouping and colour key: the department name when department is true (empty becomes "Sem
    /// departamento"), otherwise employee code and name joined by " · "; calendar bars and legend
    /// swatches both pass this same key to ColorFor.
    /// </summary>
    private static string Group(HrCalendarEvent row, bool department) => department ? row.Department.Length == 0 ? "Sem departamento" : row.Department : row.EmployeeCode + " · " + row.EmployeeName;

    /// <summary>
    /// Draws a single line trimmed with an ellipsis at max; when right is true, x is the right
    /// edge, so drawing starts at x minus the measured width.
    /// </summary>
    private static void Text(DrawingContext dc, string value, double x, double y, double size = 18, Brush? brush = null, double max = 1550, bool right = false)
    {
        var ft = new FormattedText(value, OperationsUi.Culture, FlowDirection.LeftToRight, Regular, size, brush ?? Ink, 1)
        {
            MaxTextWidth = Math.Max(1, max),
            MaxTextHeight = 70,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        dc.DrawText(ft, new Point(right ? x - ft.Width : x, y));
    }

    public static IReadOnlyList<DrawingGroup> CreatePages(string title, int year, IReadOnlyList<HrCalendarEvent> rows, bool department)
    {
        // Draws the frame shared by every page: dark header with product name and right-aligned
        // subtitle, red rule, title, a summary of year, event count and colouring mode, and a
        // footer.
        DrawingGroup Page(string subtitle)
        {
            var group = new DrawingGroup();
            // Disposing the context closes the group, so later Append calls add content on top of
            // this frame.
            using var dc = group.Open();
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, Width, Height));
            dc.DrawRectangle(Ink, null, new Rect(0, 0, Width, 86));
            Text(dc, "Zenvitor ERP", 38, 19, 32, Brushes.White);
            Text(dc, subtitle, Width - 38, 27, 23, Brushes.White, 1250, true);
            dc.DrawRectangle(Red, null, new Rect(0, 86, Width, 5));
            Text(dc, title, 38, 110, 30);
            Text(dc, $"{year} · {rows.Count} marcações · cores {(department ? "por departamento" : "por funcionário")}", 38, 154, 18, Muted);
            Text(dc, "Zenvitor ERP · calendário anual", 38, Height - 38, 16, Muted);
            return group;
        }

        var pages = new List<DrawingGroup>();
        var calendar = Page(year.ToString(CultureInfo.InvariantCulture));
        using (var dc = calendar.Append())
        {
            // Os 12 meses completos em página única A3 horizontal.
            const double cell = 390;
            for (var month = 1; month <= 12; month++)
            {
                // Months form a 4 by 3 grid: column (month-1)%4, row (month-1)/4; June gives
                // column 1, row 1, so x = 38 + 406 = 444 and y = 205 + 298 = 503.
                var x = 38 + ((month - 1) % 4) * (cell + 16);
                var y = 205 + ((month - 1) / 4) * 298;
                dc.DrawRoundedRectangle(OperationsUi.Brush("#F8FAFC"), new Pen(OperationsUi.Brush("#D5DFE9"), 1), new Rect(x, y, cell, 282), 8, 8);
                Text(dc, OperationsUi.Culture.DateTimeFormat.GetMonthName(month).ToUpper(OperationsUi.Culture), x + 12, y + 8, 23);
                // Seven weekday columns share the box minus 16 units of padding, about 53.4 units
                // each.
                var dayWidth = (cell - 16) / 7;
                var first = new DateOnly(year, month, 1);
                // Shifts DayOfWeek (Sunday = 0) to a Monday-first index so Monday is 0 and Sunday
                // 6; a month starting on Wednesday (3) gets offset 2.
                var offset = ((int)first.DayOfWeek + 6) % 7;
                foreach (var (name, index) in new[] { "S", "T", "Q", "Q", "S", "S", "D" }.Select((v, n) => (v, n)))
                    Text(dc, name, x + 8 + index * dayWidth + dayWidth / 2 - 6, y + 44, 17, Muted);
                for (var day = 1; day <= DateTime.DaysInMonth(year, month); day++)
                {
                    var date = new DateOnly(year, month, day);
                    // Position in the month grid counted from the first Monday column; with offset
                    // 6 and 31 days the last index is 36, row 5, so cy = y + 245 and the cell ends
                    // at y + 278 inside the 282-high box.
                    var cellIndex = offset + day - 1;
                    var cx = x + 8 + (cellIndex % 7) * dayWidth;
                    var cy = y + 70 + (cellIndex / 7) * 35;
                    dc.DrawRectangle(date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? OperationsUi.Brush("#EAF0F5") : Brushes.White, null, new Rect(cx, cy, dayWidth - 2, 33));
                    Text(dc, day.ToString(CultureInfo.InvariantCulture), cx + 7, cy, 19);
                    // An event covers a date when Start and End enclose it inclusively; this is
                    // re-evaluated over all rows for each day.
                    var active = rows.Where(row => row.Start <= date && row.End >= date);
                    // Distinct groups only, capped at four, so further groups on a busy day are
                    // not drawn; the bars split the cell width equally among those kept.
                    var labels = active.Select(row => Group(row, department)).Distinct().Take(4).ToArray();
                    for (var n = 0; n < labels.Length; n++)
                        dc.DrawRectangle(new SolidColorBrush(HrAnnualCalendarView.ColorFor(labels[n])), null, new Rect(cx + 3 + n * (dayWidth - 6) / labels.Length, cy + 25, (dayWidth - 6) / labels.Length - 1, 6));
                }
            }
            Text(dc, "Legenda e marcações detalhadas nas páginas seguintes. Os períodos processados/fechados são apenas de consulta.", 38, Height - 74, 16, Muted);
        }
        // Frozen only after the Append context above is disposed, making the finished drawing
        // read-only.
        calendar.Freeze();
        pages.Add(calendar);
        // Legend rows are sorted by group, then start date, then Id, so each group's events stay
        // together across pages.
        var ordered = rows.OrderBy(row => Group(row, department)).ThenBy(row => row.Start).ThenBy(row => row.Id).ToArray();
        // Ceiling division into pages of 24 rows, with at least one page so the empty-filter
        // message can show; 50 rows gives (50 + 23) / 24 = 3 pages.
        for (var page = 0; page < Math.Max(1, (ordered.Length + 24 - 1) / 24); page++)
        {
            var dg = Page("Legenda e detalhes · " + (page + 1));
            using (var dc = dg.Append())
            {
                dc.DrawRectangle(OperationsUi.Brush("#EAF0F5"), null, new Rect(38, 202, Width - 76, 40));
                Text(dc, "Funcionário / departamento", 60, 210, 19);
                Text(dc, "Marcação", 630, 210, 19);
                Text(dc, "Datas", 1040, 210, 19);
                Text(dc, "Estado", 1370, 210, 19);
                var slice = ordered.Skip(page * 24).Take(24).ToArray();
                if (slice.Length == 0) Text(dc, "Sem marcações para o filtro seleccionado.", 55, 268, 21, Muted);
                for (var index = 0; index < slice.Length; index++)
                {
                    var row = slice[index];
                    // Rows are 34 units apart; the 24th starts at 252 + 23 * 34 = 1034 and ends at
                    // 1068, above the footer text at 1100.
                    var y = 252 + index * 34;
                    if (index % 2 == 0) dc.DrawRectangle(OperationsUi.Brush("#F5F7FA"), null, new Rect(38, y, Width - 76, 34));
                    dc.DrawRectangle(new SolidColorBrush(HrAnnualCalendarView.ColorFor(Group(row, department))), null, new Rect(44, y + 6, 10, 21));
                    Text(dc, row.EmployeeCode + " · " + row.EmployeeName, 60, y + 1, 16, null, 550);
                    Text(dc, row.Department.Length == 0 ? "Sem departamento" : row.Department, 60, y + 19, 11, Muted, 550);
                    Text(dc, row.Title, 630, y + 3, 17, null, 390);
                    Text(dc, row.Start == row.End ? row.Start.ToString("dd/MM/yyyy") : $"{row.Start:dd/MM/yyyy} - {row.End:dd/MM/yyyy}", 1040, y + 3, 17, null, 310);
                    Text(dc, row.Status, 1370, y + 3, 17, null, 245);
                }
                // Counts distinct groups over all rows, not just this page, so every legend page
                // shows the same total.
                var total = ordered.Select(row => Group(row, department)).Distinct().Count();
                Text(dc, $"{total} {(department ? "departamentos" : "funcionários")} · consulte a identificação e a cor na linha de cada marcação.", 38, Height - 90, 17, Muted);
            }
            dg.Freeze();
            pages.Add(dg);
        }
        return pages;
    }

    public static void Show(Window owner, string title, int year, IReadOnlyList<HrCalendarEvent> rows, bool department, bool pdf)
    {
        var pages = CreatePages(title, year, rows, department);
        if (pdf)
        {
            var dialog = new SaveFileDialog { Title = "Exportar calendário anual para PDF", Filter = "Documento PDF (*.pdf)|*.pdf", FileName = $"calendario-rh-{year}.pdf", DefaultExt = ".pdf", AddExtension = true };
            // Cancelling the save dialog returns without printing or writing anything.
            if (dialog.ShowDialog(owner) == true) ExportPdf(dialog.FileName, pages);
            return;
        }
        var printer = new PrintDialog { PrintTicket = { PageOrientation = PageOrientation.Landscape } };
        if (printer.ShowDialog() != true) return;
        var document = new System.Windows.Documents.FixedDocument();
        // The printable area is floored at 100 units per side; each page image is then stretched
        // Uniform into it, keeping the A3 proportions.
        var printable = new Size(Math.Max(100, printer.PrintableAreaWidth), Math.Max(100, printer.PrintableAreaHeight));
        foreach (var page in pages)
        {
            var fixedPage = new System.Windows.Documents.FixedPage { Width = printable.Width, Height = printable.Height, Background = Brushes.White };
            fixedPage.Children.Add(new Image { Source = new DrawingImage(page), Width = printable.Width, Height = printable.Height, Stretch = Stretch.Uniform });
            document.Pages.Add(new System.Windows.Documents.PageContent { Child = fixedPage });
        }
        printer.PrintDocument(document.DocumentPaginator, title + " " + year);
    }

    public static void ExportPdf(string path, IReadOnlyList<DrawingGroup> pages)
    {
        // PDF A3 horizontal com uma imagem nítida por página, composto sem dependências
        // externas para máxima compatibilidade com Windows e smartphones.
        var jpegs = new List<byte[]>();
        foreach (var page in pages)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Doubling the scale renders into a 3368 by 2380 pixel bitmap at 96 DPI for
                // sharper output.
                dc.PushTransform(new ScaleTransform(2, 2));
                dc.DrawDrawing(page);
            }
            var bitmap = new RenderTargetBitmap((int)(Width * 2), (int)(Height * 2), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new JpegBitmapEncoder { QualityLevel = 96 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var buffer = new MemoryStream();
            encoder.Save(buffer);
            jpegs.Add(buffer.ToArray());
        }
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // The leading 0 stands for free object 0, so offsets[i] ends up as the byte position of
        // object i; Obj records the position before writing.
        var offsets = new List<long> { 0 };
        // ASCII gives one byte per character, so content.Length used as a stream length equals its
        // byte count.
        void Write(string value) { var bytes = System.Text.Encoding.ASCII.GetBytes(value); file.Write(bytes); }
        void Obj(int id, string text) { offsets.Add(file.Position); Write($"{id} 0 obj\n{text}\nendobj\n"); }
        Write("%PDF-1.4\n%Zenvitor\n");
        Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        // Each page takes three consecutive ids (page, image, content), so page n has id 3 + 3n:
        // 3, 6, 9 and so on.
        Obj(2, $"<< /Type /Pages /Count {jpegs.Count} /Kids [" + string.Join(" ", Enumerable.Range(0, jpegs.Count).Select(index => (3 + index * 3) + " 0 R")) + "] >>");
        for (var index = 0; index < jpegs.Count; index++)
        {
            var pageId = 3 + index * 3;
            // The cm matrix scales the unit-square image to 842 by 595 points before Do paints it.
            var content = "q 842 0 0 595 0 0 cm /Calendar Do Q\n";
            Obj(pageId, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /XObject << /Calendar {pageId + 1} 0 R >> >> /Contents {pageId + 2} 0 R >>");
            // The image object is written without Obj because its stream is raw JPEG bytes; its
            // offset is still recorded first so ids and offsets stay in step.
            offsets.Add(file.Position);
            Write($"{pageId + 1} 0 obj\n<< /Type /XObject /Subtype /Image /Width {(int)(Width * 2)} /Height {(int)(Height * 2)} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpegs[index].Length} >>\nstream\n");
            file.Write(jpegs[index]);
            Write("\nendstream\nendobj\n");
            Obj(pageId + 2, $"<< /Length {content.Length} >>\nstream\n{content}endstream");
        }
        var xref = file.Position;
        // Object 0 is the free head entry; the following entries must follow id order, which is
        // the order the offsets were recorded.
        Write($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1)) Write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        // Size counts object 0 too, matching the xref header, and startxref points back to the
        // xref keyword position.
        Write($"trailer\n<< /Size {offsets.Count} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }
}
