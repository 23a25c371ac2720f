/*
 * Lets users edit fiscal policies (INSS rates and IRT brackets), attendance, vacations and monthly
 * adjustments through HotelForm dialogs, and imports attendance from a semicolon-separated CSV.
 * Each editor fills a form from an existing record or from defaults, then passes Editor a factory
 * that builds the new record only on save. Invalid input raises HrException or
 * HotelOperationException with a Portuguese message. The event handlers at the end share view
 * state (_access, _draft, _period, the selected tab) and decide when the visible data is reloaded.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;
using Microsoft.VisualBasic.FileIO;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView
{
    /// <summary>
    /// Returns false at once when the policy is only viewed. Otherwise it returns Editor's result,
    /// which tells the caller whether a changed policy came back from the form.
    /// </summary>
    private bool EditFiscalPolicy(
        HrFiscalPolicy? existing,
        bool editable,
        DateOnly? initialDate = null)
    {
        // A new table starts as country "AO", group "A", with zero rates, INSS deducted from the
        // IRT base and no brackets, effective from initialDate or, failing that, Month.
        var value = existing ?? new HrFiscalPolicy(
            "AO", "A", initialDate ?? Month, string.Empty, 0, 0, true, []);
        var form = new HotelForm(
            Owner,
            existing is null
                ? "Nova tabela fiscal"
                : $"Regime fiscal · {value.Country} · Grupo {value.Group} · {value.Year}");
        form.AddTab("Vigência e INSS");
        var country = form.Input("País (código)", value.Country, 2);
        var group = form.Input("Grupo fiscal", value.Group, 16);
        var effective = form.Date("Vigência (1.º dia)", PickerDate(value.EffectiveFrom));
        // Country, group and effective date are editable only when creating a table, so editing an
        // existing one cannot move it to another key.
        country.IsReadOnly = group.IsReadOnly = existing is not null;
        effective.IsEnabled = existing is null;
        var reference = form.Input(
            "Fonte e diploma", value.Reference, 255);
        // For a new table the rate boxes start empty, so a rate must be typed in before Number can
        // accept it on save.
        var worker = form.Input(
            "INSS trabalhador (%)",
            existing is null
                ? string.Empty
                : value.EmployeeInssPercent.ToString(OperationsUi.Culture));
        var employer = form.Input(
            "INSS empresa (%)",
            existing is null
                ? string.Empty
                : value.EmployerInssPercent.ToString(OperationsUi.Culture));
        var deduct = form.Check(
            "Deduz INSS da base IRT", value.DeductEmployeeInssFromIrt);
        form.AddTab("Escalões de IRT");
        // Each bracket becomes one text line of five semicolon-separated fields in the order
        // ReadBrackets expects. A null upper limit becomes an empty second field, which marks the
        // open-ended last bracket.
        var brackets = form.Input(
            "Escalões de IRT",
            string.Join(
                Environment.NewLine,
                value.Brackets.Select(bracket => string.Join(
                    ";",
                    bracket.Lower,
                    bracket.Upper?.ToString() ?? "",
                    bracket.FixedAmount.ToString(OperationsUi.Culture),
                    bracket.Percent.ToString(OperationsUi.Culture),
                    bracket.ExcessOver.ToString(OperationsUi.Culture)))),
            3600,
            multiline: true);
        brackets.MinHeight = 160;
        form.Row(
            "Formato por escalão",
            OperationsUi.Text(
                "Mínimo;máximo;parcela fixa;taxa (%);excesso de\nDeixe o limite máximo em branco no último escalão.",
                12));
        // ShowReadOnly displays the same form without a save path, and false tells the caller
        // nothing changed.
        if (!editable)
        {
            form.ShowReadOnly();
            return false;
        }
        // The `with` expression copies every other property of value, such as the record's
        // identity. Country and group are only trimmed and upper-cased, while every other field is
        // parsed inside form.ReadField together with its control.
        return Editor(form, () =>
        {
            return value with
            {
                Country = country.Text.Trim().ToUpperInvariant(),
                Group = group.Text.Trim().ToUpperInvariant(),
                EffectiveFrom = form.ReadField(effective, () =>
                    Date(effective, "vigência")),
                Reference = form.ReadField(reference, () =>
                    HotelForm.RequiredText(reference, "fonte e diploma")),
                EmployeeInssPercent = form.ReadField(
                    worker, () => Number(worker.Text, "INSS trabalhador")),
                EmployerInssPercent = form.ReadField(
                    employer, () => Number(employer.Text, "INSS empresa")),
                DeductEmployeeInssFromIrt = deduct.IsChecked == true,
                Brackets = form.ReadField(
                    brackets, () => ReadBrackets(brackets.Text))
            };
        });
    }

    /// <summary>
    /// Each item from Lines is taken as a field array, and each must have exactly five fields. For
    /// example "1000;;50;10;1000" yields Lower 1000, no upper limit, fixed amount 50, rate 10 and
    /// excess over 1000. Line order is kept in the resulting array.
    /// </summary>
    private static HrBracket[] ReadBrackets(string value) => Lines(value)
        .Select(fields =>
        {
            if (fields.Length != 5)
                throw new HrException("Cada escalão de IRT deve ter cinco campos.");
            return new HrBracket(
                ParseBracketLimit(fields[0]),
                fields[1].Length == 0 ? null : ParseBracketLimit(fields[1]),
                Number(fields[2], "parcela fixa"),
                Number(fields[3], "taxa"),
                Number(fields[4], "excesso de"));
        })
        .ToArray();

    private void BuildAttendanceTab(HrAccess access)
    {
        // Binding paths starting with "Value." read through a wrapper around the attendance
        // record, while Employee, Status, Hours and Justification are bound at the row level.
        var (panel, actions, grid) = Pane(
            ("Funcionário", "Employee", 210),
            ("Data", "Value.Date", 103),
            ("Estado", "Status", 157),
            ("Entrada", "Value.Entry", 92),
            ("Saída", "Value.Exit", 92),
            ("Pausa (min)", "Value.BreakMinutes", 95),
            ("Horas", "Hours", 80),
            ("Justificação", "Justification", 120),
            ("Observação", "Value.Notes", 210));
        // PointTab holds the grid and this view, so its handlers can read the selected row and
        // call back into the editors.
        var points = new PointTab { grid = grid, view = this };
        // All four attendance actions depend on access.EditTime, so a user without it can only
        // view the tab.
        Action(actions, "Registar ponto", points.OnAdd,
            access.EditTime, true, ShortcutAction.New);
        Action(actions, "Editar ponto", points.OnEdit,
            access.EditTime, false, ShortcutAction.Edit);
        Action(actions, "Cancelar ponto", points.OnCancel,
            access.EditTime);
        Action(actions, "Importar CSV", points.OnImport,
            access.EditTime);
        Tab("Ponto", panel, points.LoadAsync);
    }

    /// <summary>
    /// The record factory from CreatePointEditor runs only when the user saves through Editor.
    /// </summary>
    private bool EditPoint(HrAttendance? existing)
    {
        var (form, value) = CreatePointEditor(existing);
        return Editor(form, value);
    }

    private (HotelForm Form, Func<HrAttendance> Value) CreatePointEditor(
        HrAttendance? existing)
    {
        // A new record defaults to a presence on Month from 08:00 to 17:00 with a 60-minute break
        // and no employee chosen.
        var value = existing ?? new HrAttendance(
            0, Month, HrAttendanceKind.Presence, new TimeOnly(8, 0),
            new TimeOnly(17, 0), 60, "", false);
        var form = new HotelForm(
            Owner, existing is null ? "Registar ponto" : "Editar ponto");
        var worker = PickEmployee(form, value.EmployeeId);
        var date = form.Date("Data do turno", PickerDate(value.Date));
        // Single throws if a record has a status missing from PointOptions. All three attendance
        // kinds are listed there.
        var status = form.Choice("Estado", PointOptions,
            PointOptions.Single(item => item.Value == value.Status), "Label");
        // Built directly rather than with form.Check, so the view can set a tooltip and an
        // accessible name and switch it on and off by status.
        var unjustified = new CheckBox
        {
            Content = OperationsUi.Text("Ausência injustificada (descontar na antiguidade)", 13),
            IsChecked = value.IsUnjustified,
            IsThreeState = false,
            MinHeight = 30,
            ToolTip = "Assinale apenas se a ausência foi considerada injustificada. Uma falta não remunerada não é automaticamente injustificada."
        };
        AutomationProperties.SetName(unjustified, "Ausência injustificada (descontar na antiguidade)");
        form.Row("Antiguidade", unjustified);
        var entry = form.Input(
            "Entrada (HH:mm)", value.Entry?.ToString("HH:mm") ?? "", 5);
        var exit = form.Input(
            "Saída (HH:mm)", value.Exit?.ToString("HH:mm") ?? "", 5);
        var pause = form.Input(
            "Pausa em minutos", value.BreakMinutes, 4);
        var note = form.Input("Observação", value.Notes, 255, true);
        // The unjustified flag applies only to absences. The handler keeps it in step with later
        // choices, and the assignment below sets the starting state, which no change event
        // reports.
        status.SelectionChanged += (_, _) =>
            unjustified.IsEnabled =
                ((Option<HrAttendanceKind>)status.SelectedItem).Value != HrAttendanceKind.Presence;
        unjustified.IsEnabled =
            ((Option<HrAttendanceKind>)status.SelectedItem).Value != HrAttendanceKind.Presence;
        // This runs on save. For absences the entry and exit text is neither parsed nor validated,
        // and the result has null times and a zero break. The record keeps its id and version, and
        // saving from the editor leaves it not cancelled.
        return (form, () => new HrAttendance(
            HotelForm.Selected<HrEmployee>(worker, "Seleccione um funcionário.").Id,
            Date(date, "data"),
            ((Option<HrAttendanceKind>)status.SelectedItem).Value,
            ((Option<HrAttendanceKind>)status.SelectedItem).Value == HrAttendanceKind.Presence
                ? ReadTime(entry.Text)
                : null,
            ((Option<HrAttendanceKind>)status.SelectedItem).Value == HrAttendanceKind.Presence
                ? ReadTime(exit.Text)
                : null,
            ((Option<HrAttendanceKind>)status.SelectedItem).Value == HrAttendanceKind.Presence
                ? HotelForm.Integer(pause, "pausa")
                : 0,
            note.Text.Trim(),
            false) { Id = value.Id, Version = value.Version, IsUnjustified = unjustified.IsChecked ?? false });
    }

    /// <summary>
    /// Shows the expected format and a template, asks for a file, checks size, header and every
    /// row, then sends all rows in one service call after confirmation. Any bad row aborts the
    /// whole import before anything is saved.
    /// </summary>
    private async Task ImportPointAsync()
    {
        var form = new HotelForm(Owner, "Importar folha de ponto");
        form.Row("CSV UTF-8", OperationsUi.Text(
            "Funcionário;Data;Entrada;Saída;PausaMin\nUse o número da ficha, data AAAA-MM-DD, horas HH:mm e pausa em minutos. A primeira linha contém os títulos.", 13));
        // The template has the required header and one sample row dated on the first day of Month.
        form.Action("Guardar modelo", () => SaveCsv(
            "modelo-ponto.csv",
            ["Funcionário", "Data", "Entrada", "Saída", "PausaMin"],
            [[
                "001", Month.ToString("yyyy-MM-dd"), "08:00",
                "17:00", "60"
            ]]));
        // The first dialog only explains the format, and cancelling it ends the import before a
        // file is chosen.
        if (!form.Edit(() => { }, "Guardar")) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Seleccionar folha de ponto",
            Filter = "Ficheiro CSV (*.csv)|*.csv"
        };
        if (dialog.ShowDialog(Owner) != true) return;
        var path = dialog.FileName;
        const long maxFileBytes = 2_000_000;
        const int maxRows = 2000;
        // File size is checked before parsing. The 2000-record limit is checked inside the loop,
        // so a file under 2 MB still fails once it reaches record 2001.
        if (new FileInfo(path).Length > maxFileBytes)
            throw new HrException("Use um CSV até 2 MB com um máximo de 2000 registos.");
        using var parser = new TextFieldParser(path, System.Text.Encoding.UTF8)
        {
            Delimiters = [";"]
        };
        // The header must have exactly these five titles in this order, ignoring case. An empty
        // file yields a null header and fails here.
        var header = parser.ReadFields();
        if (header is null || !header.SequenceEqual(
            ["Funcionário", "Data", "Entrada", "Saída", "PausaMin"],
            StringComparer.OrdinalIgnoreCase))
            throw new HrException("O cabeçalho do CSV deve ser Funcionário;Data;Entrada;Saída;PausaMin.");
        // Employees are keyed by trimmed code, ignoring case. The CSV value is looked up as read,
        // so " 001" will not match "001".
        var workers = _employees.ToDictionary(
            item => item.Code.Trim(), StringComparer.OrdinalIgnoreCase);
        var rows = new List<HrAttendance>();
        while (!parser.EndOfData)
        {
            // The line number is read before ReadFields, so error messages cite the line where the
            // failing record begins.
            var line = parser.LineNumber;
            try
            {
                // Testing before reading lets exactly 2000 records pass while a 2001st one is
                // rejected.
                if (rows.Count == maxRows)
                    throw new HrException(
                        "O CSV excede 2000 registos.");
                var fields = parser.ReadFields();
                // One message covers a wrong field count, an unknown employee code, a date not in
                // yyyy-MM-dd and a pause that is not an integer.
                if (fields is null || fields.Length != 5 ||
                    !workers.TryGetValue(fields[0], out var employee) ||
                    !DateOnly.TryParseExact(
                        fields[1], "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out var day) ||
                    !int.TryParse(fields[4], out var pause))
                    throw new HrException("Confira o número do funcionário, a data e a pausa.");
                // Imported rows are always new presences with a fixed note. Entry and exit go
                // through ReadTime, so "8:00" fails while "08:00" passes.
                rows.Add(new HrAttendance(
                    employee.Id, day, HrAttendanceKind.Presence,
                    ReadTime(fields[2]), ReadTime(fields[3]), pause,
                    "Importação CSV", false));
            }
            catch (MalformedLineException)
            {
                // A CSV syntax error, such as an unclosed quote, stops the import with the line
                // number and nothing imported.
                throw new HrException($"Linha {line}: formato CSV inválido.");
            }
            catch (HrException exception)
            {
                // HrException from validation or ReadTime is thrown again with the line number in
                // front. Other exception types pass through unchanged.
                throw new HrException(
                    $"Linha {line}: {exception.Message}");
            }
        }
        // The header passed and the loop added no rows, so the file had a header but no records.
        if (rows.Count == 0) throw new HrException("O CSV está vazio.");
        if (!Confirm(Owner, $"Importar {rows.Count} registos novos de ponto?"))
            return;
        await _service.ImportAttendanceAsync(rows, _token);
        // The draft is dropped before the reload so the tab shows the imported records rather than
        // unsaved edits.
        _draft = null;
        await ReadSelectedAsync();
        Status($"{rows.Count} registos de ponto importados.", false);
    }

    /// <summary>
    /// Accepts only two-digit 24-hour times after trimming, using the invariant culture: "17:30"
    /// passes, while "5:30 PM" and "24:00" fail.
    /// </summary>
    private static TimeOnly ReadTime(string text)
    {
        if (!TimeOnly.TryParseExact(
            text.Trim(), "HH:mm",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var value))
            throw new HrException("Indique as horas no formato HH:mm.");
        return value;
    }

    private void BuildVacationTab(HrAccess access) =>
        BuildCalendarTab(access, HrCalendarKind.Vacation);

    private bool EditVacation(HrVacation? existing)
    {
        // A new vacation starts and ends on Month with status Planned.
        var value = existing ?? new HrVacation(
            0, Month, Month, HrVacationStatus.Planned, "");
        var form = new HotelForm(Owner, "Marcação de férias");
        var worker = PickEmployee(form, value.EmployeeId);
        var start = form.Date("Primeiro dia", PickerDate(value.Start));
        var end = form.Date("Último dia", PickerDate(value.End));
        var state = form.Choice("Estado", VacationOptions,
            VacationOptions.Single(item => item.Value == value.Status),
            "Label");
        var note = form.Input(
            "Observação", value.Notes, 255, true);
        // Start and end are read on their own, and the editor does not compare them.
        return Editor(form, () => value with
        {
            EmployeeId = HotelForm.Selected<HrEmployee>(worker, "Seleccione um funcionário.").Id,
            Start = Date(start, "primeiro dia"),
            End = Date(end, "último dia"),
            Status = ((Option<HrVacationStatus>)state.SelectedItem).Value,
            Notes = note.Text.Trim()
        });
    }

    private void BuildAdjustmentsTab(HrAccess access) =>
        BuildCalendarTab(access, HrCalendarKind.Adjustment);

    /// <summary>
    /// Async because the rubric list is fetched from the service each time, before the form is
    /// built.
    /// </summary>
    private async Task<bool> EditAdjustment(HrAdjustment? existing)
    {
        var value = existing ?? new HrAdjustment(
            0, Month, 0, 1, 0, "", false);
        // An existing record with Id 0 is still titled as new, since it has not been saved yet.
        var form = new HotelForm(
            Owner, existing is null || existing.Id == 0
                ? "Nova alteração mensal"
                : "Editar alteração mensal");
        var worker = PickEmployee(form, value.EmployeeId);
        var date = form.Date("Data", PickerDate(value.Date));
        var rubricsReference = await _service.ListAsync<HrRubric>(
            token: _token);
        // Only active rubrics are offered. If the record refers to an inactive rubric,
        // FirstOrDefault finds no match, nothing is preselected and Selected demands a choice on
        // save.
        var rubrics = rubricsReference.Where(item => item.Active)
            .Select(item => new Option<long>(
                item.Id, item.Code + " · " + item.Name))
            .ToArray();
        var rubric = form.Choice(
            "Rubrica", rubrics,
            rubrics.FirstOrDefault(item => item.Value == value.RubricId),
            "Label");
        var quantity = form.Input("Quantidade", value.Quantity);
        var amount = form.Input("Valor unitário", value.Value);
        var sentence = form.Input(
            "Motivo", value.Notes, 255, true);
        // Saving always clears Cancelled, so editing a cancelled adjustment restores it.
        return Editor(form, () => value with
        {
            EmployeeId = HotelForm.Selected<HrEmployee>(
                worker, "Seleccione um funcionário.").Id,
            Date = Date(date, "data"),
            RubricId = HotelForm.Selected<Option<long>>(
                rubric, "Seleccione uma rubrica.").Value,
            Quantity = Number(quantity.Text, "quantidade"),
            Value = Number(amount.Text, "valor unitário"),
            Notes = sentence.Text.Trim(),
            Cancelled = false
        });
    }

    /// <summary>
    /// Labels shown for each payroll run kind, in this order.
    /// </summary>
    private static readonly Option<HrRunKind>[] RunKinds =
    [
        new (HrRunKind.Monthly, "Vencimento mensal"),
        new (HrRunKind.Weekly, "Adiantamento semanal"),
        new (HrRunKind.Supplements, "Subsídios"),
        new (HrRunKind.VacationPay, "Subsídio de férias"),
        new (HrRunKind.Thirteenth, "13.º"),
        new (HrRunKind.Fourteenth, "14.º"),
        new (HrRunKind.Termination, "Fim de contrato")
    ];

    private static readonly Option<HrAttendanceKind>[] PointOptions =
    [
        new (HrAttendanceKind.Presence, "Presença"),
        new (HrAttendanceKind.PaidAbsence, "Falta remunerada"),
        new (HrAttendanceKind.UnpaidAbsence, "Falta não remunerada")
    ];

    private static readonly Option<HrVacationStatus>[] VacationOptions =
    [
        new (HrVacationStatus.Planned, "Planeadas"),
        new (HrVacationStatus.Approved, "Aprovadas"),
        new (HrVacationStatus.Cancelled, "Canceladas")
    ];

    private async void Refresh_Click()
    {
        await RefreshAsync();
    }

    private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as grids and combo boxes. The
        // OriginalSource check keeps only the tab control's own changes, and no load starts while
        // the view is busy.
        if (ReferenceEquals(e.OriginalSource, _tabs) && !IsBusy)
            await LoadSelectedAsync();
    }

    private async void SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // A change of selection makes the draft and the cached period stale. The refresh waits
        // until access rights are loaded.
        _draft = null;
        _period = null;
        if (_access is not null)
            await RefreshAsync();
    }

    private async void Reload_Click(object sender, RoutedEventArgs e)
    {
        // Reload does something only while _access is still null, which lets the user retry
        // loading access rights.
        if (_access is null) await RefreshAsync();
    }

    /// <summary>
    /// Rejects years outside 1900–2199 with HotelOperationException, after HotelForm.SelectedDate
    /// has handled the picker itself.
    /// </summary>
    internal static DateOnly Date(DatePicker picker, string label)
    {
        var result = DateOnly.FromDateTime(HotelForm.SelectedDate(picker, label));
        if (result.Year < 1900 || result.Year > 2199)
            throw new HotelOperationException(
                "Seleccione um ano entre 1900 e 2199.");
        return result;
    }

    private void ShowLegacyIssues(
        string title,
        IReadOnlyList<HrLegacyMigrationIssue> issues,
        Action<string, IReadOnlyList<HrLegacyMigrationIssue>>? displayIssues)
    {
        // An empty list shows nothing. A given callback takes precedence over the built-in grid.
        if (issues.Count == 0) return;
        if (displayIssues is not null) { displayIssues(title, issues); return; }
        ShowGrid(title, issues, ("Área", "Area", 145),
            ("Registo VB6", "LegacyId", 105),
            ("Ocorrência", "Message", 610));
    }
}
