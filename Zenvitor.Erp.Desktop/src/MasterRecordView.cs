using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;

namespace Zenvitor.Erp.Desktop;

/// <summary>
/// Read-only card of one master record as the master list reads it, laid out in sections.
/// </summary>
public sealed class MasterRecordView : UserControl, IDisposable
{
    private static readonly CultureInfo Culture = OperationsUi.Culture;
    private static readonly string[] IdentityColumns = ["ID", "Código", "Nome", "Designação", "NIF", "EAN", "Tipo", "Número", "Data", "Entidade", "Estado"];
    private static readonly string[] ContactColumns = ["Telefone", "Email", "Morada", "Bairro", "Empresa"];

    private readonly StackPanel _sections = new();
    private readonly TextBlock _name;
    private readonly TextBlock _status;
    private bool _refreshing;
    private bool _disposed;

    public MasterRecordView(DataRow row, MasterKind kind)
    {
        Heading = kind switch
        {
            MasterKind.Articles => "Artigo",
            MasterKind.Entities => "Entidade",
            MasterKind.Customers => "Cliente",
            MasterKind.Suppliers => "Fornecedor",
            MasterKind.ThirdParties => "Terceiro",
            MasterKind.Warehouses => "Armazém",
            MasterKind.Families => "Família",
            MasterKind.Brands => "Marca",
            MasterKind.Documents => "Documento",
            _ => "Registo"
        };
        RecordIcon = kind switch
        {
            MasterKind.Articles or MasterKind.Families or MasterKind.Warehouses => "Box",
            MasterKind.Entities or MasterKind.Customers or MasterKind.Suppliers or MasterKind.ThirdParties => "Users",
            MasterKind.Brands => "Star",
            _ => "File"
        };
        OperationsUi.Style(this);
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        Background = OperationsUi.Brush("#F5F7FB");

        _name = OperationsUi.Text("", 24, Brushes.White);
        var heading = OperationsUi.Text(Heading, 13, OperationsUi.Brush("#D5E0E8"));
        var icon = new LineIcon { Kind = RecordIcon, Stroke = Brushes.White, Width = 30, Height = 30, Margin = new Thickness(0, 0, 14, 0) };
        var header = new Border
        {
            Background = OperationsUi.Brush("#06212D"),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(18, 13, 18, 13),
            Child = new DockPanel { Children = { icon, new StackPanel { Children = { heading, _name } } } }
        };
        DockPanel.SetDock(icon, Dock.Left);

        var commands = new WrapPanel { Margin = new Thickness(0, 12, 0, 10) };
        commands.Children.Add(OperationsUi.Button(this, "Pesquisar", () => SearchRequested?.Invoke(this, EventArgs.Empty)));
        commands.Children.Add(OperationsUi.Button(this, "Actualizar", () => _ = RequestRefreshAsync()));
        commands.Children.Add(OperationsUi.Button(this, "Fechar", () => CloseRequested?.Invoke(this, EventArgs.Empty)));
        _status = OperationsUi.Text("", 13, OperationsUi.Brush("#C8002F"));
        commands.Children.Add(_status);

        var top = new StackPanel { Children = { header, commands } };
        DockPanel.SetDock(top, Dock.Top);
        Content = new DockPanel
        {
            Margin = new Thickness(20, 16, 20, 14),
            Children = { top, new ScrollViewer { Content = _sections, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } }
        };
        Render(row);
    }

    public string Heading { get; }
    public string RecordName { get; private set; } = "";
    public string RecordIcon { get; }

    /// <summary>Rereads the record; a null row means it is no longer available.</summary>
    public event Func<Task<DataRow?>>? RefreshRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? SearchRequested;

    public async Task RequestRefreshAsync()
    {
        if (_disposed || _refreshing || RefreshRequested is not { } refresh) return;
        _refreshing = true;
        _status.Text = "";
        try
        {
            var row = await refresh();
            if (_disposed) return;
            if (row is null)
                _status.Text = "O registo deixou de estar disponível.";
            else
                Render(row);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!_disposed) _status.Text = "Não foi possível actualizar o registo. Confirme a ligação e volte a tentar.";
        }
        finally
        {
            _refreshing = false;
        }
    }

    public void Dispose() => _disposed = true;

    /// <summary>
    /// Groups the row's columns: identification first, then contacts and address, then the rest,
    /// each in the order the reader returns them. Empty groups are left out.
    /// </summary>
    internal static IReadOnlyList<MasterRecordSection> Sections(DataRow row)
    {
        var columns = row.Table.Columns.Cast<DataColumn>().ToArray();
        MasterRecordSection section(string title, string icon, IEnumerable<DataColumn> items) =>
            new(title, icon, items.Select(column => Field(row, column)).ToArray());
        return new[]
        {
            section("Identificação", "Tag", columns.Where(column => IdentityColumns.Contains(column.ColumnName))),
            section("Contactos e morada", "MapPin", columns.Where(column => ContactColumns.Contains(column.ColumnName))),
            section("Outros dados", "Info", columns.Where(column => !IdentityColumns.Contains(column.ColumnName) && !ContactColumns.Contains(column.ColumnName)))
        }.Where(item => item.Fields.Count > 0).ToArray();
    }

    internal static string NameOf(DataRow row)
    {
        foreach (var column in new[] { "Nome", "Designação", "Número" })
            if (row.Table.Columns.Contains(column) && !row.IsNull(column) && Convert.ToString(row[column], Culture) is { Length: > 0 } name)
                return name;
        return row.Table.Columns.Contains("ID") ? "#" + Convert.ToString(row["ID"], CultureInfo.InvariantCulture) : "";
    }

    private static MasterRecordField Field(DataRow row, DataColumn column)
    {
        var value = row[column];
        var numeric = value is decimal or double or float or int or long or short or uint or ulong or ushort or byte or sbyte;
        var text = value switch
        {
            DBNull or null => "—",
            decimal number => number.ToString("N2", Culture),
            double number => number.ToString("N2", Culture),
            _ => Convert.ToString(value, Culture) is { Length: > 0 } plain ? plain : "—"
        };
        return new MasterRecordField(column.ColumnName, text, numeric);
    }

    private void Render(DataRow row)
    {
        RecordName = NameOf(row);
        _name.Text = RecordName;
        _sections.Children.Clear();
        foreach (var section in Sections(row))
        {
            var fields = new WrapPanel();
            foreach (var field in section.Fields)
            {
                var value = OperationsUi.Text(field.Value, 14);
                value.TextAlignment = field.IsNumeric ? TextAlignment.Right : TextAlignment.Left;
                fields.Children.Add(OperationsUi.Field(field.Label, value, 240));
            }
            var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            title.Children.Add(new LineIcon { Kind = section.Icon, Width = 18, Height = 18, Margin = new Thickness(0, 0, 8, 0) });
            title.Children.Add(OperationsUi.Text(section.Title, 16));
            var card = OperationsUi.Card(new StackPanel { Children = { title, fields } });
            card.Margin = new Thickness(0, 0, 0, 12);
            _sections.Children.Add(card);
        }
    }
}
