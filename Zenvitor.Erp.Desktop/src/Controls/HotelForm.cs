/*
 * Builds WPF dialog windows for data entry in code, with labelled inputs, an error line and a row
 * of action buttons. Each added input goes into the current target: the latest tab's panel if
 * AddTab was called, otherwise the reservation section chosen by UseSection, otherwise the plain
 * stacked list. So the layout mode must be set up before inputs are added. The dialog is then
 * shown through Edit, Submit or the read-only methods. Their capture callbacks read values with
 * the static parsers, which throw HotelOperationException, and that exception's message is put in
 * the error text.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed class HotelForm : Window
{
    /// <summary>
    /// Fallback container for rows when neither a tab nor a reservation section is active; it is
    /// the content of _fieldScroll until UseReservationLayout replaces it.
    /// </summary>
    private readonly StackPanel _fields = new();
    private readonly ScrollViewer _fieldScroll;
    private readonly DockPanel _layout;
    private readonly TextBlock _heading;
    /// <summary>
    /// Filled by UseReservationLayout and Section, and read by UseSection. Each key is added with
    /// Dictionary.Add, so building the reservation layout twice throws on the duplicate key.
    /// </summary>
    private readonly Dictionary<HotelReservationSection, (Panel Panel, double LabelWidth)> _sections = new();
    /// <summary>
    /// Records the tab each input was added under, so ReadField can bring a failing input's tab to
    /// the front. Adding the same control twice throws.
    /// </summary>
    private readonly Dictionary<Control, TabItem> _inputTabs = new();
    private Panel? _reservationFields;
    private TabControl? _tabs;
    private TabItem? _activeTab;
    private StackPanel? _tabFields;
    /// <summary>
    /// Label column width used by later Row calls: 147 by default, 183 once tabs are used, or the
    /// section's own width after UseSection.
    /// </summary>
    private double _labelWidth = 147;
    private readonly WrapPanel _actions = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock _error = OperationsUi.Text("", 13, OperationsUi.Brush("#A12740"));
    /// <summary>
    /// Every Control passed to Row or FullWidth, in order; SetReadOnlyExcept walks this list.
    /// </summary>
    private readonly List<Control> _inputs = new();

    public HotelForm(Window? owner, string title)
    {
        Owner = owner;
        Title = title;
        Icon = ZenvitorWindowIcon.Source;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        // The width is capped at 590 or the work area. The height floor is 320 even on tiny
        // screens, otherwise the work area minus 40: a 1040-pixel work area gives a MaxHeight of
        // 1000, and SizeToContent grows the window with its rows up to that limit.
        Width = Math.Min(590, SystemParameters.WorkArea.Width);
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 40);
        SizeToContent = SizeToContent.Height;
        Background = OperationsUi.Brush("#F5F8FA");
        OperationsUi.Style(this);
        _layout = new DockPanel { Margin = new Thickness(20) };
        _heading = OperationsUi.Text(title, 22);
        _heading.FontWeight = FontWeights.SemiBold;
        _heading.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(_heading, Dock.Top);
        _layout.Children.Add(_heading);
        var bottom = new StackPanel();
        bottom.Children.Add(_error);
        bottom.Children.Add(_actions);
        DockPanel.SetDock(bottom, Dock.Bottom);
        _layout.Children.Add(bottom);
        // Added last so the DockPanel's last child fills the space left between the heading on top
        // and the error and buttons at the bottom.
        _fieldScroll = new ScrollViewer { Content = _fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _layout.Children.Add(_fieldScroll);
        Content = _layout;
    }
    public void AddTab(string title)
    {
        // Only the first call changes the layout. It makes the window larger with a fixed size,
        // widens labels, right-aligns the buttons, merges the styles StyleTabbedInput looks up,
        // and swaps the scroll viewer for a TabControl that fills the dock. Later calls only add
        // tabs.
        if (_tabs is null)
        {
            Width = Math.Min(780, SystemParameters.WorkArea.Width - 16);
            Height = Math.Min(580, MaxHeight);
            SizeToContent = SizeToContent.Manual;
            _labelWidth = 183;
            _actions.HorizontalAlignment = HorizontalAlignment.Right;
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/Zenvitor.Erp.Desktop;component/Controls/DocumentEditorStyles.xaml", UriKind.Relative)
            });
            _layout.Children.Remove(_fieldScroll);
            _tabs = new TabControl { Background = Brushes.White, BorderBrush = OperationsUi.Brush("#D3DEE8"), BorderThickness = new Thickness(1) };
            _layout.Children.Add(_tabs);
        }
        // The new tab becomes current, and since _tabFields is checked first it takes precedence
        // over reservation sections for every later row until the next AddTab.
        _tabFields = new StackPanel { Margin = new Thickness(16, 14, 16, 8) };
        _activeTab = new TabItem
        {
            Header = title,
            Content = new ScrollViewer { Content = _tabFields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        _tabs.Items.Add(_activeTab);
        // Only the first tab is selected automatically; later tabs are added unselected.
        if (_tabs.Items.Count == 1) _tabs.SelectedItem = _activeTab;
    }
    /// <summary>
    /// Runs the read callback. On a HotelOperationException or HrException it selects the tab the
    /// input was registered under, and forces layout so the control exists on screen before
    /// scrolling to it and focusing it. It then rethrows the same exception so the caller still
    /// shows the message; other exception types pass through untouched.
    /// </summary>
    public T ReadField<T>(Control input, Func<T> read)
    {
        try { return read(); }
        catch (Exception exception) when (exception is HotelOperationException or HrException)
        {
            if (_inputTabs.TryGetValue(input, out var tab) && _tabs is not null)
            {
                _tabs.SelectedItem = tab;
                _tabs.UpdateLayout();
                input.BringIntoView();
                input.Focus();
            }
            throw;
        }
    }
    /// <summary>
    /// Adds an input with no label, using the same target order as Row.
    /// </summary>
    public void FullWidth(string name, Control input)
    {
        (_tabFields ?? _reservationFields ?? _fields).Children.Add(input);
        AutomationProperties.SetName(input, name);
        _inputs.Add(input);
        if (_activeTab is not null) _inputTabs.Add(input, _activeTab);
    }
    public void UseReservationLayout()
    {
        // This width decides the arrangement below. A 1366-pixel work area gives 1280, so both the
        // identity grid and the two-column body are used. A 1024-pixel work area gives 1012, so
        // identity fields sit in a grid but the sections stack.
        Width = Math.Min(1280, SystemParameters.WorkArea.Width - 12);
        _layout.Margin = new Thickness(16, 12, 16, 12);
        _layout.Children.Remove(_heading);
        var header = new DockPanel();
        var icon = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 14, 0), Background = OperationsUi.Brush("#00798A"), Child = new LineIcon { Kind = "Hotel", Stroke = Brushes.White, Width = 30, Height = 30 } };
        header.Children.Add(icon);
        var text = OperationsUi.Text(Title, 24, Brushes.White);
        text.FontWeight = FontWeights.SemiBold;
        header.Children.Add(text);
        var banner = OperationsUi.Card(header);
        banner.Background = OperationsUi.Brush("#102C3C");
        banner.BorderBrush = banner.Background;
        banner.Padding = new Thickness(14, 10, 14, 10);
        banner.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(banner, Dock.Top);
        // Inserted at index 0 so it docks to the top ahead of the bottom bar, and the scroll
        // viewer stays the last, filling child.
        _layout.Children.Insert(0, banner);
        var form = new StackPanel();
        // Below 900 the identity rows stack. Otherwise each row is placed by Add into the next
        // column of a three-column star grid.
        Panel identityFields = Width < 900 ? new StackPanel() : new Grid();
        if (identityFields is Grid identityGrid) AddColumns(identityGrid, 1.05, 1.65, 1);
        _sections.Add(HotelReservationSection.Identity, (identityFields, 77));
        var identity = OperationsUi.Card(identityFields);
        identity.Padding = new Thickness(12, 10, 8, 4);
        identity.Margin = new Thickness(0, 0, 0, 10);
        form.Children.Add(identity);
        var dates = Section(HotelReservationSection.Dates, "Dados da reserva", "Calendar", 82);
        var occupancy = Section(HotelReservationSection.Occupancy, "Ocupação", "User", 62);
        var rates = Section(HotelReservationSection.Rate, "Tarifa e preço", "Coins", 85);
        var guest = Section(HotelReservationSection.Guest, "Hóspede e empresa", "User", 118);
        var finance = Section(HotelReservationSection.Finance, "Resumo financeiro", "Account", 120);
        // The wide layout puts dates, occupancy and rate side by side above the guest card in a
        // 3.13-star left column, with the finance summary in a 1.02-star column on the right.
        if (Width >= 1050)
        {
            var body = new Grid();
            AddColumns(body, 3.13, 1.02);
            var left = new StackPanel { Margin = new Thickness(0, 0, 9, 0) };
            var operational = new Grid();
            AddColumns(operational, 1.12, .8, 1.08);
            Add(operational, dates);
            Add(operational, occupancy);
            Add(operational, rates);
            left.Children.Add(operational);
            left.Children.Add(guest);
            Add(body, left);
            Add(body, finance);
            form.Children.Add(body);
        }
        else
        {
            form.Children.Add(dates);
            form.Children.Add(occupancy);
            form.Children.Add(rates);
            form.Children.Add(guest);
            form.Children.Add(finance);
        }
        // After this, _fields is no longer displayed, so rows must be directed to a section with
        // UseSection to appear.
        _fieldScroll.Content = form;
    }
    /// <summary>
    /// Makes a registered section the target for following rows along with its label width. It
    /// throws KeyNotFoundException before UseReservationLayout has registered the sections, and has
    /// no visible effect while a tab is active.
    /// </summary>
    public void UseSection(HotelReservationSection section)
    {
        var target = _sections[section];
        _reservationFields = target.Panel;
        _labelWidth = target.LabelWidth;
    }
    /// <summary>
    /// Builds a card with a tinted icon header above an empty field panel, and registers that panel
    /// under the section key with its label width.
    /// </summary>
    private Border Section(HotelReservationSection section, string label, string icon, double labelWidth)
    {
        var header = new DockPanel();
        header.Children.Add(new LineIcon { Kind = icon, Stroke = OperationsUi.Brush("#00798A"), Width = 18, Height = 18, Margin = new Thickness(0, 0, 7, 0) });
        var text = OperationsUi.Text(label, 14);
        text.FontWeight = FontWeights.SemiBold;
        header.Children.Add(text);
        var fields = new StackPanel { Margin = new Thickness(4, 8, 4, 0) };
        _sections.Add(section, (fields, labelWidth));
        var panel = new StackPanel
        {
            Children =
            {
                new Border { Child = header, CornerRadius = new CornerRadius(5), Background = OperationsUi.Brush("#E6F1F8"), Padding = new Thickness(8, 6, 8, 6) },
                fields
            }
        };
        var card = OperationsUi.Card(panel);
        card.Padding = new Thickness(7);
        card.Margin = new Thickness(0, 0, 5, 8);
        return card;
    }
    private static void AddColumns(Grid grid, params double[] weights)
    {
        foreach (var weight in weights) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
    }
    /// <summary>
    /// Uses the current child count as the column index, so children fill the columns left to right
    /// in the order they are added.
    /// </summary>
    private static void Add(Grid grid, UIElement child)
    {
        Grid.SetColumn(child, grid.Children.Count);
        grid.Children.Add(child);
    }
    public void Row(string name, FrameworkElement input, string? highlight = null)
    {
        // A two-column row: a fixed label column at the current _labelWidth and a star column for
        // the input. The input is also given the label text as its automation name.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_labelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var label = OperationsUi.Text(name, 13);
        label.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(label);
        Grid.SetColumn(input, 1);
        grid.Children.Add(input);
        AutomationProperties.SetName(input, name);
        var target = _tabFields ?? _reservationFields ?? _fields;
        FrameworkElement content = grid;
        // With a highlight colour the row is wrapped in a rounded, coloured band, and the grid
        // margin of 5 becomes the padding inside it.
        if (highlight is not null)
        {
            grid.Margin = new Thickness(5);
            var band = new Border { Background = OperationsUi.Brush(highlight), CornerRadius = new CornerRadius(5), Child = grid, Margin = new Thickness(0, 1, 0, 5) };
            content = band;
        }
        // Grid targets, such as the wide identity fields, get the row in their next column; panels
        // simply append it.
        if (target is Grid targetGrid) Add(targetGrid, content);
        else target.Children.Add(content);
        // Only Control inputs are tracked, so other elements are never made read-only and are not
        // found by ReadField.
        if (input is Control control)
        {
            _inputs.Add(control);
            if (_activeTab is not null)
            {
                _inputTabs.Add(control, _activeTab);
                StyleTabbedInput(control);
            }
        }
    }
    /// <summary>
    /// Uses the styles merged in AddTab; FindResource throws if a key is missing. Single-line boxes
    /// get a fixed height of 32. Multiline boxes get an automatic height (NaN) capped at 240 with a
    /// scroll bar.
    /// </summary>
    private void StyleTabbedInput(Control control)
    {
        control.FontSize = 14;
        if (control is TextBox text)
        {
            text.Style = (Style)FindResource("DocumentInput");
            text.Padding = new Thickness(9, 3, 9, 3);
            text.Height = text.AcceptsReturn ? double.NaN : 32;
            if (text.AcceptsReturn)
            {
                text.MaxHeight = 240;
                text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
        }
        else if (control is ComboBox combo)
        {
            combo.Style = (Style)FindResource("DocumentCombo");
            combo.Height = 32;
        }
        else if (control is DatePicker date)
        {
            date.Style = (Style)FindResource("DocumentDate");
            date.Height = 32;
        }
    }
    /// <summary>
    /// The default limit lets a box take 24 characters. Multiline boxes start at 66 pixels high and
    /// wrap text from the top.
    /// </summary>
    public static TextBox Box(string text, int limit = 24, bool multiline = false) => new()
    {
        Text = text,
        MinHeight = multiline ? 66 : 30,
        MaxLength = limit,
        AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
        Padding = new Thickness(5, 2, 5, 2)
    };
    public TextBox Input(string name, object? value, int limit = 24, bool multiline = false)
    {
        // Formats the value with the same culture that Integer and DecimalValue parse with, so
        // numbers shown in a box can be read back; a null value gives an empty box.
        var input = Box(Convert.ToString(value, OperationsUi.Culture) ?? "", limit, multiline);
        Row(name, input);
        return input;
    }
    public DatePicker Date(string name, DateTime? value)
    {
        var picker = new DatePicker { SelectedDate = value, MinHeight = 30 };
        Row(name, picker);
        return picker;
    }
    public ComboBox Choice(string name, IEnumerable values, object? selected, string display = "")
    {
        var box = new ComboBox { ItemsSource = values, DisplayMemberPath = display, SelectedItem = selected, MinHeight = 30, MaxDropDownHeight = 265 };
        Row(name, box);
        return box;
    }
    public CheckBox Check(string name, bool value)
    {
        var box = new CheckBox { IsChecked = value, VerticalAlignment = VerticalAlignment.Center, MinHeight = 25 };
        Row(name, box);
        return box;
    }
    /// <summary>
    /// Extra buttons appear in call order, ahead of the primary and cancel buttons that Edit or
    /// Submit add later.
    /// </summary>
    public void Action(string name, Action action, ShortcutAction shortcut = ShortcutAction.None)
        => _actions.Children.Add(DesktopShortcuts.WithShortcut(OperationsUi.Button(this, name, action, false), shortcut, false));
    /// <summary>
    /// The save button runs capture. On success it sets DialogResult, which closes the dialog and
    /// makes this return true. A HotelOperationException keeps the dialog open and shows its
    /// message; other exceptions, including HrException, are not caught here. Cancel or closing the
    /// window returns false.
    /// </summary>
    public bool Edit(Action capture, string primaryLabel = "Guardar")
    {
        var save = DesktopShortcuts.WithShortcut(OperationsUi.Button(this, primaryLabel, () => {
            try { capture(); DialogResult = true; }
            catch (HotelOperationException exception) { _error.Text = exception.Message; }
        }, true), ShortcutAction.Save, false);
        save.IsDefault = true; _actions.Children.Add(save); AddClose("Cancelar");
        return ShowDialog() == true;
    }
    /// <summary>
    /// Validation in capture runs synchronously. The async save gets a callback for reporting
    /// errors, and its result decides whether the dialog closes.
    /// </summary>
    public void Submit(Action capture, Func<Action<string>, Task<bool>> save, string primaryLabel = "Guardar", ShortcutAction shortcut = ShortcutAction.Save)
    {
        // Set while save is awaited: a second click or shortcut returns early, and the Closing
        // handler cancels any attempt to close the window.
        var pending = false;
        var button = DesktopShortcuts.WithShortcut(OperationsUi.Button(this, primaryLabel, async () =>
        {
            if (pending) return;
            _error.Text = ""; try { capture(); }
            catch (Exception exception) when (exception is HotelOperationException or HrException) { _error.Text = exception.Message; return; }
            pending = true;
            if (Content is UIElement content) content.IsEnabled = false;
            // pending is cleared before DialogResult is set, because setting it raises Closing
            // immediately and the handler would otherwise cancel the close. The finally block
            // re-enables the content after a false result or an exception.
            try { if (await save(message => _error.Text = message)) { pending = false; DialogResult = true; } }
            finally { pending = false; if (Content is UIElement enabled) enabled.IsEnabled = true; }
        }, true), shortcut, false);
        button.IsDefault = true; _actions.Children.Add(button); AddClose("Cancelar");
        Closing += (_, e) => e.Cancel = pending;
        ShowDialog();
    }
    /// <summary>
    /// Text boxes and grids become read-only instead of disabled, and buttons stay enabled.
    /// Controls listed in editable, compared by reference, are left as they are.
    /// </summary>
    public void SetReadOnlyExcept(params Control[] editable)
    {
        foreach (var input in _inputs.Except(editable))
            if (input is TextBox text) text.IsReadOnly = true;
            else if (input is DataGrid grid) grid.IsReadOnly = true;
            else if (input is not Button) input.IsEnabled = false;
    }
    /// <summary>
    /// Locks every tracked input and shows the dialog with only a close button.
    /// </summary>
    public void ShowReadOnly() => ShowReadOnlyExcept();
    public void ShowReadOnlyExcept(params Control[] simulationControls)
    {
        SetReadOnlyExcept(simulationControls);
        AddClose("Fechar"); ShowDialog();
    }
    /// <summary>
    /// Escape closes through IsCancel in every case. Only a button named "Cancelar" also gets the
    /// cancel shortcut.
    /// </summary>
    private void AddClose(string name)
    {
        var close = OperationsUi.Button(this, name, Close, false);
        if (name == "Cancelar") DesktopShortcuts.WithShortcut(close, ShortcutAction.Cancel, false);
        close.IsCancel = true; _actions.Children.Add(close);
    }
    /// <summary>
    /// Each parser returns the value or throws HotelOperationException with the given text.
    /// RequiredText trims the text it returns.
    /// </summary>
    public static T Selected<T>(ComboBox box, string error) where T : class => box.SelectedItem as T ?? throw new HotelOperationException(error);
    public static DateTime SelectedDate(DatePicker picker, string error) => picker.SelectedDate ?? throw new HotelOperationException(error);
    public static string RequiredText(TextBox input, string name) => string.IsNullOrWhiteSpace(input.Text) ? throw new HotelOperationException($"Preencha o campo {name}.") : input.Text.Trim();
    /// <summary>
    /// Rejects negatives and non-integers: "12" gives 12, while "-3" or "2.5" throws. Zero is
    /// accepted.
    /// </summary>
    public static int Integer(TextBox box, string name) => int.TryParse(box.Text, System.Globalization.NumberStyles.Integer, OperationsUi.Culture, out var value) && value >= 0 ? value : throw new HotelOperationException($"Indique um número inteiro válido em {name}.");
    /// <summary>
    /// Parses with Number style in OperationsUi.Culture, so group and decimal separators follow
    /// that culture. Negative values throw; zero passes.
    /// </summary>
    public static decimal DecimalValue(TextBox box, string name) => decimal.TryParse(box.Text, System.Globalization.NumberStyles.Number, OperationsUi.Culture, out var value) && value >= 0 ? value : throw new HotelOperationException($"Indique um valor válido em {name}."); 
}
