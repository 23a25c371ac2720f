/*
 * A WPF panel that lets the user pick a photo or PDF, passes it to an injected reader, and lists
 * each returned suggestion as an editable, tickable grid row beside the form's current value for
 * that field. ReadPathAsync holds a cancellation source and a revision counter, so only the most
 * recent read may fill the grid. CancelAndClear and Dispose bump the same counter, which makes any
 * pending result be discarded. ApplySelected re-reads current values through the host delegate,
 * unticks rows whose field changed since the read, and raises ApplyRequested with the remaining
 * edited values. UpdateState derives button and grid enablement from the canApply delegate and
 * then raises StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;
using Microsoft.Win32;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed class ExpenseDocumentRecognitionPanel : UserControl, IDisposable
{
    private readonly IExpenseDocumentReader _reader;
    /// <summary>
    /// Host callback returning the form's value for a field; every call site treats a null result
    /// as an empty string.
    /// </summary>
    private readonly Func<ExpenseDocumentField, string> _currentValue;
    /// <summary>
    /// Host gate checked before choosing, reading, applying and on every enablement update; when it
    /// returns false those actions return early and the grid turns read-only.
    /// </summary>
    private readonly Func<bool> _canApply;
    private readonly DataGrid _grid;
    private readonly TextBox _text;
    private readonly TextBlock _status;
    private readonly Button _choose;
    private readonly Button _apply;
    private readonly ObservableCollection<SuggestionRow> _rows = new();
    /// <summary>
    /// Source for the read in flight, or null when none; a read clears it only if it still points
    /// to that read's own source.
    /// </summary>
    private CancellationTokenSource? _request;
    private bool _disposed;
    /// <summary>
    /// Incremented by each new read, by CancelAndClear and by Dispose; a read whose captured value
    /// no longer matches drops both its result and its error message.
    /// </summary>
    private int _revision;

    public bool IsReading { get; private set; }
    public ExpenseDocumentRecognition? Recognition { get; private set; }
    public string SourcePath { get; private set; } = "";
    /// <summary>
    /// Arguments are the trimmed selected suggestions, the recognition they came from, and the file
    /// path that was read.
    /// </summary>
    public event Action<IReadOnlyList<ExpenseDocumentSuggestion>, ExpenseDocumentRecognition, string>? ApplyRequested;
    public event EventHandler? StateChanged;

    public ExpenseDocumentRecognitionPanel(
        IExpenseDocumentReader reader,
        Func<ExpenseDocumentField, string> currentValue,
        Func<bool> canApply)
    {
        _reader = reader;
        _currentValue = currentValue;
        _canApply = canApply;
        OperationsUi.Style(this);
        FontWeight = FontWeights.Normal;

        var root = new StackPanel();
        Content = root;

        root.Children.Add(OperationsUi.Text("Ler foto ou PDF do documento de origem", 19));
        root.Children.Add(OperationsUi.Text(
            "Leitura local. Confira as sugestões e seleccione os campos que pretende aplicar. O texto lido não executa operações nem define impostos.",
            12));

        var toolbar = new WrapPanel { Margin = new Thickness(0, 9, 0, 7) };
        _choose = OperationsUi.Button(this, "Escolher foto / PDF · F4", ChooseFile);
        _apply = OperationsUi.Button(this, "Aplicar campos seleccionados", ApplySelected, primary: true);
        toolbar.Children.Add(_choose);
        toolbar.Children.Add(_apply);
        toolbar.Children.Add(OperationsUi.Button(this, "Limpar sugestões", CancelAndClear));
        root.Children.Add(toolbar);

        _grid = OperationsUi.Grid(this);
        _grid.IsReadOnly = false;
        _grid.Height = 225;
        _grid.ItemsSource = _rows;
        // Two-way with a PropertyChanged trigger, so a tick reaches the row as soon as the box is
        // clicked, not only when the cell edit ends.
        _grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Aplicar",
            Binding = new System.Windows.Data.Binding(nameof(SuggestionRow.Selected))
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            },
            Width = 65
        });
        OperationsUi.Column(_grid, "Campo", nameof(SuggestionRow.Label), false, true, 170);
        OperationsUi.Column(_grid, "Valor actual", nameof(SuggestionRow.CurrentValue), false, true, 220);
        OperationsUi.Column(_grid, "Sugestão · pode corrigir", nameof(SuggestionRow.Value), false, false, 290);
        OperationsUi.Column(_grid, "Página", nameof(SuggestionRow.Page), true, true, 75);
        OperationsUi.Column(_grid, "Evidência no original", nameof(SuggestionRow.Evidence), false, true, 330);
        root.Children.Add(_grid);

        _text = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 150
        };
        root.Children.Add(new Expander
        {
            Header = "Texto reconhecido no documento",
            Content = _text,
            Margin = new Thickness(0, 8, 0, 5)
        });
        _status = OperationsUi.Text(
            "Escolha um documento. Nenhum dado é guardado durante a leitura.",
            12);
        root.Children.Add(_status);
        // Sets the initial enablement; with no recognition yet, the apply button starts disabled.
        UpdateState();
    }

    public void ChooseFile()
    {
        if (_disposed || !_canApply()) return;
        var dialog = new OpenFileDialog
        {
            Title = "Documento de origem da despesa",
            CheckFileExists = true,
            Multiselect = false,
            Filter = "Fotos e PDF|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.pdf"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // Not awaited; ReadPathAsync reports its own failures through the status text.
            _ = ReadPathAsync(dialog.FileName);
        }
    }

    public async Task ReadPathAsync(string path)
    {
        if (_disposed || !_canApply()) return;
        // Cancels the previous read; if that read still completes, its revision check throws the
        // result away.
        _request?.Cancel();
        var request = new CancellationTokenSource();
        _request = request;
        // Example: this read captures 3; if Limpar runs meanwhile and moves the counter to 4, the
        // returned result fails the check and is ignored.
        var revision = ++_revision;

        IsReading = true;
        // Clears the previous result before awaiting, so a stale recognition cannot be applied
        // while the new file is being read.
        Recognition = null;
        SourcePath = "";
        _rows.Clear();
        _text.Clear();
        _status.Text = "A ler o documento localmente… Pode continuar a preencher os campos manualmente.";
        UpdateState();

        try
        {
            var result = await _reader.ReadAsync(path, request.Token);
            // Rechecks after the await, because disposal, cancellation, a newer read or a form
            // that has turned non-editable must each leave the panel untouched.
            if (_disposed || request.IsCancellationRequested || revision != _revision || !_canApply())
                return;
            Recognition = result;
            SourcePath = path;
            _rows.Clear();

            // Fields with more than one suggestion are never pre-ticked. Example: two DocumentDate
            // suggestions leave both unticked, while a single TaxId suggestion is ticked only if
            // the form's NIF is blank.
            var manual = result.Suggestions
                .GroupBy(row => row.Field)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToHashSet();

            foreach (var suggestion in result.Suggestions)
            {
                var current = _currentValue(suggestion.Field) ?? "";
                _rows.Add(new SuggestionRow(suggestion, current,
                    string.IsNullOrWhiteSpace(current) && !manual.Contains(suggestion.Field)));
            }

            // Each recognised line is prefixed with its page number in brackets.
            _text.Text = string.Join("\n", result.Lines.Select(line => $"[{line.Page}] {line.Text}"));
            _status.Text = $"{result.FileName} · {result.PageCount} página(s) · {result.Suggestions.Count} sugestões. "
                         + "Campos já preenchidos não foram seleccionados."
                         + (result.Warnings.Count == 0 ? "" : "\n" + string.Join("\n", result.Warnings));
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Only the current read may report an error; a reader's ExpenseDocumentReadException
            // message is shown as is, and other errors get a generic message.
            if (!_disposed && revision == _revision)
                _status.Text = error is ExpenseDocumentReadException
                    ? error.Message
                    : "Não foi possível ler o documento. Os campos preenchidos manualmente foram mantidos.";
        }
        finally
        {
            // Only the request still registered resets IsReading, so an older read finishing late
            // cannot mark a newer read as done; the source is disposed either way.
            if (ReferenceEquals(_request, request))
            {
                _request = null;
                IsReading = false;
                if (!_disposed) UpdateState();
            }
            request.Dispose();
        }
    }

    public void SynchronizeCurrentValues()
    {
        foreach (var row in _rows)
        {
            var current = _currentValue(row.Field) ?? "";
            // A field edited on the form since the row was built gets its new value and loses its
            // tick, so a suggestion never silently overwrites a manual entry.
            if (current != row.CurrentValue)
            {
                row.CurrentValue = current;
                row.Selected = false;
            }
        }
        UpdateState();
    }

    public void ApplySelected()
    {
        if (_disposed || IsReading || !_canApply() || Recognition is null) return;
        // Commits pending cell and row edits so that corrections typed in the suggestion column
        // reach the rows; if a commit fails, nothing is applied.
        if (!_grid.CommitEdit(DataGridEditingUnit.Cell, true)
            || !_grid.CommitEdit(DataGridEditingUnit.Row, true)) return;
        // Counts ticked rows dropped because their field changed; the count only changes which
        // message is shown when nothing remains to apply.
        var stale = 0;
        foreach (var row in _rows.Where(row => row.Selected))
        {
            var current = _currentValue(row.Field) ?? "";
            if (current != row.CurrentValue)
            {
                row.CurrentValue = current;
                row.Selected = false;
                stale++;
            }
        }
        // Ticked rows whose suggestion is blank or whitespace are left out instead of being sent.
        var selected = _rows.Where(row => row.Selected && !string.IsNullOrWhiteSpace(row.Value)).ToArray();
        // Two ticked rows for the same field, such as two totals, would be ambiguous, so the apply
        // stops until only one is ticked.
        if (selected.GroupBy(row => row.Field).Any(group => group.Count() > 1))
        {
            _status.Text = "Escolha apenas uma sugestão para cada campo antes de aplicar.";
            return;
        }
        if (selected.Length == 0)
        {
            _status.Text = stale > 0
                ? "Os campos entretanto alterados manualmente foram preservados. Reveja e volte a seleccionar as sugestões necessárias."
                : "Seleccione os campos que pretende aplicar.";
            return;
        }
        try
        {
            // Sends the user's edited value, trimmed, while page and evidence stay as the reader
            // gave them.
            ApplyRequested?.Invoke(
                selected.Select(row => new ExpenseDocumentSuggestion(
                    row.Field, row.Value.Trim(), row.Page, row.Evidence)).ToArray(),
                Recognition,
                SourcePath);
            _status.Text = $"{selected.Length} campos enviados para conferência. Verifique os valores e confirme a revisão antes de guardar.";
            // Unticks the sent rows, then resyncs so that values the handler wrote to the form
            // show up as current.
            foreach (var row in selected) row.Selected = false;
            SynchronizeCurrentValues();
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            // Argument and invalid-operation errors thrown by a handler are shown in the status
            // line, and the rows keep their ticks.
            _status.Text = error.Message;
        }
    }

    public void CancelAndClear()
    {
        // Bumping the revision makes a pending read drop its result even if the reader ignores the
        // token; that read's finally still clears _request because the reference is unchanged.
        _revision++;
        _request?.Cancel();
        IsReading = false;
        Recognition = null;
        SourcePath = "";
        _rows.Clear();
        _text.Clear();
        _status.Text = "Sugestões limpas. Os dados já preenchidos no lançamento foram mantidos.";
        UpdateState();
    }

    public void UpdateState()
    {
        if (_disposed) return;
        _choose.IsEnabled = _canApply();
        // Applying needs a completed recognition and no read in flight.
        _apply.IsEnabled = _canApply() && !IsReading && Recognition is not null;
        _grid.IsReadOnly = !_canApply() || IsReading;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Leaves the in-flight source to that read's finally, which disposes it; clearing the
        // events stops handlers from running after disposal.
        _revision++;
        _request?.Cancel();
        ApplyRequested = null;
        StateChanged = null;
    }

    /// <summary>
    /// Maps each field to its Portuguese grid label; any value not listed falls back to the enum
    /// name.
    /// </summary>
    internal static string FieldLabel(ExpenseDocumentField field) => field switch
    {
        ExpenseDocumentField.SupplierName => "Entidade",
        ExpenseDocumentField.TaxId => "NIF",
        ExpenseDocumentField.DocumentNumber => "Número do documento",
        ExpenseDocumentField.DocumentDate => "Data do documento",
        ExpenseDocumentField.DueDate => "Vencimento",
        ExpenseDocumentField.Address => "Morada",
        ExpenseDocumentField.Email => "E-mail",
        ExpenseDocumentField.Phone => "Telefone",
        ExpenseDocumentField.Iban => "IBAN",
        ExpenseDocumentField.Currency => "Moeda",
        ExpenseDocumentField.NetAmount => "Valor líquido",
        ExpenseDocumentField.TaxAmount => "Imposto declarado",
        ExpenseDocumentField.WithholdingAmount => "Retenção",
        ExpenseDocumentField.TotalAmount => "Total declarado",
        _ => field.ToString()
    };

    /// <summary>
    /// Grid row wrapping one suggestion: Field, Page and Evidence are fixed, while CurrentValue,
    /// Value and Selected raise change notifications for the bound columns.
    /// </summary>
    internal sealed class SuggestionRow : INotifyPropertyChanged
    {
        private readonly ExpenseDocumentSuggestion _suggestion;
        private string _current;
        private string _value;
        private bool _selected;

        public SuggestionRow(ExpenseDocumentSuggestion suggestion, string current, bool selected)
        {
            _suggestion = suggestion;
            _current = current;
            // Starts as the reader's value and then holds whatever correction the user types in
            // the grid.
            _value = suggestion.Value;
            _selected = selected;
        }

        public ExpenseDocumentField Field => _suggestion.Field;
        public string Label => FieldLabel(Field);
        public int Page => _suggestion.Page;
        public string Evidence => _suggestion.Evidence;

        public string CurrentValue
        {
            get => _current;
            set { _current = value; Changed(); }
        }

        public string Value
        {
            get => _value;
            set { _value = value; Changed(); }
        }

        public bool Selected
        {
            get => _selected;
            set { _selected = value; Changed(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter called this.
        /// </summary>
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
