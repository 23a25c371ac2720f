using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Apresenta as listas operacionais com os mesmos números em qualquer terminal, evitando
/// alinhamentos à esquerda/direita específicos do Windows ou da região instalada.
/// </summary>
public static class OperationalGridFormatting
{
    public static bool ApplyNumeric(DataGrid grid, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Nullable properties are unwrapped, so an int? column is treated like an int column.
        var type = Nullable.GetUnderlyingType(e.PropertyType) ?? e.PropertyType;
        var isDecimal = type == typeof(decimal) || type == typeof(double) || type == typeof(float);
        var isInteger = type == typeof(byte) || type == typeof(short) || type == typeof(int)
            || type == typeof(long) || type == typeof(sbyte) || type == typeof(ushort)
            || type == typeof(uint) || type == typeof(ulong);
        if ((!isDecimal && !isInteger) || e.Column is not DataGridTextColumn column)
            return false;

        // Identifier and code columns skip grouping: 1234 shows as "1234" rather than grouped as
        // with N0, and decimals keep only significant digits.
        var isIdentifierOrCode = e.PropertyName.Equals("ID", StringComparison.OrdinalIgnoreCase)
            || e.PropertyName.EndsWith("_ID", StringComparison.OrdinalIgnoreCase)
            || e.PropertyName is "Número" or "Código";

        column.Binding = new Binding(e.PropertyName)
        {
            StringFormat = isIdentifierOrCode ? "0.################" : isDecimal ? "N2" : "N0",
            ConverterCulture = CultureInfo.GetCultureInfo("pt-AO")
        };
        // Based on the existing element style, so earlier setters are kept and only the alignment
        // is added.
        var style = new Style(typeof(TextBlock), column.ElementStyle);
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        style.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        column.ElementStyle = style;

        // Based on the column, grid or theme header style in that order, so the header keeps its
        // look and only its content moves right.
        var header = new Style(
            typeof(DataGridColumnHeader),
            column.HeaderStyle ?? grid.ColumnHeaderStyle ?? grid.TryFindResource(typeof(DataGridColumnHeader)) as Style);
        header.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        column.HeaderStyle = header;
        return true;
    }
}
