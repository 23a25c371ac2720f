/*
 * Lets a user record the delivery of a document's lines and reverse earlier deliveries through
 * IDocumentDeliveryService. LoadAsync fetches the summary and catalogs together, fills an editable
 * DataTable of base-unit quantities and the history grid, and presets the recipient, address and
 * warehouse. RecordAsync validates the grid and form, builds a command carrying the summary's row
 * version and source snapshot hash, and SendDeliveryAsync submits it; ReverseAsync does the same
 * for a selected history entry. A command whose outcome is unconfirmed stays pending under a
 * stable operation id, so a retry resends it unchanged. UpdateEnabled recomputes every control's
 * availability from the shared saving, loading, pending, permission and CanRecord state after each
 * change.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class DocumentDeliveriesView : UserControl, IDisposable {
    /// <summary>
    /// _rows holds one row per document line for the new-delivery grid; _lifetime's token goes to
    /// every service call and is cancelled by Dispose.
    /// </summary>
    private readonly IDocumentDeliveryService _service; private readonly DocumentKey _key; private readonly CancellationTokenSource _lifetime = new(); private readonly DataTable _rows = new();
    private readonly DataGrid _lines, _history, _historyLines; private readonly TextBlock _title, _status, _notice; private readonly ComboBox _recipient, _warehouse; private readonly DatePicker _date; private readonly TextBox _time, _receiver, _address, _note, _reason;
    private readonly Button _register, _reverse, _chooseRecipient; private readonly WrapPanel _fields;
    /// <summary>
    /// The two payload strings remember the last submitted content, so resubmitting identical
    /// content keeps the same operation id.
    /// </summary>
    private DocumentDeliverySummary? _summary; private bool _loading, _dirty, _disposed, _saving; private string _lastPayload = "", _reversePayload = "";
    private Guid _operation = Guid.NewGuid(), _reverseOperation = Guid.NewGuid();
    /// <summary>
    /// A command that was sent but whose result is still unknown; while either is set, inputs are
    /// locked and only that action can be repeated.
    /// </summary>
    private DocumentDeliveryCommand? _pendingDelivery; private DocumentDeliveryReverseCommand? _pendingReversal;
    private bool HasPending => _pendingDelivery is not null || _pendingReversal is not null;
    public DocumentKey DocumentKey => _key; public bool IsSaving => _saving;
    /// <summary>
    /// A pending command counts as unsaved, so closing warns even when no field was touched.
    /// </summary>
    public bool HasUnsavedChanges => _dirty || HasPending;
    public DocumentDeliveriesView(IDocumentDeliveryService service, DocumentKey key) {
        _service = service; _key = key; OperationsUi.Style(this); Background = OperationsUi.Brush("#F5F7FB"); FontFamily = new("Segoe UI"); FontSize = 14;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Zenvitor.Erp.Desktop;component/Controls/DocumentEditorStyles.xaml", UriKind.Relative) });
        _title = OperationsUi.Text("Gestão de entregas", 24); _status = OperationsUi.Text("", 13); _notice = OperationsUi.Text("", 13);
        _recipient = new() { DisplayMemberPath = "Name", MinWidth = 220 }; _warehouse = new() { DisplayMemberPath = "DisplayName", SelectedValuePath = "Id" }; _date = new() { SelectedDate = DateTime.Today }; _time = new() { Text = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture) };
        _receiver = new(); _address = new(); _note = new(); _reason = new();
        // FindResource only succeeds because the style dictionary was merged into Resources above,
        // so these lines must stay after that merge.
        foreach (TextBox t in new[] { _time, _receiver, _address, _note, _reason }) t.Style = (Style)FindResource("DocumentInput");
        foreach (ComboBox c in new[] { _recipient, _warehouse }) c.Style = (Style)FindResource("DocumentCombo");
        _date.Style = (Style)FindResource("DocumentDate");
        DockPanel grid = new() { Margin = new Thickness(20, 16, 20, 18) }; Content = grid;
        StackPanel top = new(); DockPanel bar = new() { Margin = new Thickness(0, 0, 0, 12) }; Button refresh = OperationsUi.Button(this, "Actualizar", async () => await RequestRefreshAsync(), false); DockPanel.SetDock(refresh, Dock.Right); bar.Children.Add(refresh); bar.Children.Add(_title); top.Children.Add(bar);
        _notice.Margin = new Thickness(0, 0, 0, 12); top.Children.Add(_notice);
        _fields = new(); _fields.Children.Add(OperationsUi.Field("Destinatário dos artigos", _recipient, 330));
        _chooseRecipient = OperationsUi.Button(this, "Outra entidade…", ChooseRecipient, false); _chooseRecipient.Margin = new Thickness(0, 20, 14, 10); _fields.Children.Add(_chooseRecipient);
        _fields.Children.Add(OperationsUi.Field("Armazém", _warehouse, 200)); _fields.Children.Add(OperationsUi.Field("Data da entrega", _date, 155)); _fields.Children.Add(OperationsUi.Field("Hora (HH:mm)", _time, 100));
        _fields.Children.Add(OperationsUi.Field("Recebido por *", _receiver, 250)); _fields.Children.Add(OperationsUi.Field("Morada da entrega", _address, 460)); _fields.Children.Add(OperationsUi.Field("Observações", _note, 420));
        top.Children.Add(OperationsUi.Card(_fields));
        top.Children.Add(OperationsUi.Text("Quantidades a registar na unidade base: quantidade do documento × factor. Zero exclui a linha desta entrega.", 13));
        DockPanel.SetDock(top, Dock.Top); grid.Children.Add(top);
        StackPanel bottom = new() { Margin = new Thickness(0, 10, 0, 0) }; WrapPanel actions = new(); _register = OperationsUi.Button(this, "Registar entrega", async () => await RecordAsync(), true);
        actions.Children.Add(_register); actions.Children.Add(OperationsUi.Button(this, "Preencher por entregar", FillRemaining, false)); actions.Children.Add(OperationsUi.Button(this, "Limpar quantidades", ClearQuantities, false)); bottom.Children.Add(actions); bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom); grid.Children.Add(bottom);
        TabControl tabs = new() { Margin = new Thickness(0, 12, 0, 0) }; grid.Children.Add(tabs);
        _lines = OperationsUi.Grid(this); _lines.FontWeight = FontWeights.Normal; _lines.IsReadOnly = false; _lines.SelectionMode = DataGridSelectionMode.Single;
        // String columns first, then decimal ones; Quantity is the amount the user enters in base
        // units and starts at 0 for every line.
        foreach (string c in new[] { "LineKey", "Code", "Description", "OriginalUnit", "Warning", "SerialNumbers", "Note" }) _rows.Columns.Add(c, typeof(string));
        foreach (string c in new[] { "OriginalQuantity", "BaseFactor", "OrderedBase", "DeliveredBase", "RemainingBase", "Quantity" }) _rows.Columns.Add(c, typeof(decimal));
        _rows.Columns.Add("CanRecord", typeof(bool)); OperationsUi.Column(_lines, "Artigo", nameof(DocumentDeliveryLine.Code), false, true, 110, null); OperationsUi.Column(_lines, "Designação", nameof(DocumentDeliveryLine.Description), false, true, 260, null); OperationsUi.Column(_lines, "Qtd. documento", nameof(DocumentDeliveryLine.OriginalQuantity), true, true, 120, "0.##########"); OperationsUi.Column(_lines, "Un.", nameof(DocumentDeliveryLine.OriginalUnit), false, true, 65, null); OperationsUi.Column(_lines, "Factor", nameof(DocumentDeliveryLine.BaseFactor), true, true, 85, "0.##########");
        OperationsUi.Column(_lines, "Pedido base", nameof(DocumentDeliveryLine.OrderedBase), true, true, 115, "0.##########"); OperationsUi.Column(_lines, "Entregue base", nameof(DocumentDeliveryLine.DeliveredBase), true, true, 115, "0.##########"); OperationsUi.Column(_lines, "Por entregar base", nameof(DocumentDeliveryLine.RemainingBase), true, true, 130, "0.##########");
        // These three columns are bound by DataTable column name and are the only values the user
        // enters; the rest come from the loaded lines.
        OperationsUi.Column(_lines, "Entregar base", "Quantity", true, false, 125, "0.##########"); OperationsUi.Column(_lines, "N.os série (separados por ;)", "SerialNumbers", false, false, 220, null); OperationsUi.Column(_lines, "Nota da linha", "Note", false, false, 220, null); OperationsUi.Column(_lines, "Avisos", nameof(DocumentDeliveryLine.Warning), false, true, 300, null);
        // While editing a decimal cell, the editor shows the stored value with up to 28 decimals
        // in OperationsUi.Culture instead of the 10-decimal display format, and selects it for
        // overtyping.
        _lines.PreparingCellForEdit += (_, e) => { if (e.EditingElement is TextBox box && e.Column is DataGridTextColumn { Binding: Binding { Path: { Path: { } path } } } && e.Row.Item is DataRowView row && row[path] is decimal value) { box.SetCurrentValue(TextBox.TextProperty, value.ToString("0.############################", OperationsUi.Culture)); box.SelectAll(); } };
        // Editing is refused row by row: while saving, without edit permission, when the document
        // cannot record, or when the row's CanRecord is anything but true, including DBNull.
        _lines.BeginningEdit += (_, e) => { if (_saving || !_service.CanEdit || _summary?.CanRecord != true || e.Row.Item is not DataRowView row || row["CanRecord"] is not true) e.Cancel = true; };
        // Any cell change marks the form dirty; Changed ignores it during loading, so filling rows
        // in LoadAsync does not.
        _rows.ColumnChanged += (_, _) => Changed(); _lines.ItemsSource = _rows.DefaultView;
        tabs.Items.Add(new TabItem { Header = "Nova entrega", Content = _lines });
        Grid history = new(); history.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) }); history.RowDefinitions.Add(new() { Height = new GridLength(140) }); history.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _history = OperationsUi.Grid(this); _history.FontWeight = FontWeights.Normal; _history.IsReadOnly = true; _history.SelectionMode = DataGridSelectionMode.Single; OperationsUi.Column(_history, "ID", nameof(DocumentDeliveryHistory.Id), true, true, 85, null); OperationsUi.Column(_history, "Data", nameof(DocumentDeliveryHistory.OccurredAt), false, true, 160, "dd/MM/yyyy HH:mm"); OperationsUi.Column(_history, "Destinatário", nameof(DocumentDeliveryHistory.RecipientName), false, true, 260, null); OperationsUi.Column(_history, "Recebido por", nameof(DocumentDeliveryHistory.ReceivedBy), false, true, 210, null); OperationsUi.Column(_history, "Armazém", nameof(DocumentDeliveryHistory.WarehouseName), false, true, 160, null); OperationsUi.Column(_history, "Operador", nameof(DocumentDeliveryHistory.OperatorName), false, true, 170, null); OperationsUi.Column(_history, "Anulação", nameof(DocumentDeliveryHistory.IsReversal), false, true, 85, null); OperationsUi.Column(_history, "Anulada", nameof(DocumentDeliveryHistory.IsReversed), false, true, 85, null); OperationsUi.Column(_history, "Legado", nameof(DocumentDeliveryHistory.IsLegacy), false, true, 85, null); OperationsUi.Column(_history, "Observações", nameof(DocumentDeliveryHistory.Note), false, true, 300, null);
        // Changing the selected history entry shows its lines below and re-evaluates whether it
        // can be reversed.
        _history.SelectionChanged += (_, _) => { _historyLines.ItemsSource = (_history.SelectedItem as DocumentDeliveryHistory)?.Lines; UpdateEnabled(); }; history.Children.Add(_history);
        _historyLines = OperationsUi.Grid(this); _historyLines.IsReadOnly = true; OperationsUi.Column(_historyLines, "Artigo", "Code", false, true, 120, null); OperationsUi.Column(_historyLines, "Designação", "Description", false, true, 300, null); OperationsUi.Column(_historyLines, "Quantidade base", "Quantity", true, true, 155, "0.##########"); OperationsUi.Column(_historyLines, "Séries", "SerialNumbers", false, true, 240, null); OperationsUi.Column(_historyLines, "Nota", "Note", false, true, 300, null);
        Grid.SetRow(_historyLines, 1); history.Children.Add(_historyLines);
        WrapPanel backActions = new() { Margin = new Thickness(0, 10, 0, 0) }; backActions.Children.Add(OperationsUi.Field("Motivo da anulação *", _reason, 500)); _reverse = OperationsUi.Button(this, "Anular entrega seleccionada", async () => await ReverseAsync(), false); _reverse.Margin = new Thickness(0, 20, 0, 10); backActions.Children.Add(_reverse); Grid.SetRow(backActions, 2); history.Children.Add(backActions);
        tabs.Items.Add(new TabItem { Header = "Histórico e anulações", Content = history });
        // Picking a recipient copies its address; skipped while loading because LoadAsync sets the
        // address itself.
        _recipient.SelectionChanged += (_, _) => { if (!_loading && _recipient.SelectedItem is DocumentDeliveryRecipient r) { _address.Text = r.Address; Changed(); } };
        foreach (TextBox t in new[] { _time, _receiver, _address, _note }) t.TextChanged += (_, _) => Changed();
        _date.SelectedDateChanged += (_, _) => Changed(); _warehouse.SelectionChanged += (_, _) => Changed();
        // Loaded can fire again when the control re-enters the visual tree, so data loads only
        // while no summary has been obtained.
        Loaded += async (_, _) => { if (_summary is null) await LoadAsync(); }; UpdateEnabled();
    }
    /// <summary>
    /// Re-entrant calls return at once; _loading disables the inputs and stops programmatic changes
    /// from marking the form dirty.
    /// </summary>
    public async Task LoadAsync() { if (_disposed || _loading) return; _loading = true; UpdateEnabled();
        // Summary and catalogs are requested concurrently; if the control was disposed while
        // waiting, nothing is touched.
        try { _status.Text = "A carregar entregas…"; Task<DocumentDeliverySummary?> summaryTask = _service.GetSummaryAsync(_key, _lifetime.Token); Task<DocumentDeliveryCatalogs> catalogsTask = _service.GetCatalogsAsync(_key, _lifetime.Token); await Task.WhenAll(summaryTask, catalogsTask); if (_disposed) return;
            // Rows are cleared before the null check, so an unavailable document leaves an empty
            // grid.
            DocumentDeliverySummary? s = await summaryTask; _summary = s; _rows.Clear(); DocumentDeliveryCatalogs catalogs = await catalogsTask;
            if (s is null) { _notice.Text = "Documento indisponível."; return; } _title.Text = "Entregas · " + s.DocumentLabel; _notice.Text = "Facturado a: " + (s.Recipients.FirstOrDefault(r => r.Role == DeliveryRecipientRole.BillingEntity)?.Name ?? "—") + "   ·   Entidade comercial: " + (s.Recipients.FirstOrDefault(r => r.Role == DeliveryRecipientRole.CommercialEntity)?.Name ?? "—") + "\n" + s.Notice + (s.Warnings.Count > 0 ? "\n" + string.Join("\n", s.Warnings) : "");
            // Values are copied by reflection, so each listed column name must match a
            // DocumentDeliveryLine property; a missing one makes GetProperty return null and ends
            // in the generic load error. Nulls become DBNull.
            foreach (DocumentDeliveryLine l in s.Lines) { DataRow row = _rows.NewRow(); foreach (string c in new[] { "LineKey", "Code", "Description", "OriginalUnit", "Warning" }) row[c] = typeof(DocumentDeliveryLine).GetProperty(c)!.GetValue(l) ?? DBNull.Value; foreach (string c in new[] { "OriginalQuantity", "BaseFactor", "OrderedBase", "DeliveredBase", "RemainingBase" }) row[c] = typeof(DocumentDeliveryLine).GetProperty(c)!.GetValue(l) ?? DBNull.Value; row["Quantity"] = 0m; row["CanRecord"] = l.CanRecord; row["SerialNumbers"] = ""; row["Note"] = ""; _rows.Rows.Add(row); }
            // The commercial entity is preferred, otherwise the first recipient; replacing
            // ItemsSource drops any entity added through ChooseRecipient.
            _recipient.ItemsSource = catalogs.Recipients; _recipient.SelectedItem = catalogs.Recipients.FirstOrDefault(r => r.Role == DeliveryRecipientRole.CommercialEntity) ?? catalogs.Recipients.FirstOrDefault(); _address.Text = (_recipient.SelectedItem as DocumentDeliveryRecipient)?.Address ?? ""; _warehouse.ItemsSource = catalogs.Warehouses;
            // The warehouse comes from the first line that has one, or none; the status message
            // follows the priority CanRecord, then draft, then voided.
            _warehouse.SelectedValue = s.Lines.Select(l => l.WarehouseId).FirstOrDefault(id => id is not null); _history.ItemsSource = s.History; _historyLines.ItemsSource = null; _dirty = false; _status.Text = s.CanRecord ? "Escolha as quantidades e confirme o destinatário antes de registar." : s.IsDraft ? "Guarde e emita o documento pelo processo autorizado antes de registar entregas." : s.IsVoided ? "O documento está anulado." : "Consulta de entregas. Não é possível registar novas quantidades neste documento."; }
        catch (OperationCanceledException) { } catch (Exception) { if (!_disposed) _status.Text = "Não foi possível carregar as entregas. Confirme a ligação e os acessos e actualize."; }
        finally { _loading = false; UpdateEnabled(); } }
    private void Changed() { if (!_loading && !_disposed) _dirty = true; }
    /// <summary>
    /// Form fields are editable only when idle, nothing is pending, the user may edit and the
    /// document can record, so a retried command always matches what is on screen.
    /// </summary>
    private void UpdateEnabled() { _fields.IsEnabled = !_saving && !_loading && !HasPending && _service.CanEdit && _summary?.CanRecord == true;
        // Register stays available to retry a pending delivery, but never while a reversal is
        // pending.
        _register.IsEnabled = !_saving && !_loading && _service.CanEdit && _pendingReversal is null && (_pendingDelivery is not null || _summary?.CanRecord == true);
        _register.Content = _pendingDelivery is null ? "Registar entrega" : "Repetir registo";
        _lines.IsEnabled = !_saving && !_loading && !HasPending;
        _history.IsEnabled = !_saving && !HasPending;
        // Reverse is available to retry a pending reversal or when the selected entry allows
        // reversal, and never while a delivery is pending.
        _reverse.IsEnabled = !_saving && !_loading && _service.CanEdit && _pendingDelivery is null && (_pendingReversal is not null || (_history.SelectedItem as DocumentDeliveryHistory)?.CanReverse == true);
        _reverse.Content = _pendingReversal is null ? "Anular entrega seleccionada" : "Repetir anulação"; _reason.IsEnabled = !_saving && !HasPending; }
    /// <summary>
    /// Pushes the open cell edit and then the row edit into the DataTable; if either fails, as with
    /// unparsable text, the caller stops.
    /// </summary>
    private bool Commit() => _lines.CommitEdit(DataGridEditingUnit.Cell, true) && _lines.CommitEdit(DataGridEditingUnit.Row, true);
    /// <summary>
    /// Each recordable row gets its remaining quantity, floored at zero; other rows get 0.
    /// RemainingBase 5.5 gives 5.5, and -2 gives 0.
    /// </summary>
    private void FillRemaining() { if (_saving || HasPending || _summary?.CanRecord != true || !_service.CanEdit || !Commit()) return; foreach (DataRow row in _rows.Rows) row["Quantity"] = row["CanRecord"] is true && row["RemainingBase"] is decimal r ? Math.Max(r, 0) : 0m; }
    /// <summary>
    /// Unlike FillRemaining, this does not check CanRecord, since zero is always a valid quantity.
    /// </summary>
    private void ClearQuantities() { if (_saving || HasPending || !Commit()) return; foreach (DataRow row in _rows.Rows) row["Quantity"] = 0m; }
    private async Task RecordAsync() {
        if (_saving || _disposed || _pendingReversal is not null || _summary?.CanRecord != true || !_service.CanEdit || !Commit()) return;
        // A pending delivery is resent exactly as stored, ignoring the current form, which is
        // disabled meanwhile anyway.
        if (_pendingDelivery is not null) { await SendDeliveryAsync(_pendingDelivery); return; }
        // The time must match two-part hours and minutes such as 09:05, and must be under 24
        // hours; a cleared date is also rejected.
        if (!TimeSpan.TryParseExact(_time.Text.Trim(), "hh\\:mm", CultureInfo.InvariantCulture, out TimeSpan time) || time.TotalHours >= 24 || _date.SelectedDate is not { } date) { _status.Text = "Indique a data e a hora da entrega no formato HH:mm."; return; }
        if (_recipient.SelectedItem is not DocumentDeliveryRecipient recipient) { _status.Text = "Seleccione o destinatário da entrega."; return; }
        List<DocumentDeliveryQuantity> quantities = new();
        // One invalid cell, DBNull or negative, cancels the whole registration rather than
        // skipping the row.
        foreach (DataRow row in _rows.Rows) { if (row["Quantity"] is not decimal quantity || quantity < 0) { _status.Text = "As quantidades devem ser valores válidos e não negativos."; return; }
            // A non-zero amount needs a recordable row and may not exceed RemainingBase: with 3
            // remaining, 3 passes and 3.5 is rejected.
            if (quantity != 0 && (row["CanRecord"] is not true || row["RemainingBase"] is not decimal remaining || quantity > remaining)) { _status.Text = "A quantidade a entregar ultrapassa a quantidade disponível da linha."; return; }
            // Zero-quantity rows are left out; serial numbers are passed as the raw text typed in
            // the cell.
            if (quantity != 0) quantities.Add(new((string)row["LineKey"]!, quantity, null, row["Note"]?.ToString() ?? "", row["SerialNumbers"]?.ToString() ?? "")); }
        if (quantities.Count == 0 || string.IsNullOrWhiteSpace(_receiver.Text)) { _status.Text = "Indique quem recebeu os artigos e pelo menos uma quantidade a entregar."; return; }
        // OperationId is left empty here so the serialized payload reflects only the content; row
        // version and snapshot hash carry the document state the user saw.
        DocumentDeliveryCommand request = new() { Document = _key, OriginalVersion = _summary.RowVersion, SourceSnapshotSha256 = _summary.SourceSnapshotSha256, OccurredAt = date.Date + time, WarehouseId = _warehouse.SelectedValue is int id ? id : null, RecipientRole = recipient.Role, RecipientEntityId = recipient.EntityId, RecipientName = recipient.Name, ReceivedBy = _receiver.Text.Trim(), Address = _address.Text.Trim(), Note = _note.Text.Trim(), Lines = quantities, OperationId = Guid.Empty };
        // Identical content keeps the previous operation id, so resubmitting after an error
        // repeats the same operation; changing any field, even one quantity, starts a new id.
        string payload = JsonSerializer.Serialize(request); if (payload != _lastPayload) { _operation = Guid.NewGuid(); _lastPayload = payload; }
        await SendDeliveryAsync(request with { OperationId = _operation });
    }
    private async Task SendDeliveryAsync(DocumentDeliveryCommand command) {
        // The command is marked pending before the call, so a thrown exception also leaves it
        // pending, matching the retry message in the catch.
        _pendingDelivery = command; _saving = true; UpdateEnabled();
        // Only Unavailable (outcome unknown) keeps the command pending. In that case the Register button
        // resends exactly the same command, including its operation id. Any other status, such as
        // a rejection, releases it.
        try { DocumentDeliveryResult result = await _service.RecordDeliveryAsync(command, _lifetime.Token); if (_disposed) return; if (result.Status != DocumentDeliveryStatus.Unavailable) _pendingDelivery = null;
            // Clearing the receiver and note fires TextChanged outside loading and marks the form
            // dirty again, which is why _dirty is reset afterwards.
            if (result.Status == DocumentDeliveryStatus.Saved) { await LoadAsync(); _receiver.Clear(); _note.Clear(); _dirty = false; }
            _status.Text = result.Message; }
        catch (OperationCanceledException) { return; } catch (Exception) { if (!_disposed) _status.Text = "Não foi possível confirmar a gravação. Repita com os mesmos dados para verificar o registo sem duplicar a entrega."; }
        finally { _saving = false; UpdateEnabled(); }
    }
    /// <summary>
    /// Reversal needs no pending delivery, edit permission, a loaded summary and a selected
    /// reversible entry; an empty reason only sets the status message.
    /// </summary>
    private async Task ReverseAsync() { if (_saving || _disposed || _pendingDelivery is not null || !_service.CanEdit || _summary is null || _history.SelectedItem is not DocumentDeliveryHistory h || !h.CanReverse) return; string reason = _reason.Text.Trim(); if (reason.Length == 0) { _status.Text = "Indique o motivo da anulação da entrega."; return; }
        // A successful reversal reloads the grid, so unregistered quantities would be lost; the
        // user confirms first.
        if (_dirty && ZenvitorMessageBox.Show(Window.GetWindow(this), "A actualização após a anulação descarta as quantidades ainda não registadas. Continuar?", "Entregas", MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None) != MessageBoxResult.Yes) return;
        // The history id, row version and reason decide whether to reuse the reverse operation id;
        // a pending reversal is resent unchanged instead of being rebuilt.
        string payload = $"{h.Id}|{_summary.RowVersion}|{reason}"; if (payload != _reversePayload) { _reverseOperation = Guid.NewGuid(); _reversePayload = payload; } DocumentDeliveryReverseCommand command = _pendingReversal ?? new(_key, h.Id, _summary.RowVersion, _summary.SourceSnapshotSha256, reason, _reverseOperation); _pendingReversal = command; _saving = true; UpdateEnabled();
        // As with deliveries, only an Unavailable result or an exception keeps the reversal
        // pending for a retry.
        try { DocumentDeliveryResult result = await _service.ReverseDeliveryAsync(command, _lifetime.Token); if (_disposed) return; if (result.Status != DocumentDeliveryStatus.Unavailable) _pendingReversal = null;
            // A successful reversal reloads everything, which also refreshes the history and
            // clears its selection.
            if (result.Status == DocumentDeliveryStatus.Saved) { await LoadAsync(); _reason.Clear(); _dirty = false; }
            _status.Text = result.Message; }
        catch (OperationCanceledException) { return; } catch (Exception) { if (!_disposed) _status.Text = "Não foi possível confirmar a anulação. Repita com o mesmo motivo para verificar o resultado."; }
        finally { _saving = false; UpdateEnabled(); }
    }

    /// <summary>
    /// Another client as the recipient: it joins the list of this document's recipients and is
    /// selected, which also takes its address.
    /// </summary>
    private void ChooseRecipient() { if (_saving || HasPending || _summary?.CanRecord != true) return;
        // The picker searches through the service and shows name, address and phone for each
        // result.
        OperationsPicker<DocumentDeliveryRecipient> picker = new(Window.GetWindow(this), "Outra entidade", _service.SearchRecipientsAsync, ("Nome", nameof(DocumentDeliveryRecipient.Name), false), ("Morada", nameof(DocumentDeliveryRecipient.Address), false), ("Telefone", nameof(DocumentDeliveryRecipient.Phone), false));
        if (picker.ShowDialog() != true || picker.Selected is not { } recipient) return;
        // The current list is copied into a new array with the pick appended; choosing the same
        // entity twice appends it twice.
        _recipient.ItemsSource = ((IEnumerable<DocumentDeliveryRecipient>?)_recipient.ItemsSource ?? []).Append(recipient).ToArray(); _recipient.SelectedItem = recipient; }
    /// <summary>
    /// Closing is refused outright while saving; without unsaved changes no prompt appears, and a
    /// pending command gets a warning to check the history first.
    /// </summary>
    public bool ConfirmClose() => !_saving && (!HasUnsavedChanges || ZenvitorMessageBox.Show(Window.GetWindow(this), HasPending ? "Existe uma operação sem confirmação. Repita-a para recuperar o resultado. Se fechar, consulte o histórico antes de tentar outro registo. Fechar esta área?" : "Descartar os dados de entrega ainda não registados?", "Entregas", MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None) == MessageBoxResult.Yes);
    /// <summary>
    /// Refresh is blocked while a command is pending; otherwise it reuses ConfirmClose's prompt
    /// before discarding input.
    /// </summary>
    public async Task RequestRefreshAsync() { if (HasPending) { _status.Text = "Repita a operação sem confirmação antes de actualizar as entregas."; return; } if (!_saving && ConfirmClose()) await LoadAsync(); }
    /// <summary>
    /// Cancelling the token ends in-flight service calls, whose OperationCanceledException handlers
    /// return quietly, and _disposed stops later UI updates.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; _lifetime.Cancel(); _lifetime.Dispose(); }
}
