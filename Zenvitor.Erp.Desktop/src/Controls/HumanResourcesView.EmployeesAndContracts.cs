/*
 * Builds the human-resources dialogs for a single employee and the contracts tab, using the shared
 * OperationsUi, HotelForm and Pane factories. The history window only displays a precomputed
 * HrEmploymentHistoryResult: summary metrics, source contracts, merged intervals, absences and
 * warnings, each in its own tab. The employee editor seeds a tabbed form from the record and
 * rebuilds the record from the controls only when Editor asks for it. A seller is picked through a
 * nested search dialog that calls _service with _token. Helpers restrict employee and rubric
 * choices to active entries plus the one already referenced, and parse recurring rubrics from
 * semicolon-separated text lines.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    /// <summary>
    /// Builds the window but does not show it, so the caller decides how to display it. The header
    /// is docked top and the footer bottom before the tabs are added last, so the tabs fill the
    /// remaining space as the DockPanel's last child.
    /// </summary>
    private Window CreateEmploymentHistoryWindow(HrEmployee employee, HrEmploymentHistoryResult history)
    {
        DockPanel root = new() { Margin = new Thickness(18) };

        StackPanel header = new();
        header.Children.Add(OperationsUi.Text("Histórico laboral / antiguidade", 23));
        header.Children.Add(OperationsUi.Text(employee.Code + " · " + employee.Name, 15));
        // With no periods every metric shows a dash instead of zero, so an empty history is not
        // read as zero seniority.
        bool noPeriods = history.Periods.Count == 0;
        // The count is flagged as partial if there is any warning, any period with invalid dates
        // or no start, or any absence with an invalid date.
        bool partial = history.Warnings.Count > 0
            || history.Periods.Any(period => period.HasInvalidDates || period.Start is null)
            || history.Absences.Any(absence => absence.HasInvalidDate);
        StackPanel summary = new();
        System.Windows.Controls.Primitives.UniformGrid metrics = new() { Columns = 2 };
        // Local helper that captures noPeriods and metrics; each call adds one label-and-number
        // cell, so the four calls below fill the two-column grid as 2×2.
        void Metric(string label, decimal value, string format)
        {
            StackPanel item = new() { Margin = new Thickness(4, 2, 12, 8) };
            item.Children.Add(OperationsUi.Text(label, 12, Brushes.White));
            // "0.###" rounds to at most three decimals, e.g. 12.34567 shows as 12.346, while the
            // tooltip's G29 keeps the full 12.34567.
            TextBlock number = OperationsUi.Text(noPeriods ? "—" : value.ToString(format, OperationsUi.Culture), 23, Brushes.White);
            number.FontWeight = FontWeights.SemiBold;
            number.ToolTip = noPeriods ? "Sem vínculos disponíveis para esta contagem." : value.ToString("G29", OperationsUi.Culture);
            // The label is used as the automation name, so screen readers announce what the number
            // means rather than the bare value.
            AutomationProperties.SetName(number, label);
            item.Children.Add(number);
            metrics.Children.Add(item);
        }

        Metric("Dias de vínculo acumulados (brutos)", history.GrossEmploymentDays, "0.###");
        Metric("Faltas injustificadas descontadas", history.UnjustifiedAbsenceDays, "0.###");
        Metric("Dias líquidos de antiguidade", history.EffectiveDays, "0.###");
        // N4 always shows four decimals with group separators, so fractional years stay visible.
        Metric("Anos (aprox.)", history.ApproximateYears, "N4");
        summary.Children.Add(metrics);
        if (partial)
        {
            summary.Children.Add(OperationsUi.Text("Contagem parcial · confirme os avisos e as datas por rever.", 13, Brushes.White));
        }

        header.Children.Add(new Border
        {
            Background = OperationsUi.Brush("#071F2D"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 12, 0, 10),
            Child = summary,
        });
        header.Children.Add(OperationsUi.Text(
            $"Referência: {history.AsOf:dd/MM/yyyy}. Dias de vínculo, incluindo início e fim, descontando intervalos sem contrato. "
            + "Períodos sobrepostos contam uma vez. Ao vínculo bruto são descontadas apenas faltas injustificadas confirmadas, sem duplicar dias. "
            + "Anos aproximados = dias líquidos ÷ 365,2425. Esta contagem não representa dias de presença.",
            12));
        // When there are no periods, the import hint replaces the partial warning. Otherwise the
        // first warning is shown, or a generic phrase if partial came only from invalid dates.
        if (noPeriods || partial)
        {
            header.Children.Add(OperationsUi.Text(
                noPeriods
                    ? "Não existem vínculos laborais disponíveis para esta contagem. Se o funcionário veio do VB6, importe os seus dados em Parâmetros."
                    : "Confirme os períodos e os avisos antes de usar esta contagem. " + (history.Warnings.FirstOrDefault() ?? "Existem datas por rever."),
                13,
                OperationsUi.Brush("#9D1C32")));
        }

        header.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        Window window = NewWindow("Histórico laboral · " + employee.Name, root, 1120);
        // Height is capped at 700 but never exceeds the screen's work area, so the footer stays
        // reachable on small displays.
        window.Height = Math.Min(700, SystemParameters.WorkArea.Height);
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 14;
        OperationsUi.Style(window);

        DockPanel footer = new() { Margin = new Thickness(0, 12, 0, 0) };
        Button close = OperationsUi.Button(this, "Fechar", window.Close, false);
        // IsCancel lets Escape close the window through the same button.
        close.IsCancel = true;
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(OperationsUi.Text("Consulta dos vínculos deste funcionário no C#. Não altera contratos nem processamentos.", 12));
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        TabControl tabs = new();
        DataGrid periods = OperationsUi.Grid(this);
        periods.IsReadOnly = true;
        periods.FontWeight = FontWeights.Normal;
        OperationsUi.Column(periods, "Contrato VB6", nameof(HrEmploymentHistoryPeriod.LegacyContractId), true, true, 110);
        OperationsUi.Column(periods, "Origem", nameof(HrEmploymentHistoryPeriod.Source), false, true, 155);
        OperationsUi.Column(periods, "Revisão", nameof(HrEmploymentHistoryPeriod.ChangedAt), false, true, 150, "dd/MM/yyyy HH:mm");
        OperationsUi.Column(periods, "Início", nameof(HrEmploymentHistoryPeriod.Start), false, true, 110, "dd/MM/yyyy");
        OperationsUi.Column(periods, "Fim", nameof(HrEmploymentHistoryPeriod.End), false, true, 110, "dd/MM/yyyy");
        OperationsUi.Column(periods, "Cessação", nameof(HrEmploymentHistoryPeriod.TerminationDate), false, true, 110, "dd/MM/yyyy");
        // "Current" and "Included" are plain strings because they bind to the projected text
        // properties below, not to properties of the period record.
        OperationsUi.Column(periods, "Vínculo", "Current", false, true, 90);
        OperationsUi.Column(periods, "Contado", "Included", false, true, 85);
        OperationsUi.Column(periods, "Observação", nameof(HrEmploymentHistoryPeriod.Message), false, true, 330);
        OperationsUi.Column(periods, "Início original", nameof(HrEmploymentHistoryPeriod.RawStart), false, true, 160);
        OperationsUi.Column(periods, "Admissão original", nameof(HrEmploymentHistoryPeriod.RawHiring), false, true, 160);
        OperationsUi.Column(periods, "Fim original", nameof(HrEmploymentHistoryPeriod.RawEnd), false, true, 160);
        OperationsUi.Column(periods, "Cessação original", nameof(HrEmploymentHistoryPeriod.RawTermination), false, true, 160);
        // The projection turns the flags into text; a voided period shows "Anulado" even if it is
        // also current. ToArray materialises the rows once for the grid.
        periods.ItemsSource = history.Periods.Select(period => new
        {
            period.LegacyContractId,
            period.Source,
            period.ChangedAt,
            period.Start,
            period.End,
            period.TerminationDate,
            Current = period.IsVoided ? "Anulado" : period.IsCurrent ? "Actual" : "Anterior",
            Included = period.IsIncluded ? "Sim" : "Não",
            period.Message,
            period.RawStart,
            period.RawHiring,
            period.RawEnd,
            period.RawTermination,
        }).ToArray();
        tabs.Items.Add(new TabItem { Header = "Vínculos de origem", Content = periods });

        DockPanel original = new();
        TextBlock originalNote = OperationsUi.Text(
            "Intervalos unidos usados na contagem. Os intervalos sem contrato entre estas linhas não são contados.",
            12);
        originalNote.Margin = new Thickness(10);
        DockPanel.SetDock(originalNote, Dock.Top);
        original.Children.Add(originalNote);
        DataGrid rows = OperationsUi.Grid(this);
        rows.IsReadOnly = true;
        rows.FontWeight = FontWeights.Normal;
        OperationsUi.Column(rows, "Início contado", nameof(HrEmploymentInterval.Start), false, true, 180, "dd/MM/yyyy");
        OperationsUi.Column(rows, "Fim contado", nameof(HrEmploymentInterval.End), false, true, 180, "dd/MM/yyyy");
        OperationsUi.Column(rows, "Dias de vínculo", nameof(HrEmploymentInterval.Days), true, true, 180, "N0");
        // The merged intervals are bound directly because their columns map one-to-one to record
        // properties.
        rows.ItemsSource = history.Intervals;
        original.Children.Add(rows);
        tabs.Items.Add(new TabItem { Header = "Períodos contados", Content = original });

        DataGrid absences = OperationsUi.Grid(this);
        absences.IsReadOnly = true;
        absences.FontWeight = FontWeights.Normal;
        OperationsUi.Column(absences, "Registo de origem", nameof(HrEmploymentAbsence.SourceId), true, true, 135);
        OperationsUi.Column(absences, "Data", nameof(HrEmploymentAbsence.Date), false, true, 110, "dd/MM/yyyy");
        OperationsUi.Column(absences, "Quantidade de origem", nameof(HrEmploymentAbsence.Quantity), true, true, 155, "0.###");
        OperationsUi.Column(absences, "Unidade", nameof(HrEmploymentAbsence.Unit), false, true, 95);
        OperationsUi.Column(absences, "Injustificada", "Unjustified", false, true, 110);
        OperationsUi.Column(absences, "Dias descontados", nameof(HrEmploymentAbsence.DeductedDays), true, true, 145, "0.###");
        OperationsUi.Column(absences, "Contada", "Included", false, true, 85);
        OperationsUi.Column(absences, "Fonte", nameof(HrEmploymentAbsence.Source), false, true, 180);
        OperationsUi.Column(absences, "Observação", nameof(HrEmploymentAbsence.Message), false, true, 330);
        // Same approach as the periods grid: boolean flags become "Sim"/"Não" strings bound by the
        // literal names "Unjustified" and "Included".
        absences.ItemsSource = history.Absences.Select(absence => new
        {
            absence.SourceId,
            absence.Date,
            absence.Quantity,
            absence.Unit,
            absence.DeductedDays,
            absence.Source,
            absence.Message,
            Unjustified = absence.IsUnjustified ? "Sim" : "Não",
            Included = absence.IsIncluded ? "Sim" : "Não",
        }).ToArray();
        tabs.Items.Add(new TabItem { Header = "Faltas injustificadas", Content = absences });

        // Warnings are separated by a blank line. The tab header below always shows the count, so
        // "Avisos (0)" appears when there are none.
        TextBlock warnings = OperationsUi.Text(
            history.Warnings.Count == 0
                ? "Sem avisos na contagem dos períodos disponíveis."
                : string.Join(Environment.NewLine + Environment.NewLine, history.Warnings),
            14);
        warnings.Margin = new Thickness(14);
        tabs.Items.Add(new TabItem { Header = "Avisos (" + history.Warnings.Count + ")", Content = new ScrollViewer { Content = warnings, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });

        root.Children.Add(tabs);
        return window;
    }

    /// <summary>
    /// Returns false in read-only mode; otherwise it returns what Editor returns. The original
    /// record is never mutated: the lambda passed to Editor builds a copy with `with` from the
    /// current control values.
    /// </summary>
    private bool EditEmployee(HrEmployee value, bool editable)
    {
        HrEmployee item = value;
        // An Id of 0 marks a new employee and selects the "new" title.
        HotelForm form = new(Owner, item.Id == 0 ? "Novo funcionário" : "Ficha individual · " + item.Name);
        form.AddTab("Identificação");
        TextBox code = form.Input("Número", item.Code, 30, false);
        TextBox name = form.Input("Nome completo", item.Name, 160, false);
        TextBox department = form.Input("Departamento", item.Department, 100, false);
        DatePicker birth = form.Date("Nascimento", PickerDate(item.BirthDate));
        CheckBox active = form.Check("Ficha activa", item.Active);
        form.AddTab("Documentos");
        TextBox tax = form.Input("NIF", item.TaxId, 30, false);
        TextBox identity = form.Input("Documento de identidade", item.IdentityNumber, 30, false);
        TextBox social = form.Input("Número INSS", item.SocialSecurityNumber, 30, false);
        form.AddTab("Contactos");
        TextBox phone = form.Input("Telefone", item.Phone, 80, false);
        TextBox email = form.Input("E-mail", item.Email, 160, false);
        TextBox address = form.Input("Morada", item.Address, 255, false);
        form.AddTab("Vínculos");
        // The legacy reference row appears only when the record carries a LegacyId.
        if (item.LegacyId is int legacyId)
        {
            form.Row("Referência VB6", OperationsUi.Text("#" + legacyId, 14));
        }

        // seller is captured by the remove action, PickSeller and the record factory, so a change
        // made through the buttons flows into the saved copy. sellerLabel has to be updated by
        // hand alongside it.
        int? seller = item.SellerId;
        WrapPanel sellerLine = new();
        TextBlock sellerLabel = OperationsUi.Text(!seller.HasValue ? "Sem vínculo" : $"Ficha #{seller}", 14);
        sellerLabel.Margin = new Thickness(0, 0, 8, 0);
        sellerLine.Children.Add(sellerLabel);
        // The search and remove buttons exist only in editable mode, so a read-only form shows the
        // link but cannot change it.
        if (editable)
        {
            sellerLine.Children.Add(OperationsUi.Button(form, "Pesquisar", PickSeller));
            sellerLine.Children.Add(OperationsUi.Button(form, "Remover", () =>
            {
                seller = null;
                sellerLabel.Text = "Sem vínculo";
            }));
        }
        form.Row("Vendedor", sellerLine);
        if (!editable)
        {
            form.ShowReadOnly();
            return false;
        }
        // IsChecked == true treats an unchecked or indeterminate box as inactive.
        return Editor(form, () => item with { Code = code.Text, Name = name.Text, Department = department.Text, BirthDate = OptionalDate(birth), TaxId = tax.Text, IdentityNumber = identity.Text, SocialSecurityNumber = social.Text, Phone = phone.Text, Email = email.Text, SellerId = seller, Address = address.Text, Active = active.IsChecked == true });

        // Looks the seller up among the ERP's employee and third-party records.
        void PickSeller()
        {
            // The picker is owned by the employee form, and its combo box starts empty until a
            // search runs.
            HotelForm picker = new(form, "Pesquisar vendedor");
            TextBox search = picker.Input("Código ou nome", "", 120);
            ComboBox found = picker.Choice("Vendedor", Array.Empty<EntityCatalogOption>(), null, nameof(EntityCatalogOption.Name));
            // Each search replaces the combo's ItemsSource with the service result. The task is
            // discarded and runs inside InDialog.
            picker.Action("Pesquisar", () => _ = InDialog(picker, async () => found.ItemsSource = await _service.FindSellersAsync(search.Text, _token)));
            // The label changes only when Edit returns true; otherwise the function returns early
            // and the label is left as it was.
            if (!picker.Edit(() => seller = HotelForm.Selected<EntityCatalogOption>(found, "Seleccione um vendedor.").Id)) return;
            sellerLabel.Text = $"Ficha #{seller}";
        }
    }

    /// <summary>
    /// Dependents are loaded before the window is built, so the grid opens populated. ShowDialog
    /// makes the call block until the window is closed.
    /// </summary>
    private async Task FamilyAsync(HrEmployee employee, bool editable)
    {
        IReadOnlyList<HrDependent> rows = await _service.ListAsync<HrDependent>(employee.Id, null, null, _token);
        (DockPanel panel, WrapPanel toolbar, DataGrid grid) =
            Pane(("Nome", nameof(HrDependent.Name), 220), ("Parentesco", nameof(HrDependent.Relationship), 130), ("Nascimento", nameof(HrDependent.BirthDate), 125), ("Elegível", nameof(HrDependent.Eligible), 100));
        grid.ItemsSource = rows;
        Window window = NewWindow("Agregado familiar · " + employee.Name, panel, 720);
        // Dependents wires the toolbar actions on the grid and receives editable, so the read-only
        // rule is applied there.
        Dependents(grid, employee, toolbar, editable);
        window.ShowDialog();
    }

    /// <summary>
    /// The binding paths expect rows that expose Employee and Status directly and the contract
    /// fields under a nested Value.
    /// </summary>
    private void BuildContractsTab(HrAccess access)
    {
        (DockPanel panel, WrapPanel toolbar, DataGrid grid) =
            Pane(("Funcionário", "Employee", 210), ("Função", "Value.Role", 185), ("Início", "Value.Start", 105), ("Fim efectivo", "Value.EffectiveEnd", 115), ("Estado", "Status", 150), ("Vencimento", "Value.MonthlySalary", 115), ("Moeda", "Value.Currency", 75));
        // The "A terminar" checkbox sits in the toolbar and is handed to Contracts together with
        // the grid and access rights.
        CheckBox alerts = new() { Content = "A terminar", Margin = new Thickness(0, 7, 10, 0) };
        toolbar.Children.Add(alerts);
        Tab("Contratos", panel, Contracts(grid, alerts, toolbar, access));
    }

    private ComboBox PickEmployee(HotelForm form, long id)
    {
        // Inactive employees are excluded, except the one already referenced, so existing records
        // still display their employee.
        HrEmployee[] employees = EmployeeChoices().Where(item => item.Active || item.Id == id).ToArray();
        // The combo is enabled only when id is 0, so the employee of an existing record cannot be
        // changed. With id 0, nothing is preselected.
        ComboBox ctrl = form.Choice("Funcionário", employees, employees.FirstOrDefault(item => item.Id == id), "Name"); ctrl.IsEnabled = id == 0;
        return ctrl;
    }

    private static ComboBox PickOptionalRubric(HotelForm form, string title, IReadOnlyList<HrRubric> rubrics, long? id)
    {
        // "Sem rubrica" with a null value always comes first. Only earning rubrics are offered:
        // active ones plus the rubric already referenced by id.
        Option<long?>[] options = new Option<long?>[] { new(null, "Sem rubrica") }.Concat(rubrics.Where(item => item.Kind == HrRubricKind.Earning && (item.Active || item.Id == id)).Select(rubric => new Option<long?>(rubric.Id, rubric.Code + " · " + rubric.Name))).ToArray();
        // A null id matches "Sem rubrica". An id with no match also falls back to options[0].
        return form.Choice(title, options, options.FirstOrDefault(item => item.Value == id) ?? options[0], nameof(Option<long?>.Label));
    }

    /// <summary>
    /// Assumes the combo was built by PickOptionalRubric and has a selected item, because the cast
    /// reads its Option&lt;long?&gt;.
    /// </summary>
    private static long? RubricId(ComboBox control) => ((Option<long?>)control.SelectedItem).Value;

    /// <summary>
    /// One bad line rejects the whole text: a wrong field count, an unknown code or a non-integer
    /// month all throw HrException with the expected format. ToArray forces parsing here, so the
    /// error surfaces immediately.
    /// </summary>
    private static IReadOnlyList<HrRecurringRubric> ReadRecurring(string text, IReadOnlyList<HrRubric> rubrics) => Lines(text).Select(fields =>
    {
        // fields[0] always exists because each kept line is non-empty. The code lookup ignores
        // case, so "sub;1;5000;12" finds rubric "SUB" with quantity 1, value 5000 and month 12.
        HrRubric? rubric = rubrics.FirstOrDefault(item => item.Code.Equals(fields[0], StringComparison.OrdinalIgnoreCase));
        if (fields.Length != 4 || rubric is null || !int.TryParse(fields[3], out int month)) throw new HrException("Use código;quantidade;valor;mês nas rubricas recorrentes.");
        return new HrRecurringRubric(rubric.Id, Number(fields[1], "quantidade"), Number(fields[2], "valor"), month);
    }).ToArray();

    /// <summary>
    /// Splitting on '\n' with TrimEntries also strips a trailing '\r', so Windows line endings
    /// work. Blank lines are dropped, and each field is trimmed.
    /// </summary>
    private static IEnumerable<string[]> Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => line.Split(';', StringSplitOptions.TrimEntries));
}
