/*
 * Builds printable reports. Preview reads the saved print settings, keeps only A4 and A5 templates
 * and picks the general default or the first one. It then hands these to a preview window along
 * with a callback that renders a FlowDocument for a given template, padding and page size. Render
 * stacks the heading, title, caller body and optional footer, and callers use AddTable to put
 * tabular data into that body.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Packaging;

namespace Zenvitor.Erp.Desktop.Controls;

internal static class ReportPrinting
{
    public static void Preview(Window owner, DocumentPrintStore store, string title, Action<FlowDocument> addBody)
    {
        try
        {
            // A null store falls back to default settings instead of failing.
            var settings = store?.Read() ?? new DocumentPrintSettings();
            var reports = settings.Templates.Where(model => model.Paper is DocumentPaper.A4 or DocumentPaper.A5).ToArray();
            // If no A4 or A5 template exists, indexing throws. The catch then shows the
            // generic message.
            var selected = reports.FirstOrDefault(model => model.Id == settings.GeneralDefault) ?? reports[0];
            // The lambda captures title and addBody, so the window can rebuild the document for
            // whatever template, padding and page it supplies.
            DocumentPrintWindows.Preview(owner, "Pré-visualizar · " + title, "ReportPreview", "Zenvitor ERP · " + title, reports, selected,
                (model, padding, page) => Render(title, addBody, model, padding, page));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // InvalidOperationException messages are shown to the user as they are; any other
            // exception except OutOfMemoryException gets the generic text.
            ZenvitorMessageBox.Show(owner, exception is InvalidOperationException ? exception.Message : "Não foi possível pré-visualizar o relatório.", title);
        }
    }

    private static FlowDocument Render(string title, Action<FlowDocument> addBody, DocumentPrintTemplate model,
        Thickness? padding, Size? page)
    {
        var report = DocumentPrinting.CreatePage(model, padding, page);
        // A blank template heading falls back to the product name.
        var heading = Paragraph(string.IsNullOrWhiteSpace(model.Heading) ? "Zenvitor ERP" : model.Heading, false);
        // Sizes scale with the page font: at 10 the heading is 12.5 and the title 17.
        heading.FontSize = report.FontSize * 1.25;
        heading.Foreground = model.Monochrome ? Brushes.Black : OperationsUi.Brush("#12374F");
        report.Blocks.Add(heading);
        var titleParagraph = Paragraph(title, true);
        titleParagraph.FontSize = report.FontSize * 1.7;
        report.Blocks.Add(titleParagraph);
        // The caller's blocks land after the title and before the footer.
        addBody(report);
        if (!string.IsNullOrWhiteSpace(model.Footer))
        {
            report.Blocks.Add(Paragraph(model.Footer, false));
        }
        return report;
    }

    public static Paragraph Paragraph(string value, bool bold = false) => new(new Run(value))
    {
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Margin = new(0, 0, 0, 6)
    };

    public static void AddTable(FlowDocument report, string[] headers, IEnumerable<string[]> rows, double[] widths, int firstNumericColumn)
    {
        // Subtracting 1 keeps the summed column widths just inside the padded page.
        var printableWidth = report.PageWidth - report.PagePadding.Left - report.PagePadding.Right - 1;
        // Narrow pages (below 36 font sizes, e.g. 360 at size 10) get one "Header: value"
        // paragraph per row. Each row must then have at least as many entries as headers.
        if (printableWidth < report.FontSize * 36)
        {
            foreach (var row in rows)
            {
                report.Blocks.Add(Paragraph(string.Join("\n", headers.Select((header, index) => header + ": " + row[index]))));
            }
            return;
        }
        var table = new Table { CellSpacing = 0, Margin = new(0, 6, 0, 8) };
        foreach (var width in widths)
        {
            // Widths are fractions of the printable width: 0.25 of 400 gives 100.
            table.Columns.Add(new() { Width = new GridLength(printableWidth * width) });
        }
        var group = new TableRowGroup();
        void AddRow(string[] values, bool heading)
        {
            var row = new TableRow();
            group.Rows.Add(row);
            for (var column = 0; column < values.Length; column++)
            {
                var paragraph = Paragraph(values[column], heading);
                paragraph.Margin = new(0);
                // Columns from firstNumericColumn onward are right-aligned, in the header row too.
                if (column >= firstNumericColumn) paragraph.TextAlignment = TextAlignment.Right;
                row.Cells.Add(new(paragraph)
                {
                    Padding = new(3, 4, 3, 4),
                    BorderBrush = heading ? Brushes.Gray : Brushes.LightGray,
                    BorderThickness = new(0, 0, 0, heading ? 1 : 0.5)
                });
            }
        }
        table.RowGroups.Add(group);
        AddRow(headers, true);
        foreach (var row in rows) AddRow(row, false);
        report.Blocks.Add(table);
    }
}
