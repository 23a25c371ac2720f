/*
 * Shows one source document's return availability and its return proposals from
 * IDocumentReturnService in a WPF control. The user enters partial base-unit quantities to prepare
 * a proposal, then creates a credit-note draft from a prepared proposal or cancels it. Each
 * service call runs inside BusyAsync, which locks the controls through UpdateState, and each Saved
 * result ends with ReloadCoreAsync repopulating the grids and reselecting the proposal. The
 * _populating flag mutes change handlers while code fills controls, so only user edits mark the
 * preparation dirty and replace the prepare operation id. Dispose cancels the token passed to
 * every service call.
 */
using Zenvitor.Erp.Application.Operations;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Apresenta as notas de crédito parciais como propostas reservadas antes de criar qualquer rascunho.
/// Criar um rascunho não emite a nota de crédito nem altera stock, saldos ou pagamentos.
/// </summary>
public sealed class DocumentReturnsView : UserControl, IDisposable
{
    private readonly IDocumentReturnService _service;
    private readonly DocumentKey _source;
    /// <summary>
    /// Cancelled and disposed in Dispose. Its token goes to every service call, and BusyAsync
    /// silently swallows a cancellation only after this source has been cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Editable rows bound to _lines, rebuilt by ReloadCoreAsync. Each row's PropertyChanged is
    /// wired to PreparationChanged.
    /// </summary>
    private readonly ObservableCollection<ReturnLine> _rows = new();
    private readonly DataGrid _lines;
    private readonly DataGrid _proposals;
    private readonly DataGrid _proposalLines;
    private readonly DatePicker _date = new() { SelectedDate = DateTime.Today, Height = 34 };
    private readonly ComboBox _target;
    private readonly TextBox _reason;
    private readonly TextBox _cancelReason;
    private readonly TextBlock _identity = OperationsUi.Text("A consultar o documento…", 13);
    private readonly TextBlock _warnings = OperationsUi.Text("", 12);
    private readonly TextBlock _status = OperationsUi.Text("", 12);
    private readonly TextBlock _proposalNotice = OperationsUi.Text("Seleccione uma proposta.", 12);
    private readonly Button _prepare;
    private readonly Button _create;
    private readonly Button _cancel;
    private readonly Button _open;
    private readonly Button _refresh;
    private readonly Button _all;
    private readonly Button _clear;
    /// <summary>
    /// Holds the cancellation reasons typed but not yet sent, keyed by proposal id, so they survive
    /// switching the selection. They are cleared by LoadAsync, and an entry is removed by a
    /// successful cancel. Any non-blank value counts as an unsaved change.
    /// </summary>
    private readonly Dictionary<long, string> _cancelReasons = new();
    /// <summary>
    /// Holds one operation id per proposal id and row version. Repeated draft creations for the
    /// same proposal state reuse the id, while a new row version gets a fresh one.
    /// </summary>
    private readonly Dictionary<(long ProposalId, long Revision), Guid> _draftOperations = new();
    /// <summary>
    /// Holds draft ids returned by CreateDraftAsync even when the status was not Saved. This lets
    /// the Open button reach a draft before the proposal itself reports a DraftId.
    /// </summary>
    private readonly Dictionary<long, long> _knownDrafts = new();
    /// <summary>
    /// Null before the first load, or when the service returned no availability. In both cases
    /// UpdateState keeps preparation disabled.
    /// </summary>
    private DocumentReturnAvailability? _availability;
    /// <summary>
    /// At most one of these three requests is pending at a time, and each starts and other actions
    /// stay disabled while one is set. A pending request is stored when sent and resent unchanged,
    /// with the same operation id, until the service answers with anything other than Unavailable. It
    /// also stays set when the call throws an unexpected error, which is why the error message asks
    /// to repeat the same action.
    /// </summary>
    private DocumentReturnPrepareCommand? _pendingPrepare;
    /// <summary>
    /// Holds the proposal id, the row version it was sent with, and the operation id of an
    /// unconfirmed draft creation.
    /// </summary>
    private (long Id, long RowVersion, Guid Operation)? _pendingDraft;
    /// <summary>
    /// Keeps the reason captured at send time, so a retry resends the same text even if the box
    /// changes afterwards.
    /// </summary>
    private (long Id, long RowVersion, string Reason, Guid Operation)? _pendingCancel;
    /// <summary>
    /// Operation id for the next PrepareAsync. It is replaced whenever the preparation inputs are
    /// edited, cleared or reloaded, so changed inputs are sent as a new operation.
    /// </summary>
    private Guid _prepareOperation = Guid.NewGuid();
    /// <summary>
    /// Last selected proposal id. ReloadCoreAsync restores the selection from it when no explicit
    /// id is given.
    /// </summary>
    private long? _selectedId;
    private bool _busy;
    /// <summary>
    /// Set after the first successful reload. The Loaded handler checks it, because Loaded can be
    /// raised again when the control re-enters the visual tree.
    /// </summary>
    private bool _loaded;
    private bool _disposed;
    /// <summary>
    /// True while code, not the user, changes bound controls. The handlers check it so programmatic
    /// fills don't mark the preparation dirty or rewrite stored cancel reasons.
    /// </summary>
    private bool _populating;
    /// <summary>
    /// Set by user edits to the preparation inputs. While it is set, draft creation and
    /// cancellation are refused and their buttons are disabled.
    /// </summary>
    private bool _preparationDirty;

    public event Action<DocumentKey>? OpenDocumentRequested;
    public bool IsSaving => _busy;
    /// <summary>
    /// LoadAsync and ConfirmClose consult this before discarding. Unprepared edits, a non-blank
    /// stored cancel reason or any unconfirmed request each count.
    /// </summary>
    public bool HasUnsavedChanges => _preparationDirty || _cancelReasons.Values.Any(value => !string.IsNullOrWhiteSpace(value)) || HasPending;
    private bool HasPending => _pendingPrepare is not null || _pendingDraft is not null || _pendingCancel is not null;

    public DocumentReturnsView(IDocumentReturnService service, DocumentKey source)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _source = source;
        OperationsUi.Style(this);
        // Merged before the FindResource calls below, so the Document* style keys can resolve from
        // this dictionary.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new("/Zenvitor.Erp.Desktop;component/Controls/DocumentEditorStyles.xaml", UriKind.Relative) });
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        Background = OperationsUi.Brush("#F5F7FB");
        _date.Style = (Style)FindResource("DocumentDate");

        var root = new DockPanel { Margin = new(20, 16, 20, 14) };
        Content = root;
        var header = new StackPanel();
        header.Children.Add(OperationsUi.Text("Devoluções e notas de crédito", 26));
        header.Children.Add(_identity);
        var explanation = OperationsUi.Text("Prepare quantidades parciais em unidade base. As propostas reservam quantidades e preservam os valores da origem; criar um rascunho não emite uma nota de crédito nem altera stock, saldos ou pagamentos.", 12);
        explanation.Margin = new(0, 9, 0, 8);
        header.Children.Add(explanation);
        _warnings.Foreground = OperationsUi.Brush("#9A5B00");
        header.Children.Add(_warnings);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var toolbar = new DockPanel { Margin = new(0, 10, 0, 0) };
        _refresh = OperationsUi.Button(this, "Actualizar", async () => await LoadAsync());
        DockPanel.SetDock(_refresh, Dock.Right); toolbar.Children.Add(_refresh);
        toolbar.Children.Add(_status);
        DockPanel.SetDock(toolbar, Dock.Bottom); root.Children.Add(toolbar);

        var tabs = new TabControl { Margin = new(0, 12, 0, 0), ItemContainerStyle = (Style)FindResource("DocumentTab") };
        root.Children.Add(tabs);

        var prepare = new DockPanel { Margin = new(8, 12, 8, 8) };
        tabs.Items.Add(new TabItem { Header = "Preparar devolução", Content = prepare });
        var options = new WrapPanel();
        _target = new() { Style = (Style)FindResource("DocumentCombo"), DisplayMemberPath = nameof(DocumentReturnTarget.DisplayName), SelectedValuePath = nameof(DocumentReturnTarget.Id) };
        _reason = new() { Style = (Style)FindResource("DocumentInput"), MaxLength = 1_000 };
        options.Children.Add(OperationsUi.Field("Nota de crédito configurada", _target, 285));
        options.Children.Add(OperationsUi.Field("Data", _date, 160));
        options.Children.Add(OperationsUi.Field("Motivo da devolução *", _reason, 440));
        DockPanel.SetDock(options, Dock.Top); prepare.Children.Add(options);

        var actions = new WrapPanel { Margin = new(0, 2, 0, 9) };
        _all = OperationsUi.Button(this, "Preencher disponíveis", () => FillAvailable(true));
        _clear = OperationsUi.Button(this, "Limpar preparação", ClearPreparation);
        _prepare = OperationsUi.Button(this, "Preparar proposta", async () => await PrepareCurrentAsync(), true);
        actions.Children.Add(_all); actions.Children.Add(_clear); actions.Children.Add(_prepare);
        actions.Children.Add(OperationsUi.Text("0 ou vazio exclui a linha · quantidades em unidade base", 12));
        DockPanel.SetDock(actions, Dock.Top); prepare.Children.Add(actions);

        _lines = OperationsUi.Grid(this);
        // Made editable for the quantity column. UpdateState later sets IsReadOnly according to
        // whether preparation is currently allowed.
        _lines.IsReadOnly = false;
        // Keeps the Artigo and Descrição columns visible while scrolling horizontally.
        _lines.FrozenColumnCount = 2;
        _lines.SelectionMode = DataGridSelectionMode.Single;
        OperationsUi.Column(_lines, "Artigo", nameof(ReturnLine.Code), false, true, 110);
        OperationsUi.Column(_lines, "Descrição", nameof(ReturnLine.Description), false, true, 260);
        OperationsUi.Column(_lines, "Qtd. documento", nameof(ReturnLine.OriginalDocumentQuantity), true, true, 135, "0.########");
        OperationsUi.Column(_lines, "Un. documento", nameof(ReturnLine.OriginalUnit), false, true, 130);
        OperationsUi.Column(_lines, "Base / un. doc.", nameof(ReturnLine.QuantityFactor), true, true, 125, "0.########");
        OperationsUi.Column(_lines, "Facturado (base)", nameof(ReturnLine.OriginalQuantity), true, true, 140, "0.########");
        OperationsUi.Column(_lines, "Un. base", nameof(ReturnLine.Unit), false, true, 95);
        OperationsUi.Column(_lines, "Disponível (base)", nameof(ReturnLine.AvailableQuantity), true, true, 145, "0.########");
        // The trigger makes the editor read-only on rows whose CanReturn is false. BuildCommand
        // still rejects any quantity found on such a row.
        var editingStyle = new Style(typeof(TextBox));
        editingStyle.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Right));
        var editableOnly = new DataTrigger { Binding = new Binding(nameof(ReturnLine.CanReturn)), Value = false };
        editableOnly.Setters.Add(new Setter(TextBoxBase.IsReadOnlyProperty, true));
        editingStyle.Triggers.Add(editableOnly);
        var numeric = new Style(typeof(TextBlock));
        numeric.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        numeric.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(8, 3, 8, 3)));
        // Binds the raw text with PropertyChanged updates, so each keystroke reaches QuantityText
        // and marks the preparation dirty through the row's event. Parsing and validation are left
        // to BuildCommand.
        _lines.Columns.Add(new DataGridTextColumn
        {
            Header = "Devolver (base)",
            Binding = new Binding(nameof(ReturnLine.QuantityText)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            IsReadOnly = false,
            ElementStyle = numeric,
            EditingElementStyle = editingStyle,
            Width = 145
        });
        OperationsUi.Column(_lines, "Já devolvido (base)", nameof(ReturnLine.LegacyReturnedQuantity), true, true, 155, "0.########");
        OperationsUi.Column(_lines, "Reservado (base)", nameof(ReturnLine.ReservedQuantity), true, true, 145, "0.########");
        OperationsUi.Column(_lines, "Indisponibilidade", nameof(ReturnLine.UnavailableReason), false, true, 340);
        _lines.ItemsSource = _rows;
        prepare.Children.Add(_lines);

        // Three rows: the proposals list on top, the notice and action buttons in the middle, and
        // the selected proposal's lines below.
        var proposalPane = new Grid { Margin = new(8, 12, 8, 8) };
        proposalPane.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        proposalPane.RowDefinitions.Add(new() { Height = GridLength.Auto });
        proposalPane.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        tabs.Items.Add(new TabItem { Header = "Propostas e rascunhos", Content = proposalPane });
        _proposals = OperationsUi.Grid(this);
        OperationsUi.Column(_proposals, "Proposta", nameof(ProposalRow.Id), true, true, 90);
        OperationsUi.Column(_proposals, "Data", nameof(ProposalRow.Date), false, true, 115, "d");
        OperationsUi.Column(_proposals, "Destino", nameof(ProposalRow.TargetName), false, true, 220);
        OperationsUi.Column(_proposals, "Estado", nameof(ProposalRow.StateText), false, true, 200);
        OperationsUi.Column(_proposals, "Motivo", nameof(ProposalRow.Reason), false, true, 300);
        OperationsUi.Column(_proposals, "Rascunho", nameof(ProposalRow.DraftId), true, true, 110);
        proposalPane.Children.Add(_proposals);

        var proposalActions = new StackPanel { Margin = new(0, 10, 0, 8) };
        Grid.SetRow(proposalActions, 1);
        proposalPane.Children.Add(proposalActions);
        proposalActions.Children.Add(_proposalNotice);
        var proposalButtons = new WrapPanel { Margin = new(0, 8, 0, 0) };
        _create = OperationsUi.Button(this, "Criar rascunho de NC", async () => await CreateSelectedDraftAsync(), true);
        _open = OperationsUi.Button(this, "Abrir rascunho", OpenSelectedDraft);
        _cancelReason = new TextBox { Style = (Style)FindResource("DocumentInput"), MaxLength = 1_000, Width = 320, Margin = new(10, 0, 8, 0), ToolTip = "Motivo obrigatório para cancelar a proposta antes de criar um rascunho." };
        _cancel = OperationsUi.Button(this, "Cancelar proposta", async () => await CancelSelectedAsync());
        proposalButtons.Children.Add(_create); proposalButtons.Children.Add(_open); proposalButtons.Children.Add(_cancelReason); proposalButtons.Children.Add(_cancel);
        proposalActions.Children.Add(proposalButtons);

        _proposalLines = OperationsUi.Grid(this);
        OperationsUi.Column(_proposalLines, "Artigo", nameof(DocumentReturnProposalLine.Code), false, true, 110);
        OperationsUi.Column(_proposalLines, "Descrição", nameof(DocumentReturnProposalLine.Description), false, true, 280);
        OperationsUi.Column(_proposalLines, "Devolução (base)", nameof(DocumentReturnProposalLine.Quantity), true, true, 145, "0.########");
        OperationsUi.Column(_proposalLines, "Preço original", nameof(DocumentReturnProposalLine.UnitPrice), true, true, 135, "0.########");
        OperationsUi.Column(_proposalLines, "Taxa original %", nameof(DocumentReturnProposalLine.TaxRate), true, true, 125, "0.######");
        OperationsUi.Column(_proposalLines, "Total original da linha", nameof(DocumentReturnProposalLine.SourceStoredLineTotal), true, true, 170, "N2");
        Grid.SetRow(_proposalLines, 2);
        proposalPane.Children.Add(_proposalLines);

        foreach (var grid in new[] { _lines, _proposals, _proposalLines }) grid.FontWeight = FontWeights.Normal;
        foreach (var button in new[] { _prepare, _create, _cancel, _open, _refresh, _all, _clear })
            button.Style = (Style)FindResource("DocumentButton");
        // Any edit to the reason, target or date marks the preparation dirty. Changing the
        // selected proposal refreshes the detail pane.
        _reason.TextChanged += (_, _) => PreparationChanged();
        _target.SelectionChanged += (_, _) => PreparationChanged();
        _date.SelectedDateChanged += (_, _) => PreparationChanged();
        _proposals.SelectionChanged += (_, _) => SelectProposal();
        // Stores the typed cancellation reason under the selected proposal. Emptying the box
        // removes the entry, so it stops counting as an unsaved change.
        _cancelReason.TextChanged += (_, _) =>
        {
            // Returns early while SelectProposal itself is filling the box for a newly selected
            // proposal.
            if (_populating || _selectedId is not { } id) return;
            if (string.IsNullOrEmpty(_cancelReason.Text)) _cancelReasons.Remove(id);
            else _cancelReasons[id] = _cancelReason.Text;
            UpdateState();
        };
        // The first load runs when the control enters the visual tree. Later Loaded events are
        // skipped once data has loaded.
        Loaded += async (_, _) => { if (!_loaded) await LoadAsync(); };
        UpdateState();
    }

    /// <summary>
    /// Refuses to reload while any request is unconfirmed and asks before discarding unsaved input.
    /// BusyAsync runs the reload and reports any failure in the status line.
    /// </summary>
    public async Task LoadAsync()
    {
        if (_disposed || _busy) return;
        if (HasPending)
        {
            _status.Text = "Existe uma operação sem confirmação. Repita a mesma acção antes de actualizar os dados.";
            return;
        }
        if (HasUnsavedChanges && !ConfirmDiscard("Descartar os valores ainda não preparados e actualizar as propostas?")) return;
        await BusyAsync(async () =>
        {
            await ReloadCoreAsync();
            if (_disposed) return;
            _cancelReasons.Clear();
            // Called again because ReloadCoreAsync already ran SelectProposal before the stored
            // reasons were cleared. Without this call the cancel box would keep showing the old
            // text.
            SelectProposal();
        }, "A consultar devoluções e quantidades disponíveis…");
    }

    public Task RequestRefreshAsync() => LoadAsync();

    /// <summary>
    /// Awaits both queries before touching any control, so a failed call leaves the current view
    /// unchanged. It then rebuilds the rows and targets, resets the preparation inputs to a clean
    /// state, and restores the proposal selection. A null availability empties the lines and
    /// targets and shows the not-available message.
    /// </summary>
    private async Task ReloadCoreAsync(long? select = null)
    {
        var availability = await _service.GetAvailabilityAsync(_source, _lifetime.Token);
        var proposals = await _service.GetProposalsAsync(_source, _lifetime.Token);
        // Stops if the control was disposed while the queries were running.
        if (_disposed) return;
        // Set so that clearing rows and resetting target, date and reason don't mark the
        // preparation dirty.
        _populating = true;
        try
        {
            _availability = availability;
            _rows.Clear();
            foreach (var line in availability?.Lines ?? Array.Empty<DocumentReturnLineAvailability>())
            {
                var row = new ReturnLine(line);
                row.PropertyChanged += (_, _) => PreparationChanged();
                _rows.Add(row);
            }
            _target.ItemsSource = availability?.Targets ?? Array.Empty<DocumentReturnTarget>();
            // A single configured target is preselected. With zero or several targets nothing is
            // selected, and BuildCommand then rejects the command.
            _target.SelectedIndex = _target.Items.Count == 1 ? 0 : -1;
            _date.SelectedDate = DateTime.Today;
            _reason.Clear();
            // A freshly loaded state is a new preparation, so it gets a new operation id.
            _prepareOperation = Guid.NewGuid();
            _preparationDirty = false;
            _identity.Text = availability is null
                ? "O documento não está disponível para devolução nesta empresa."
                : $"Origem: {availability.Source.Header.TypeCode} {availability.Source.Header.Number} · {availability.Source.Header.EntityName} · {availability.Source.Header.CurrencyCode}";
            _warnings.Text = string.Join("\n", availability?.Warnings ?? Array.Empty<string>());
            // An explicit select wins; otherwise the previous selection is used. _selectedId
            // survives the ItemsSource swap because SelectProposal ignores selection changes while
            // _populating is set. An id missing from the new list leaves nothing selected.
            var selected = select ?? _selectedId;
            _proposals.ItemsSource = proposals.Select(row => new ProposalRow(row)).ToArray();
            _proposals.SelectedItem = _proposals.Items.OfType<ProposalRow>().FirstOrDefault(row => row.Id == selected);
            _loaded = true;
        }
        finally
        {
            _populating = false;
            // Runs after the flag is cleared, so _selectedId, the cancel box, the lines and the
            // buttons follow the final selection. It also runs when the fill throws.
            SelectProposal();
        }
        _status.Text = availability is null ? "Apenas documentos de origem elegíveis permitem preparar devoluções." : _service.CanPrepareReturns
            ? "Preencha as quantidades parciais e o motivo, ou consulte uma proposta existente."
            : "Esta ligação permite apenas consultar as devoluções e propostas.";
    }

    /// <summary>
    /// Invalidates the previous operation id on every user edit, so the next prepare counts as a
    /// new operation rather than a retry of an earlier one. Programmatic fills, disposal and
    /// unconfirmed requests skip it.
    /// </summary>
    private void PreparationChanged()
    {
        if (_populating || _disposed || HasPending) return;
        _preparationDirty = true;
        _prepareOperation = Guid.NewGuid();
        UpdateState();
    }

    /// <summary>
    /// With fill true, each returnable row gets its full available quantity, formatted in the same
    /// culture BuildCommand parses with. For example, 3.50000000 becomes "3.5". Non-returnable
    /// rows, and every row when fill is false, are emptied. Each assignment goes through
    /// QuantityText and therefore marks the preparation dirty.
    /// </summary>
    private void FillAvailable(bool fill)
    {
        if (_busy || HasPending || !_service.CanPrepareReturns) return;
        foreach (var row in _rows)
            row.QuantityText = fill && row.CanReturn ? row.AvailableQuantity.ToString("0.########", OperationsUi.Culture) : "";
    }

    /// <summary>
    /// Resets every input under _populating so no change handler fires. It then marks the
    /// preparation clean and issues a fresh operation id.
    /// </summary>
    private void ClearPreparation()
    {
        if (_busy || HasPending || !_service.CanPrepareReturns) return;
        _populating = true;
        try
        {
            foreach (var row in _rows) row.QuantityText = "";
            _reason.Clear();
            _date.SelectedDate = DateTime.Today;
            _target.SelectedIndex = _target.Items.Count == 1 ? 0 : -1;
            _preparationDirty = false;
            _prepareOperation = Guid.NewGuid();
        }
        finally { _populating = false; }
        UpdateState();
    }

    /// <summary>
    /// Validates the current inputs and builds a prepare command, throwing
    /// InvalidOperationException with a user-facing message on the first problem. It does this
    /// before anything becomes pending.
    /// </summary>
    private DocumentReturnPrepareCommand BuildCommand()
    {
        // Commits the cell and row still being edited, so a quantity left in the editor is
        // included. A failed commit aborts the build.
        if (!_lines.CommitEdit(DataGridEditingUnit.Cell, true) || !_lines.CommitEdit(DataGridEditingUnit.Row, true))
            throw new InvalidOperationException("Corrija a quantidade em edição.");
        var availability = _availability ?? throw new InvalidOperationException("O documento não tem quantidades elegíveis para devolução.");
        if (!availability.CanPrepare) throw new InvalidOperationException("O documento não tem quantidades elegíveis para devolução.");
        if (_target.SelectedItem is not DocumentReturnTarget target) throw new InvalidOperationException("Escolha um destino de nota de crédito configurado.");
        if (_date.SelectedDate is not { } date) throw new InvalidOperationException("Indique a data da devolução.");
        if (string.IsNullOrWhiteSpace(_reason.Text)) throw new InvalidOperationException("Indique o motivo da devolução.");
        var selections = new List<DocumentReturnSelection>();
        foreach (var row in _rows)
        {
            if (string.IsNullOrWhiteSpace(row.QuantityText)) continue;
            // Allows at most eight decimal places. 1.25 passes, but 1.123456789 fails because
            // rounding gives 1.12345679. Negative or unparsable text fails too.
            if (!decimal.TryParse(row.QuantityText, NumberStyles.Number, OperationsUi.Culture, out var quantity) || quantity < 0 || decimal.Round(quantity, 8) != quantity)
                throw new InvalidOperationException("Indique quantidades positivas com até oito casas decimais.");
            // A zero quantity excludes the line, as does blank text.
            if (quantity == 0) continue;
            // Checks against the figures from the last load; a reload is needed to see newer
            // reservations.
            if (!row.CanReturn || quantity > row.AvailableQuantity)
                throw new InvalidOperationException("Uma quantidade excede o disponível ou pertence a uma linha bloqueada. Actualize as disponibilidades.");
            selections.Add(new(row.SourceLineId, quantity));
        }
        if (selections.Count == 0) throw new InvalidOperationException("Indique pelo menos uma quantidade a devolver.");
        // Carries the snapshot hash of the loaded source and the current prepare operation id
        // alongside the selected lines.
        return new()
        {
            Source = _source,
            ExpectedSnapshotSha256 = availability.Source.SnapshotSha256,
            TargetTypeId = target.Id,
            Date = date,
            CreditReason = _reason.Text.Trim(),
            Lines = selections,
            OperationId = _prepareOperation
        };
    }

    /// <summary>
    /// Refused while a draft or cancel request is pending. BuildCommand errors surface through
    /// BusyAsync before anything becomes pending. On Saved, the reload selects the new proposal and
    /// resets the inputs, which also replaces the operation id.
    /// </summary>
    public async Task PrepareCurrentAsync()
    {
        if (_disposed || _busy || !_service.CanPrepareReturns || _pendingDraft is not null || _pendingCancel is not null) return;
        await BusyAsync(async () =>
        {
            var request = _pendingPrepare ?? BuildCommand();
            _pendingPrepare = request;
            var result = await _service.PrepareAsync(request, _lifetime.Token);
            if (_disposed) return;
            if (result.Status == DocumentSaveStatus.Saved)
            {
                _pendingPrepare = null;
                await ReloadCoreAsync(result.ProposalId);
            }
            else if (result.Status != DocumentSaveStatus.Unavailable)
            {
                _pendingPrepare = null;
            }
            // Set after the reload, so the service's message replaces the generic status that
            // ReloadCoreAsync wrote.
            _status.Text = result.Message;
        }, "A preparar a proposta com reserva das quantidades…");
    }

    /// <summary>
    /// Needs a clean preparation and no pending prepare or cancel. A retry sends _pendingDraft
    /// whatever is selected. A new request needs the selected proposal to be in the Prepared state.
    /// </summary>
    public async Task CreateSelectedDraftAsync()
    {
        if (_disposed || _busy || !_service.CanPrepareReturns || _preparationDirty || _pendingPrepare is not null || _pendingCancel is not null) return;
        var selected = Selected;
        if (_pendingDraft is null && (selected is null || selected.State != DocumentReturnState.Prepared)) return;
        await BusyAsync(async () =>
        {
            // The operation id comes from GetDraftOperation, so it is tied to the proposal's id
            // and row version.
            var request = _pendingDraft ?? (selected!.Id, selected.RowVersion, GetDraftOperation(selected));
            _pendingDraft = request;
            var result = await _service.CreateDraftAsync(request.Id, request.RowVersion, request.Operation, _lifetime.Token);
            if (_disposed) return;
            // Remembers any positive draft id even when the status is not Saved, so the draft can
            // still be opened while its link to the proposal is unconfirmed.
            if (result.DraftId is > 0)
                _knownDrafts[request.Id] = result.DraftId.Value;
            if (result.Status == DocumentSaveStatus.Saved)
            {
                _pendingDraft = null;
                // Reloads with the proposal selected, then asks the host to open the new draft.
                await ReloadCoreAsync(result.ProposalId ?? request.Id);
                if (result.DraftId is { } draftId)
                    OpenDocumentRequested?.Invoke(DocumentKey.Draft(draftId));
            }
            else if (result.Status != DocumentSaveStatus.Unavailable)
            {
                _pendingDraft = null;
            }
            // When a draft id came back without Saved, the message also says the draft can be
            // opened and the action should be repeated.
            _status.Text = result.Message + (result.Status != DocumentSaveStatus.Saved && result.DraftId is > 0 ? " O rascunho já conhecido pode ser aberto; repita esta acção para concluir a ligação à proposta." : "");
        }, "A criar o rascunho da nota de crédito…");
    }

    /// <summary>
    /// Two attempts on proposal 7 at row version 3 share one id, even after a non-Unavailable
    /// failure cleared _pendingDraft. Once the proposal is at row version 4, a new id is made.
    /// Entries are never removed while the control lives.
    /// </summary>
    private Guid GetDraftOperation(DocumentReturnProposal proposal)
    {
        var key = (proposal.Id, proposal.RowVersion);
        if (!_draftOperations.TryGetValue(key, out var operation)) _draftOperations[key] = operation = Guid.NewGuid();
        return operation;
    }

    /// <summary>
    /// Only a Prepared proposal with no draft can be cancelled, and a new cancellation needs a
    /// non-blank reason. Each new request gets a fresh operation id, unlike draft creation. A retry
    /// resends the stored reason and id.
    /// </summary>
    public async Task CancelSelectedAsync()
    {
        if (_disposed || _busy || !_service.CanPrepareReturns || _preparationDirty || _pendingPrepare is not null || _pendingDraft is not null) return;
        var selected = Selected;
        if (_pendingCancel is null && (selected is null || selected.State != DocumentReturnState.Prepared || selected.DraftId is not null)) return;
        await BusyAsync(async () =>
        {
            // Thrown inside BusyAsync so the message appears in the status line. A retry skips
            // this check and uses the stored reason.
            if (_pendingCancel is null && string.IsNullOrWhiteSpace(_cancelReason.Text))
                throw new InvalidOperationException("Indique o motivo do cancelamento da proposta.");
            var request = _pendingCancel ?? (selected!.Id, selected.RowVersion, _cancelReason.Text.Trim(), Guid.NewGuid());
            _pendingCancel = request;
            var result = await _service.CancelAsync(request.Id, request.RowVersion, request.Reason, request.Operation, _lifetime.Token);
            if (_disposed) return;
            if (result.Status == DocumentSaveStatus.Saved)
            {
                _pendingCancel = null;
                // The sent reason is dropped so it no longer counts as an unsaved change.
                _cancelReasons.Remove(request.Id);
                await ReloadCoreAsync(result.ProposalId ?? request.Id);
            }
            else if (result.Status != DocumentSaveStatus.Unavailable)
            {
                _pendingCancel = null;
            }
            _status.Text = result.Message;
        }, "A cancelar a proposta e libertar a reserva…");
    }

    private DocumentReturnProposal? Selected => (_proposals.SelectedItem as ProposalRow)?.Model;

    /// <summary>
    /// Mirrors the selected proposal into the detail pane. It restores that proposal's typed cancel
    /// reason, shows its lines, and builds a notice from its state followed by its warnings.
    /// </summary>
    private void SelectProposal()
    {
        // Skipped during ReloadCoreAsync's fill; the finally block there calls it once the fill is
        // complete.
        if (_populating) return;
        var selected = Selected;
        _selectedId = selected?.Id;
        // Prevents the cancel box assignment below from storing or removing a reason through its
        // TextChanged handler.
        _populating = true;
        try
        {
            _cancelReason.Text = selected is null ? "" : _cancelReasons.GetValueOrDefault(selected.Id, "");
            _proposalLines.ItemsSource = selected?.Lines ?? Array.Empty<DocumentReturnProposalLine>();
            _proposalNotice.Text = selected is null ? "Seleccione uma proposta." : string.Join("\n", new[] {
                selected.State == DocumentReturnState.Prepared
                    ? "Proposta reservada. Pode criar um rascunho ou cancelar antes de o criar."
                    : selected.State == DocumentReturnState.DraftCreated
                        ? "Rascunho criado. Os valores e a ligação à proposta estão preservados; não foi emitida uma nota de crédito."
                        : "Proposta cancelada. As reservas foram libertadas."
            }.Concat(selected.Warnings));
        }
        finally { _populating = false; }
        UpdateState();
    }

    /// <summary>
    /// Prefers the proposal's own DraftId and falls back to a remembered id. With neither, the
    /// lookup gives 0 and nothing opens.
    /// </summary>
    private void OpenSelectedDraft()
    {
        if (Selected is not { } selected) return;
        var draftId = selected.DraftId ?? _knownDrafts.GetValueOrDefault(selected.Id);
        if (draftId > 0) OpenDocumentRequested?.Invoke(DocumentKey.Draft(draftId));
    }

    /// <summary>
    /// Runs the action with _busy set, so UpdateState disables every action. A cancellation caused
    /// by disposal is swallowed silently. InvalidOperationException and ArgumentException show
    /// their own message, while any other error except OutOfMemoryException shows the generic retry
    /// text. The flag is always reset.
    /// </summary>
    private async Task BusyAsync(Func<Task> action, string message)
    {
        _busy = true;
        _status.Text = message;
        UpdateState();
        try { await action(); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (!_disposed) _status.Text = error is InvalidOperationException or ArgumentException ? error.Message : "Não foi possível confirmar a operação. Os dados foram mantidos; repita a mesma acção para recuperar o resultado.";
        }
        finally
        {
            _busy = false;
            if (!_disposed) UpdateState();
        }
    }

    /// <summary>
    /// Derives every control's enabled state and button captions from the flags, the current
    /// availability and the selection. It must run after any change to them.
    /// </summary>
    private void UpdateState()
    {
        var unlocked = !_disposed && !_busy;
        var editable = unlocked && _service.CanPrepareReturns;
        var canPrepare = editable && !HasPending && _availability?.CanPrepare == true;
        _lines.IsReadOnly = !canPrepare;
        _date.IsEnabled = _reason.IsEnabled = _target.IsEnabled = canPrepare;
        _all.IsEnabled = _clear.IsEnabled = canPrepare;
        // Reads as (editable and a prepare pending) or (canPrepare with no draft or cancel
        // pending). A pending prepare keeps the button usable as a retry even though canPrepare is
        // false while anything is pending.
        _prepare.IsEnabled = editable && _pendingPrepare is not null || canPrepare && _pendingDraft is null && _pendingCancel is null;
        _prepare.Content = _pendingPrepare is null ? "Preparar proposta" : "Repetir preparação";
        // Locked while anything is pending, so the selection cannot change until the pending
        // request is confirmed.
        _proposals.IsEnabled = unlocked && !HasPending;
        var selected = Selected;
        _create.IsEnabled = editable && !_preparationDirty && (_pendingDraft is not null || selected?.State == DocumentReturnState.Prepared) && _pendingPrepare is null && _pendingCancel is null;
        _create.Content = _pendingDraft is null ? "Criar rascunho de NC" : "Repetir criação de rascunho";
        _cancel.IsEnabled = editable && !_preparationDirty && (_pendingCancel is not null || (selected?.State == DocumentReturnState.Prepared && selected.DraftId is null)) && _pendingPrepare is null && _pendingDraft is null;
        _cancel.Content = _pendingCancel is null ? "Cancelar proposta" : "Repetir cancelamento";
        // Locked during a pending cancel, because a retry resends the stored reason rather than
        // the box's text.
        _cancelReason.IsEnabled = _cancel.IsEnabled && _pendingCancel is null;
        // Enabled when the proposal has a DraftId or a remembered draft id for it.
        _open.IsEnabled = unlocked && selected is not null && (selected.DraftId ?? _knownDrafts.GetValueOrDefault(selected.Id)) > 0;
        _refresh.IsEnabled = unlocked && !HasPending;
    }

    private bool ConfirmDiscard(string message) => ZenvitorMessageBox.Show(Window.GetWindow(this), message, "Devoluções", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes;
    /// <summary>
    /// Closing is refused outright while busy. Otherwise it asks only when there are unsaved
    /// changes, using a stronger message when a request is unconfirmed.
    /// </summary>
    public bool ConfirmClose() => !_busy && (!HasUnsavedChanges || ConfirmDiscard(HasPending ? "Existe uma operação sem confirmação. Ao reabrir, consulte as propostas antes de tentar outra devolução. Fechar esta área?" : "Existem quantidades ou motivos por guardar. Fechar e descartá-los?"));
    public void Release() => Dispose();
    /// <summary>
    /// Cancels in-flight calls. The _disposed checks after each await then stop them from touching
    /// controls. Repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Flattens a proposal for the grid columns, while Model keeps the full proposal that Selected
    /// returns.
    /// </summary>
    private sealed record ProposalRow(DocumentReturnProposal Model)
    {
        public long Id => Model.Id;
        public DateTime Date => Model.Date;
        public string TargetName => Model.Target.DisplayName;
        public string Reason => Model.CreditReason;
        public long? DraftId => Model.DraftId;
        /// <summary>
        /// Any state other than Prepared or DraftCreated is shown as cancelled.
        /// </summary>
        public string StateText => Model.State switch
        {
            DocumentReturnState.Prepared => "Preparada · reservada",
            DocumentReturnState.DraftCreated => "Rascunho criado",
            _ => "Cancelada"
        };
    }

    /// <summary>
    /// Wraps one availability line for the editable grid. Only QuantityText is mutable and raises
    /// PropertyChanged; the other properties read straight from the model.
    /// </summary>
    private sealed class ReturnLine : INotifyPropertyChanged
    {
        private readonly DocumentReturnLineAvailability _model;
        private string _quantity;

        public ReturnLine(DocumentReturnLineAvailability model)
        {
            _model = model;
            _quantity = "";
        }

        public int SourceLineId => _model.SourceLineId;
        public string Code => _model.Code;
        public string Description => _model.Description;
        public string Unit => _model.Unit;
        public decimal? OriginalDocumentQuantity => _model.OriginalDocumentQuantity;
        /// <summary>
        /// A blank original unit is shown as a dash.
        /// </summary>
        public string OriginalUnit => string.IsNullOrWhiteSpace(_model.OriginalUnit) ? "—" : _model.OriginalUnit!;
        public decimal QuantityFactor => _model.QuantityFactor;
        public decimal OriginalQuantity => _model.OriginalQuantity;
        public decimal LegacyReturnedQuantity => _model.LegacyReturnedQuantity;
        public decimal ReservedQuantity => _model.ReservedQuantity;
        public decimal AvailableQuantity => _model.AvailableQuantity;
        public bool CanReturn => _model.CanReturn;
        public string UnavailableReason => _model.UnavailableReason;
        /// <summary>
        /// Raises the event only on a real change, so assigning the same text does not mark the
        /// preparation dirty.
        /// </summary>
        public string QuantityText { get => _quantity; set { if (_quantity == value) return; _quantity = value; Changed(); } }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    }
}
