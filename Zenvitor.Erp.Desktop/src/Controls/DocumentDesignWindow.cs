/*
 * Edits a print template's design in a dialog, with a grid of page elements on the left and a live
 * preview of the example document on the right. The grid edits ElementRow objects that wrap each
 * PrintElement and show its bounds in percent. Columns and logo are held in fields outside the
 * grid. Every change goes through UpdatePreview, which rebuilds a candidate design from the rows,
 * columns and logo, validates it, and renders it. Save commits any pending cell edit before
 * building the same candidate, and stores it in Result only when validation passes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Visual design of an A4/A5 print template: the elements of the page (position and size as a
/// percentage of the page, text, font, colour, alignment and pages), the item table's columns and
/// the logo, previewed on the example document. Result holds the design that passed Validate.
/// </summary>
internal sealed class DocumentDesignWindow : Window
{
    /// <summary>
    /// Alignments and AlignmentValues are matched by index, so both must keep the same order and
    /// length. ElementRow maps label to value through that shared index: TextAlignment.Center sits
    /// at index 1 and shows as "Centro".
    /// </summary>
    private static readonly string[] Alignments = ["Esquerda", "Centro", "Direita"];
    private static readonly TextAlignment[] AlignmentValues = [TextAlignment.Left, TextAlignment.Center, TextAlignment.Right];
    /// <summary>
    /// Matched by index in the same way: "Todas" at index 1 stands for PrintElementPages.Every.
    /// </summary>
    private static readonly string[] Pages = ["Primeira", "Todas", "Última"];
    private static readonly PrintElementPages[] PageValues = [PrintElementPages.First, PrintElementPages.Every, PrintElementPages.Last];
    private readonly DocumentPrintTemplate _template;
    private readonly CommercialDocument _example;
    private readonly string _company;
    /// <summary>
    /// One row per design element, in design order; Candidate rebuilds the element array from these
    /// rows in this same order.
    /// </summary>
    private readonly ObservableCollection<ElementRow> _rows = [];
    private readonly DataGrid _grid;
    private readonly TextBox _text = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly ContentControl _preview = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly TextBlock _status = OperationsUi.Text("");
    /// <summary>
    /// Together with _logo, this holds what the grid cannot edit; Load replaces both, ChooseColumns
    /// and the logo buttons change them, and Candidate copies them into every design it builds.
    /// </summary>
    private PrintDesignColumn[] _columns = [];
    private byte[]? _logo;

    /// <summary>
    /// Set only by Save, and only after Candidate has validated the design; it stays null when the
    /// window is cancelled.
    /// </summary>
    public DocumentPrintDesign? Result { get; private set; }

    /// <summary>
    /// Starts from the template's design, or from the default layout when it has none.
    /// </summary>
    public DocumentDesignWindow(Window owner, string company, DocumentPrintTemplate template, CommercialDocument example)
    {
        _template = template; _example = example; _company = company;
        DocumentPrintWindows.Prepare(this, owner, "Editor visual · " + template.Name, 1280, 820);
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        tools.Children.Add(OperationsUi.Button(this, "Colunas da tabela…", ChooseColumns));
        tools.Children.Add(OperationsUi.Button(this, "Importar logótipo…", ChooseLogo));
        tools.Children.Add(OperationsUi.Button(this, "Remover logótipo", () => { _logo = null; UpdatePreview(); }));
        // Load discards the current rows, columns and logo together, so resetting also drops any
        // logo that was imported.
        tools.Children.Add(OperationsUi.Button(this, "Repor desenho predefinido", () => Load(DocumentPrintDesign.CreateDefault(_template))));
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Closing here leaves Result untouched.
        var cancel = OperationsUi.Button(this, "Cancelar", Close);
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        actions.Children.Add(OperationsUi.Button(this, "Aplicar desenho", Save, true));
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Takes 55% of the window width, clamped between 480 and 720. At a width of 1280 this
        // gives 704; at 1400 the 770 it would give is clamped to 720.
        var editor = new DockPanel { Width = Math.Clamp(Width * 0.55, 480, 720), Margin = new Thickness(0, 0, 12, 0) };
        var textField = DocumentPrintWindows.Field("Texto do elemento seleccionado (campos como {{documento.numero}})", _text);
        // The text field is docked before the grid is added, so the grid, as the last child, fills
        // the height that remains.
        DockPanel.SetDock(textField, Dock.Bottom);
        editor.Children.Add(textField);
        _grid = OperationsUi.Grid(this);
        _grid.IsReadOnly = false;
        // The element set is fixed by the design; rows are only ever added by Load.
        _grid.CanUserAddRows = false;
        OperationsUi.Column(_grid, "Elemento", nameof(ElementRow.Name), false, false, 150);
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Visível", Width = 60, Binding = new Binding(nameof(ElementRow.Visible)) { Mode = BindingMode.TwoWay } });
        // Position and size are edited in percent of the page. ElementRow divides them by 100 on
        // the way back, so 25 typed here becomes 0.25 in PrintBounds.
        OperationsUi.Column(_grid, "X %", nameof(ElementRow.X), true, false, 60, "0.#");
        OperationsUi.Column(_grid, "Y %", nameof(ElementRow.Y), true, false, 60, "0.#");
        OperationsUi.Column(_grid, "Largura %", nameof(ElementRow.Width), true, false, 80, "0.#");
        OperationsUi.Column(_grid, "Altura %", nameof(ElementRow.Height), true, false, 75, "0.#");
        OperationsUi.Column(_grid, "Texto (pt)", nameof(ElementRow.FontPoints), true, false, 75, "0.#");
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Negrito", Width = 65, Binding = new Binding(nameof(ElementRow.Bold)) { Mode = BindingMode.TwoWay } });
        OperationsUi.Column(_grid, "Cor", nameof(ElementRow.Color), false, false, 85);
        // Both combo columns bind to the label strings, not to the enum values; ElementRow
        // converts them.
        _grid.Columns.Add(new DataGridComboBoxColumn { Header = "Alinhamento", ItemsSource = Alignments, Width = 100, SelectedItemBinding = new Binding(nameof(ElementRow.Alignment)) { Mode = BindingMode.TwoWay } });
        _grid.Columns.Add(new DataGridComboBoxColumn { Header = "Páginas", ItemsSource = Pages, Width = 90, SelectedItemBinding = new Binding(nameof(ElementRow.Pages)) { Mode = BindingMode.TwoWay } });
        _grid.ItemsSource = _rows;
        // The preview follows each committed cell; the dispatcher runs it after the value reaches
        // the row.
        _grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(UpdatePreview, DispatcherPriority.Background);
        // Fills the text box from the selected row; with no row selected the box is emptied.
        _grid.SelectionChanged += (_, _) => _text.Text = (_grid.SelectedItem as ElementRow)?.Text ?? "";
        _text.TextChanged += (_, _) =>
        {
            // Choosing a row also raises TextChanged, but the row's text already matches, so
            // nothing is written back and the preview is not rebuilt. Typing while no row is
            // selected is not stored anywhere.
            if (_grid.SelectedItem is ElementRow row && row.Text != _text.Text) { row.Text = _text.Text; UpdatePreview(); }
        };
        editor.Children.Add(_grid);
        DockPanel.SetDock(editor, Dock.Left);
        root.Children.Add(editor);
        root.Children.Add(_preview);
        Load(template.Design ?? DocumentPrintDesign.CreateDefault(template));
    }

    private void Load(DocumentPrintDesign design)
    {
        _rows.Clear();
        foreach (var element in design.Elements) _rows.Add(new ElementRow(element));
        _columns = design.Columns;
        _logo = design.LogoPng;
        // Selecting the first row raises SelectionChanged, which fills the text box with that
        // row's text.
        _grid.SelectedIndex = 0;
        UpdatePreview();
    }

    private DocumentPrintDesign Candidate()
    {
        // A fresh design is built from the grid's current values on every call. Both callers catch
        // InvalidOperationException from here and show its message in the status line.
        var design = new DocumentPrintDesign(_rows.Select(row => row.ToElement()).ToArray(), _columns) { LogoPng = _logo };
        design.Validate();
        return design;
    }

    private void UpdatePreview()
    {
        try
        {
            var design = Candidate();
            // The with expression renders a copy of the template carrying the candidate design, so
            // _template itself keeps its stored design.
            _preview.Content = DocumentPrintWindows.PreviewViewer(DocumentPrinting.CreateDocument(_example, _template with { Design = design }, _company, 2, details: DocumentPrintDetails.Example));
            // Cleared on success, so an earlier error disappears once the design is valid again;
            // on failure the previous preview stays on screen.
            _status.Text = "";
        }
        catch (InvalidOperationException error) { _status.Text = error.Message; }
    }

    private void ChooseColumns()
    {
        var columns = new DocumentDesignColumnsWindow(this, _columns);
        // A cancelled dialog or a null result leaves the current columns as they are.
        if (columns.ShowDialog() != true || columns.Result is null) return;
        _columns = columns.Result;
        UpdatePreview();
    }

    private void ChooseLogo()
    {
        var dialog = new OpenFileDialog { Title = "Logótipo do modelo", CheckFileExists = true, Filter = "Imagem PNG|*.png" };
        if (dialog.ShowDialog(this) != true) return;
        // The file's bytes replace any earlier logo and appear in the next preview.
        _logo = File.ReadAllBytes(dialog.FileName);
        UpdatePreview();
    }

    private void Save()
    {
        // The cell and then the row are committed so that a value still in edit reaches its
        // ElementRow before Candidate reads it. If the binding cannot take the value, the dialog
        // stays open.
        if (!_grid.CommitEdit(DataGridEditingUnit.Cell, true) || !_grid.CommitEdit(DataGridEditingUnit.Row, true))
        {
            _status.Text = "Corrija a célula em edição.";
            return;
        }
        try { Result = Candidate(); }
        catch (InvalidOperationException error) { _status.Text = error.Message; return; }
        // Setting DialogResult to true closes the dialog with Result already set.
        DialogResult = true;
    }

    /// <summary>
    /// The primary constructor parameter keeps the original element, which ToElement uses as the
    /// base for its copy.
    /// </summary>
    private sealed class ElementRow(PrintElement element)
    {
        public string Name { get; set; } = element.Name;
        public bool Visible { get; set; } = element.Visible;
        /// <summary>
        /// Bounds are held as fractions of the page: an X of 0.125 shows as 12.5.
        /// </summary>
        public double X { get; set; } = element.Bounds.X * 100;
        public double Y { get; set; } = element.Bounds.Y * 100;
        public double Width { get; set; } = element.Bounds.Width * 100;
        public double Height { get; set; } = element.Bounds.Height * 100;
        public double FontPoints { get; set; } = element.FontPoints;
        public bool Bold { get; set; } = element.Bold;
        public string Color { get; set; } = element.Color;
        /// <summary>
        /// Every alignment an element can hold must appear in AlignmentValues, because IndexOf
        /// returns -1 for any other value and the indexer then throws.
        /// </summary>
        public string Alignment { get; set; } = Alignments[Array.IndexOf(AlignmentValues, element.Alignment)];
        /// <summary>
        /// The class name is needed here because this row's own Pages property hides the static
        /// array.
        /// </summary>
        public string Pages { get; set; } = DocumentDesignWindow.Pages[Array.IndexOf(PageValues, element.Pages)];
        public string Text { get; set; } = element.Text;

        /// <summary>
        /// Kind, id and style are kept from the element; everything the grid edits is replaced.
        /// </summary>
        public PrintElement ToElement() => element with
        {
            Name = Name.Trim(), Visible = Visible, Bounds = new PrintBounds(X / 100, Y / 100, Width / 100, Height / 100),
            FontPoints = FontPoints, Bold = Bold, Color = Color.Trim(), Text = Text,
            Alignment = AlignmentValues[Array.IndexOf(Alignments, Alignment)],
            Pages = PageValues[Array.IndexOf(DocumentDesignWindow.Pages, Pages)]
        };
    }
}
