/*
 * A modal WPF window for editing, or only viewing, a document print template, with a form on the
 * left and a live preview of a built-in sample document on the right. Every text, combo or
 * checkbox change calls UpdatePreview. It rebuilds a candidate from the initial template and the
 * form values, validates it, checks the name against the other templates and renders the sample.
 * Only a candidate that gets through all of that becomes _valid, which enables saving and test
 * printing. The visual designer edits the current candidate, and its result is kept in _design for
 * the next rebuild.
 */
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

sealed class DocumentPrintEditorWindow : Window
{
    private sealed record PaperChoice(DocumentPaper Paper, string Name);

    private readonly TextBox _name, _width, _length, _margin, _font, _heading, _footer;
    private readonly ComboBox _paper, _orientation;
    private readonly CheckBox _code, _reference, _notes, _monochrome;
    /// <summary>
    /// _size shows the candidate's SizeLabel; _status shows either the validation message or the
    /// read-only hint.
    /// </summary>
    private readonly TextBlock _size = OperationsUi.Text(string.Empty), _status = OperationsUi.Text(string.Empty);
    /// <summary>
    /// The labelled wrappers are kept so the whole field can be collapsed: width is visible only
    /// for custom paper, length for custom or roll paper.
    /// </summary>
    private readonly FrameworkElement _widthField, _lengthField;
    private readonly ContentControl _preview = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly Button _save, _test, _designButton;
    /// <summary>
    /// Base for the `with` expression, so template properties the form does not expose are carried
    /// over unchanged.
    /// </summary>
    private readonly DocumentPrintTemplate _initial;
    private readonly CommercialDocument _example;
    private readonly string _company;
    private readonly bool _readOnly;
    private readonly ISet<string> _otherNames;
    private DocumentPrintDesign? _design;
    /// <summary>
    /// _configured is set once validation and the name check pass; _valid is set only after
    /// rendering also succeeds. So an InvalidOperationException thrown while rendering leaves the
    /// design button usable but saving disabled.
    /// </summary>
    private DocumentPrintTemplate? _configured;
    private DocumentPrintTemplate? _valid;
    /// <summary>
    /// Stays null unless the save button is used.
    /// </summary>
    public DocumentPrintTemplate? Result { get; private set; }

    /// <summary>
    /// otherNames holds the names of the other templates; a candidate whose name is in this set is
    /// rejected, using the set's own comparer.
    /// </summary>
    public DocumentPrintEditorWindow(Window owner, string company, DocumentPrintTemplate model, bool readOnly, ISet<string> otherNames)
    {
        _initial = model; _design = model.Design; _company = company; _readOnly = readOnly; _otherNames = otherNames;
        _example = Example(company);
        DocumentPrintWindows.Prepare(this, owner, readOnly ? "Modelo base" : "Editor de modelos de impressão", 1120, 790);
        var root = new DockPanel { Margin = new(18) }; Content = root;
        var actions = new DockPanel { Margin = new(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // IsCancel lets Escape close the window.
        var cancel = OperationsUi.Button(this, readOnly ? "Fechar" : "Cancelar", Close, false); cancel.IsCancel = true;
        // The null check repeats the enabled state set in UpdatePreview, so a stale click cannot
        // print an invalid template.
        _test = OperationsUi.Button(this, "Imprimir teste", () => { if (_valid is not null) DocumentPrintWindows.TryPrint(this, _example, _valid, 2, false, _company, DocumentPrintDetails.Example); }, false);
        // Setting DialogResult closes the modal dialog with success. In read-only mode this button
        // is never added.
        _save = OperationsUi.Button(this, "Guardar modelo", () => { if (_valid is null) return; Result = _valid; DialogResult = true; }, true);
        buttons.Children.Add(_test); buttons.Children.Add(cancel); if (!readOnly) buttons.Children.Add(_save);
        // DockPanel gives edges to children in the order they are added, so adding the bottom
        // action bar first lets it span the full width under both columns.
        DockPanel.SetDock(buttons, Dock.Right); actions.Children.Add(buttons); actions.Children.Add(_status); DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        var form = new StackPanel();
        _name = Input(model.Name, 80); form.Children.Add(DocumentPrintWindows.Field("Nome do modelo", _name));
        var papers = new[] { new PaperChoice(DocumentPaper.A4, "A4"), new PaperChoice(DocumentPaper.A5, "A5"), new PaperChoice(DocumentPaper.Roll58, "Talão 58 mm"), new PaperChoice(DocumentPaper.Roll72, "Talão 72 mm"), new PaperChoice(DocumentPaper.Roll80, "Talão 80 mm"), new PaperChoice(DocumentPaper.Custom, "Personalizado") };
        // Single throws if the model's paper is not one of the six choices.
        _paper = DocumentPrintWindows.Combo(this, papers, "Name"); _paper.SelectedItem = papers.Single(item => item.Paper == model.Paper);
        form.Children.Add(DocumentPrintWindows.Field("Formato do papel", _paper));
        // Index 1 ("Horizontal") means landscape, matching how UpdatePreview reads SelectedIndex.
        _orientation = DocumentPrintWindows.Combo(this, (string[])["Vertical", "Horizontal"]); _orientation.SelectedIndex = model.Landscape ? 1 : 0; form.Children.Add(DocumentPrintWindows.Field("Orientação", _orientation));
        _width = Input(Format(model.WidthMm), 9); _length = Input(Format(model.LengthMm), 9);
        _widthField = DocumentPrintWindows.Field("Largura (mm)", _width); _lengthField = DocumentPrintWindows.Field("Comprimento (mm)", _length);
        form.Children.Add(_widthField); form.Children.Add(_lengthField); form.Children.Add(_size);
        _margin = Input(Format(model.MarginMm), 9); _font = Input(Format(model.FontPoints), 9);
        var type = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        var marginField = DocumentPrintWindows.Field("Margem (mm)", _margin); marginField.Margin = new(0, 10, 10, 0); type.Children.Add(marginField);
        type.Children.Add(DocumentPrintWindows.Field("Texto (pt)", _font)); form.Children.Add(type);
        _heading = Input(model.Heading, 120); _footer = Input(model.Footer, 400); _footer.AcceptsReturn = true; _footer.TextWrapping = TextWrapping.Wrap; _footer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; _footer.Height = 68;
        form.Children.Add(DocumentPrintWindows.Field("Cabeçalho personalizado", _heading)); form.Children.Add(DocumentPrintWindows.Field("Rodapé", _footer));
        _code = Check("Mostrar código do artigo", model.ShowCode); _reference = Check("Mostrar referência externa", model.ShowReference); _notes = Check("Mostrar observações", model.ShowNotes);
        _monochrome = Check("Imprimir a preto e branco", model.Monochrome);
        foreach (var element in new UIElement[] { _code, _reference, _notes, _monochrome }) form.Children.Add(element);
        foreach (var input in new[] { _name, _width, _length, _margin, _font, _heading, _footer }) input.TextChanged += (_, _) => UpdatePreview();
        _paper.SelectionChanged += (_, _) => UpdatePreview(); _orientation.SelectionChanged += (_, _) => UpdatePreview();
        // The card takes 32% of the window width, clamped to 220–340; a width of 1120 gives 358.4,
        // which clamps to 340.
        var left = OperationsUi.Card(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); left.Width = Math.Clamp(Width * 0.32, 220, 340); left.Margin = new(0, 0, 12, 0); DockPanel.SetDock(left, Dock.Left); root.Children.Add(left);
        var previewHost = new DockPanel();
        var previewHeader = new DockPanel { Margin = new(0, 0, 0, 8) };
        _designButton = OperationsUi.Button(this, "Editar design", () =>
        {
            // Only a validated candidate whose template supports design can be opened, and never
            // in read-only mode.
            if (_configured is null || !_configured.SupportsDesign || _readOnly) return;
            var designer = new DocumentDesignWindow(this, _company, _configured, _example);
            // A cancelled designer keeps the previous _design.
            if (designer.ShowDialog() != true) return;
            _design = designer.Result;
            UpdatePreview();
        }, true);
        _designButton.Margin = new(0); ToolTipService.SetShowOnDisabled(_designButton, true); DockPanel.SetDock(_designButton, Dock.Right); previewHeader.Children.Add(_designButton);
        var previewTitle = OperationsUi.Text("Pré-visualização · Documento de exemplo", 17); previewTitle.Margin = new(2, 0, 8, 0); previewHeader.Children.Add(previewTitle);
        DockPanel.SetDock(previewHeader, Dock.Top); previewHost.Children.Add(previewHeader); previewHost.Children.Add(_preview); root.Children.Add(previewHost);
        // The first call fills the preview, size label and button states before the window is
        // shown.
        UpdatePreview();
    }

    /// <summary>
    /// In read-only mode the boxes stay selectable but cannot be edited.
    /// </summary>
    private TextBox Input(string value, int limit) => new() { Style = (Style)FindResource("AssetInput"), Text = value, MaxLength = limit, IsReadOnly = _readOnly };
    private CheckBox Check(string label, bool value) { var check = new CheckBox { Content = label, IsChecked = value, IsEnabled = !_readOnly, Margin = new(0, 5, 0, 4) }; check.Checked += (_, _) => UpdatePreview(); check.Unchecked += (_, _) => UpdatePreview(); return check; }
    private static string Format(double value) => value.ToString("0.##", OperationsUi.Culture);
    /// <summary>
    /// Parse failures become InvalidOperationException, so UpdatePreview's catch shows the labelled
    /// message in the status bar.
    /// </summary>
    private static double Number(TextBox input, string label) => double.TryParse(input.Text, System.Globalization.NumberStyles.Float, OperationsUi.Culture, out var value) ? value : throw new InvalidOperationException($"Indique um valor numérico para {label}.");

    private void UpdatePreview()
    {
        // The cast relies on the combo only ever holding PaperChoice items.
        var paper = ((PaperChoice)_paper.SelectedItem!).Paper; var custom = paper == DocumentPaper.Custom; var roll = paper is DocumentPaper.Roll58 or DocumentPaper.Roll72 or DocumentPaper.Roll80;
        // Roll paper disables orientation; the candidate below also forces Landscape to false for
        // rolls.
        _paper.IsEnabled = !_readOnly; _orientation.IsEnabled = !_readOnly && !roll; _widthField.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        // Clearing both before the try means any failure below leaves nothing savable or
        // designable.
        _lengthField.Visibility = custom || roll ? Visibility.Visible : Visibility.Collapsed; _valid = null; _configured = null;
        try
        {
            // Width comes from the form only for custom paper, and length for custom or roll
            // paper; otherwise the initial template's values are kept even while the hidden boxes
            // hold other text.
            var candidate = _initial with
            {
                Name = _name.Text.Trim(), Paper = paper, Landscape = !roll && _orientation.SelectedIndex == 1,
                WidthMm = custom ? Number(_width, "a largura") : _initial.WidthMm,
                LengthMm = custom || roll ? Number(_length, "o comprimento") : _initial.LengthMm,
                MarginMm = Number(_margin, "a margem"), FontPoints = Number(_font, "o tamanho do texto"),
                Heading = _heading.Text.Trim(), Footer = _footer.Text.Trim(), ShowCode = _code.IsChecked == true,
                ShowReference = _reference.IsChecked == true, ShowNotes = _notes.IsChecked == true,
                Monochrome = _monochrome.IsChecked == true, Design = _design
            };
            // Only InvalidOperationException is caught below; Number and the name check throw that
            // type.
            candidate.Validate();
            // The duplicate-name check is skipped in read-only mode, so viewing a base template
            // still allows a test print.
            if (_otherNames.Contains(candidate.Name) && !_readOnly) throw new InvalidOperationException("Já existe um modelo com esse nome.");
            _configured = candidate;
            _size.Text = candidate.SizeLabel;
            // Renders the sample document with money at 2 decimals and the example detail level.
            _preview.Content = DocumentPrintWindows.PreviewViewer(DocumentPrinting.CreateDocument(_example, candidate, _company, moneyDecimals: 2, details: DocumentPrintDetails.Example));
            _valid = candidate; _status.Text = _readOnly ? "Pode duplicar este modelo para o personalizar." : string.Empty;
        }
        catch (InvalidOperationException error) { _preview.Content = null; _size.Text = string.Empty; _status.Text = error.Message; }
        // Save and test printing both follow the last full rebuild, so any invalid field disables
        // them at once.
        _save.IsEnabled = _valid is not null; _test.IsEnabled = _valid is not null;
        _designButton.IsEnabled = !_readOnly && _configured?.SupportsDesign == true;
        _designButton.ToolTip = _readOnly ? "Duplique o modelo para personalizar o design." : "Editor visual para modelos em A4 e A5.";
        // The `or` pattern binds to paper only: true when a design exists and the paper is A4 or
        // A5.
        bool simpleVisual = _design is not null && paper is DocumentPaper.A4 or DocumentPaper.A5;
        // With such a design the text size and the code, reference and notes options are set per
        // element in the designer, so the form locks them; monochrome stays editable.
        _font.IsReadOnly = _readOnly || simpleVisual; _font.ToolTip = simpleVisual ? "Configure o tamanho do texto por elemento no editor visual." : null;
        foreach (var field in new[] { _code, _reference, _notes })
        {
            field.IsEnabled = !_readOnly && !simpleVisual;
            field.ToolTip = simpleVisual ? "Configure estes campos no editor visual." : null;
            // Tooltips on disabled checkboxes appear only when the designer is the reason they are
            // disabled.
            ToolTipService.SetShowOnDisabled(field, simpleVisual);
        }
    }

    /// <summary>
    /// Builds the fixed sample used for preview and test print: two lines at a 14% preview tax
    /// rate, 2 × 1250 = 2500 and 1 × 3200 = 3200 before tax. The totals come from the calculation
    /// service with the company name and a fixed preview tag.
    /// </summary>
    private static CommercialDocument Example(string company)
    {
        const decimal tax = 14;
        var lines = new[]
        {
            new DocumentLine { Code = "00012", Description = "Artigo de demonstração", Quantity = 2, Unit = "un", UnitPrice = 1250, PreviewTaxRate = tax },
            new DocumentLine { Code = "00046", Description = "Serviço de demonstração", Quantity = 1, Unit = "un", UnitPrice = 3200, PreviewTaxRate = tax }
        };
        return new CommercialDocument
        {
            Key = DocumentKey.Draft(0),
            Header = new DocumentHeader { TypeCode = "FR", Number = "DEMO/001", Date = DateTime.Today, DueDate = DateTime.Today.AddDays(30), CurrencyCode = "AOA", EntityName = "Cliente de demonstração", EntityTaxId = "0000000000", Address = "Luanda", ExternalReference = "DEMO-001", Notes = $"Amostra de impressão · {company}" },
            Lines = lines,
            Preview = new DocumentCalculationService().Calculate(new DocumentDraft { Header = new DocumentHeader { CurrencyCode = "AOA" }, Lines = lines }, company, "draft-preview-v1")
        };
    }
}
