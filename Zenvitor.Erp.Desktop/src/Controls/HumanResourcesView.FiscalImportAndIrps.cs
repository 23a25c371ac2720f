/*
 * Copies or imports IRT tax tables for the HR view and provides the IRPS preparation tools.
 * Copying and importing both ask the service twice: a first call yields entries tagged New,
 * Existing or Conflict, PreviewFiscalPolicies shows them in a modal grid, and only if the user
 * confirms does a second call commit them. After a commit, `_draft` is cleared and the caller's
 * `reload` callback refreshes its view. The IRPS tab lists drafts and opens forms to edit a draft,
 * simulate income, estimate the social deduction ceiling and list deadlines, each computed by
 * IrpsPreview.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Fiscal.Angola;
using Microsoft.Win32;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    /// <summary>
    /// Uses the service's own copy proposal as the preview, then passes that same list back to
    /// commit it, so what is committed is exactly what was shown.
    /// </summary>
    private async Task CopyFiscalPoliciesAsync(int year, Func<Task> reload)
    {
        var copies = await _service.CopyFiscalPoliciesAsync(year, token: _token);
        if (copies.Count == 0)
        {
            // With year 2025 the message names 2024 as the source year, since copies always come
            // from the previous year.
            Status($"Não há tabelas de {year - 1} por copiar para {year}.");
            return;
        }

        if (!PreviewFiscalPolicies(copies, year))
            return;

        // Runs only after the preview dialog returned true, which its confirm button allows only
        // when no entry is in conflict.
        var result = await _service.CopyFiscalPoliciesAsync(year, copies, _token);
        _draft = null;
        await reload();
        Status($"Tabelas de IRT copiadas de {year - 1} para {year}: {result.Count}.");
    }

    /// <summary>
    /// Reads a user-chosen CSV into policies and runs it through the service once as a preview and
    /// once to commit. Read failures are rethrown as HrException with a message for the user.
    /// </summary>
    private async Task ImportFiscalPoliciesAsync(Func<Task> reload)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar o CSV das tabelas de IRT",
            Filter = "Ficheiro CSV (*.csv)|*.csv",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(Owner) != true) return;
        IReadOnlyList<HrFiscalPolicy> policies;
        try
        {
            using var stream = File.OpenRead(dialog.FileName);
            // The size is checked before any parsing, so a file of 2,000,001 bytes is rejected at
            // once. This HrException matches none of the catch clauses below and propagates
            // unchanged.
            if (stream.Length > 2_000_000) throw new HrException("Use um CSV até 2 MB.");
            // The second UTF8Encoding argument makes invalid bytes throw DecoderFallbackException
            // instead of being replaced silently, which the first catch turns into a request to
            // save as UTF-8.
            using var text = new StreamReader(stream, new UTF8Encoding(false, true));
            policies = HrFiscalPolicyCsv.Read(text);
        }
        catch (DecoderFallbackException exception)
        {
            throw new HrException("Guarde o ficheiro em formato CSV UTF-8.", exception);
        }
        catch (IOException exception)
        {
            throw new HrException("Não foi possível ler o CSV das tabelas de IRT.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new HrException("Não tem acesso de leitura ao ficheiro seleccionado.", exception);
        }
        // The same policy list is sent with false here and with true below, so the preview and the
        // commit see identical input.
        var preview = await _service.ImportFiscalPoliciesAsync(policies, false, _token);
        if (!PreviewFiscalPolicies(preview)) return;
        var result = await _service.ImportFiscalPoliciesAsync(policies, true, _token);
        _draft = null;
        await reload();
        // Conflicts are not reported here because the import can only be confirmed when there are
        // none.
        Status($"Tabelas de IRT importadas: {result.Count(entry => entry.Status == HrFiscalPolicyImportStatus.New)}. Já existentes: {result.Count(entry => entry.Status == HrFiscalPolicyImportStatus.Existing)}.");
    }

    /// <summary>
    /// Flattens the entries into one grid row per tax bracket and asks for confirmation. A non-null
    /// copyYear switches the texts to copy wording. Returns true only when the confirm button was
    /// used.
    /// </summary>
    private bool PreviewFiscalPolicies(
        IReadOnlyList<HrFiscalPolicyImportEntry> preview,
        int? copyYear = null)
    {
        var (host, actions, grid) = Pane(
            ("País", "Policy.Country", 65),
            ("Ano", "Policy.Year", 65),
            ("Grupo", "Policy.Group", 68),
            ("Vigência", "EffectiveFrom", 105),
            ("Referência", "Policy.Reference", 220),
            ("Estado", "State", 145),
            ("Mínimo", "Bracket.Lower", 105),
            ("Máximo", "Bracket.Upper", 105),
            ("Parcela fixa", "Bracket.FixedAmount", 110),
            ("Taxa IRT (%)", "Bracket.Percent", 110),
            ("Excesso de", "Bracket.ExcessOver", 105));
        // A policy with three brackets gives three rows sharing one status, and a policy with no
        // brackets gives no row at all.
        grid.ItemsSource = preview.SelectMany(entry => entry.Policy.Brackets.Select(bracket =>
        {
            // Any status other than New or Existing is shown as an effective-date conflict.
            var status = entry.Status == HrFiscalPolicyImportStatus.New ? (copyYear is not null ? "A copiar" : "A importar")
                : entry.Status == HrFiscalPolicyImportStatus.Existing ? "Já existe" : "Vigência em conflito";
            return new FiscalPreviewRow(entry.Policy, bracket, status);
        })).ToArray();
        var ready = preview.Count(entry => entry.Status == HrFiscalPolicyImportStatus.New);
        var conflicts = preview.Count(entry => entry.Status == HrFiscalPolicyImportStatus.Conflict);
        // The existing count is derived rather than counted: 10 entries with 6 new and 1 conflict
        // show 3 existing.
        var summary = copyYear is { } targetYear
            ? $"{ready} tabelas de {targetYear - 1} para {targetYear}. Confirme se os escalões continuam em vigor."
            : $"A importar: {ready} · Já existentes: {preview.Count - ready - conflicts} · Conflitos: {conflicts}";
        var note = OperationsUi.Text(summary, 13);
        var taxDetails = OperationsUi.Text("", 13);
        // Shows the INSS settings of the selected row's policy. Selection changes with no
        // FiscalPreviewRow selected, as with an empty grid, leave the details text unchanged.
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is not FiscalPreviewRow row) return;
            var policy = row.Policy;
            var deducts = policy.DeductEmployeeInssFromIrt ? "Sim" : "Não";
            taxDetails.Text = $"{policy.Country} · {policy.Year} · Grupo {policy.Group}   |   INSS trabalhador {policy.EmployeeInssPercent:N2}% · empresa {policy.EmployerInssPercent:N2}%   |   Deduz INSS da base IRT: {deducts}";
        };
        var summaryPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        summaryPanel.Children.Add(note);
        summaryPanel.Children.Add(taxDetails);
        DockPanel.SetDock(summaryPanel, Dock.Top);
        host.Children.Insert(1, summaryPanel);
        // Set after the handler is attached, so the details line is filled for the first row as
        // soon as the dialog opens.
        grid.SelectedIndex = 0;

        var window = NewWindow(copyYear is null ? "Pré-visualização · Tabelas de IRT" : "Copiar tabelas de IRT", host, 1260);
        // Confirming needs at least one new entry and no conflicts. Setting DialogResult closes
        // the window and becomes the ShowDialog result.
        Action(actions, copyYear is null ? "Importar" : "Copiar", () => window.DialogResult = true,
            ready > 0 && conflicts == 0);
        Action(actions, "Fechar", () => window.DialogResult = false, true, false);
        // Closing the window any other way gives false or null, and both count as not confirmed.
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// Returns the tab together with its Reload function, so the caller can refresh the draft list
    /// when it chooses.
    /// </summary>
    private (TabItem Tab, Func<Task> Refresh) IrpsPreparationTab(HrAccess access)
    {
        var (host, actions, grid) = Pane(
            ("País", "Country", 70),
            ("Ano", "Year", 80),
            ("Categoria", "Category", 95),
            ("Vigência prevista", "PlannedFrom", 135),
            ("Escalões", "MonthlyBrackets.Count", 92),
            ("Fonte", "Reference", 350));

        var note = OperationsUi.Text("Simulação do IRPS segundo a apresentação da AGT. Os rascunhos da grelha destinam-se à categoria A.", 13);
        note.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(note, Dock.Top);
        host.Children.Insert(1, note);

        // After a save, Reload runs through Run without being awaited, so the status text appears
        // before the grid has refreshed.
        Action(actions, "Novo rascunho", () => { if (EditIrpsDraft(null, true)) { _ = Run(Reload); Status("Rascunho de IRPS guardado."); } }, access.EditSettings);
        // Without EditSettings the same button only shows the draft, and EditIrpsDraft then
        // returns false, so no reload follows.
        Action(actions, access.EditSettings ? "Editar" : "Consultar", () => { if (grid.SelectedItem is HrIrpsDraft draft && EditIrpsDraft(draft, access.EditSettings)) { _ = Run(Reload); Status("Rascunho de IRPS actualizado."); } }, true, false);
        Action(actions, "Simular rendimento", () => { if (grid.SelectedItem is HrIrpsDraft draft) ShowIrpsEstimate(draft); }, true, false);
        Action(actions, "Deduções sociais", ShowIrpsDeductions, true, false);
        Action(actions, "Prazos", () => _ = Run(ShowDeadlinesAsync), true, false);

        return (new TabItem { Header = "IRPS · Preparação", Content = host }, Reload);

        // Replaces the grid's items with a fresh array of every stored IRPS draft.
        async Task Reload()
        {
            var drafts = await _service.ListAsync<HrIrpsDraft>(token: _token);
            grid.ItemsSource = drafts.ToArray();
        }
    }

    /// <summary>
    /// Opens a form for an existing draft or a blank one and returns Editor's result, built from a
    /// `with` copy of the draft using the parsed fields.
    /// </summary>
    private bool EditIrpsDraft(HrIrpsDraft? existing, bool editable)
    {
        // A new draft defaults to 1 January of the year after PayrollCalculation.Today, for
        // example 2026-01-01 during 2025, with no reference and no brackets.
        var draft = existing ?? new HrIrpsDraft(
            new DateOnly(PayrollCalculation.Today.Year + 1, 1, 1), "",
            Array.Empty<HrBracket>());

        var form = new HotelForm(Owner, "Rascunho de IRPS · Angola");
        form.AddTab("Vigência prevista");
        form.Row("Categoria", OperationsUi.Text("A · Trabalho dependente", 14));
        var date = form.Date("Data prevista", PickerDate(draft.PlannedFrom));
        var reference = form.Input("Publicação ou proposta", draft.Reference, 255);
        var notes = form.Input("Notas de preparação", draft.Notes, 2000, true);

        form.AddTab("Retenção mensal");
        // Brackets are edited as text, one per line with five semicolon-separated fields. A
        // bracket with no upper limit leaves the second field empty, as in "a;;b;c;d".
        var brackets = form.Input(
            "Escalões em estudo",
            string.Join(Environment.NewLine, draft.MonthlyBrackets.Select(bracket =>
                string.Join(";",
                    bracket.Lower,
                    bracket.Upper is { } upper ? upper.ToString() : "",
                    bracket.FixedAmount.ToString(OperationsUi.Culture),
                    bracket.Percent.ToString(OperationsUi.Culture),
                    bracket.ExcessOver.ToString(OperationsUi.Culture)))),
            3600,
            true);
        brackets.MinHeight = 150;
        form.Row(
            "Formato por escalão",
            OperationsUi.Text(
                "Mínimo;máximo;parcela fixa;taxa (%);excesso de\nOs escalões são opcionais enquanto a tabela oficial está por confirmar.",
                12));

        // Read-only mode shows the form and returns false, so callers never reload after a
        // view-only open.
        if (!editable)
        {
            form.ShowReadOnly();
            return false;
        }
        // Notes are only trimmed, while the date, reference and brackets are each parsed through
        // form.ReadField with their own input.
        return Editor(form, () => draft with
        {
            PlannedFrom = form.ReadField(date, () => Date(date, "data prevista")),
            Reference = form.ReadField(reference, () =>
                HotelForm.RequiredText(reference, "publicação ou proposta")),
            Notes = notes.Text.Trim(),
            MonthlyBrackets = form.ReadField(brackets, () =>
                ReadBrackets(brackets.Text))
        });
    }

    /// <summary>
    /// Wrapping lets long explanatory texts fit the form width.
    /// </summary>
    private static TextBlock IrpsNote(string message)
    {
        var text = OperationsUi.Text(message, 13);
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    /// <summary>
    /// Builds the simulation inputs and hands them all to WireIrpsPreview, which returns the
    /// Calcular action. `draft` may be null when no draft is selected.
    /// </summary>
    private void ShowIrpsEstimate(HrIrpsDraft? draft)
    {
        var form = new HotelForm(Owner, "Simulação de rendimentos · IRPS");
        form.AddTab("Enquadramento e cálculo");
        var scenarios = IrpsPreview.Scenarios;
        // scenarios[0] becomes the default choice, so IrpsPreview.Scenarios needs at least one
        // element.
        var choice = form.Choice("Situação a simular", scenarios, scenarios[0], "Label");
        var note = IrpsNote("");
        form.Row("Condições do cenário", note);
        var amount = form.Input("Montante (Kz)", "", 24);
        var salary = form.Input("Salário-base (Kz)", "", 24);
        var useDraft = form.Check("Usar escalões do rascunho seleccionado", false);
        var date = form.Date("Data da simulação", PickerDate(Month));
        var result = IrpsNote("");
        form.Row("Resultado · simulação", result);
        form.Row("Fonte", IrpsNote("AGT · apresentação sobre o IRPS, págs. 6, 7 e 9. AO-IRPS-estudo-2026-12-10"));
        form.Action("Calcular", WireIrpsPreview(choice, note, salary, useDraft, draft, result, amount, date), ShortcutAction.None);
        form.Action("Fechar", form.Close, ShortcutAction.None);
        form.ShowDialog();
    }

    private void ShowIrpsDeductions()
    {
        var form = new HotelForm(Owner, "Limite anual de dedução · IRPS");
        form.AddTab("Despesas sociais");
        form.Row("Documentos", IrpsNote("Introduza apenas os montantes anuais já elegíveis e documentados de cada despesa. A simulação apura o limite máximo da dedução à colecta."));
        var tax = form.Input("Colecta anual (Kz)", "", 24);
        var education = form.Input("Educação elegível (Kz)", "0", 24);
        var health = form.Input("Saúde elegível (Kz)", "0", 24);
        var rent = form.Input("Renda elegível (Kz)", "0", 24);
        var result = IrpsNote("");
        form.Row("Limite estimado", result);
        form.Row("Fonte", IrpsNote("AGT · apresentação sobre o IRPS, pág. 10."));
        // Any edit clears the result, so a figure is never shown next to inputs it was not
        // computed from.
        foreach (var input in new[] { tax, education, health, rent })
            input.TextChanged += (_, _) => result.Text = "";
        form.Action("Calcular", () =>
        {
            try
            {
                // Number parses each field under its label. Its HrException message is shown as it
                // stands, and an ArgumentOutOfRangeException from parsing or the ceiling becomes a
                // generic message about two decimal places.
                var ceiling = IrpsPreview.SocialDeductionCeiling(
                    Number(tax.Text, "colecta"),
                    Number(education.Text, "educação"),
                    Number(health.Text, "saúde"),
                    Number(rent.Text, "renda"));
                result.Text = $"{Money(ceiling)} Kz de dedução máxima estimada.";
            }
            catch (HrException exception)
            {
                result.Text = exception.Message;
            }
            catch (ArgumentOutOfRangeException)
            {
                result.Text = "Indique montantes válidos, até duas casas decimais.";
            }
        }, ShortcutAction.None);
        form.Action("Fechar", form.Close, ShortcutAction.None);
        form.ShowDialog();
    }

    /// <summary>
    /// `holidays` may be null and is passed to IrpsPreview.Deadlines unchanged. The end date is the
    /// only optional input.
    /// </summary>
    private void ShowIrpsDeadlines(IReadOnlySet<DateOnly>? holidays)
    {
        var form = new HotelForm(Owner, "Calendário indicativo · IRPS");
        form.Row("Critério", IrpsNote("Prazos da pág. 8 da apresentação. Os dias úteis descontam fins-de-semana e feriados cadastrados em RH. Confirme as dispensas, o calendário e os prazos legais antes da entrega."));
        var income = form.Date("Período do rendimento", PickerDate(Month));
        var retained = form.Date("Período de retenção", PickerDate(Month));
        var payment = form.Date("Pagamento do rendimento", PickerDate(Month));
        var end = form.Date("Fim do processamento", null);
        IReadOnlyList<IrpsDeadline> rows = Array.Empty<IrpsDeadline>();
        // `rows` is assigned inside the callback that form.Edit runs. If the form is cancelled the
        // method returns before showing the grid.
        if (!form.Edit(() => rows = IrpsPreview.Deadlines(
            Date(income, "período do rendimento"),
            Date(retained, "período de retenção"),
            Date(payment, "pagamento do rendimento"),
            OptionalDate(end),
            holidays), "Ver prazos")) return;
        // Deadlines without a due date are shown as "Por determinar" rather than as an empty cell.
        ShowGrid("IRPS · Prazos de simulação", rows.Select(row => new
        {
            row.Obligation,
            Due = row.Due is null ? "Por determinar" : DateText(row.Due),
            row.Rule
        }).ToArray(),
            ("Obrigação", "Obligation", 225),
            ("Data indicativa", "Due", 125),
            ("Regra da apresentação", "Rule", 520));
    }
}
