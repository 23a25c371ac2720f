/*
 * Builds the payroll and employee tabs of the human-resources view, plus the dialogs, exports and
 * printouts reached from their toolbars. BuildPayrollTab and BuildEmployeeTab each create a grid
 * pane, add toolbar actions enabled by HrAccess flags, and register the tab with its loader; most
 * actions go through Run to async handlers. Payroll state lives in shared fields. ShowIssues reads
 * the calculated preview in _draft. The exports read the loaded period in _period, and payment
 * edits go through ClosedPeriod, which demands a closed one. Export rows are plain strings that
 * SaveCsv writes after CsvField quotes each one, and PrintPayslip renders a payslip as a
 * FlowDocument.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Zenvitor.Erp.Application.Operations;
using Microsoft.Win32;

using System.Linq;
namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    private void BuildPayrollTab(HrAccess access)
    {
        // Code and name columns are always present. The worked-days, overtime, gross, IRT and INSS
        // columns are added only with payroll access, so without it the grid still shows net,
        // currency and payment state.
        List<(string Header, string Path, double Width)> columns =
        [
            ("N.º", "Value.EmployeeCode", 72),
            ("Funcionário", "Value.EmployeeName", 205)
        ];
        if (access.Payroll) columns.AddRange(
        [
            ("Dias trabalhados", "Value.WorkedDays", 120),
            ("Horas extra", "Value.OvertimeHours", 95),
            ("Bruto", "Value.Gross", 105),
            ("IRT", "Value.Irt", 90),
            ("INSS", "Value.EmployeeInss", 90)
        ]);
        columns.AddRange(
        [
            ("Líquido", "Value.Net", 108),
            ("Moeda", "Value.Currency", 67),
            ("Estado", "State", 102),
            ("Data pagamento", "PaymentDate", 119),
            ("Referência", "PaymentReference", 126)
        ]);
        // Pane takes an array, so the list is spread into one; column order is the insertion order
        // above.
        var (panel, actions, grid) = Pane([.. columns]);
        ComboBox kinds = new()
        {
            ItemsSource = RunKinds,
            SelectedIndex = 0,
            DisplayMemberPath = nameof(Option<HrRunKind>.Label),
            Width = 170,
            Margin = new Thickness(0, 0, 8, 5),
            ToolTip = "No processamento semanal, seleccione no calendário um dia da semana a processar."
        };
        actions.Children.Add(kinds);
        TextBlock headline = OperationsUi.Text("");
        headline.Margin = new Thickness(0, 1, 0, 9);
        DockPanel.SetDock(headline, Dock.Top);
        // Inserted at index 1 rather than appended. As the last child, a DockPanel with default
        // LastChildFill would stretch it over the remaining space instead of docking it on top.
        panel.Children.Insert(1, headline);
        // Kept in fields so the loader and other members of this partial class can reach the
        // selector, grid and headline.
        Kinds = kinds; PayrollGrid = grid; Headline = headline;
        // Changing the run kind drops the draft and period and reloads the payroll.
        kinds.SelectionChanged += OnSelectionReset;
        // Calculation, issues, payslip detail, tax map and reconciliation require Payroll. Closing
        // and voiding require ClosePayroll, and registering or reversing payments requires
        // RegisterPayments. The payment map is always enabled.
        Action(actions, "Calcular folha", () => _ = Run(CalculateAsync),
            access.Payroll, true);
        Action(actions, "Pendências", () => _ = Run(ShowIssuesAsync), access.Payroll);
        Action(actions, "Fechar folha", () => _ = Run(CloseAsync), access.ClosePayroll,
            shortcut: ShortcutAction.Confirm);
        Action(actions, "Detalhe do recibo", () => _ = Run(ShowPayslipAsync), access.Payroll);
        Action(actions, "Registar pagamento", () => _ = Run(() => EditPaymentAsync(false)),
            access.RegisterPayments);
        Action(actions, "Estornar pagamento", () => _ = Run(() => EditPaymentAsync(true)),
            access.RegisterPayments);
        Action(actions, "Anular folha", () => _ = Run(VoidRunAsync), access.ClosePayroll);
        Action(actions, "Mapa de pagamentos", () =>
        {
            // Exports are synchronous and bypass Run; with no period loaded the click does
            // nothing.
            if (_period is { } period) ExportPayments(period);
        }, true);
        Action(actions, "Mapa de impostos", () =>
        {
            if (_period is { } period) ExportTaxes(period);
        }, access.Payroll);
        Action(actions, "Conferir com VB6", () => _ = Run(ReconcileAsync),
            access.Payroll);
        Tab("Folha salarial", panel, LoadAsync);
    }

    private void ShowIssues()
    {
        // Issues exist only on a calculated draft, so asking before any calculation is reported as
        // an HrException.
        if (_draft == null) throw new HrException(
            "Calcule o mês para consultar as pendências.");
        // An empty issue list gives a status message instead of an empty grid window.
        if (_draft.Issues.Count == 0) { Status("A prévia está sem pendências."); return; }
        ShowGrid("Pendências do processamento", _draft.Issues,
            ("Funcionário", nameof(HrPayrollIssue.Employee), 200),
            ("Ocorrência", nameof(HrPayrollIssue.Message), 650));
    }

    private HrPayrollPeriod ClosedPeriod()
    {
        // The property pattern fails for a null _period as well as for an open one, so both raise
        // the same message.
        if (_period is not { Status: HrPeriodStatus.Closed })
            throw new HrException("Seleccione um mês com folha fechada.");
        return _period;
    }

    private bool SubmitOperation<T>(HotelForm form, Func<T> capture,
        Func<T, Task> save, string label)
    {
        // Placeholder only; the capture callback fills it before the save callback reads it.
        T captured = default!;
        var saved = false;
        // The form runs capture first, then the async callback, whose bool result reports success.
        // error(...) receives the text to show when the save fails.
        form.Submit(() => captured = capture(), async error =>
        {
            // A cancellation counts as silent only when this view's token was cancelled. Any other
            // OperationCanceledException reaches the generic catch and shows the refresh hint.
            try { await save(captured); saved = true; return true; }
            catch (HrException ex) { error(ex.Message); return false; }
            catch (OperationCanceledException) when (_token.IsCancellationRequested) { return false; }
            catch (Exception) { error("A operação falhou. Actualize a folha e confirme o estado."); return false; }
        }, label, ShortcutAction.Save);
        // True only when save finished without throwing.
        return saved;
    }

    private async Task<bool> EditPaymentAsync(HrPayslip slip, bool reverse)
    {
        HrPayrollPeriod period = ClosedPeriod();
        var label = reverse ? "Estornar pagamento" : "Registar pagamento";
        HotelForm form = new(Owner, label);
        form.Row("Funcionário", OperationsUi.Text(slip.EmployeeName));
        form.Row("Líquido", OperationsUi.Text($"{Money(slip.Net)} {slip.Currency}"));
        DatePicker date = form.Date("Data", PickerDate(PayrollCalculation.Today));
        TextBox reference = form.Input(reverse ? "Referência do estorno" : "Referência do pagamento", "");
        // Null when the employee has no payment on the period; SingleOrDefault throws if there is
        // more than one.
        HrPayment? existing = period.Payments.SingleOrDefault(item => item.EmployeeId == slip.EmployeeId);
        ComboBox? account = null;
        if (!reverse)
        {
            IReadOnlyList<HrBankAccount> accounts = await _service.GetBankAccountsAsync(slip.Currency, _token);
            // The null-valued first option records the payment in HR only, without a treasury
            // account.
            Option<int?>[] options =
            [
                new(null, "Registo interno de RH"),
                .. accounts.Select(item => new Option<int?>(item.Id, $"{item.Name} · {item.Account}"))
            ];
            // Preselects the slip's origin bank account when it is among the listed accounts,
            // otherwise the internal HR record.
            account = form.Choice("Conta de tesouraria", options,
                options.FirstOrDefault(item => item.Value == slip.OriginBankAccountId) ?? options[0]);
        }
        else if (existing?.BankMovementId is { } movement)
            form.Row("Movimento original", OperationsUi.Text($"#{movement}"));
        // Reversals never have an account, so Item3 is null. Registering with the internal option,
        // or reversing a payment without a bank movement, calls SetPaymentAsync. Registering to an
        // account, or reversing a payment that has a BankMovementId, calls SetBankPaymentAsync, in
        // the latter case with a null account.
        return SubmitOperation(form,
            () => (Date(date, "data"), HotelForm.RequiredText(reference, "referência"),
                (account?.SelectedItem as Option<int?>)?.Value),
            item => item.Item3 == null && !(reverse && existing?.BankMovementId != null)
                ? _service.SetPaymentAsync(period.Id, slip.EmployeeId, item.Item1, item.Item2,
                    reverse, _token)
                : _service.SetBankPaymentAsync(period.Id, slip.EmployeeId, item.Item1, item.Item2,
                    item.Item3, reverse, _token),
            label);
    }

    private void ExportPayments(HrPayrollPeriod period)
    {
        // ToDictionary throws if two payments share an employee id, before any dialog opens.
        Dictionary<long, HrPayment> payments = period.Payments.ToDictionary(item => item.EmployeeId);
        // The name uses RunDate when present (weekly runs), otherwise Month, plus the numeric run
        // kind, so runs of the same month get different default names.
        SaveCsv($"pagamentos-{period.RunDate ?? period.Month:yyyy-MM-dd}-{(int)period.Kind}.csv",
            ["Período", "Número", "Funcionário", "Modo", "IBAN/conta", "Moeda", "Líquido", "Estado",
             "Data", "Referência", "Movimento", "Estorno"],
            period.Slips.Select(new PaymentExportState { payments = payments, period = period }.ToCsvRow));
    }

    private void ExportTaxes(HrPayrollPeriod period)
    {
        // The Período column always uses Month as yyyy-MM, even when the file name uses RunDate.
        SaveCsv($"irt-inss-{period.RunDate ?? period.Month:yyyy-MM-dd}-{(int)period.Kind}.csv",
            ["Período", "Número", "Funcionário", "NIF", "N.º INSS", "Moeda", "Bruto", "Base IRT", "IRT",
             "Base INSS", "INSS trabalhador", "INSS empresa", "INSS total", "Referência fiscal"],
            period.Slips.Select(item => new[] { period.Month.ToString("yyyy-MM"), item.EmployeeCode,
                item.EmployeeName, item.TaxId, item.SocialSecurityNumber, item.Currency,
                CsvMoney(item.Gross), CsvMoney(item.IrtBase), CsvMoney(item.Irt), CsvMoney(item.InssBase),
                CsvMoney(item.EmployeeInss), CsvMoney(item.EmployerInss), CsvMoney(item.EmployeeInss + item.EmployerInss),
                item.FiscalReference }));
    }

    /// <summary>
    /// "0.00" has no group separator. For example, 1234.5 becomes "1234.50" with
    /// OperationsUi.Culture's decimal separator, which CsvField's number check parses in the same
    /// culture.
    /// </summary>
    private static string CsvMoney(decimal value) => value.ToString("0.00", OperationsUi.Culture);

    private void SaveCsv(string name, string[] headers, IEnumerable<string[]> rows)
    {
        SaveFileDialog dialog = new()
        {
            FileName = name,
            Filter = "CSV (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true
        };
        // Cancelling the dialog writes nothing. The writer below overwrites any existing file and
        // emits a UTF-8 byte order mark.
        if (dialog.ShowDialog(Owner) != true) return;
        using StreamWriter writer = new(dialog.FileName, false, new System.Text.UTF8Encoding(true));
        // Every header and cell is quoted and separated by semicolons.
        writer.WriteLine(string.Join(";", headers.Select(CsvField)));
        foreach (string[] row in rows) writer.WriteLine(string.Join(";", row.Select(CsvField)));
    }

    private static string CsvField(string value)
    {
        // Neutralize spreadsheet formulas before RFC 4180 quoting: a value such as "=1+1"
        // must remain text in Excel/LibreOffice instead of being executed on open.
        var trimmed = value.TrimStart();
        // For example, "=1+1" becomes "\"'=1+1\"". "-5.00" parses as a number in the culture and
        // keeps no prefix, so negative amounts stay numeric. The check runs on the trimmed value,
        // but the prefix goes before the untrimmed one.
        if (trimmed.Length > 0 && trimmed[0] is '+' or '-' or '=' or '@' &&
            !decimal.TryParse(trimmed, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                OperationsUi.Culture, out _))
            value = "'" + value;
        // RFC 4180: double embedded quotes inside each quoted field.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }


    private void ShowPayslip(HrPayslip slip, bool closed)
    {
        var (panel, actions, grid) = Pane([
            ("Código", nameof(HrPayrollLine.Code), 115),
            ("Rubrica", nameof(HrPayrollLine.Name), 230),
            ("Quantidade", nameof(HrPayrollLine.Quantity), 100),
            ("Valor", nameof(HrPayrollLine.Amount), 115),
            ("Base IRT", nameof(HrPayrollLine.IrtBase), 110),
            ("Base INSS", nameof(HrPayrollLine.InssBase), 110)]);
        // The advances line appears only when an advance was applied.
        TextBlock details = OperationsUi.Text(
            $"Dias trabalhados {slip.WorkedDays}/{slip.ScheduledDays} · Férias {slip.VacationDays} · " +
            $"Horas {slip.WorkedHours:N2} · Extra {slip.OvertimeHours:N2}\n" +
            $"Bruto {Money(slip.Gross)} · IRT {Money(slip.Irt)} · " +
            $"INSS trabalhador {Money(slip.EmployeeInss)} · INSS empresa {Money(slip.EmployerInss)}\n" +
            (slip.AdvanceApplied == 0 ? "" : $"Adiantamentos abatidos {Money(slip.AdvanceApplied)}\n") +
            $"Líquido {Money(slip.Net)} {slip.Currency}");
        details.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(details, Dock.Top);
        panel.Children.Insert(1, details);
        grid.ItemsSource = slip.Lines;
        // The title takes the view's Month, not a date carried by the slip.
        Window window = NewWindow($"Recibo de vencimento · {slip.EmployeeName} · {Month:MM/yyyy}", panel, 980);
        // Holds the window, slip, text block and closed flag for the print and commission
        // handlers.
        PayslipWindowState state = new() { window = window, view = this, slip = slip, details = details, closed = closed };
        Action(actions, "Imprimir recibo", state.PrintFromDialog, true);
        // The commissions action is enabled only when the slip has commission entries.
        Action(actions, "Comissões", state.ShowCommissions, slip.Commissions.Count > 0);
        window.ShowDialog();
    }

    private void PrintPayslip(HrPayslip slip, string details, bool closed)
    {
        PrintDialog dialog = new();
        // Cancelling the print dialog prints nothing.
        if (dialog.ShowDialog() != true) return;
        FlowDocument document = new()
        {
            PagePadding = new Thickness(38),
            FontSize = 12
        };
        // closed picks the heading, so an unclosed preview is never printed under the payslip
        // title.
        document.Blocks.Add(new Paragraph(new Run(closed ? "Recibo de vencimento" : "Prévia de vencimento"))
            { FontSize = 19 });
        document.Blocks.Add(new Paragraph(new Run(
            $"{Month:MM/yyyy} · {slip.EmployeeCode} · {slip.EmployeeName}\nNIF {slip.TaxId} · INSS {slip.SocialSecurityNumber}")));
        document.Blocks.Add(new Paragraph(new Run(details)));
        List list = new();
        foreach (HrPayrollLine line in slip.Lines)
            list.ListItems.Add(new ListItem(new Paragraph(new Run(
                $"{line.Code}  {line.Name}  {Money(line.Amount)}"))));
        document.Blocks.Add(list);
        // The fiscal reference paragraph is omitted when the reference is empty.
        if (slip.FiscalReference.Length > 0)
            document.Blocks.Add(new Paragraph(new Run(slip.FiscalReference)));
        // The second argument is the print job description shown in the print queue.
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator,
            $"Vencimento · {slip.EmployeeCode} · {Month:yyyy-MM}");
    }

    private void BuildEmployeeTab(HrAccess access)
    {
        var (panel, actions, grid) = Pane(
            ("N.º", nameof(HrEmployee.Code), 100),
            ("Funcionário", nameof(HrEmployee.Name), 240),
            ("NIF", nameof(HrEmployee.TaxId), 135),
            ("INSS", nameof(HrEmployee.SocialSecurityNumber), 125),
            ("Telefone", nameof(HrEmployee.Phone), 135));
        TextBox search = new()
        {
            Width = 185,
            MinHeight = 30,
            Margin = new Thickness(0, 0, 8, 5),
            ToolTip = "Número, nome ou NIF"
        };
        actions.Children.Add(search);
        // Filters the last loaded employee list; the selection is what the actions below read.
        EmployeeList list = new() { search = search, grid = grid, view = this, access = access };
        // Stored so other members of this partial class can reach the employee grid.
        _employeeGrid = grid;
        search.TextChanged += list.OnSearchChanged;
        // Only "Novo" and the VB6 import require EditEmployees; the payroll-history and commission
        // views require Payroll.
        Action(actions, "Novo", () => _ = Run(AddEmploymentClicked), access.EditEmployees, true,
            ShortcutAction.New);
        Action(actions, "Ficha individual", list.OpenSelected,
            true, false, ShortcutAction.Edit);
        Action(actions, "Agregado familiar", () => _ = Run(list.FamilyAsync),
            true);
        Action(actions, "Importar fichas VB6", () => _ = Run(ImportLegacyEmployeesClicked),
            access.EditEmployees);
        Action(actions, "Histórico laboral / antiguidade", () => _ = Run(ShowEmploymentHistoryAsync),
            true);
        Action(actions, "Contratos VB6", () => _ = Run(ShowLegacyContractsAsync), true);
        Action(actions, "Folha histórica VB6", () => _ = Run(ShowLegacyPayrollAsync),
            access.Payroll);
        Action(actions, "Comissão do vendedor", () => _ = Run(ShowSellerCommissionsAsync),
            access.Payroll);
        // Double-clicking a row is handled by the same list object that owns the search filter.
        grid.MouseDoubleClick += list.OnGridDoubleClick;
        // The tab loader is the list's refresh, which reloads the employees that the search box
        // filters.
        Tab("Funcionários", panel, list.RefreshAsync);
    }
}
