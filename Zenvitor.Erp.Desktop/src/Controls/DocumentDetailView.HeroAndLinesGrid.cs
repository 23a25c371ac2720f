/*
 * Builds the wine-coloured header band and the editable lines grid of the document detail view,
 * plus small helpers for form rows, menu items, cards and amount lines. BuildHero puts the logo,
 * title, status badge, subtitle and the two totals in a three-column grid, and reflows it on
 * resize so the totals drop to a second row below 1560 pixels. AmountRow registers each value
 * TextBlock in _amounts under its key and records its layout parts in _amountLayouts.
 * CreateLinesGrid defines the _lines DataTable schema, binds columns to it by position, and wires
 * edit events. Those events block edits on rounding-adjustment lines and queue a line preview
 * after each committed edit.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvitor.Erp.Application.Operations;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using WpfGrid = System.Windows.Controls.Grid;
using WpfPanel = System.Windows.Controls.Panel;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class DocumentDetailView : UserControl, IDisposable
{
    private UIElement BuildHero()
    {
        // Builds one 74-high total box with a 23-high title row over the value row. The white flag
        // switches between a light box with wine text and a transparent box with white text. The
        // value TextBlock passed in is restyled and moved into this box, so each value element can
        // sit in only one box.
        Border totalBox(string title, TextBlock value, bool white)
        {
            var stack = new WpfGrid { Margin = new Thickness(10, 5, 10, 5) };
            stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(23) });
            stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var label = OperationsUi.Text(title, 17, white ? OperationsUi.Brush("#94002E") : Brushes.White);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.TextWrapping = TextWrapping.NoWrap;
            stack.Children.Add(label);
            value.FontSize = 30; value.FontWeight = FontWeights.Bold;
            value.TextAlignment = TextAlignment.Center;
            value.TextWrapping = TextWrapping.NoWrap;
            value.TextTrimming = TextTrimming.None;
            value.Foreground = white ? OperationsUi.Brush("#990033") : Brushes.White;
            // DownOnly lets the 30-point bold amount shrink to fit the box but never grow. NoWrap
            // and TextTrimming.None make a long amount scale down instead of wrapping or ending in
            // an ellipsis.
            var valueFrame = new Viewbox
            {
                Child = value,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(valueFrame, 1);
            stack.Children.Add(valueFrame);
            return new Border
            {
                Height = 74, Margin = new Thickness(0, 0, 24, 0),
                Background = white ? OperationsUi.Brush("#FFF9FA") : Brushes.Transparent,
                BorderBrush = OperationsUi.Brush("#BB98A3"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = stack
            };
        }
        // The default layout has a 230-wide logo column, a flexible title column and a 750-wide
        // totals column. The 99-high first row holds everything; the auto second row is used only
        // when the compact layout moves the totals below.
        var hero = new WpfGrid { ClipToBounds = true };
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        hero.ColumnDefinitions.Add(new ColumnDefinition());
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(750) });
        hero.RowDefinitions.Add(new RowDefinition { Height = new GridLength(99) });
        hero.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The accent spans every column and row and is added first, so it draws behind all later
        // children.
        var accent = new DocumentHeroAccent();
        Grid.SetColumnSpan(accent, 3);
        Grid.SetRowSpan(accent, 2);
        hero.Children.Add(accent);
        var logo = new DocumentLogoArtwork { Width = 230, Height = 98 };
        hero.Children.Add(logo);
        // With no column set, this divider lands in column 0. Its right alignment puts a 1-pixel
        // line at the logo's right edge, half the height of the band.
        hero.Children.Add(new Border { Width = 1, Height = 49, Background = OperationsUi.Brush("#D2B6B3"),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
        var titles = new StackPanel { Margin = new Thickness(37, 6, 0, 6), VerticalAlignment = VerticalAlignment.Center };
        var titleLine = new WpfGrid();
        titleLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleLine.ColumnDefinitions.Add(new ColumnDefinition());
        titleLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The translate shifts the icon 9 pixels left visually without changing the space it takes
        // in the auto column.
        titleLine.Children.Add(new LineIcon {
            Kind = "File", Width = 32, Height = 37, Stroke = Brushes.White,
            Margin = new Thickness(0, 0, 16, 0),
            RenderTransform = new System.Windows.Media.TranslateTransform(-9, 0)
        });
        // The title sits in the star column between the icon and the badge, so it is the part that
        // ellipsizes when space runs short.
        _title.FontSize = 31;
        _title.TextWrapping = TextWrapping.NoWrap;
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        _title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_title, 1);
        titleLine.Children.Add(_title);
        // Capping the badge at 235 with an ellipsis keeps a long badge text from squeezing the
        // title column to nothing.
        _badge.FontSize = 16;
        _badge.MaxWidth = 235;
        _badge.TextWrapping = TextWrapping.NoWrap;
        _badge.TextTrimming = TextTrimming.CharacterEllipsis;
        var badgeContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        badgeContent.Children.Add(_badgeIcon);
        badgeContent.Children.Add(_badge);
        _badgeSurface.Child = badgeContent;
        Grid.SetColumn(_badgeSurface, 2);
        titleLine.Children.Add(_badgeSurface);
        titles.Children.Add(titleLine);
        _subtitle.Foreground = Brushes.White; _subtitle.FontSize = 14; _subtitle.TextWrapping = TextWrapping.NoWrap;
        _subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        // A 49 left margin is about the icon's 32 width plus its 16 right margin, so the subtitle
        // lines up under the title text rather than the icon.
        _subtitle.Margin = new Thickness(49, 3, 12, 0);
        titles.Children.Add(_subtitle);
        Grid.SetColumn(titles, 1); hero.Children.Add(titles);

        // Both boxes get equal star columns. The net box keeps the 24 right margin from totalBox
        // as the gap, and the gross box's margin is zeroed so it reaches the right edge.
        var totals = new WpfGrid { Margin = new Thickness(0, 12, 18, 12), VerticalAlignment = VerticalAlignment.Center };
        totals.ColumnDefinitions.Add(new ColumnDefinition());
        totals.ColumnDefinitions.Add(new ColumnDefinition());
        totals.Children.Add(totalBox("Total s/ IVA", _headerNet, false));
        var gross = totalBox("Total c/ IVA", _total, true);
        gross.Margin = new Thickness(0);
        Grid.SetColumn(gross, 1); totals.Children.Add(gross);
        Grid.SetColumn(totals, 2); hero.Children.Add(totals);
        // The handler runs on every resize and sets both layouts each time, so it can switch back
        // and forth. Below 1560 the logo column shrinks to 180 and the totals column to 0. The
        // totals then move to row 1 across all three columns, and the titles span columns 1 and 2.
        // The logo keeps its 230:98 ratio, e.g. 180 × 98 / 230 ≈ 76.7 high.
        hero.SizeChanged += (_, _) =>
        {
            var compact = hero.ActualWidth < 1560;
            hero.ColumnDefinitions[0].Width = new GridLength(compact ? 180 : 230);
            hero.ColumnDefinitions[2].Width = new GridLength(compact ? 0 : 750);
            logo.Width = compact ? 180 : 230; logo.Height = logo.Width * 98 / 230.0;
            Grid.SetColumnSpan(titles, compact ? 2 : 1);
            titles.Margin = new Thickness(compact ? 20 : 37, 6, 0, 6);
            Grid.SetRow(totals, compact ? 1 : 0);
            Grid.SetColumn(totals, compact ? 0 : 2);
            Grid.SetColumnSpan(totals, compact ? 3 : 1);
            totals.Margin = compact ? new Thickness(18, 0, 18, 12) : new Thickness(0, 12, 18, 12);
            _title.FontSize = compact ? 27 : 31;
        };
        // Rounded corners only; no vertical/horizontal seam is allowed
        // between the logo and red content. The square WPF clip must
        // follow this radius, otherwise the inner sharp corner is exposed.
        var surface = new Border { Background = (Brush)FindResource("DocumentWine"), CornerRadius = new CornerRadius(13), Child = hero };
        // The clip geometry has a fixed size, so it is rebuilt on each resize. Its 13 radius
        // matches the CornerRadius, so the children are cut to the rounded outline.
        surface.SizeChanged += (_, _) => surface.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, surface.ActualWidth, surface.ActualHeight), 13, 13);
        return surface;
    }

    /// <summary>
    /// The weights become star columns, so Row(2, 1) splits the width two thirds to one third. The
    /// weights are also kept in Tag and passed to ArrangeFormRow on every resize.
    /// </summary>
    private static WpfGrid Row(params double[] widths)
    {
        var row = new WpfGrid { Tag = widths };
        foreach (var width in widths) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        row.SizeChanged += (_, _) => ArrangeFormRow(row, widths);
        return row;
    }

    /// <summary>
    /// Appends a padded item that runs the given action on click.
    /// </summary>
    private static void Menu(ContextMenu menu, string label, Action action)
    {
        var item = new MenuItem { Header = label, Padding = new Thickness(12, 7, 12, 7) };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Each column is flipped on its own. The columns stay in step only while they share one
    /// visibility, and CreateLinesGrid collapses them all together.
    /// </summary>
    private void ToggleAdvancedLines()
    {
        foreach (var column in _advancedColumns)
            column.Visibility = column.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The callback builds its control into a throwaway StackPanel. Only the first child is taken,
    /// and it is removed from that panel before being added to the row, because a WPF element can
    /// have only one parent. If the callback adds nothing, Children[0] throws. Resetting the width
    /// to NaN lets the control stretch to fill its grid column.
    /// </summary>
    private static void Cell(WpfGrid row, int column, Action<WpfPanel> create)
    {
        var panel = new StackPanel();
        create(panel);
        var control = (FrameworkElement)panel.Children[0];
        panel.Children.RemoveAt(0);
        control.Width = double.NaN;
        control.Margin = new Thickness(0, 0, 14, 12);
        Grid.SetColumn(control, column);
        row.Children.Add(control);
    }

    /// <summary>
    /// Wraps a body in a white rounded card under a grey header with an icon and a semi-bold title.
    /// </summary>
    private Border PanelCard(string title, string icon, UIElement body)
    {
        var panel = new DockPanel();
        var headerContent = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(18, 10, 10, 10)
        };
        headerContent.Children.Add(new LineIcon { Kind = icon, Width = 25, Height = 25, Stroke = OperationsUi.Brush("#A50039"), Margin = new Thickness(0, 0, 13, 0) });
        var label = OperationsUi.Text(title, 18); label.FontWeight = FontWeights.SemiBold; headerContent.Children.Add(label);
        var header = new Border
        {
            Background = OperationsUi.Brush("#F7F8FA"),
            BorderBrush = OperationsUi.Brush("#E8E9EF"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = headerContent
        };
        // The header is docked to the top and the body is added last, so the DockPanel's
        // last-child fill gives the body the remaining space.
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header); panel.Children.Add(body);
        return new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), BorderBrush = OperationsUi.Brush("#DFE1E8"), ClipToBounds = true, Child = panel };
    }

    /// <summary>
    /// Builds one 320-wide label and value line whose value starts as a dash placeholder. Emphasis
    /// adds semi-bold text on a pink rounded background, negative colours the value red, and total
    /// enlarges both texts and the top margin. A repeated key overwrites the earlier entry in
    /// _amounts, but _amountLayouts gains a new entry on every call.
    /// </summary>
    private void AmountRow(WpfPanel parent, string label, string key, bool emphasis = false, bool negative = false, bool total = false)
    {
        var line = new WpfGrid { Margin = new Thickness(11, total ? 8 : 5, 11, 5) };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition());
        line.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        line.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var value = OperationsUi.Text("—", total ? 23 : 15, negative ? OperationsUi.Brush("#AC0039") : OperationsUi.Brush("#14191F"));
        value.TextWrapping = TextWrapping.NoWrap;
        value.TextAlignment = TextAlignment.Right;
        value.FontWeight = emphasis ? FontWeights.SemiBold : FontWeights.Normal;
        // A value inside a fixed Grid width cannot reserve horizontal room
        // before label wrapping. Keep its real minimum width and reduce the
        // presentation only when a long value would otherwise be ellipsized.
        var valueFrame = new Viewbox
        {
            Child = value,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(valueFrame, 1); line.Children.Add(valueFrame);
        var caption = OperationsUi.Text(label, total ? 21 : 15, total ? OperationsUi.Brush("#A20038") : null);
        caption.FontWeight = emphasis ? FontWeights.SemiBold : FontWeights.Normal;
        caption.Margin = new Thickness(0, 0, 8, 0); line.Children.Add(caption); _amounts[key] = value;
        FrameworkElement panel = line;
        if (emphasis) panel = new Border { Background = OperationsUi.Brush("#FAEAF0"), CornerRadius = new CornerRadius(6), Child = line };
        panel.Width = 320; parent.Children.Add(panel);
        _amountLayouts.Add((line, panel, caption, valueFrame, total));
    }

    /// <summary>
    /// Adds the schema columns to _lines, so it can run only once per table; a second call would
    /// repeat the column names and the DataTable would throw.
    /// </summary>
    private DataGrid CreateLinesGrid()
    {
        var grid = OperationsUi.Grid(this);
        grid.IsReadOnly = false; grid.CanUserDeleteRows = false; grid.FontSize = 16;
        grid.RowHeight = 36; grid.HeadersVisibility = DataGridHeadersVisibility.Column; grid.SelectionMode = DataGridSelectionMode.Single; grid.MinHeight = 150;
        grid.MinColumnWidth = 45;
        grid.CellStyle = (Style)FindResource("DocumentCell");
        // Key links each row to its entry in _originalLines, which the row events below look up.
        _lines.Columns.Add("Key", typeof(Guid));
        foreach (var name in new[] { "Code", "Description", "Unit", "TaxDefinitionId", "Lot", "SerialNumber", "Notes" }) _lines.Columns.Add(name, typeof(string));
        foreach (var name in new[] { "Quantity", "UnitPrice", "DiscountPercent", "WithholdingPercent", "Total", "DiscountAmount" })
            _lines.Columns.Add(name, typeof(decimal));
        _lines.Columns.Add("WarehouseId", typeof(int));
        _lines.Columns.Add("LineIndex", typeof(int));
        // The grid columns are addressed by position below, so this order matters: 0 Code, 1
        // Description, 2 Quantity, 3 Unit, 4 UnitPrice, 5 DiscountPercent, 6 DiscountAmount, 7
        // tax, 8 Withholding, 9 warehouse, 10 Total, 11 Lot, 12 SerialNumber, 13 Notes.
        OperationsUi.Column(grid, "Artigo", "Code", false, true, 110);
        OperationsUi.Column(grid, "Designação", "Description", false, false, 250);
        OperationsUi.Column(grid, "Quantidade", "Quantity", true, false, 110, "N3");
        _unitColumn = LineCombo("Un.", "Unit", "Name", "Name", 75);
        grid.Columns.Add(_unitColumn);
        OperationsUi.Column(grid, "Preço", "UnitPrice", true, false, 120, "N4");
        OperationsUi.Column(grid, "Desc. %", "DiscountPercent", true, false, 85, "N2");
        OperationsUi.Column(grid, "Desc. valor", "DiscountAmount", true, false, 105, "N2");
        _taxColumn = LineCombo("Imposto", "TaxDefinitionId", "Id", "Code", 110);
        grid.Columns.Add(_taxColumn);
        OperationsUi.Column(grid, "Retenção %", "WithholdingPercent", true, false, 85, "0.00####");
        _warehouseColumn = LineCombo("Arm.", "WarehouseId", "Id", "DisplayName", 130);
        grid.Columns.Add(_warehouseColumn);
        OperationsUi.Column(grid, "Total", "Total", true, false, 140, "N2");
        OperationsUi.Column(grid, "Lote", "Lot", false, false, 120);
        OperationsUi.Column(grid, "N.º de série", "SerialNumber", false, false, 120);
        OperationsUi.Column(grid, "Notas / entrega", "Notes", false, false, 220);

        // The eleven values are star weights for columns 0 to 10, not pixels. The minimum widths
        // are 150 for Description, 55 for Unit, 85 for the discount-percent and withholding
        // columns, and 75 for the rest. Columns 11 to 13 keep the widths given when they were
        // created.
        var widths = new[] { 130d, 308, 130, 87, 130, 100, 100, 134, 100, 134, 245 };
        for (var i = 0; i < widths.Length; i++)
        {
            grid.Columns[i].Width = new DataGridLength(widths[i], DataGridLengthUnitType.Star);
            grid.Columns[i].MinWidth = i switch { 1 => 150, 3 => 55, 5 or 8 => 85, _ => 75 };
        }
        // The header context menu and F4 open the same calculator. F4 counts only with no
        // modifiers and only while the quantity column is current. Marking it handled stops the
        // grid from processing the key further.
        var quantityColumn = grid.Columns[2];
        var quantityHeaderMenu = new ContextMenu();
        var calculatorMenu = new MenuItem { Header = "Calculadora de quantidade", InputGestureText = "F4" };
        calculatorMenu.Click += (_, _) => OpenQuantityCalculator(grid, quantityColumn);
        quantityHeaderMenu.Items.Add(calculatorMenu);
        quantityColumn.Header = new TextBlock { Text = "Quantidade", ContextMenu = quantityHeaderMenu, ToolTip = "F4 abre a calculadora na linha seleccionada." };
        grid.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.F4 && Keyboard.Modifiers == ModifierKeys.None && grid.CurrentColumn == quantityColumn)
            {
                args.Handled = true;
                OpenQuantityCalculator(grid, quantityColumn);
            }
        };
        // Discount starts in percent mode. Both headers share one menu whose items show exactly
        // one of the two discount columns.
        grid.Columns[6].Visibility = Visibility.Collapsed;
        var percentColumn = grid.Columns[5];
        var amountColumn = grid.Columns[6];
        var headerMenu = new ContextMenu();
        Menu(headerMenu, "Introduzir desconto em percentagem", () =>
        {
            percentColumn.Visibility = Visibility.Visible;
            amountColumn.Visibility = Visibility.Collapsed;
        });
        Menu(headerMenu, "Introduzir desconto em valor", () =>
        {
            percentColumn.Visibility = Visibility.Collapsed;
            amountColumn.Visibility = Visibility.Visible;
        });
        foreach (var index in new[] { 5, 6 })
            grid.Columns[index].Header = new TextBlock { Text = index == 5 ? "Desc. %" : "Desc. valor", ContextMenu = headerMenu, ToolTip = "Botão direito para alternar entre percentagem e valor." };
        // Lot, SerialNumber and Notes start hidden and are the set that ToggleAdvancedLines flips.
        foreach (var column in grid.Columns.Skip(11)) { column.Visibility = Visibility.Collapsed; _advancedColumns.Add(column); }
        // The # column is inserted only after all index-based setup, because inserting it earlier
        // would shift every index above by one.
        grid.Columns.Insert(0, new DataGridTextColumn
        {
            Header = "#", Binding = new Binding("LineIndex"), IsReadOnly = true, Width = 46, MinWidth = 46, CanUserSort = false
        });
        grid.SizeChanged += (_, _) => grid.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, grid.ActualWidth, grid.ActualHeight), 10, 10);
        grid.ItemsSource = _lines.DefaultView;
        // Rows are reused as the grid scrolls, so the else branch clears the colour and tooltip
        // left by an earlier adjustment row. The lookup requires every row's Key to exist in
        // _originalLines, or it throws.
        grid.LoadingRow += (_, e) =>
        {
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
            if (e.Row.Item is DataRowView row && _originalLines[(Guid)row["Key"]].Kind == DocumentLineKind.RoundingAdjustment)
            {
                e.Row.Background = OperationsUi.Brush("#FFF5DC");
                e.Row.ToolTip = "Acerto técnico de arredondamento. Pode remover a linha ou voltar a usar Acerto de cêntimo.";
            }
            else
            {
                e.Row.ClearValue(Control.BackgroundProperty);
                e.Row.ToolTip = null;
            }
        };
        // Cancelling here makes rounding-adjustment lines read-only in the grid while other lines
        // stay editable.
        grid.BeginningEdit += (_, e) => { if (e.Row.Item is DataRowView row && _originalLines[(Guid)row["Key"]].Kind == DocumentLineKind.RoundingAdjustment) e.Cancel = true; };
        _lines.ColumnChanged += LineValueChanged;
        // For decimal cells, the editor text is replaced with the raw value in up to 8 decimals,
        // without group separators or trailing zeros. For example, 1234.5 shown as N4 becomes
        // 1234.5 in OperationsUi.Culture. Selecting all lets typing replace it outright.
        grid.PreparingCellForEdit += (_, e) =>
        {
            if (e.EditingElement is TextBox box
                && e.Column is DataGridTextColumn { Binding: Binding { Path.Path: { } field } }
                && e.Row.Item is DataRowView row
                && row.Row[field] is decimal value)
            {
                box.SetCurrentValue(TextBox.TextProperty, value.ToString("0.########", OperationsUi.Culture));
                box.SelectAll();
            }
        };
        InstallLineQuickAccessMenu(grid);
        // Only commits continue. A Total edit is pushed into the row immediately, so the new total
        // is already stored before QueueLinePreview runs; every other committed edit just queues
        // the preview.
        grid.CellEditEnding += (_, args) =>
        {
            if (args.EditAction != DataGridEditAction.Commit) return;
            if (args.EditingElement is TextBox box
                && args.Column is DataGridTextColumn { Binding: Binding { Path.Path: "Total" } })
            {
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
            QueueLinePreview();
        };
        return grid;
    }
}
