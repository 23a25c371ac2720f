/*
 * Builds a WPF control for editing a rubric's formula as an ordered list of steps, each applying
 * an operation with a constant, a variable or another rubric to the running value, and for
 * previewing the result from sample inputs that are never saved. Rows are StepRow objects bound to
 * a read-only DataGrid whose template cells host combo boxes and text boxes, and every property
 * setter on a row calls back into FormulaChanged, which renumbers, recalculates, refreshes the
 * buttons and raises Changed. Recalculate captures rows up to the first incomplete one, passes
 * them with the samples to PayrollFormulaComposition.PreviewRubric, and writes each step's result
 * back into its row and into LastPreview. A _loading flag mutes these callbacks while rows are
 * being built. The parent reads CaptureSteps for a validated list and HasChanges to compare
 * against the loaded steps.
 */
namespace Zenvitor.Erp.Desktop.Controls;

using Zenvitor.Erp.Application.Operations;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;

/// <summary>Composer that maintains the ERP-native rubric formula AST and previews the unit value.</summary>
public sealed class HrFormulaComposerView : UserControl
{
    /// <summary>
    /// Upper bound on rows, checked only by AddStep and the Add button. Steps loaded from the
    /// rubric in the constructor are added without this check.
    /// </summary>
    private const int MaximumSteps = 64;

    /// <summary>
    /// Fixed at construction. When false, every editor in the grid is disabled and the add, remove,
    /// move and keyboard shortcuts do nothing.
    /// </summary>
    private readonly bool _editable;
    /// <summary>
    /// Replaced, never mutated, by SetInitialSample through a record copy. ForSimulation builds
    /// every preview and validation input from it.
    /// </summary>
    private HrRubric _rubric;
    /// <summary>
    /// Rubrics keyed by Id, built from the constructor's list with ids of zero or less dropped and,
    /// for duplicate ids, only the first entry kept.
    /// </summary>
    private readonly Dictionary<long, HrRubric> _catalog;
    private readonly TextBox _initial;
    private readonly TextBox _quantity;
    private readonly TextBox _factor;
    private readonly DataGrid _grid;
    private readonly DataGrid _sampleGrid;
    private readonly DataGrid _referenceGrid;
    private readonly Button _add;
    private readonly Button _remove;
    private readonly Button _up;
    private readonly Button _down;
    /// <summary>
    /// One row per formula step in evaluation order; the index plus one is the step number used in
    /// messages and in Capture.
    /// </summary>
    private readonly ObservableCollection<StepRow> _rows = new();
    /// <summary>
    /// One sample row per name in PayrollFormulaComposition.Variables, in that order. These values
    /// only feed the preview.
    /// </summary>
    private readonly ObservableCollection<SampleRow> _samples = new();
    /// <summary>
    /// Offered in every operation combo. FindChoice can append a placeholder here when a loaded
    /// step uses an operation value not in this list.
    /// </summary>
    private readonly ObservableCollection<Choice<HrFormulaOperation>> _operations = new()
    {
        new(HrFormulaOperation.Add, "+ Somar"),
        new(HrFormulaOperation.Subtract, "− Subtrair"),
        new(HrFormulaOperation.Multiply, "× Multiplicar"),
        new(HrFormulaOperation.Divide, "÷ Dividir"),
        new(HrFormulaOperation.PercentOf, "Aplicar %"),
        new(HrFormulaOperation.AddPercent, "+ Percentagem"),
        new(HrFormulaOperation.SubtractPercent, "− Percentagem")
    };
    private readonly ObservableCollection<Choice<HrFormulaOperandKind>> _kinds = new()
    {
        new(HrFormulaOperandKind.Constant, "Número"),
        new(HrFormulaOperandKind.Variable, "Variável"),
        new(HrFormulaOperandKind.Rubric, "Outra rubrica")
    };
    /// <summary>
    /// Shared by every variable combo. Placeholders appended by FindChoice for unknown variables
    /// stay for the lifetime of the control.
    /// </summary>
    private readonly ObservableCollection<Choice<string>> _variables = [];
    /// <summary>
    /// Rubrics that can be referenced, filled in the constructor. FindChoice may append an
    /// unavailable placeholder for an id that the filter excluded.
    /// </summary>
    private readonly ObservableCollection<Choice<long>> _rubrics = [];
    private readonly TextBlock _initialResult = OperationsUi.Text("—", 18, Brushes.White);
    private readonly TextBlock _unitResult = OperationsUi.Text("—", 21, Brushes.White);
    private readonly TextBlock _totalResult = OperationsUi.Text("—", 21, Brushes.White);
    private readonly TextBlock _message = OperationsUi.Text("");
    private readonly TextBlock _detail = OperationsUi.Text("");
    /// <summary>
    /// Text each TextBox held when it last received keyboard focus, keyed by instance. Esc restores
    /// it; a later focus overwrites the entry.
    /// </summary>
    private readonly Dictionary<TextBox, string> _focusValues = [];
    /// <summary>
    /// Serialized form of the steps loaded with the rubric, compared by HasChanges against the
    /// serialized current rows.
    /// </summary>
    private readonly string _originalSignature;
    /// <summary>
    /// True from construction until the grid is filled, and again while AddStep builds a row. While
    /// set, FormulaChanged, SampleChanged and Recalculate return at once, so setting row properties
    /// fires no preview.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set by the first FormulaChanged. Until then HasChanges reports false without serializing
    /// anything.
    /// </summary>
    private bool _touched;

    /// <summary>Raised after the user changes a step or one of the temporary initial-value samples.</summary>
    public event EventHandler? Changed;

    /// <summary>Raised after any preview result changes, including keyboard navigation to another step.</summary>
    public event EventHandler? PreviewChanged;

    /// <summary>Gets the last calculated preview, if any.</summary>
    public HrFormulaEvaluationResult? LastPreview { get; private set; }

    /// <summary>Gets whether the visible composition differs from the saved formula.</summary>
    public bool HasChanges
    {
        // Compares by value, so a user who edits a step and then restores it gets false again.
        get
        {
            if (!_touched)
            {
                return false;
            }

            try
            {
                // CaptureRows throws HrException for the first row that lacks an operation, a
                // source or a valid operand.
                return JsonSerializer.Serialize(CaptureRows()) != _originalSignature;
            }
            catch (HrException)
            {
                // An incomplete row cannot equal the saved list, so it counts as a change.
                return true;
            }
        }
    }

    /// <summary>Creates a parent-controlled composer for one rubric and its loaded catalog.</summary>
    public HrFormulaComposerView(HrRubric rubric, IReadOnlyList<HrRubric> rubrics, bool editable)
    {
        // Kept for ForSimulation; its FixedValue is the sample start used by validation in
        // CaptureSteps.
        _rubric = rubric;
        _editable = editable;
        // Example: ids 5, 5 and 0 produce a single entry for 5 holding the first rubric with that
        // id; the id 0 rubric is dropped.
        _catalog = rubrics.Where(item => item.Id > 0).GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        // Taken before any row exists, so it reflects the rubric's own steps, not what the rows
        // later capture.
        _originalSignature = JsonSerializer.Serialize(rubric.FormulaSteps);
        OperationsUi.Style(this);
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Background = OperationsUi.Brush("#F5F7FA");

        // Each variable name gets both a choice for the operand combos and a sample row whose
        // edits only trigger SampleChanged.
        foreach (string variable in PayrollFormulaComposition.Variables)
        {
            _variables.Add(new Choice<string>(variable, variable));
            _samples.Add(new SampleRow(variable, SampleChanged));
        }

        // Only other active rubrics with a fixed value and no text or legacy formula can be
        // picked, ordered by code. The current rubric is always excluded.
        foreach (var other in _catalog.Values.Where(item => item.Id != rubric.Id && item.Active && item.FixedValue.HasValue && item.Formula.Length == 0 && item.LegacyFormula.Count == 0).OrderBy(item => item.Code))
        {
            _rubrics.Add(new Choice<long>(other.Id, $"{other.Code} · {other.Name}"));
        }

        // The initial sample starts from the saved fixed value; a rubric without one starts blank,
        // which the preview treats as unknown.
        string initialText = rubric.FixedValue is { } initial ? EditFormat(initial) : "";
        _initial = Input(initialText);
        _quantity = Input("");
        _factor = Input("");
        _initial.ToolTip = "Amostra do valor próprio unitário. Se estiver vazia, o início depende de VALOR nas amostras. Não altera o valor fixo guardado na rubrica.";
        _quantity.ToolTip = "Quantidade fictícia para a prévia do total. Em branco significa desconhecida.";
        _factor.ToolTip = "Factor de contrato fictício. Em branco significa desconhecido; não se assume 1.";

        var root = new StackPanel();
        Content = root;
        root.Children.Add(new StackPanel { Children = { OperationsUi.Text("Composição do valor unitário", 20), OperationsUi.Text(
            "Cada linha usa o acumulado da anterior. Quantidade e factor são aplicados uma única vez no total.", 12) } });

        var simulator = new WrapPanel { Margin = new Thickness(0, 10, 0, 5) };
        simulator.Children.Add(OperationsUi.Field("Valor próprio unitário · amostra", _initial, 235));
        simulator.Children.Add(OperationsUi.Field("Quantidade · amostra", _quantity, 170));
        simulator.Children.Add(OperationsUi.Field("Factor de contrato · amostra", _factor, 200));
        var sample = OperationsUi.Text("SIMULAÇÃO\nEstas amostras não são gravadas.", 12, OperationsUi.Brush("#8B2540"));
        sample.Margin = new Thickness(0, 15, 0, 0);
        simulator.Children.Add(sample);
        root.Children.Add(simulator);

        var results = new UniformGrid { Columns = 3 };
        // Local helper that wraps a caption and a bold right-aligned amount into one cell of the
        // three-column results panel.
        void Result(string label, TextBlock amount)
        {
            var panel = new StackPanel { Margin = new Thickness(10, 7, 10, 7) };
            panel.Children.Add(OperationsUi.Text(label, 12, Brushes.White));
            amount.FontWeight = FontWeights.SemiBold;
            amount.TextAlignment = TextAlignment.Right;
            panel.Children.Add(amount);
            results.Children.Add(panel);
        }
        Result("Início da cadeia", _initialResult);
        Result("Resultado unitário provável", _unitResult);
        Result("Total provável · 2 casas", _totalResult);
        root.Children.Add(new Border { Background = OperationsUi.Brush("#071F2D"), CornerRadius = new CornerRadius(7), Child = results, Margin = new Thickness(0, 0, 0, 9) });

        var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        root.Children.Add(buttons);
        // Remove, up and down start disabled; Buttons enables them once a row is selected.
        _add = OperationsUi.Button(this, "Adicionar parcela", AddStep);
        _remove = OperationsUi.Button(this, "Remover", RemoveStep, false);
        _up = OperationsUi.Button(this, "Subir ↑", () => MoveStep(-1), false);
        _down = OperationsUi.Button(this, "Descer ↓", () => MoveStep(1), false);
        buttons.Children.Add(_add);
        buttons.Children.Add(_remove);
        buttons.Children.Add(_up);
        buttons.Children.Add(_down);

        _grid = OperationsUi.Grid(this);
        _grid.ItemsSource = _rows;
        // The grid is read-only because editing happens inside the template controls, which bind
        // two-way straight to StepRow properties.
        _grid.IsReadOnly = true;
        _grid.CanUserSortColumns = false;
        _grid.MinColumnWidth = 30;
        _grid.RowHeight = 42;
        _grid.MinHeight = 175;
        _grid.MaxHeight = 275;
        _grid.FontWeight = FontWeights.Normal;
        _grid.SelectionMode = DataGridSelectionMode.Single;
        TextColumn(_grid, "#", nameof(StepRow.Number), 34, true);
        TextColumn(_grid, "Acumulado", nameof(StepRow.BeforeText), 110, true);
        // The operation and source combos bind SelectedItem to the row, so picking a choice runs
        // the row setter and then FormulaChanged.
        var operationColumn = ChoiceColumn("Operação", nameof(StepRow.Operation), _operations, 135);
        _grid.Columns.Add(operationColumn);
        var kindColumn = ChoiceColumn("Origem", nameof(StepRow.Kind), _kinds, 120);
        _grid.Columns.Add(kindColumn);
        _grid.Columns.Add(OperandColumn());
        TextColumn(_grid, "Parcela", nameof(StepRow.OperandText), 105, true);
        TextColumn(_grid, "Resultado", nameof(StepRow.AfterText), 115, true);
        TextColumn(_grid, "Estado", nameof(StepRow.Status), 90);
        // Rows with a non-blocked error get the first background; blocked rows get the second
        // foreground. Each row's tooltip shows its Error text.
        var rowStyle = new Style(typeof(DataGridRow));
        var errorTrigger = new DataTrigger { Binding = new Binding(nameof(StepRow.HasError)), Value = true };
        errorTrigger.Setters.Add(new Setter(BackgroundProperty, OperationsUi.Brush("#FFF0F3")));
        rowStyle.Triggers.Add(errorTrigger);
        var blockedTrigger = new DataTrigger { Binding = new Binding(nameof(StepRow.Blocked)), Value = true };
        blockedTrigger.Setters.Add(new Setter(ForegroundProperty, OperationsUi.Brush("#718096")));
        rowStyle.Triggers.Add(blockedTrigger);
        rowStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(StepRow.Error))));
        _grid.RowStyle = rowStyle;
        // Selection only affects button state and the detail line under the grid; it does not
        // recalculate.
        _grid.SelectionChanged += (_, _) => { Buttons(); ShowDetail(); };
        root.Children.Add(_grid);
        _detail.Margin = new Thickness(0, 5, 0, 2);
        root.Children.Add(_detail);
        _message.Margin = new Thickness(0, 3, 0, 7);
        root.Children.Add(_message);

        _sampleGrid = OperationsUi.Grid(this);
        _sampleGrid.IsReadOnly = true;
        _sampleGrid.ItemsSource = _samples;
        _sampleGrid.MinColumnWidth = 80;
        _sampleGrid.MaxHeight = 180;
        _sampleGrid.RowHeight = 36;
        _sampleGrid.FontWeight = FontWeights.Normal;
        TextColumn(_sampleGrid, "Variável", nameof(SampleRow.Key), 260);
        // Sample cells are always enabled, even in a read-only composer, because the samples are
        // not saved.
        var valueFactory = NumericFactory(nameof(SampleRow.Value), true);
        _sampleGrid.Columns.Add(new DataGridTemplateColumn { Header = "Amostra (em branco = desconhecida)", Width = new DataGridLength(1, DataGridLengthUnitType.Star), CellTemplate = new DataTemplate { VisualTree = valueFactory } });
        var sampleArea = new StackPanel();
        sampleArea.Children.Add(OperationsUi.Text("Valores fictícios para conferir a fórmula. VALOR é o valor de lançamento; só preencha as variáveis utilizadas. Use vírgula ou ponto decimal, sem separadores de milhar.", 12));
        sampleArea.Children.Add(_sampleGrid);
        root.Children.Add(new Expander { Header = "Amostras das variáveis · não são gravadas", Content = sampleArea, IsExpanded = false, Margin = new Thickness(0, 2, 0, 7) });

        _referenceGrid = OperationsUi.Grid(this);
        _referenceGrid.IsReadOnly = true;
        _referenceGrid.MaxHeight = 135;
        _referenceGrid.FontWeight = FontWeights.Normal;
        TextColumn(_referenceGrid, "Rubrica", nameof(HrFormulaReferenceResult.Code), 160);
        TextColumn(_referenceGrid, "Valor inicial", nameof(HrFormulaReferenceResult.InitialValue), 150, true);
        TextColumn(_referenceGrid, "Resultado unitário", nameof(HrFormulaReferenceResult.Result), 160, true);
        TextColumn(_referenceGrid, "Ocorrência", nameof(HrFormulaReferenceResult.Error), 400);
        root.Children.Add(new Expander { Header = "Rubricas referenciadas · prévia unitária", Content = _referenceGrid, IsExpanded = false });
        root.Children.Add(OperationsUi.Text("Insert: adicionar · Alt+↑/↓: ordenar · Delete fora do campo: remover · Enter: avançar · Esc: repor o campo. A grelha vazia mantém a rubrica sem fórmula.", 11));

        // _loading is still true here, so the setters run by CreateRow do not call FormulaChanged
        // for each loaded step.
        foreach (var source in rubric.FormulaSteps) _rows.Add(CreateRow(source));
        // The three simulator fields only recalculate; they never mark the composer as touched or
        // raise Changed.
        _initial.TextChanged += (_, _) => SampleChanged();
        _quantity.TextChanged += (_, _) => SampleChanged();
        _factor.TextChanged += (_, _) => SampleChanged();
        PreviewKeyDown += KeyNavigation;
        // Records the text at the moment of focus so Esc in KeyNavigation can restore it. Handled
        // on this control so it covers text boxes inside the grid.
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, e) =>
        {
            if (e.NewFocus is TextBox box) _focusValues[box] = box.Text;
        }));
        // Rows are already loaded at this point, so clearing the flag before the first preview is
        // what lets Renumber and Recalculate fill the grid.
        _loading = false;
        Renumber();
        Recalculate();
        Buttons();
    }

    /// <summary>Returns a fully valid AST after confirming any edit still active in the DataGrid.</summary>
    public IReadOnlyList<HrFormulaStep> CaptureSteps()
    {
        // Commits any cell or row edit still open so the last typed value reaches the StepRow
        // before capture.
        _grid.CommitEdit(DataGridEditingUnit.Cell, true);
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Throws HrException for the first incomplete row; the validation calls below run only
        // when every row is complete.
        var steps = CaptureRows();
        PayrollFormulaComposition.ValidateSteps(steps);
        // Validates against a copy whose steps replace any stored formula and whose start is the
        // rubric's fixed value, not the sample typed in the simulator.
        PayrollFormulaComposition.ValidateConfiguration(ForSimulation(steps, _rubric.FixedValue), _catalog);
        return steps;
    }

    /// <summary>Updates the parent-owned value of the first-step sample and refreshes any initialized preview.</summary>
    public void SetInitialSample(decimal? value)
    {
        // With-expression copy: only FixedValue changes, so later ForSimulation calls carry the
        // new value.
        _rubric = _rubric with { FixedValue = value };
        _initial.Text = value is { } current ? EditFormat(current) : "";
        // Called directly as well as through TextChanged, so the preview refreshes even when the
        // text stays the same.
        Recalculate();
    }

    /// <summary>
    /// Clears the text formula and the legacy list so the copy carries only the composed step list.
    /// </summary>
    private HrRubric ForSimulation(IReadOnlyList<HrFormulaStep> steps, decimal? initial)
        => _rubric with { FixedValue = initial, FormulaSteps = steps, Formula = "", LegacyFormula = Array.Empty<HrLegacyFormulaStep>() };

    /// <summary>
    /// Step numbers passed to Capture are one-based, so the first faulty row is named as Parcela 1,
    /// 2 and so on.
    /// </summary>
    private IReadOnlyList<HrFormulaStep> CaptureRows()
        => _rows.Select((row, index) => row.Capture(index + 1)).ToArray();

    /// <summary>
    /// A null source yields a new row preset to the first operation and the first source with a
    /// blank constant. A source restores its operation, source and operand, with FindChoice
    /// supplying placeholders for values no longer offered.
    /// </summary>
    private StepRow CreateRow(HrFormulaStep? source = null)
    {
        var row = new StepRow(_editable, FormulaChanged)
        {
            Operation = source is null ? _operations[0] : FindChoice(_operations, source.Operation, $"Operação #{(int)source.Operation}"),
            Kind = source is null ? _kinds[0] : FindChoice(_kinds, source.Operand.Kind, $"Origem #{(int)source.Operand.Kind}")
        };
        row.ConstantText = source?.Operand.Constant is { } constant ? EditFormat(constant) : "";
        // A variable is restored only for Variable steps; a saved name not among the known
        // variables shows with the previous-reference label.
        if (source is not null && source.Operand.Kind == HrFormulaOperandKind.Variable) row.Variable = FindChoice(_variables, source.Operand.Variable, $"{source.Operand.Variable} (referência anterior)");
        // Example: a step referencing id 42, which is absent from _rubrics, gets and adds the
        // choice labelled Rubrica #42 (indisponível).
        if (source?.Operand.RubricId is { } rubricId) row.Rubric = FindChoice(_rubrics, rubricId, $"Rubrica #{rubricId} (indisponível)");
        return row;
    }

    private void AddStep()
    {
        if (!_editable || _rows.Count >= MaximumSteps) return;
        // Raised around CreateRow so the initializer's setters do not fire FormulaChanged before
        // the row is in the list.
        _loading = true;
        var row = CreateRow();
        _rows.Add(row);
        _loading = false;
        // Selecting and scrolling happen before FormulaChanged so Buttons sees the new row as
        // selected.
        _grid.SelectedItem = row;
        _grid.ScrollIntoView(row);
        FormulaChanged();
    }

    private void RemoveStep()
    {
        if (!_editable || _grid.SelectedItem is not StepRow selected) return;
        int index = _rows.IndexOf(selected);
        _rows.Remove(selected);
        // Selection stays at the removed index or falls back to the last row. Example: removing
        // index 2 of three rows leaves two rows and selects index 1.
        if (_rows.Count > 0) _grid.SelectedIndex = Math.Min(index, _rows.Count - 1);
        FormulaChanged();
    }

    /// <summary>
    /// direction is -1 for up and +1 for down; a move past either end is ignored without raising
    /// Changed.
    /// </summary>
    private void MoveStep(int direction)
    {
        if (!_editable || _grid.SelectedItem is not StepRow selected) return;
        int index = _rows.IndexOf(selected);
        int target = index + direction;
        if (target < 0 || target >= _rows.Count) return;
        _rows.Move(index, target);
        // Re-selects the moved row so repeated Alt+arrow presses keep moving the same step.
        _grid.SelectedItem = selected;
        FormulaChanged();
    }

    private void Renumber()
    {
        // Sets Number directly; its setter notifies the grid but does not call back into
        // FormulaChanged, so this loop does not recurse.
        for (int i = 0; i < _rows.Count; i++) _rows[i].Number = i + 1;
    }

    private void Buttons()
    {
        // Example with three rows and index 2 selected: remove and up are enabled, down is
        // disabled because 2 is not below 3 - 1.
        _add.IsEnabled = _editable && _rows.Count < MaximumSteps;
        int selected = _grid.SelectedIndex;
        _remove.IsEnabled = _editable && selected >= 0;
        _up.IsEnabled = _editable && selected > 0;
        _down.IsEnabled = _editable && selected >= 0 && selected < _rows.Count - 1;
    }

    /// <summary>
    /// Shared callback of every StepRow setter and of add, remove and move. Order matters: numbers
    /// must be current before Recalculate writes per-row results.
    /// </summary>
    private void FormulaChanged()
    {
        if (_loading) return;
        _touched = true;
        Renumber();
        Recalculate();
        Buttons();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sample edits recalculate only; they neither set _touched nor raise Changed.
    /// </summary>
    private void SampleChanged()
    {
        if (!_loading) Recalculate();
    }

    private void ShowDetail()
    {
        // Shows the full error of the selected row, which the grid otherwise only offers as a
        // tooltip.
        _detail.Text = _grid.SelectedItem is StepRow row ? row.Error : "";
    }

    private void Recalculate()
    {
        // Rebuilds the whole preview from scratch on every call; nothing from the previous result
        // is reused.
        if (_loading) return;
        var steps = new List<HrFormulaStep>();
        string? localError = null;
        int localFromStep = -1;
        // Captures rows in order and stops at the first failure. localFromStep is the zero-based
        // index of that row, equal to the count of steps captured before it.
        foreach (var row in _rows)
        {
            try { steps.Add(row.Capture(steps.Count + 1)); }
            catch (HrException exception) { localError = exception.Message; localFromStep = steps.Count; break; }
        }
        var errors = new List<string>();
        // Blank text means unknown and yields null; unparsable text also yields null but adds a
        // message to errors, which later suppresses the total.
        decimal? Optional(string text, string label)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (TryNumber(text, out decimal amount)) return amount;
            errors.Add($"Amostra de {label} inválida.");
            return null;
        }
        decimal? valor = Optional(_initial.Text, "valor próprio");
        decimal? quantity = Optional(_quantity.Text, "quantidade");
        decimal? factor = Optional(_factor.Text, "factor");
        var samples = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Sample keys match case-insensitively, and only filled, parsable samples are passed on.
        foreach (var sample in _samples) if (Optional(sample.Value, sample.Key) is { } value) samples[sample.Key] = value;
        // The VALOR sample is offered as an alternative start for the chain.
        decimal? valueSample = samples.TryGetValue("VALOR", out decimal sampleInitial) ? sampleInitial : null;
        // When the initial field holds text that is not a number, the VALOR sample is withheld
        // too, so a mistyped initial value does not silently fall back to it.
        if (!string.IsNullOrWhiteSpace(_initial.Text) && valor is null) valueSample = null;
        // Only the complete prefix of rows is evaluated; rows from the first faulty one on have no
        // evaluated step.
        var evaluated = PayrollFormulaComposition.PreviewRubric(ForSimulation(steps, valor), _catalog, valueSample, samples, quantity, factor);
        var displayedSteps = new List<HrFormulaStepResult>();
        for (int i = 0; i < _rows.Count; i++)
        {
            HrFormulaStepResult result;
            // Rows past the evaluated steps: the faulty row itself, when evaluation of the prefix
            // succeeded, shows the prefix result as its starting value with its own error and is
            // not blocked. Every other such row is blocked, with a waiting message when no row
            // failed capture and a previous-row message otherwise.
            if (i >= evaluated.Steps.Count)
                result = i != localFromStep || !evaluated.Succeeded
                    ? new(i + 1, null, null, null, localError is null ? "A aguardar a definição da parcela." : "Parcela anterior sem resultado; corrija a ocorrência antes de continuar.", true)
                    : new(i + 1, evaluated.Result, null, null, localError!, false);
            else
                result = evaluated.Steps[i];
            displayedSteps.Add(result);
            _rows[i].Display(result);
        }
        // The unit result counts only when all rows captured and evaluation succeeded; a partial
        // chain never shows as a final result.
        bool calculated = localError is null && evaluated.Succeeded;
        // An evaluation error takes precedence over the capture error of a row.
        string message = evaluated.Error.Length > 0 ? evaluated.Error : localError ?? "";
        // Invalid supporting samples or quantity/factor never manufacture a misleading total.
        LastPreview = new HrFormulaEvaluationResult(evaluated.InitialValue, displayedSteps) {
            Result = calculated ? evaluated.Result : null, Error = message, References = evaluated.References,
            Quantity = evaluated.Quantity, Factor = evaluated.Factor, Total = calculated && errors.Count == 0 ? evaluated.Total : null,
            RoundedTotal = calculated && errors.Count == 0 ? evaluated.RoundedTotal : null,
            TotalError = errors.Count > 0 ? string.Join(" ", errors) : evaluated.TotalError
        };
        // The chain start is shown even when later steps fail.
        _initialResult.Text = Format(evaluated.InitialValue);
        _unitResult.Text = calculated ? Format(evaluated.Result) : "—";
        _totalResult.Text = calculated && errors.Count == 0 ? Format(evaluated.RoundedTotal) : "—";
        // The tooltip shows the unit result with full precision, or the error explaining why it is
        // missing.
        _unitResult.ToolTip = calculated ? evaluated.Result?.ToString("G29", OperationsUi.Culture) : message;
        // Shows the total before rounding when one exists; otherwise the error, falling back to
        // the total-specific error.
        _totalResult.ToolTip = LastPreview.Total is { } unroundedTotal ? "Total antes do arredondamento: " + unroundedTotal.ToString("G29", OperationsUi.Culture) : (message.Length > 0 ? message : LastPreview.TotalError);
        _referenceGrid.ItemsSource = evaluated.References;
        // Message priority: evaluation or capture error, then invalid samples, then the total
        // error; when all are empty a neutral text depends on whether any rows exist.
        string computed = message.Length > 0 ? message : (errors.Count > 0 ? string.Join(" ", errors) : evaluated.TotalError);
        if (string.IsNullOrEmpty(computed)) computed = _rows.Count == 0 ? "Sem parcelas: mantém o valor unitário inicial; quantidade e factor só entram no total." : "Prévia calculada com as amostras indicadas. Os resultados são unitários até ao total final.";
        _message.Text = computed;
        // Uses the first colour for any capture, evaluation or sample error, and for a total error
        // only when both quantity and factor were given; a total error caused by a blank quantity
        // or factor keeps the second colour.
        _message.Foreground = OperationsUi.Brush(localError is not null || evaluated.Error.Length > 0 || errors.Count > 0 || (evaluated.TotalError.Length > 0 && quantity is not null && factor is not null) ? "#9D1C32" : "#526C82");
        ShowDetail();
        PreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    private TextBox Input(string value)
        => new() { Text = value, Style = (Style)FindResource("AssetInput"), HorizontalContentAlignment = HorizontalAlignment.Right, MaxLength = 60 };

    /// <summary>
    /// Accepts comma or point as the decimal mark, a leading sign and outer spaces. Example: " -1,5
    /// " parses to -1.5, while "1.234,5" becomes "1.234.5" and fails, as do thousands separators
    /// and exponents.
    /// </summary>
    private static bool TryNumber(string text, out decimal amount)
        => decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount);

    /// <summary>
    /// Up to 28 decimals with trailing zeros dropped, so 2.50m is shown as 2 followed by 5 with the
    /// culture's separator.
    /// </summary>
    private static string EditFormat(decimal value)
        => value.ToString("0.############################", OperationsUi.Culture);

    /// <summary>
    /// At least two decimals and up to 28, so 3m shows as 3 followed by 00 in the culture's format;
    /// null shows as a dash.
    /// </summary>
    private static string Format(decimal? value)
        => value?.ToString("0.00##########################", OperationsUi.Culture) ?? "—";

    private static Binding TwoWay(string path) => new(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };

    private void TextColumn(DataGrid grid, string label, string path, double width, bool number = false)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(5, 3, 5, 3)));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(ToolTipProperty, new Binding(path)));
        if (number) style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        // Numeric columns other than # size to their content with a 145 minimum; the # column and
        // text columns use the given width.
        bool minimal = number && path != nameof(StepRow.Number);
        grid.Columns.Add(new DataGridTextColumn { Header = label, Binding = new Binding(path) { ConverterCulture = OperationsUi.Culture }, Width = minimal ? DataGridLength.Auto : new DataGridLength(width), MinWidth = minimal ? 145 : 30, ElementStyle = style, IsReadOnly = true, CanUserSort = false });
    }

    private DataGridTemplateColumn ChoiceColumn<T>(string label, string path, ObservableCollection<Choice<T>> choices, double width)
    {
        var factory = ChoiceFactory(path, choices);
        // Disables the whole combo in a read-only composer while it still shows the current
        // choice.
        factory.SetValue(IsEnabledProperty, _editable);
        return new DataGridTemplateColumn { Header = label, Width = width, CellTemplate = new() { VisualTree = factory }, CanUserSort = false };
    }

    private FrameworkElementFactory ChoiceFactory<T>(string path, ObservableCollection<Choice<T>> choices)
    {
        var factory = new FrameworkElementFactory(typeof(ComboBox));
        factory.SetValue(ItemsControl.ItemsSourceProperty, choices);
        factory.SetValue(ItemsControl.DisplayMemberPathProperty, nameof(Choice<T>.Label));
        // Two-way on PropertyChanged, so each selection reaches the StepRow immediately.
        factory.SetBinding(Selector.SelectedItemProperty, TwoWay(path));
        factory.SetValue(StyleProperty, FindResource("AssetCombo"));
        factory.SetValue(MarginProperty, new Thickness(3, 2, 3, 2));
        factory.SetValue(HeightProperty, 32.0);
        factory.SetValue(ComboBox.MaxDropDownHeightProperty, 280.0);
        return factory;
    }

    /// <summary>
    /// Text boxes bound two-way with PropertyChanged updates, so every keystroke passes through the
    /// bound setter and, for step constants, triggers a recalculation.
    /// </summary>
    private FrameworkElementFactory NumericFactory(string path, bool enabled)
    {
        var factory = new FrameworkElementFactory(typeof(TextBox));
        factory.SetBinding(TextBox.TextProperty, TwoWay(path));
        factory.SetValue(StyleProperty, FindResource("AssetInput"));
        factory.SetValue(HorizontalContentAlignmentProperty, HorizontalAlignment.Right);
        factory.SetValue(TextBox.MaxLengthProperty, 60);
        factory.SetValue(MarginProperty, new Thickness(3, 2, 3, 2));
        factory.SetValue(HeightProperty, 32.0);
        factory.SetValue(IsEnabledProperty, enabled);
        return factory;
    }

    /// <summary>
    /// Stacks a number box, a variable combo and a rubric combo in one grid cell; the row's
    /// IsConstant, IsVariable and IsRubric flags make only the one matching Kind visible.
    /// </summary>
    private DataGridTemplateColumn OperandColumn()
    {
        var panel = new FrameworkElementFactory(typeof(Grid));
        var visibility = new BooleanToVisibilityConverter();
        var constant = NumericFactory(nameof(StepRow.ConstantText), _editable);
        constant.SetBinding(VisibilityProperty, new Binding(nameof(StepRow.IsConstant)) { Converter = visibility });
        panel.AppendChild(constant);
        var variable = ChoiceFactory(nameof(StepRow.Variable), _variables);
        variable.SetValue(IsEnabledProperty, _editable);
        variable.SetBinding(VisibilityProperty, new Binding(nameof(StepRow.IsVariable)) { Converter = visibility });
        panel.AppendChild(variable);
        var rubric = ChoiceFactory(nameof(StepRow.Rubric), _rubrics);
        rubric.SetValue(IsEnabledProperty, _editable);
        rubric.SetBinding(VisibilityProperty, new Binding(nameof(StepRow.IsRubric)) { Converter = visibility });
        panel.AppendChild(rubric);
        return new DataGridTemplateColumn { Header = "Número / parcela seleccionada", Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 180, CellTemplate = new() { VisualTree = panel }, CanUserSort = false };
    }

    private void KeyNavigation(object sender, KeyEventArgs args)
    {
        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so Alt+arrows
        // are read from there.
        var key = args.Key == Key.System ? args.SystemKey : args.Key;
        if (args.OriginalSource is TextBox box)
        {
            if (key == Key.Decimal) // The keypad decimal key always types the culture's decimal separator.
            {
                // Replaces the selection with the culture's decimal separator and pushes the text
                // to the bound source at once.
                int position = box.SelectionStart;
                box.SelectedText = OperationsUi.Culture.NumberFormat.NumberDecimalSeparator;
                box.CaretIndex = position + 1;
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                args.Handled = true;
                return;
            }
            if (key == Key.Escape)
            {
                // Without a recorded focus value the key is still swallowed, so Esc in a text box
                // never reaches the rest of the handler.
                if (_focusValues.TryGetValue(box, out string? original))
                {
                    box.SetCurrentValue(TextBox.TextProperty, original);
                    box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                }
                args.Handled = true;
                return;
            }
        }
        // While a drop-down is open, only Esc is handled here, by closing it; other keys go to the
        // combo.
        if (args.OriginalSource is ComboBox combo && combo.IsDropDownOpen)
        {
            if (key == Key.Escape)
            {
                combo.IsDropDownOpen = false;
                args.Handled = true;
            }
            return;
        }
        bool comboAltMove = args.OriginalSource is ComboBox && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && (key == Key.Up || key == Key.Down);
        if (comboAltMove) return; // Preserves choice navigation inside the operand list.
        // Enter on an editor, cell, row or the grid moves focus to the next element instead of
        // committing or moving rows.
        if (key == Key.Enter && args.OriginalSource is UIElement focused && (focused is TextBox or ComboBox or DataGridCell or DataGridRow or DataGrid))
        {
            focused.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            args.Handled = true;
            return;
        }
        if (key == Key.Insert && _editable)
        {
            AddStep();
            args.Handled = true;
            return;
        }
        // Reached only when the source is not a combo, because the comboAltMove check above has
        // already returned for combos.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && (key == Key.Up || key == Key.Down) && _editable)
        {
            MoveStep(key == Key.Up ? -1 : 1);
            args.Handled = true;
            return;
        }
        // Delete removes the selected row only when the key did not come from an editor, so
        // deleting text in a field never deletes a step.
        if (key == Key.Delete && _editable && args.OriginalSource is not TextBox and not ComboBox)
        {
            RemoveStep();
            args.Handled = true;
        }
    }

    /// <summary>
    /// Matches by value with the default equality. When nothing matches, a new choice with the
    /// unavailable label is appended to the shared list and returned, so later lookups of the same
    /// value reuse it.
    /// </summary>
    private static Choice<T> FindChoice<T>(ObservableCollection<Choice<T>> list, T value, string unavailable)
    {
        var found = list.FirstOrDefault(item => EqualityComparer<T>.Default.Equals(item.Value, value));
        if (found is not null) return found;
        var missing = new Choice<T>(value, unavailable);
        list.Add(missing);
        return missing;
    }

    /// <summary>
    /// Record equality compares Value and Label, which the row setters use to skip unchanged
    /// selections.
    /// </summary>
    private sealed record Choice<T>(T Value, string Label);

    private sealed class StepRow : INotifyPropertyChanged
    {
        private readonly Action _changed;
        private int _number;
        private Choice<HrFormulaOperation>? _operation;
        private Choice<HrFormulaOperandKind>? _kind;
        private string _constantText = "";
        private Choice<string>? _variable;
        private Choice<long>? _rubric;

        /// <summary>
        /// Result texts start as dashes and Error empty, so Status reads Pendente until Display
        /// runs.
        /// </summary>
        public StepRow(bool editable, Action changed) { _changed = changed; CanEdit = editable; BeforeText = "—"; OperandText = "—"; AfterText = "—"; Error = ""; }

        public bool CanEdit { get; }
        /// <summary>
        /// Setting Number notifies bindings but skips _changed, so Renumber does not trigger
        /// another recalculation.
        /// </summary>
        public int Number { get => _number; set { _number = value; Notify(); } }
        /// <summary>
        /// Every editable setter ignores unchanged values, so reapplying the same selection through
        /// a binding does not recalculate or raise Changed.
        /// </summary>
        public Choice<HrFormulaOperation>? Operation { get => _operation; set { if (_operation == value) return; _operation = value; Notify(); _changed(); } }
        /// <summary>
        /// Changing Kind also notifies the three visibility flags so the operand cell swaps
        /// editors.
        /// </summary>
        public Choice<HrFormulaOperandKind>? Kind { get => _kind; set { if (_kind == value) return; _kind = value; Notify(); Notify(nameof(IsConstant)); Notify(nameof(IsVariable)); Notify(nameof(IsRubric)); _changed(); } }
        public string ConstantText { get => _constantText; set { if (_constantText == value) return; _constantText = value; Notify(); _changed(); } }
        public Choice<string>? Variable { get => _variable; set { if (_variable == value) return; _variable = value; Notify(); _changed(); } }
        public Choice<long>? Rubric { get => _rubric; set { if (_rubric == value) return; _rubric = value; Notify(); _changed(); } }
        public bool IsConstant => Kind?.Value == HrFormulaOperandKind.Constant;
        public bool IsVariable => Kind?.Value == HrFormulaOperandKind.Variable;
        public bool IsRubric => Kind?.Value == HrFormulaOperandKind.Rubric;
        public string BeforeText { get; private set; }
        public string OperandText { get; private set; }
        public string AfterText { get; private set; }
        public string Error { get; private set; }
        public bool Blocked { get; private set; }
        /// <summary>
        /// Blocked rows are excluded, so a row waiting on an earlier failure is not highlighted as
        /// an error itself.
        /// </summary>
        public bool HasError => Error.Length > 0 && !Blocked;
        /// <summary>
        /// Example: a blocked row shows Bloqueado; a row with an error shows Rever; a row without
        /// an error and with AfterText still a dash shows Pendente; otherwise Calculado.
        /// </summary>
        public string Status => Blocked ? "Bloqueado" : HasError ? "Rever" : AfterText == "—" ? "Pendente" : "Calculado";

        public HrFormulaStep Capture(int index)
        {
            // index is one-based and appears in every message. Only the operand matching Kind is
            // read; values kept for other kinds are ignored.
            if (Operation is null || Kind is null) throw new HrException($"Parcela {index}: seleccione a operação e a origem.");
            HrFormulaOperand operand = Kind.Value switch
            {
                HrFormulaOperandKind.Constant => TryNumber(ConstantText, out decimal value) ? new(HrFormulaOperandKind.Constant) { Constant = value } : throw new HrException($"Parcela {index}: introduza um número válido, sem separadores de milhar."),
                HrFormulaOperandKind.Variable => Variable is { } variable ? new(HrFormulaOperandKind.Variable) { Variable = variable.Value } : throw new HrException($"Parcela {index}: seleccione uma variável."),
                HrFormulaOperandKind.Rubric => Rubric is { } rubric ? new(HrFormulaOperandKind.Rubric) { RubricId = rubric.Value } : throw new HrException($"Parcela {index}: seleccione a outra rubrica."),
                _ => throw new HrException($"Parcela {index}: a origem está indisponível.")
            };
            return new(Operation.Value, operand);
        }

        public void Display(HrFormulaStepResult result)
        {
            BeforeText = Format(result.Before);
            OperandText = Format(result.OperandValue);
            AfterText = Format(result.After);
            // A blocked result without its own message gets a default one so the row tooltip and
            // the detail line are never blank for it.
            Error = result.Blocked && result.Error.Length == 0 ? "A parcela anterior não tem resultado; corrija a primeira ocorrência." : result.Error;
            Blocked = result.Blocked;
            // All display properties and the derived HasError and Status are notified together,
            // since they change through the private setters above.
            foreach (var name in new[] { nameof(BeforeText), nameof(OperandText), nameof(AfterText), nameof(Error), nameof(Blocked), nameof(HasError), nameof(Status) }) Notify(name);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private sealed class SampleRow : INotifyPropertyChanged
    {
        private readonly Action _changed;
        private string _value;

        public SampleRow(string key, Action changed) { _changed = changed; _value = ""; Key = key; }
        public string Key { get; }
        public string Value
        {
            get => _value;
            // Notifies the binding and then calls the change callback, which in this control is
            // SampleChanged.
            set { if (_value == value) return; _value = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); _changed(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
