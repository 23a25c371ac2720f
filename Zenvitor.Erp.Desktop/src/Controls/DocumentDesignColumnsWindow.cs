/*
 * Provides a modal editor for the item-table columns of a print design, where the user can
 * reorder, rename, resize, realign and hide them. The constructor wraps each PrintDesignColumn in
 * a mutable ColumnRow and binds the rows to an editable grid. Subir and Descer move the selected
 * row. Aplicar colunas turns the rows back into columns, validates them, stores them in Result and
 * sets DialogResult to true. Both actions first commit any pending cell and row edit, and they
 * report problems in the footer status text instead of letting exceptions escape.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed class DocumentDesignColumnsWindow : Window
{
    /// <summary>
    /// Alignments and AlignmentValues are parallel arrays: the label at each index matches the
    /// TextAlignment at the same index. ColumnRow converts in both directions by Array.IndexOf, so
    /// reordering one array without the other would swap alignments.
    /// </summary>
    private static readonly string[] Alignments = ["Esquerda", "Centro", "Direita"];
    private static readonly TextAlignment[] AlignmentValues =
    [
        TextAlignment.Left, TextAlignment.Center, TextAlignment.Right];
    private readonly ObservableCollection<ColumnRow> _rows;
    private readonly DataGrid _grid;
    private readonly TextBlock _status = OperationsUi.Text("");

    /// <summary>
    /// Stays null unless Save succeeds, so cancelling or closing leaves it null.
    /// </summary>
    public PrintDesignColumn[]? Result { get; private set; }

    public DocumentDesignColumnsWindow(Window owner, PrintDesignColumn[] columns)
    {
        // Rows keep the incoming column order, and that order is what Move edits and Save returns.
        _rows = new ObservableCollection<ColumnRow>(columns.Select(column => new ColumnRow(column)));
        DocumentPrintWindows.Prepare(this, owner, "Colunas da tabela de itens", 800, 520);
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        tools.Children.Add(OperationsUi.Button(this, "Subir", () => Move(-1)));
        tools.Children.Add(OperationsUi.Button(this, "Descer", () => Move(1)));
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var cancel = OperationsUi.Button(this, "Cancelar", Close);
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        actions.Children.Add(OperationsUi.Button(this, "Aplicar colunas", Save, true));
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        _grid = OperationsUi.Grid(this);
        _grid.IsReadOnly = false;
        _grid.SelectionMode = DataGridSelectionMode.Single;
        _grid.MinColumnWidth = 64;
        OperationsUi.Column(_grid, "Campo", nameof(ColumnRow.FieldName), false, true, 113);
        OperationsUi.Column(_grid, "Título", nameof(ColumnRow.Name), false, false, 185);
        OperationsUi.Column(_grid, "Largura relativa", nameof(ColumnRow.Weight), true, false, 132);
        // The combo binds to the label string, not the enum value; ColumnRow converts the label
        // back when saving.
        _grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Alinhamento",
            ItemsSource = Alignments,
            Width = 128,
            SelectedItemBinding = new Binding(nameof(ColumnRow.Alignment)) { Mode = BindingMode.TwoWay }
        });
        _grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Visível",
            Width = 75,
            Binding = new Binding(nameof(ColumnRow.Visible)) { Mode = BindingMode.TwoWay }
        });
        _grid.ItemsSource = _rows;
        // Preselects the first row so Subir and Descer act at once; Move returns early while
        // nothing is selected.
        _grid.SelectedIndex = 0;
        root.Children.Add(_grid);
    }

    /// <summary>
    /// The cell commit runs before the row commit, and &amp;&amp; skips the row commit if the cell
    /// one fails. Refusing to proceed keeps a half-typed value from being lost or applied to a row
    /// that has just moved.
    /// </summary>
    private bool Commit()
    {
        if (_grid.CommitEdit(DataGridEditingUnit.Cell, true)
            && _grid.CommitEdit(DataGridEditingUnit.Row, true)) return true;
        _status.Text = "Corrija a célula em edição.";
        return false;
    }

    private void Move(int offset)
    {
        if (!Commit()) return;
        var index = _grid.SelectedIndex;
        var target = index + offset;
        // With 4 rows, Descer on index 3 gives target 4, which is not less than Count, so nothing
        // moves. An index of -1 means no selection.
        if (index < 0 || target < 0 || target >= _rows.Count) return;
        _rows.Move(index, target);
        // Reselecting the moved row lets repeated clicks keep moving the same column.
        _grid.SelectedIndex = target;
        _grid.ScrollIntoView(_grid.SelectedItem);
        _status.Text = "";
    }

    private void Save()
    {
        if (!Commit()) return;
        var columns = _rows.Select(row => row.ToColumn()).ToArray();
        // Validation failures arrive as InvalidOperationException; the message is shown, the
        // dialog stays open and Result is untouched.
        try { DocumentPrintDesign.ValidateColumns(columns); }
        catch (InvalidOperationException ex) { _status.Text = ex.Message; return; }
        Result = columns;
        DialogResult = true;
    }

    /// <summary>
    /// Keeps the original column so that ToColumn carries over fields this grid cannot edit, such
    /// as Field.
    /// </summary>
    private sealed class ColumnRow
    {
        private readonly PrintDesignColumn column;

        public ColumnRow(PrintDesignColumn column)
        {
            this.column = column;
            Name = column.Name;
            Weight = column.Weight;
            // Maps the enum value to its label by shared index, so TextAlignment.Center at index 1
            // gives "Centro".
            Alignment = Alignments[Array.IndexOf(AlignmentValues, column.Alignment)];
            Visible = column.Visible;
        }

        /// <summary>
        /// A read-only display label for the field; unmapped fields fall back to the column's
        /// stored name.
        /// </summary>
        public string FieldName => column.Field switch
        {
            PrintLineField.Code => "Código",
            PrintLineField.Description => "Descrição",
            PrintLineField.Quantity => "Quantidade",
            PrintLineField.Unit => "Unidade",
            PrintLineField.UnitPrice => "Preço unitário",
            PrintLineField.Discount => "Desconto",
            PrintLineField.Tax => "Imposto",
            PrintLineField.Total => "Total da linha",
            PrintLineField.Lot => "Lote",
            PrintLineField.DiscountRate => "Desconto (%)",
            PrintLineField.TaxRate => "IVA (%)",
            _ => column.Name
        };
        public string Name { get; set; }
        public double Weight { get; set; }
        public string Alignment { get; set; }
        public bool Visible { get; set; }
        /// <summary>
        /// Copies the original record with `with`, trims the title and maps the label back by
        /// index, so "Direita" at index 2 gives TextAlignment.Right.
        /// </summary>
        public PrintDesignColumn ToColumn() => column with
        {
            Name = Name.Trim(), Weight = Weight,
            Alignment = AlignmentValues[Array.IndexOf(Alignments, Alignment)], Visible = Visible
        };
    }
}
