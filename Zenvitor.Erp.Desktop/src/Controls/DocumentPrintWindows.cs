/*
 * Builds the modal print-preview window for commercial documents, plus the small layout helpers it
 * uses. Preview places a template selector, a page-size label and Print and Export PDF buttons
 * above a document viewer. Each template change calls the render callback with no padding or page
 * size, then either swaps the result into the current viewer or replaces that viewer. The buttons
 * stay disabled until a render succeeds. Clicking one renders again through TryPrint, which turns
 * print failures into a message box.
 */
using System.Collections;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using Window = System.Windows.Window;
using Zenvitor.Erp.Application.Operations;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
namespace Zenvitor.Erp.Desktop.Controls;

internal static class DocumentPrintWindows
{
    public static void Prepare(Window window, Window owner, string title, double width, double height)
    {
        window.Owner = owner;
        window.Title = title;
        window.Icon = ZenvitorWindowIcon.Source;
        // Requested sizes are capped at the screen's work area, so a 1040x820 request on a smaller
        // display still fits.
        window.Width = Math.Min(width, SystemParameters.WorkArea.Width);
        window.Height = Math.Min(height, SystemParameters.WorkArea.Height);
        // With no owner, the window centres on the screen instead.
        window.WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        window.Background = OperationsUi.Brush("#F5F7FA");
        window.FontFamily = new FontFamily("Segoe UI");
        OperationsUi.Style(window);
    }

    public static ComboBox Combo(FrameworkElement owner, IEnumerable items, string displayMember = "")
    {
        return new ComboBox { Style = (Style)owner.FindResource("AssetCombo"), ItemsSource = items, DisplayMemberPath = displayMember };
    }

    public static FrameworkElement Field(string label, Control input)
    {
        var field = OperationsUi.Field(label, input);
        field.Margin = new Thickness(0, 10, 0, 0);
        // The visible label also becomes the input's accessible name for screen readers.
        AutomationProperties.SetName(input, label);
        return field;
    }

    public static FlowDocumentPageViewer Viewer()
    {
        var viewer = new FlowDocumentPageViewer
        {
            MinZoom = 12,
            MaxZoom = 200,
            Background = OperationsUi.Brush("#E7EDF3"),
            BorderBrush = OperationsUi.Brush("#D3DEE8"),
            BorderThickness = new Thickness(1)
        };
        // The zoom is recomputed on every resize, so the whole page stays visible as the window
        // changes.
        viewer.SizeChanged += (_, _) => FitPreview(viewer);
        return viewer;
    }

    public static void FitPreview(FlowDocumentPageViewer viewer)
    {
        // Zooming is skipped until a FlowDocument is attached and the viewer is at least 40x70,
        // for example before the first layout pass.
        if (viewer.Document is not FlowDocument document ||
            viewer.ActualWidth < 40 || viewer.ActualHeight < 70)
            return;
        // Example: a viewer of 826x1100 and a page of 794x1123 give (826-32)/794 = 1.0 and
        // (1100-52)/1123 ≈ 0.933. The zoom becomes 93.3, clamped between MinZoom and 100 so the
        // preview never enlarges past actual size.
        var width = (viewer.ActualWidth - 32) / document.PageWidth;
        var height = (viewer.ActualHeight - 52) / document.PageHeight;
        viewer.Zoom = Math.Clamp(Math.Min(width, height) * 100, viewer.MinZoom, 100);
    }

    public static FrameworkElement PreviewViewer(IDocumentPaginatorSource document)
    {
        if (document is FlowDocument flow)
        {
            var viewer = Viewer();
            viewer.Document = flow;
            return viewer;
        }

        // Any other paginator source goes to a DocumentViewer that shows one page across.
        var fixedViewer = new DocumentViewer
        {
            Document = document,
            MaxPagesAcross = 1,
            Background = OperationsUi.Brush("#E7EDF3"),
            BorderBrush = OperationsUi.Brush("#D3DEE8"),
            BorderThickness = new Thickness(1)
        };
        fixedViewer.Loaded += (_, _) => fixedViewer.FitToHeight();
        // The viewer's own Print command is reported as unavailable and marked handled, so it
        // cannot be run from inside the viewer.
        fixedViewer.AddHandler(CommandManager.PreviewCanExecuteEvent,
            new CanExecuteRoutedEventHandler((_, e) =>
            {
                if (ReferenceEquals(e.Command, ApplicationCommands.Print))
                {
                    e.CanExecute = false;
                    e.Handled = true;
                }
            }));
        return fixedViewer;
    }

    public static void Preview(Window owner, CommercialDocument document, DocumentPrintSettings settings,
        int moneyDecimals, string company, DocumentPrintDetails? details = null)
    {
        // The template resolved from the document type is the initial selection, and the templates
        // are copied into a list.
        Preview(owner, "Pré-visualizar documento", "DocumentPreview",
            DocumentPrinting.JobName(document), [.. settings.Templates], settings.Resolve(document.Header.DocumentTypeId),
            (model, padding, page) => DocumentPrinting.CreateDocument(document, model, company,
                moneyDecimals, padding, page, details));
    }

    public static void Preview(Window owner, string title, string placementKey, string jobName,
        IReadOnlyList<DocumentPrintTemplate> templates, DocumentPrintTemplate initial,
        Func<DocumentPrintTemplate, Thickness?, Size?, IDocumentPaginatorSource> render)
    {
        var window = new Window();
        Prepare(window, owner, title, 1040, 820);
        var models = Combo(window, templates, "Name");
        models.MinWidth = 190;
        var dimensions = OperationsUi.Text("", 13);
        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        var selector = Field("Modelo de impressão", models);
        selector.Margin = new Thickness(0, 0, 12, 0);
        tools.Children.Add(selector);
        dimensions.Margin = new Thickness(0, 18, 12, 0);
        tools.Children.Add(dimensions);
        var buttons = new List<Button>();
        // Holds the last successful preview. While it is null, button clicks return early and the
        // buttons are disabled.
        IDocumentPaginatorSource? rendered = null;
        // Creates Print first (false), then Export PDF (true).
        foreach (var pdf in new[] { false, true })
        {
            var button = OperationsUi.Button(window, pdf
                ? "Exportar PDF"
                : "Imprimir", () =>
            {
                // The template is read at click time, and printing renders a fresh document with
                // the printer's padding and page size.
                if (rendered is null || models.SelectedItem is not DocumentPrintTemplate model)
                    return;
                TryPrint(window, jobName, model,
                    (padding, page) => render(model, padding, page), pdf);
            }, !pdf);
            button.Margin = new Thickness(0, 18, 8, 0);
            tools.Children.Add(button);
            buttons.Add(button);
        }
        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        models.SelectionChanged += (_, _) =>
        {
            if (models.SelectedItem is not DocumentPrintTemplate model)
                return;
            dimensions.Text = model.SizeLabel;
            // Cleared before rendering, so a failed render leaves it null.
            rendered = null;
            try
            {
                rendered = render(model, null, null);
                // Child 0 of root is the toolbar. Child 1, when present, is the current preview or
                // an error text.
                var oldView = root.Children.Count > 1 ? root.Children[1] : null;
                // A viewer of the same kind is reused and refitted. A change between flow and
                // fixed output rebuilds the viewer.
                if (oldView is FlowDocumentPageViewer oldFlow && rendered is FlowDocument nextFlow)
                {
                    oldFlow.Document = nextFlow;
                    FitPreview(oldFlow);
                }
                else if (oldView is DocumentViewer oldFixed && rendered is FixedDocument)
                {
                    oldFixed.Document = rendered;
                    oldFixed.FitToHeight();
                }
                else
                {
                    if (oldView is not null)
                        root.Children.RemoveAt(1);
                    root.Children.Add(PreviewViewer(rendered));
                }
            }
            catch (InvalidOperationException error)
            {
                rendered = null;
                if (root.Children.Count > 1)
                    root.Children.RemoveAt(1);
                root.Children.Add(OperationsUi.Text(error.Message, 14));
            }
            foreach (var button in buttons)
                button.IsEnabled = rendered is not null;
        };
        // This assignment happens after the handler is attached, so the first preview is built
        // through the same selection path.
        models.SelectedItem = initial;
        window.Content = root;
        WindowPlacement.Attach(window, placementKey, false);
        // ShowDialog blocks until the preview window is closed.
        window.ShowDialog();
    }

    public static void TryPrint(Window owner, CommercialDocument document, DocumentPrintTemplate model,
        int moneyDecimals, bool pdf, string company, DocumentPrintDetails? details = null)
    {
        TryPrint(owner, DocumentPrinting.JobName(document), model, (padding, page) =>
            DocumentPrinting.CreateDocument(document, model, company,
                moneyDecimals, padding, page, details), pdf);
    }

    private static void TryPrint(Window owner, string jobName, DocumentPrintTemplate model,
        Func<Thickness, Size, IDocumentPaginatorSource> render, bool pdf)
    {
        try
        {
            DocumentPrinting.Print(jobName, model, render, pdf);
        }
        catch (Exception error)
            when (error is not OutOfMemoryException)
        {
            var message = error is InvalidOperationException
                ? error.Message
                : "Não foi possível enviar a impressão. Confirme a impressora e o formato do papel.";
            ZenvitorMessageBox.Show(owner, message,
                pdf ? "Exportar PDF" : "Imprimir");
        }
    }
}
