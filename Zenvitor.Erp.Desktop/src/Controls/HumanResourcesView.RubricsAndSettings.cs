/*
 * Builds the HR settings area: dialog helpers, the salary rubric editor, simple editors for
 * contract types and holidays, and the import of legacy employee data. BuildSettingsTab creates
 * tabs and pairs each with a loader in a dictionary; selecting a tab runs its loader, and the load
 * passed for the Parâmetros tab awaits every loader in turn. Each list tab comes from Operation,
 * whose add and edit actions open an editor and reload the grid only when the editor returns true.
 * The rubric editor returns a deferred builder that reads the controls only at save time, so
 * validation happens then. The import runs a preview migration, asks for confirmation, then
 * applies it and reloads.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    /// <summary>
    /// Size is clamped to the work area: a 980 width on a 900-wide work area becomes 900, and
    /// height never exceeds 550 or the work area height.
    /// </summary>
    private Window NewWindow(string title, UIElement content, double width = 980d)
    {
        Window window = new() { Title = title, Owner = Owner, Icon = ZenvitorWindowIcon.Source, Content = content, Width = Math.Min(width, SystemParameters.WorkArea.Width), Height = Math.Min(550d, SystemParameters.WorkArea.Height), WindowStartupLocation = WindowStartupLocation.CenterOwner, Language = Language, Background = OperationsUi.Brush("#F3F6FA") };
        return window;
    }

    /// <summary>
    /// Shows a modal grid window; ShowDialog blocks until the user closes it.
    /// </summary>
    private void ShowGrid<T>(string title, IEnumerable<T> values, params (string Header, string Column, double Width)[] columns)
    {
        DataGrid grid = CreateGrid(columns);
        grid.Margin = new Thickness(14);
        grid.ItemsSource = values;
        NewWindow(title, grid).ShowDialog();
    }

    /// <summary>
    /// HrException messages are shown as they are. Any other exception, cancellation included, is
    /// replaced by one generic message, so its detail never reaches the user.
    /// </summary>
    private static async Task InDialog(Window window, Func<Task> act)
    {
        try { await act(); }
        catch (HrException exception) { ZenvitorMessageBox.Show(window, exception.Message, "Recursos Humanos"); }
        catch (Exception) { ZenvitorMessageBox.Show(window, "A operação de RH falhou.", "Recursos Humanos"); }
    }

    /// <summary>
    /// The full rubric catalog is loaded first so the formula composer can reference other rubrics.
    /// In read-only mode only the preview stays interactive, and false is returned so the caller
    /// does not reload.
    /// </summary>
    private async Task<bool> EditRubricAsync(HrRubric? existing, bool editable)
    {
        IReadOnlyList<HrRubric> catalog = await _service.ListAsync<HrRubric>(token: _token);
        (HotelForm form, Func<HrRubric> getValue, ContentControl preview) = CreateRubricEditor(existing, editable, catalog);
        if (!editable) { form.ShowReadOnlyExcept(preview); return false; }
        return Editor(form, getValue);
    }

    private (HotelForm Form, Func<HrRubric> GetValue, ContentControl Preview) CreateRubricEditor(HrRubric? existing, bool editable, IReadOnlyList<HrRubric> catalog)
    {
        // A new rubric starts as a blank Earning record.
        HrRubric value = existing ?? new HrRubric("", "", HrRubricKind.Earning, false, false, 0m, "", true);
        HotelForm form = new(Owner, "Rubrica salarial");
        form.AddTab("Identificação");
        TextBox code = form.Input("Código", value.Code, 30, false);
        TextBox name = form.Input("Designação", value.Name, 120, false);
        Option<HrRubricKind>[] kinds = [new(HrRubricKind.Earning, "Abono"), new(HrRubricKind.Deduction, "Desconto"), new(HrRubricKind.Exemption, "Isenção"), new(HrRubricKind.Information, "Informação")];
        // Single throws if the rubric's kind is not one of these four options.
        ComboBox kind = form.Choice("Movimento", kinds, kinds.Single(k => k.Value == value.Kind), "Label");
        CheckBox active = form.Check("Activa", value.Active);
        CheckBox fixedEnabled = form.Check("Usar valor próprio fixo", value.FixedValue is not null);
        // The format drops trailing zeros, so 12.50m is shown as 12 and 5 joined by the culture's
        // decimal separator. An empty box means no fixed value.
        TextBox fixedValue = form.Input("Valor próprio da rubrica", value.FixedValue?.ToString("0.############################", OperationsUi.Culture) ?? "", 64, false);
        fixedValue.HorizontalContentAlignment = HorizontalAlignment.Right;
        form.Row("Origem do valor", OperationsUi.Text("Com valor fixo, a grelha começa por esse valor unitário. Sem valor fixo, usa o valor do lançamento.", 12d), null);
        form.AddTab("Impostos");
        CheckBox irt = form.Check("Incide IRT", value.AppliesIrt);
        CheckBox inss = form.Check("Incide INSS", value.AppliesInss);
        TextBox exemption = form.Input("Isenção mensal de IRT", value.IrtExemption, 24, false);
        exemption.HorizontalContentAlignment = HorizontalAlignment.Right;
        form.AddTab("Fórmula");
        // Mode priority is steps, then expression, then legacy steps, with Composition as the
        // default. A rubric with no steps, an empty Formula and three legacy steps opens in Legacy
        // mode.
        RubricFormulaMode originalMode = value.FormulaSteps.Count > 0 ? RubricFormulaMode.Composition : value.Formula.Length > 0 ? RubricFormulaMode.Expression : value.LegacyFormula.Count > 0 ? RubricFormulaMode.Legacy : RubricFormulaMode.Composition;
        List<Option<RubricFormulaMode>> modes =
        [
            new(RubricFormulaMode.Composition, "Grelha de parcelas · valor unitário"),
            new(RubricFormulaMode.Expression, "Expressão avançada · total da linha"),
        ];
        // Legacy is offered only when legacy steps exist. originalMode can only be Legacy in that
        // case, so the Single on the next line always finds it.
        if (value.LegacyFormula.Count > 0) modes.Add(new(RubricFormulaMode.Legacy, "Fórmula VB6 de origem"));
        ComboBox mode = form.Choice("Composição", modes, modes.Single(item => item.Value == originalMode), "Label");
        TextBlock warning = OperationsUi.Text("", 12d, OperationsUi.Brush("#8E3147")); warning.Margin = new Thickness(0, 0, 0, 8);
        // The composer gets a copy with Formula and legacy steps cleared, so it works only from
        // the composition steps.
        HrFormulaComposerView composer = new(value with { Formula = "", LegacyFormula = Array.Empty<HrLegacyFormulaStep>() }, catalog, editable);
        TextBox expression = HotelForm.Box(value.Formula, 240, true); expression.IsReadOnly = !editable;
        expression.MinHeight = 80; expression.MaxHeight = 180;
        StackPanel expressionPanel = new();
        expressionPanel.Children.Add(OperationsUi.Text("Expressão", 14d));
        expressionPanel.Children.Add(expression);
        expressionPanel.Children.Add(OperationsUi.Text("Variáveis: " + string.Join(", ", PayrollFormula.Variables), 12d));
        expressionPanel.Children.Add(OperationsUi.Text("Operadores: +  −  *  /  %  ( ). A expressão devolve o total da linha; inclua a quantidade quando necessária.", 12d));
        StackPanel legacyPanel = new();
        legacyPanel.Children.Add(OperationsUi.Text("Definição de origem preservada. Para criar uma composição nova, escolha a grelha de parcelas.", 13d));
        // Legacy steps are shown sorted by Id in a grid whose IsReadOnly is set, so the whole grid
        // is display only.
        DataGrid steps = OperationsUi.Grid(form); steps.IsReadOnly = true; steps.MinHeight = 200; steps.MaxHeight = 420;
        steps.ItemsSource = value.LegacyFormula.OrderBy(item => item.Id).ToArray();
        OperationsUi.Column(steps, "ID", nameof(HrLegacyFormulaStep.Id), readOnly: true, width: 70);
        OperationsUi.Column(steps, "Operação 1", nameof(HrLegacyFormulaStep.FirstOperation), readOnly: false, width: 100);
        OperationsUi.Column(steps, "Parcela 1 (VB6)", nameof(HrLegacyFormulaStep.FirstOperand), readOnly: true, width: 140);
        OperationsUi.Column(steps, "Operação 2", nameof(HrLegacyFormulaStep.SecondOperation), readOnly: false, width: 100);
        OperationsUi.Column(steps, "Parcela 2 (VB6)", nameof(HrLegacyFormulaStep.SecondOperand), readOnly: true, width: 140);
        OperationsUi.Column(steps, "Desde", nameof(HrLegacyFormulaStep.From), readOnly: false, width: 120, format: "dd/MM/yyyy");
        OperationsUi.Column(steps, "Até", nameof(HrLegacyFormulaStep.Through), readOnly: false, width: 120, format: "dd/MM/yyyy");
        legacyPanel.Children.Add(steps);
        ContentControl host = new();
        StackPanel simulationPanel = new();
        simulationPanel.Children.Add(warning);
        simulationPanel.Children.Add(host);
        ContentControl simulation = new() { Content = simulationPanel };
        // This host is returned as the preview that stays usable when the form is shown read-only.
        form.FullWidth("Editor da fórmula", simulation);
        void SyncFormulaPanels()
        {
            // With nothing selected, the composer is shown.
            RubricFormulaMode selectedMode = mode.SelectedItem is Option<RubricFormulaMode> selected ? selected.Value : RubricFormulaMode.Composition;
            host.Content = selectedMode switch { RubricFormulaMode.Expression => expressionPanel, RubricFormulaMode.Legacy => legacyPanel, _ => composer };
        }
        void SyncSimulation()
        {
            // The fixed value is validated only while it is enabled. An unparsable value only
            // shows a warning; it is rejected on save by DecimalValue.
            bool validFixedValue = fixedEnabled.IsChecked != true || decimal.TryParse(fixedValue.Text.Trim(), NumberStyles.Number, OperationsUi.Culture, out _);
            warning.Text = validFixedValue ? "" : "Indique um valor próprio numérico.";
            warning.Visibility = validFixedValue ? Visibility.Collapsed : Visibility.Visible;
        }
        // A mode change swaps the visible panel, then refreshes the warning.
        mode.SelectionChanged += (_, _) => { SyncFormulaPanels(); SyncSimulation(); };
        fixedValue.TextChanged += (_, _) => SyncSimulation();
        // An empty box is seeded with "0" so the save check for empty text and the TryParse in
        // SyncSimulation both pass until the user types.
        fixedEnabled.Checked += (_, _) => { fixedValue.Focusable = true; if (string.IsNullOrWhiteSpace(fixedValue.Text)) fixedValue.Text = "0"; fixedValue.Focus(); fixedValue.SelectAll(); SyncSimulation(); };
        // The text is kept when unchecked; on save FixedValue becomes null and this text is
        // ignored.
        fixedEnabled.Unchecked += (_, _) => { fixedValue.Focusable = false; SyncSimulation(); };
        // The first sync runs before any event has fired, so the initial panel and warning match
        // the loaded rubric.
        SyncFormulaPanels();
        SyncSimulation();
        form.AddTab("Processamentos");
        WrapPanel runSelection = new();
        (HrRunKind Run, CheckBox Box)[] processes = RunKinds.Select(option => (option.Value, new CheckBox { Content = option.Label, IsChecked = value.RunKinds.Count == 0 || value.RunKinds.Contains(option.Value) })).ToArray();
        foreach ((HrRunKind _, CheckBox box) in processes) runSelection.Children.Add(box);
        form.Row("Processamentos", runSelection, null);
        // Width leaves 24 units of margin inside the work area.
        form.Width = Math.Min(1160, SystemParameters.WorkArea.Width - 24); form.Height = Math.Min(800, form.MaxHeight);
        // Runs only when the form is saved. Checks apply in order: at least one process, non-empty
        // fixed text when enabled, then DecimalValue parsing. Each failure is an HrException.
        return (form, () =>
        {
            HrRunKind[]? selectedRuns = processes.Where(item => item.Box.IsChecked == true).Select(item => item.Run).ToArray();
            if (selectedRuns.Length == 0) throw new HrException("Escolha pelo menos um processamento onde a rubrica pode entrar.");
            if (fixedEnabled.IsChecked == true && fixedValue.Text.Trim().Length == 0) throw new HrException("Indique o valor próprio da rubrica.");
            // FixedValue is parsed only when the checkbox is ticked. The exemption is always
            // parsed.
            HrRubric edited = value with { Code = code.Text, Name = name.Text, Kind = ((Option<HrRubricKind>)kind.SelectedItem).Value, Active = active.IsChecked == true, AppliesIrt = irt.IsChecked == true, AppliesInss = inss.IsChecked == true, FixedValue = fixedEnabled.IsChecked == true ? HotelForm.DecimalValue(fixedValue, "valor próprio da rubrica") : null, IrtExemption = HotelForm.DecimalValue(exemption, "isenção mensal de IRT"), RunKinds = selectedRuns };
            // In Composition mode the expression is cleared and the composer's steps are captured.
            // Legacy steps are kept as a copied array.
            if (mode.SelectedItem is Option<RubricFormulaMode> selectedMode && selectedMode.Value == RubricFormulaMode.Composition) return edited with { Formula = "", FormulaSteps = composer.CaptureSteps().ToArray(), LegacyFormula = edited.LegacyFormula.ToArray() };
            // Legacy mode returns the record with its original Formula and steps unchanged.
            if (mode.SelectedItem is Option<RubricFormulaMode> preservedLegacy && preservedLegacy.Value == RubricFormulaMode.Legacy) return edited;
            // Otherwise Expression mode applies: the typed text becomes Formula and the
            // composition steps are cleared, while legacy steps are kept.
            return edited with { Formula = expression.Text, FormulaSteps = Array.Empty<HrFormulaStep>(), LegacyFormula = edited.LegacyFormula.ToArray() };
        }, simulation);
    }

    private void BuildSettingsTab(HrAccess access)
    {
        // Commands are docked at the top and added first. The tab control, as the last child,
        // fills the remaining space.
        TabControl tabs = new() { Margin = new Thickness(10, 5, 10, 0) };
        DockPanel content = new();
        WrapPanel commands = new() { Margin = new Thickness(10, 9, 0, 5) };
        DockPanel.SetDock(commands, Dock.Top);
        content.Children.Add(commands);
        content.Children.Add(tabs);
        // Enabled only with all four permissions. InDialog turns failures into message boxes, and
        // the returned task is discarded.
        Action(commands, "Importar dados dos funcionários VB6", () => _ = InDialog(Owner, () => ImportLegacyEmployeeDataAsync()), access.Employees && access.Settings && access.EditEmployees && access.EditSettings);
        TextBlock note = OperationsUi.Text("Só funcionários já importados no C#. Importa histórico laboral para antiguidade, descontando faltas injustificadas confirmadas. Processamentos salariais antigos ficam no VB6.", 12d);
        note.Margin = new Thickness(0, 9, 10, 5); note.TextWrapping = TextWrapping.Wrap;
        commands.Children.Add(note);
        // Maps each tab to the function that refreshes its content. It is used both on tab
        // selection and on the full settings load.
        Dictionary<TabItem, Func<Task>> loaders = new();
        // EditRubricAsync is already asynchronous. The contract type and holiday editors are
        // synchronous, so they are wrapped in Task.FromResult.
        AddOperation<HrRubric>("Rubricas e fórmulas", EditRubricAsync, ("Código", nameof(HrRubric.Code), 105), ("Rubrica", nameof(HrRubric.Name), 225),
            ("IRT", nameof(HrRubric.AppliesIrt), 67), ("INSS", nameof(HrRubric.AppliesInss), 67), ("Isenção IRT", nameof(HrRubric.IrtExemption), 105),
            ("Fórmula", nameof(HrRubric.FormulaSummary), 250), ("Activa", nameof(HrRubric.Active), 70));
        AddOperation<HrContractType>("Tipos de contrato", (item, editable) => Task.FromResult(EditType(item, editable)), ("Código", nameof(HrContractType.Code), 105), ("Descrição", nameof(HrContractType.Name), 225),
            ("A termo", nameof(HrContractType.FixedTerm), 85), ("Alerta (dias)", nameof(HrContractType.ExpiryAlertDays), 100), ("Aviso (dias)", nameof(HrContractType.NoticeDays), 100), ("Experiência (dias)", nameof(HrContractType.TrialDays), 134));
        AddOperation<HrHoliday>("Feriados", (item, editable) => Task.FromResult(EditHoliday(item, editable)), ("Data", nameof(HrHoliday.Date), 120), ("Feriado", nameof(HrHoliday.Name), 320));
        (TabItem fiscalTab, Func<Task> fiscalLoad) = FiscalSettingsTab(access);
        loaders.Add(fiscalTab, fiscalLoad);
        tabs.Items.Add(fiscalTab);
        (TabItem irpsTab, Func<Task> irpsLoad) = IrpsPreparationTab(access);
        loaders.Add(irpsTab, irpsLoad);
        tabs.Items.Add(irpsTab);
        // The OriginalSource check ignores SelectionChanged events bubbling up from selectors
        // inside a tab, which would otherwise trigger reloads. A tab reloads each time it is
        // selected.
        tabs.SelectionChanged += async (_, e) => { if (e.OriginalSource == tabs && tabs.SelectedItem is TabItem item && loaders.TryGetValue(item, out Func<Task>? load)) await load(); };
        // Loaders run one after another, in the dictionary's enumeration order.
        Tab("Parâmetros", content, async () => { foreach (Func<Task> load in loaders.Values) await load(); });

        // Captures loaders and tabs from the enclosing method, so each call adds one list tab and
        // its reload.
        void AddOperation<T>(string title, Func<T, bool, Task<bool>> edit, params (string Header, string Column, double Width)[] columns) where T : HrRecord
        {
            (DockPanel grid, Func<Task> reload) = Operation(title, edit, columns);
            TabItem tab = new() { Header = title, Content = grid };
            loaders.Add(tab, reload);
            tabs.Items.Add(tab);
        }
    }

    /// <summary>
    /// A settings list of T with its add and edit actions; an edit that saves reloads the list.
    /// </summary>
    private (DockPanel Panel, Func<Task> Reload) Operation<T>(string title, Func<T, bool, Task<bool>> edit, (string Header, string Column, double Width)[] columns) where T : HrRecord
    {
        var (panel, actions, grid) = Pane(columns);
        // A null _access or no EditSettings right makes the list read-only.
        bool editable = _access?.EditSettings == true;
        async Task Reload() => grid.ItemsSource = await _service.ListAsync<T>(token: _token);
        // Add passes null through the null-forgiving operator, and the editor builds a new record
        // from it. The grid reloads only when the editor reports a save.
        async Task Open(T? item) { if (await edit(item!, editable)) await Reload(); }
        // Add is enabled only when editable.
        Action(actions, "Adicionar", () => _ = Run(() => Open(null)), editable, true, ShortcutAction.New);
        // Always enabled. The label switches to Consultar and editors open read-only when editing
        // is not allowed. The message names the list when no row is selected.
        Action(actions, editable ? "Editar" : "Consultar", () => _ = Run(() => Open(Selected<T>(grid, "Seleccione um registo em " + title + "."))), true, false, ShortcutAction.Edit);
        return (panel, Reload);
    }

    /// <summary>
    /// The optional delegates replace the confirmation dialog and the issues window; when either is
    /// null, Confirm or ShowLegacyIssues is used.
    /// </summary>
    private async Task ImportLegacyEmployeeDataAsync(Func<string, bool>? confirm = null, Action<string, IReadOnlyList<HrLegacyMigrationIssue>>? displayIssues = null)
    {
        // The token is checked around every await so a cancelled token stops the sequence between
        // steps.
        _token.ThrowIfCancellationRequested();
        HrAccess access = await _service.GetAccessAsync(_token);
        _token.ThrowIfCancellationRequested();
        // Permissions are re-read from the service at run time, not taken from the button's
        // enabled state.
        if (!access.Employees || !access.Settings || !access.EditEmployees || !access.EditSettings)
        {
            Status("O perfil não permite importar os dados operacionais dos funcionários. Confirme as permissões de funcionários e parâmetros no Administrador.", true);
            return;
        }
        // The false argument runs the migration as a preview, and its issues are shown before any
        // question. The same call with true, below, applies it.
        HrLegacyMigrationResult preview = await _service.MigrateLegacyAsync(false, _token);
        _token.ThrowIfCancellationRequested();
        ShowIssues("Pendências dos funcionários importados e da configuração actual", preview.Issues!);
        _token.ThrowIfCancellationRequested();
        // With no eligible employees the preview issues have still been shown, but nothing is
        // applied.
        if (preview.Employees == 0)
        {
            Status("Não existem funcionários já importados elegíveis. Use «Importar fichas VB6» na guia Funcionários primeiro. Esta operação não cria fichas nem configuração sem funcionários elegíveis.", false);
            return;
        }
        // The period is the month and year of PayrollCalculation.Today, shown in the question as
        // the scope.
        string period = PayrollCalculation.Today.ToString("MM/yyyy", OperationsUi.Culture);
        string question = "Importar os dados operacionais dos funcionários já importados no C#?\n\n" + MigrationCounts(preview) + "\n\nÂmbito: contrato actual e configuração necessária para o mês actual (" + period + ").\nNovas fichas: 0. Importa o histórico laboral destes funcionários para calcular a antiguidade, descontando faltas injustificadas confirmadas.\nOs processamentos salariais antigos permanecem no VB6.\n" + $"Pendências: {preview.Issues!.Count}.";
        // A declined confirmation leaves everything unchanged and only reports it in the status.
        if (!(confirm is null ? Confirm(Owner, question) : confirm(question)))
        {
            Status("Importação não aplicada. As fichas e a configuração permanecem inalteradas.", false);
            return;
        }
        _token.ThrowIfCancellationRequested();
        HrLegacyMigrationResult applied = await _service.MigrateLegacyAsync(true, _token);
        _token.ThrowIfCancellationRequested();
        // _draft is cleared before ReloadDataAsync, so the reload starts without it.
        _draft = null;
        await ReloadDataAsync();
        _token.ThrowIfCancellationRequested();
        // Counts and issues come from the applied result, not the preview, so they can differ from
        // what was confirmed.
        Status($"{MigrationCounts(applied)} · {applied.Issues!.Count} ocorrências. Novas fichas: 0. Processamentos salariais antigos mantidos no VB6.", false);
        ShowIssues("Resultado dos dados operacionais dos funcionários importados", applied.Issues!);

        void ShowIssues(string title, IReadOnlyList<HrLegacyMigrationIssue> issues)
        {
            if (displayIssues is null) ShowLegacyIssues(title, issues, null);
            else displayIssues(title, issues);
        }
    }

    /// <summary>
    /// One-line summary of the counters, used both in the confirmation question and in the final
    /// status.
    /// </summary>
    private static string MigrationCounts(HrLegacyMigrationResult result) =>
        $"{result.Employees} funcionários já importados considerados · {result.Contracts} contratos actuais · {result.EmploymentHistoryRecords} vínculos no histórico laboral ({result.EmploymentHistoryCreated} novos) · {result.UnjustifiedAbsenceEvidenceRecords} evidências de faltas injustificadas (não são dias) · {result.ContractTypes} tipos de contrato · {result.Rubrics} rubricas · {result.Formulas} fórmulas · {result.FiscalPolicies} tabelas fiscais necessárias";

    /// <summary>
    /// Code and name are trimmed. The three day fields are parsed by HotelForm.Integer, which names
    /// the field for its error.
    /// </summary>
    private bool EditType(HrContractType? existing, bool editable)
    {
        HrContractType value = existing ?? new HrContractType("", "", false);
        HotelForm form = new(Owner, "Tipo de contrato");
        TextBox code = form.Input("Código", value.Code, 30, false), name = form.Input("Designação", value.Name, 120, false);
        CheckBox fixedTerm = form.Check("A termo", value.FixedTerm);
        TextBox alert = form.Input("Alerta de fim (dias)", value.ExpiryAlertDays, 24, false), trial = form.Input("Experiência (dias)", value.TrialDays, 24, false), notice = form.Input("Aviso prévio (dias)", value.NoticeDays, 24, false);
        if (!editable) { form.ShowReadOnly(); return false; }
        return Editor(form, () => value with { Code = code.Text.Trim(), Name = name.Text.Trim(), FixedTerm = fixedTerm.IsChecked == true, ExpiryAlertDays = HotelForm.Integer(alert, "alerta de fim"), TrialDays = HotelForm.Integer(trial, "experiência"), NoticeDays = HotelForm.Integer(notice, "aviso prévio") });
    }

    private bool EditHoliday(HrHoliday? existing, bool editable)
    {
        // A new holiday defaults its date to Month and has an empty name.
        HrHoliday value = existing ?? new HrHoliday(Month, "");
        HotelForm form = new(Owner, "Calendário de feriados");
        DatePicker date = form.Date("Data", PickerDate(value.Date));
        TextBox name = form.Input("Designação", value.Name, 120, false);
        if (!editable) { form.ShowReadOnly(); return false; }
        // The date is read by Date with "feriado" as the field label, and the name is trimmed.
        return Editor(form, () => value with { Date = Date(date, "feriado"), Name = name.Text.Trim() });
    }
}
