/*
 * Builds printable WPF flow documents for commercial documents and sends them to a chosen printer
 * or to the Windows PDF queue. CreateDocument uses the design renderer when the template supports
 * a design and has one; otherwise Render lays out a fixed page with a title, status, header
 * details, lines, total, notes and footer. Print gets a queue from the dialog or the PDF queue,
 * and FitToPrinter then asks the driver to confirm the paper. FitToPrinter also derives the
 * margins and page size that are handed to the render callback, so the layout matches the
 * printer's real page. All sizes are device-independent pixels, 96 per inch.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal static partial class DocumentPrinting
{
    /// <summary>
    /// 96 DIP per inch divided by 25.4 mm per inch gives about 3.78 DIP per millimetre, so 80 mm is
    /// about 302.4 DIP.
    /// </summary>
    private const double DipPerMm = 96d / 25.4d;
    /// <summary>
    /// Landscape swaps the two sides, so A4 at 210 × 297 mm in landscape gives about 1122.5 × 793.7
    /// DIP.
    /// </summary>
    public static Size SizeFor(DocumentPrintTemplate model) => model.Landscape ? new Size(model.PaperLengthMm * DipPerMm, model.PaperWidthMm * DipPerMm) : new Size(model.PaperWidthMm * DipPerMm, model.PaperLengthMm * DipPerMm);
    /// <summary>
    /// Only the design path receives the company name and details; the plain Render layout does not
    /// use them.
    /// </summary>
    public static IDocumentPaginatorSource CreateDocument(CommercialDocument document, DocumentPrintTemplate model, string company, int moneyDecimals, Thickness? printablePadding = null, Size? printedPage = null, DocumentPrintDetails? details = null) => model.SupportsDesign && model.Design is not null ? DocumentDesignRenderer.Render(document, model, company, moneyDecimals, printablePadding, printedPage, details) : Render(document, model, moneyDecimals, printablePadding, printedPage);

    public static FlowDocument Render(CommercialDocument document, DocumentPrintTemplate model, int moneyDecimals, Thickness? printablePadding = null, Size? printedPage = null)
    {
        // Draft documents take line totals and the grand total from the computed Preview; stored
        // documents use their stored totals instead.
        var draft = document.Key.Storage == DocumentStorageKind.Draft;
        var page = CreatePage(model, printablePadding, printedPage);
        // Width is the usable text column after the page padding, which may come from the
        // printer's imageable area.
        var width = page.PageWidth - page.PagePadding.Left - page.PagePadding.Right;
        // Below 110 mm (about 415.7 DIP) lines are printed as stacked paragraphs instead of a
        // table, and the title is scaled down, which suits roll paper.
        var narrow = width < 110 * DipPerMm;
        var accent = model.Monochrome ? Brushes.Black : OperationsUi.Brush("#12374F");
        var small = page.FontSize;
        // The precision is clamped to 0..28, so moneyDecimals 2 gives "N2" and 40 gives "N28"; a
        // null amount prints as an em dash.
        string Money(decimal? amount) => amount?.ToString($"N{Math.Clamp(moneyDecimals,0,28)}", OperationsUi.Culture) ?? "—";
        // For drafts the total is looked up by line Key in the preview, and a missing preview or
        // line shows a dash. Stored documents use StoredLineTotal, and a null value also shows a
        // dash.
        string LineTotal(DocumentLine line) => draft ? document.Preview?.Lines.Where(l => l.Key == line.Key).Select(l => (decimal?)l.Total).FirstOrDefault() is { } amount ? Money(amount) : "—" : Money(line.StoredLineTotal);
        string Quantity(DocumentLine line) => line.Quantity.ToString("N3", OperationsUi.Culture);
        void Block(string value, double spacing = 3) => page.Blocks.Add(Paragraph(value, spacing));

        var header = document.Header;
        var date = header.Date.ToString("dd/MM/yyyy", OperationsUi.Culture);
        // When both the type code and the number are empty, the type name is used instead; if that
        // is empty too, the numbering paragraph below is skipped.
        var number = $"{header.TypeCode} {header.Number}".Trim(); if (number.Length == 0) number = header.TypeName;
        var title = new Paragraph(new Run(string.IsNullOrWhiteSpace(model.Heading) ? "Zenvitor ERP" : model.Heading)) { FontSize = small * (narrow ? 1.25 : 1.85), FontWeight = FontWeights.SemiBold, Foreground = accent, Margin = new Thickness(0, 0, 0, 6) };
        page.Blocks.Add(title);
        var status = Paragraph(draft ? "RASCUNHO — SEM VALOR FISCAL" : "CONSULTA DO REGISTO HISTÓRICO", 5); status.FontWeight = FontWeights.Bold; page.Blocks.Add(status);
        if (header.IsVoided) { var voided = Paragraph("ANULADO"); voided.FontWeight = FontWeights.Bold; page.Blocks.Add(voided); }
        if (number.Length > 0) { var numbering = Paragraph(number); numbering.FontSize = small * 1.2; numbering.FontWeight = FontWeights.SemiBold; page.Blocks.Add(numbering); }
        Block($"Data: {date}   ·   Moeda: {header.CurrencyCode}", 8);
        // Blank parts are dropped before joining, and the tax id gets its label only when it is
        // present, so an empty customer adds no block.
        var customer = string.Join("\n", new[] { header.EntityName, string.IsNullOrWhiteSpace(header.EntityTaxId) ? "" : $"NIF: {header.EntityTaxId}", header.Address }.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (customer.Length > 0) Block(customer);
        if (model.ShowReference && !string.IsNullOrWhiteSpace(header.ExternalReference)) Block($"Referência: {header.ExternalReference}");

        // Removed lines are left out of both layouts.
        var sourceLines = document.Lines.Where(line => !line.IsRemoved);
        if (narrow)
        {
            foreach (var line in sourceLines)
            {
                var code = (model.ShowCode ? $"{line.Code} {line.Description}" : line.Description).Trim();
                var content = $"{code}\nQtd. {Quantity(line)} × {Money(line.UnitPrice)}\nTotal {LineTotal(line)}";
                var paragraph = Paragraph(content, 6);
                paragraph.Margin = new Thickness(0, 4, 0, 6);
                page.Blocks.Add(paragraph);
            }
        }
        else
        {
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 10, 0, 0) };
            // Both sets of fractions add up to 1.0, so the columns fill the text width.
            var fractions = model.ShowCode ? new[] { 0.16, 0.36, 0.13, 0.17, 0.18 } : new[] { 0.52, 0.13, 0.17, 0.18 };
            // One DIP is taken off before splitting; for a width of 700 the description column
            // with codes is 0.36 × 699 ≈ 251.6 DIP.
            foreach (var fraction in fractions) table.Columns.Add(new TableColumn { Width = new GridLength((width - 1) * fraction) });
            var group = new TableRowGroup(); table.RowGroups.Add(group);
            void Row(string[] values, bool label = false)
            {
                var row = new TableRow(); group.Rows.Add(row);
                for (int i = 0; i < values.Length; i++)
                {
                    var paragraph = Paragraph(values[i], 0);
                    // The last three cells (quantity, price, total) are right-aligned in both the
                    // heading row and the line rows.
                    paragraph.TextAlignment = i >= values.Length - 3 ? TextAlignment.Right : TextAlignment.Left;
                    if (label) paragraph.FontWeight = FontWeights.Bold;
                    // The heading row gets a thicker underline in the accent colour; body rows get
                    // a thin light grey rule.
                    row.Cells.Add(new TableCell(paragraph) { Padding = new Thickness(4), BorderThickness = new Thickness(0, 0, 0, label ? 1 : .5), BorderBrush = label ? accent : Brushes.LightGray });
                }
            }
            if (model.ShowCode) Row(new[] { "Artigo", "Descrição", "Quant.", "Preço", "Total" }, true); else Row(new[] { "Descrição", "Quant.", "Preço", "Total" }, true);
            foreach (var line in sourceLines) Row(model.ShowCode ? new[] { line.Code, line.Description, Quantity(line), Money(line.UnitPrice), LineTotal(line) } : new[] { line.Description, Quantity(line), Money(line.UnitPrice), LineTotal(line) });
            page.Blocks.Add(table);
        }
        // A null total, such as a draft with no preview, prints as a dash followed by the currency
        // code.
        var total = new Paragraph(new Run($"Total: {Money(draft ? document.Preview?.Total : document.StoredTotals?.Total)} {header.CurrencyCode}")) { Margin = new Thickness(0, 10, 0, 8), FontSize = small * 1.35, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right };
        page.Blocks.Add(total);
        if (model.ShowNotes && !string.IsNullOrWhiteSpace(header.Notes)) Block(header.Notes);
        if (!string.IsNullOrWhiteSpace(model.Footer)) Block(model.Footer);
        return page;
    }

    /// <summary>
    /// Template validation runs before any size is used. An explicit printed page and padding take
    /// precedence over the template's paper and margin. An infinite ColumnWidth keeps a single
    /// column, and points are converted to DIP, so 10 pt becomes about 13.3 DIP.
    /// </summary>
    public static FlowDocument CreatePage(DocumentPrintTemplate model, Thickness? printablePadding, Size? printedPage)
    {
        model.Validate(); var paper = printedPage ?? SizeFor(model);
        var doc = new FlowDocument { PageWidth = paper.Width, PageHeight = paper.Height, PagePadding = printablePadding ?? new Thickness(model.MarginMm * DipPerMm), ColumnWidth = double.PositiveInfinity, FontFamily = new FontFamily("Segoe UI"), FontSize = model.FontPoints * 96d / 72d, Background = Brushes.White, Foreground = Brushes.Black, Language = XmlLanguage.GetLanguage("pt-AO") };
        return doc;
    }
    public static string JobName(CommercialDocument document) => document.IsReadOnly ? "Consulta histórica Zenvitor" : "Rascunho Zenvitor";
    /// <summary>
    /// The render callback is invoked only after FitToPrinter succeeds, so the document is laid out
    /// for the confirmed margins and paper. In PDF mode no dialog is shown.
    /// </summary>
    public static void Print(string jobName, DocumentPrintTemplate model, Func<Thickness, Size, IDocumentPaginatorSource> render, bool pdf)
    {
        // A print server is created only for PDF export, where the PDF queue is looked up by name.
        using var server = pdf ? new LocalPrintServer() : null;
        var dialog = new PrintDialog();
        if (pdf)
        {
            dialog.PrintQueue = server!.GetPrintQueues().FirstOrDefault(queue => queue.Name.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Instale a funcionalidade Microsoft Print to PDF do Windows para exportar.");
        }
        else
        {
            // For A4 and A5 the dialog's ticket is preset with the ISO size and orientation before
            // it is shown; for other papers the driver default is left as it is.
            switch (model.Paper)
            {
                case DocumentPaper.A4:
                case DocumentPaper.A5:
                    if (dialog.PrintTicket is PrintTicket current)
                    {
                        current.PageMediaSize = IsoSize(model);
                        current.PageOrientation = Orientation(model);
                        dialog.PrintTicket = current;
                    }
                    break;
            }
            // Cancelling the dialog returns without printing.
            if (dialog.ShowDialog() != true) return;
        }
        var printer = dialog.PrintQueue ?? throw new InvalidOperationException("Seleccione uma impressora.");
        // The PDF path starts from the queue default, because no dialog ticket was edited.
        var initial = pdf ? printer.DefaultPrintTicket : dialog.PrintTicket ?? printer.DefaultPrintTicket;
        var (ticket, margin, paper) = FitToPrinter(printer, initial, model);
        dialog.PrintTicket = ticket;
        dialog.PrintDocument(render(margin, paper).DocumentPaginator, jobName);
    }
    /// <summary>
    /// The requested paper is merged into the initial ticket and validated by the driver. The
    /// oriented media size it reports must then be close to the template. Width may be up to 12 mm
    /// narrower for rolls (2 mm for sheets) but at most 2 mm wider, and height must be within 2 mm.
    /// An 80 mm roll reported at 72 mm passes; 85 mm fails.
    /// </summary>
    internal static (PrintTicket Ticket, Thickness Margin, Size Paper) FitToPrinter(PrintQueue queue, PrintTicket initial, DocumentPrintTemplate model)
    {
        var intended = SizeFor(model);
        var requested = RequestPaper(queue, initial, model);
        var validation = queue.MergeAndValidatePrintTicket(initial, requested); var used = validation.ValidatedPrintTicket;
        var capabilities = queue.GetPrintCapabilities(used);
        var tolerance = model.IsRoll ? 12 * DipPerMm : 2 * DipPerMm;
        var pw = capabilities.OrientedPageMediaWidth; var ph = capabilities.OrientedPageMediaHeight;
        if (pw is null || ph is null || pw.Value < intended.Width - tolerance || pw.Value > intended.Width + 2 * DipPerMm || Math.Abs(ph.Value - intended.Height) > 2 * DipPerMm)
            throw new InvalidOperationException($"A impressora «{queue.Name}» não confirmou o papel {model.SizeLabel}. Seleccione uma impressora ou um modelo compatível.");
        // For rolls the page is the smaller of the intended and reported sizes; sheets keep the
        // intended size.
        var physical = model.IsRoll ? new Size(Math.Min(intended.Width, pw.Value), Math.Min(intended.Height, ph.Value)) : intended;
        var configured = model.MarginMm * DipPerMm; var margin = new Thickness(configured);
        var area = capabilities.PageImageableArea;
        // Each side takes the larger of the configured margin and the printer's non-printable
        // band. For example, with a width of 793.7, an origin of 18 and an extent of 757, the
        // right band is 18.7.
        if (area is not null)
            margin = new Thickness(Math.Max(configured, area.OriginWidth), Math.Max(configured, area.OriginHeight), Math.Max(configured, physical.Width - area.OriginWidth - area.ExtentWidth), Math.Max(configured, physical.Height - area.OriginHeight - area.ExtentHeight));
        // At least 40 mm (about 151.2 DIP) must remain in each direction after margins.
        if (physical.Width - margin.Left - margin.Right < 40 * DipPerMm || physical.Height - margin.Top - margin.Bottom < 40 * DipPerMm)
            throw new InvalidOperationException("A área de impressão disponível é demasiado pequena para este modelo.");
        return (used, margin, physical);
    }

    /// <summary>
    /// A4 and A5 use named ISO sizes. Other papers first look for a named size the printer lists
    /// within 0.5 mm, and otherwise build a custom media size ticket in microns.
    /// </summary>
    private static PrintTicket RequestPaper(PrintQueue queue, PrintTicket initial, DocumentPrintTemplate model)
    {
                        var orientation = Orientation(model);
        switch (model.Paper)
        {
            case DocumentPaper.A4:
            case DocumentPaper.A5: return new PrintTicket { PageMediaSize = IsoSize(model), PageOrientation = orientation };
        }
        var width = model.PaperWidthMm * DipPerMm;
        var length = model.PaperLengthMm * DipPerMm;
        // If the driver's default roll is up to 12 mm narrower than the template, its width is
        // used, floored to 0.1 mm; for example a driver width of 72.07 mm becomes 72.0 mm.
        if (model.IsRoll && queue.DefaultPrintTicket.PageMediaSize?.Width is double driverRoll && driverRoll < width && driverRoll >= width - 12 * DipPerMm)
        {
            width = Math.Floor(driverRoll / DipPerMm * 10) / 10 * DipPerMm;
        }
        // Unnamed and Unknown media entries are skipped, so only a size the printer names can
        // match.
        var request = queue.GetPrintCapabilities(initial).PageMediaSizeCapability.FirstOrDefault(paper =>
            paper.PageMediaSizeName is not null and not PageMediaSizeName.Unknown &&
            paper.Width is double printerWidth && Math.Abs(printerWidth - width) < .5 * DipPerMm &&
            paper.Height is double printerLength && Math.Abs(printerLength - length) < .5 * DipPerMm);
        if (request is not null) return new PrintTicket { PageMediaSize = request, PageOrientation = orientation };
        // Invariant culture keeps the micron values free of group separators; 80 mm becomes
        // "80000".
        var widthMicrons = (width / DipPerMm * 1000).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        var lengthMicrons = (length / DipPerMm * 1000).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        var xml = $"<psf:PrintTicket xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\"\n                 xmlns:psk=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords\"\n                 xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" version=\"1\">\n  <psf:Feature name=\"psk:PageMediaSize\">\n    <psf:Option name=\"psk:CustomMediaSize\">\n      <psf:ScoredProperty name=\"psk:MediaSizeWidth\"><psf:ParameterRef name=\"psk:PageMediaSizeMediaSizeWidth\" /></psf:ScoredProperty>\n      <psf:ScoredProperty name=\"psk:MediaSizeHeight\"><psf:ParameterRef name=\"psk:PageMediaSizeMediaSizeHeight\" /></psf:ScoredProperty>\n    </psf:Option>\n  </psf:Feature>\n  <psf:ParameterInit name=\"psk:PageMediaSizeMediaSizeWidth\"><psf:Value xsi:type=\"xsd:integer\">{widthMicrons}</psf:Value></psf:ParameterInit>\n  <psf:ParameterInit name=\"psk:PageMediaSizeMediaSizeHeight\"><psf:Value xsi:type=\"xsd:integer\">{lengthMicrons}</psf:Value></psf:ParameterInit>\n</psf:PrintTicket>";
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
        // Orientation is set on the parsed ticket because the XML only carries the media size.
        return new PrintTicket(stream) { PageOrientation = orientation };
    }
    /// <summary>
    /// The sizes are given in portrait; orientation is applied separately on the ticket.
    /// </summary>
    private static PageMediaSize IsoSize(DocumentPrintTemplate model) => model.Paper == DocumentPaper.A5
        ? new PageMediaSize(PageMediaSizeName.ISOA5, 148 * DipPerMm, 210 * DipPerMm)
        : new PageMediaSize(PageMediaSizeName.ISOA4, 210 * DipPerMm, 297 * DipPerMm);

    private static PageOrientation Orientation(DocumentPrintTemplate model) => model.Landscape
        ? PageOrientation.Landscape
        : PageOrientation.Portrait;

    /// <summary>
    /// Only a bottom margin is set, so spacing controls the gap below each paragraph.
    /// </summary>
    internal static Paragraph Paragraph(string value, double spacing = 3d) => new(new Run(value)) { Margin = new Thickness(0, 0, 0, spacing) };
}
