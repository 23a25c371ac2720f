/*
 * Implements the document view's actions: duplicating the current document, confirming close,
 * explaining the calculation, disposal, refreshing the heading and building toolbar buttons.
 * `_saving` and `_disposed` are shared flags. `_saving` blocks overlapping actions and closing.
 * `_disposed`, set together with cancelling `_lifetime`, tells async work that finishes late to
 * stop touching the UI. The heading and duplicate paths read either live editor controls or the
 * saved `_header`, depending on whether the document can be edited.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class DocumentDetailView : UserControl, IDisposable
{
    /// <summary>
    /// Checks that the document's type is still offered for its warehouse, then asks the service to
    /// duplicate it. On success it switches `_key` to the new draft, reloads from the result and
    /// raises `Saved`.
    /// </summary>
    private async Task DuplicateAsync()
    {
        // Returns without doing anything if busy, if drafts can't be edited, if the user declines
        // the confirmation, or if no document is loaded.
        if (_saving || !_service.CanEditDrafts || !ConfirmSavedForAction() || _document is not { } source) return;
        _saving = true;
        // Disabling the whole control stops new input while the awaits are in flight.
        IsEnabled = false;
        try
        {
            var types = await _service.GetCreationTypesAsync(source.Header.WarehouseId, _lifetime.Token);
            if (!types.Any(type => type.Id == source.Header.DocumentTypeId))
                throw new InvalidOperationException("Não existe autorização para duplicar este tipo com uma série válida no armazém seleccionado.");
            var result = await _service.DuplicateAsync(
                source.Key, source.IsReadOnly ? null : source.RowVersion,
                source.SnapshotSha256, Guid.NewGuid(), _lifetime.Token);
            // `Dispose` may have run during the await, so the UI is left untouched.
            if (_disposed) return;
            _status.Text = result.Message;
            if (result.Status == DocumentSaveStatus.Saved && result.DraftId is long id)
            {
                _key = Zenvitor.Erp.Application.Operations.DocumentKey.Draft(id);
                await LoadSavedDocumentAsync(result);
                Saved?.Invoke(_key.Value, $"{_header.TypeCode} · Rascunho {id}");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!_disposed) _status.Text = exception is InvalidOperationException ? exception.Message : "Não foi possível duplicar o documento."; }
        finally { _saving = false; if (!_disposed) IsEnabled = true; }
    }

    /// <summary>
    /// Refuses while saving. A clean document closes with no prompt, and a dirty one closes only if
    /// the user answers Yes.
    /// </summary>
    public bool ConfirmClose()
        => !_saving
           && (!_dirty || ZenvitorMessageBox.Show(Window.GetWindow(this),
               "Existem alterações por guardar. Fechar e descartá-las?", "Documento",
               MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes);

    private void Show(string message) => ZenvitorMessageBox.Show(
        Window.GetWindow(this), message, "Documento Zenvitor");

    private void ShowCalculation()
    {
        if (IsReadOnly)
        {
            Show("Os valores apresentados são os números gravados no documento histórico. Não foram recalculados.\n\nSnapshot: " + _document?.SnapshotSha256);
            return;
        }
        try
        {
            // Documents tied to a return proposal or hotel stay use the stored preview. A missing
            // preview throws and lands in the catch below. Other documents are recalculated, and
            // any failure there shows the same correction message.
            var preview = _header.ReturnProposalId is > 0 || _header.HotelReceptionStayId is > 0
                ? _document?.Preview ?? throw new InvalidOperationException()
                : CalculatePreview();
            Show(string.Join("\n", preview.Warnings) + "\n\nMotor: " + preview.EngineVersion + " · Regras: "
                 + preview.RuleSetVersion + "\n\n" + string.Join("\n", preview.Trace?.Take(30)
                     .Select(t => $"{t.RuleId} ({t.RuleVersion}): {t.Explanation}") ?? []));
        }
        catch (Exception) { Show("Corrija os campos antes de explicar o cálculo."); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancel runs before Dispose so pending awaits observe cancellation.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    private DateTime? CurrentDocumentDate()
    {
        var picker = _dates["Date"];
        // Prefers the template's `PART_TextBox` text and falls back to `picker.Text` when the
        // template part isn't found.
        var textBox = picker.Template?.FindName("PART_TextBox", picker) as TextBox;
        var value = textBox?.Text ?? picker.Text;
        // Day-first formats plus ISO. Blank or unmatched text yields null.
        return DateTime.TryParseExact(value?.Trim(), ["d/M/yyyy", "dd/MM/yyyy", "d-M-yyyy", "dd-MM-yyyy", "yyyy-MM-dd"], OperationsUi.Culture, DateTimeStyles.None, out var date)
            ? date.Date
            : null;
    }

    private void RefreshDocumentHeading()
    {
        // `_updatingHeading` blocks re-entrant calls while the series and text are being set.
        if (_disposed || _updatingHeading) return;
        _updatingHeading = true;
        try
        {
            var type = CanEditCurrent
                ? _combos["Type"].SelectedItem as DocumentTypeOption
                : _catalogs.Types.FirstOrDefault(t => t.Id == _header.DocumentTypeId);
            var typeCode = CanEditCurrent ? type?.Code ?? "" : _header.TypeCode;
            var typeName = CanEditCurrent ? type?.Name ?? "" : _header.TypeName;
            // Falls back from name to code to "Documento".
            _title.Text = !string.IsNullOrWhiteSpace(typeName) ? typeName : !string.IsNullOrWhiteSpace(typeCode) ? typeCode : "Documento";
            _title.ToolTip = _title.Text;
            // The series source is replaced only when the code changes.
            if (!Equals(_series.SelectedItem, typeCode))
            {
                _series.ItemsSource = new[] { typeCode };
                _series.SelectedIndex = 0;
            }
            var number = CanEditCurrent ? _text["Number"].Text : _header.Number;
            var date = CanEditCurrent ? CurrentDocumentDate() : _header.Date;
            _subtitle.Text = $"Tipo: {OrDash(typeCode)} — {OrDash(typeName)}\nSérie: {OrDash(typeCode)}   ·   Número: {OrDash(number)}   ·   Data: {date?.ToString("dd/MM/yyyy", OperationsUi.Culture) ?? "—"}";
            _subtitle.ToolTip = _subtitle.Text;
        }
        finally { _updatingHeading = false; }
    }

    /// <summary>
    /// Builds an icon-plus-label button. Empty text gives an icon-only button with tighter padding,
    /// and `primary` gives a gradient background with white foreground.
    /// </summary>
    private Button ActionButton(string text, string icon, Action action, bool primary = false)
    {
        var button = OperationsUi.Button(this, text, action);
        button.Style = (Style)FindResource("DocumentButton");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new LineIcon
        {
            Kind = icon, Width = 21, Height = 21,
            Stroke = primary ? Brushes.White : OperationsUi.Brush("#242B32"),
            Margin = new Thickness(0, 0, 9, 0)
        });
        content.Children.Add(OperationsUi.Text(text, 14,
            primary ? Brushes.White : OperationsUi.Brush("#171A20")));
        button.Content = content;
        if (string.IsNullOrEmpty(text))
        {
            button.Padding = new Thickness(8, 0, 8, 0);
            ((LineIcon)content.Children[0]).Margin = new Thickness(0);
        }
        if (primary)
        {
            button.Background = new LinearGradientBrush(Color.FromRgb(0xB9, 0, 0x3E), Color.FromRgb(0x91, 0, 0x30), 90);
            button.BorderBrush = button.Background;
        }
        return button;
    }
}
