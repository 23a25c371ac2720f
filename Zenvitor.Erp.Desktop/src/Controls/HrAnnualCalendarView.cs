/*
 * Shows one year of HR calendar events as twelve month grids, with coloured bars per employee or
 * department, a legend, and a list of the selected day's events. It lets the user add, edit, move
 * (by dialog or drag) and delete events, and print or export them. Data comes in and goes out only
 * through the delegates given to the constructor. ReloadAsync fetches the year, Render rebuilds
 * the month cells and legend from the filtered events, and ShowDay fills the day list before
 * Buttons sets which actions are enabled. Every change runs through Execute, which holds the
 * shared _busy flag while the callback runs and then reloads. Most handlers return early while
 * _busy is set or after Dispose.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed class HrAnnualCalendarView : UserControl, IDisposable
{
    /// <summary>
    /// These callbacks do all loading and saving. The view only calls them and reloads afterwards,
    /// so it never edits the event objects itself.
    /// </summary>
    private readonly Func<int, Task<HrYearCalendar>> _load;
    private readonly Func<DateOnly, Task> _add;
    private readonly Func<HrCalendarEvent, Task> _edit;
    private readonly Func<HrCalendarEvent, DateOnly, Task> _move;
    private readonly Func<HrCalendarEvent, Task> _delete;
    /// <summary>
    /// Asks the user a yes/no question with the given text. It gates MoveTo and DeleteSelected
    /// before any change callback runs.
    /// </summary>
    private readonly Func<string, bool> _confirm;
    private readonly TextBox _year = new() { Width = 70, MinHeight = 32, HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly TextBox _filter = new() { MinWidth = 185, MinHeight = 32, ToolTip = "Filtrar funcionário ou departamento" };
    private readonly ComboBox _colors = new() { MinWidth = 180, MinHeight = 32, ItemsSource = new[] { "Por funcionário", "Por departamento" }, SelectedIndex = 0 };
    private readonly UniformGrid _months = new() { Columns = 4, Rows = 3 };
    private readonly WrapPanel _legend = new();
    private readonly ListBox _dayItems = new() { MinHeight = 38, MaxHeight = 75, BorderThickness = new Thickness(0) };
    private readonly TextBlock _dayTitle = OperationsUi.Text("", 14);
    private readonly TextBlock _status = OperationsUi.Text("");
    private readonly Button _addButton;
    private readonly Button _editButton;
    private readonly Button _moveButton;
    private readonly Button _deleteButton;
    private readonly Button _expandButton;
    /// <summary>
    /// Raising this event does not change IsExpanded; only SetExpanded does. The handler receives
    /// the state being asked for.
    /// </summary>
    public event Action<bool>? ExpandRequested;
    public bool IsExpanded { get; private set; }
    private HrYearCalendar? _data;
    /// <summary>
    /// _busy is set during a load or a change and makes most entry points return at once. _disposed
    /// is set by Dispose and stops loads and changes for good.
    /// </summary>
    private bool _busy, _disposed;
    /// <summary>
    /// This is the pointer position at mouse-down in the day list. MouseMove compares against it so
    /// that a drag starts only after the system minimum drag distance.
    /// </summary>
    private Point _dragOrigin;
    /// <summary>
    /// Loaded can fire again when the control is re-added to the visual tree. This flag makes the
    /// automatic load happen once. ReloadAsync also sets it, so a load started earlier by the
    /// caller suppresses the automatic one.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// This is the cell drawn with the selected border. It lets a click move the highlight without
    /// rebuilding the grid, and it is reset whenever the cells are recreated.
    /// </summary>
    private Border? _selectedDayCell;
    public bool IsBusy => _busy;
    public int Year { get; private set; }
    private DateOnly _date;
    public DateOnly SelectedDate => _date;
    /// <summary>
    /// The day list items carry their event in Tag, so the selection maps straight back to an
    /// event. A non-ListBoxItem selection or an empty selection gives null.
    /// </summary>
    public HrCalendarEvent? SelectedEvent =>
        (_dayItems.SelectedItem as ListBoxItem)?.Tag as HrCalendarEvent;
    /// <summary>
    /// This is recomputed on every access from the current filter text, and is empty while no
    /// calendar is loaded.
    /// </summary>
    public IReadOnlyList<HrCalendarEvent> VisibleEvents => _data?.Events.Where(Matches).ToArray() ??
        Array.Empty<HrCalendarEvent>();
    public bool ColorByDepartment => _colors.SelectedIndex == 1;

    public HrAnnualCalendarView(
        int year,
        Func<int, Task<HrYearCalendar>> load,
        Func<DateOnly, Task> add,
        Func<HrCalendarEvent, Task> edit,
        Func<HrCalendarEvent, DateOnly, Task> move,
        Func<HrCalendarEvent, Task> delete,
        Func<string, bool> confirm)
    {
        Year = year;
        // The selected day starts at 1 January of the shown year, and every year change resets it
        // there.
        _date = new DateOnly(year, 1, 1);
        _load = load;
        _add = add;
        _edit = edit;
        _move = move;
        _delete = delete;
        _confirm = confirm;
        OperationsUi.Style(this);
        Background = OperationsUi.Brush("#F5F7FA");

        var root = new DockPanel { Margin = new Thickness(6) };
        Content = root;

        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 7) };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        toolbar.Children.Add(OperationsUi.Button(this, "‹ Ano", () => ChangeYear(-1), false));
        _year.Text = year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _year.Margin = new Thickness(0, 0, 8, 0);
        toolbar.Children.Add(_year);
        toolbar.Children.Add(OperationsUi.Button(this, "Ano ›", () => ChangeYear(1), false));
        toolbar.Children.Add(OperationsUi.Button(this, "Actualizar", async () => await ReloadAsync(), false));
        // Adding uses the selected day as the proposed date. Inside Execute, _busy is still true,
        // so the ReloadAsync here returns at once; the real reload runs in Execute's finally
        // block.
        _addButton = OperationsUi.Button(this, "Adicionar", async () => await Execute(async () =>
        {
            await _add(_date);
            await ReloadAsync();
        }), true);
        toolbar.Children.Add(_addButton);
        _editButton = OperationsUi.Button(this, "Editar", async () => await EditSelected(), false);
        toolbar.Children.Add(_editButton);
        _moveButton = OperationsUi.Button(this, "Mover", MoveSelected, false);
        toolbar.Children.Add(_moveButton);
        _deleteButton = OperationsUi.Button(this, "Eliminar", async () => await DeleteSelected(),
            false);
        toolbar.Children.Add(_deleteButton);
        toolbar.Children.Add(OperationsUi.Button(this, "Imprimir", () => PrintOrExport(false), false));
        toolbar.Children.Add(OperationsUi.Button(this, "Exportar PDF", () => PrintOrExport(true), false));
        // The button only asks the host to toggle, passing the opposite of the current state. It
        // is ignored while busy or disposed.
        _expandButton = OperationsUi.Button(this, "Expandir calendário", () =>
        {
            if (!_busy && !_disposed) ExpandRequested?.Invoke(!IsExpanded);
        }, false);
        toolbar.Children.Add(_expandButton);
        // Escape leaves expanded mode only while expanded and idle. It is marked handled so that
        // it does not also reach outer handlers.
        PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape || !IsExpanded || _busy) return;
            ExpandRequested?.Invoke(false);
            args.Handled = true;
        };

        var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(filters, Dock.Top);
        root.Children.Add(filters);
        filters.Children.Add(OperationsUi.Text("Cores"));
        _colors.Margin = new Thickness(8, 0, 18, 0);
        filters.Children.Add(_colors);
        filters.Children.Add(OperationsUi.Text("Pesquisar"));
        _filter.Margin = new Thickness(8, 0, 18, 0);
        filters.Children.Add(_filter);
        filters.Children.Add(OperationsUi.Text("Vista anual · seleccione um dia; arraste uma marcação para outro dia."));

        var day = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(day, Dock.Bottom);
        root.Children.Add(day);
        day.Children.Add(_dayTitle);
        day.Children.Add(_dayItems);
        day.Children.Add(_status);
        var legendScroll = new ScrollViewer
        {
            Content = _legend,
            MaxHeight = 32,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 2, 0, 0)
        };
        day.Children.Add(legendScroll);

        root.Children.Add(_months);
        // When the area is wider than tall, the grid switches to six columns by two rows. For
        // example, 1000 by 500 pixels gives 6x2, and 800 by 500 gives 4x3 because the width is
        // under 900.
        _months.SizeChanged += (_, _) =>
        {
            bool sixByTwo = _months.ActualHeight < 540 && _months.ActualWidth >= 900;
            _months.Columns = sixByTwo ? 6 : 4;
            _months.Rows = sixByTwo ? 2 : 3;
        };

        // Changing the colour mode or the filter only redraws from the already loaded data, with
        // no new fetch.
        _colors.SelectionChanged += (_, _) => Render();
        _filter.TextChanged += (_, _) => Render();
        // Typing in the year box changes nothing until Enter is pressed. Enter is marked handled
        // before the year is read.
        _year.KeyDown += async (_, args) =>
        {
            if (args.Key != Key.Enter) return;
            args.Handled = true;
            await ReadYear();
        };
        _dayItems.SelectionChanged += (_, _) => Buttons();
        _dayItems.MouseDoubleClick += async (_, _) => await EditSelected();
        _dayItems.PreviewMouseLeftButtonDown += (_, args) => _dragOrigin = args.GetPosition(_dayItems);
        // A drag starts only when the left button is held, nothing is busy, the selected event can
        // be changed, and the pointer has moved at least the system minimum distance on either
        // axis. The event object itself is the drag payload, keyed by its type.
        _dayItems.MouseMove += (_, args) =>
        {
            if (args.LeftButton != MouseButtonState.Pressed || _busy) return;
            var row = SelectedEvent;
            if (row is null || !CanChange(row)) return;
            Point p = args.GetPosition(_dayItems);
            if (Math.Abs(p.X - _dragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _dragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            DragDrop.DoDragDrop(_dayItems, new DataObject(typeof(HrCalendarEvent), row),
                DragDropEffects.Move);
        };
        Loaded += async (_, _) =>
        {
            if (_loaded) return;
            _loaded = true;
            await ReloadAsync();
        };
        // This sets the initial enabled state. With no data yet, Add, Edit, Move and Delete are
        // all disabled.
        Buttons();
    }

    /// <summary>
    /// Fetches the shown year and redraws it. The old data, cells, legend and day list are cleared
    /// first, so nothing stale stays clickable while the fetch is pending.
    /// </summary>
    public async Task ReloadAsync()
    {
        if (_busy || _disposed) return;
        _loaded = true;
        _busy = true;
        _data = null;
        _months.Children.Clear();
        _legend.Children.Clear();
        _dayItems.Items.Clear();
        _selectedDayCell = null;
        Buttons();
        _status.Text = "A carregar o calendário anual…";
        try
        {
            var calendar = await _load(Year);
            // If Dispose ran during the fetch, the result is dropped. The finally block still
            // clears _busy.
            if (_disposed) return;
            // A result for another year is rejected, for example one that arrives after the year
            // changed during the fetch. The HrException message is shown in the catch below.
            if (calendar.Year != Year) throw new HrException("O calendário recebido pertence a outro ano. Actualize os dados.");
            _data = calendar;
            Render();
            _status.Text = $"{_data.Events.Count} marcações no ano. Registos processados/fechados estão protegidos.";
        }
        catch (Exception ex)
        {
            // Only HrException messages are shown as they are. Any other failure shows a generic
            // connection message.
            _status.Text = ex is HrException ? ex.Message : "Não foi possível carregar o calendário. Confirme a ligação.";
        }
        finally
        {
            _busy = false; Buttons();
        }
    }

    /// <summary>
    /// Each step is clamped to the range 1900 to 2199. At 2199, pressing "Ano ›" keeps 2199 but
    /// still reloads.
    /// </summary>
    private async void ChangeYear(int step)
    {
        if (_busy) return;
        // This updates Year before the reload. If a load is already running, the early return
        // above keeps Year unchanged.
        Year = Math.Clamp(Year + step, 1900, 2199);
        _year.Text = Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _date = new DateOnly(Year, 1, 1);
        await ReloadAsync();
    }

    /// <summary>
    /// Text that is not an integer, or a year outside 1900 to 2199, only sets a status message and
    /// leaves Year and the data as they were.
    /// </summary>
    private async Task ReadYear()
    {
        if (!int.TryParse(_year.Text.Trim(), out int year) || year is < 1900 or > 2199)
        {
            _status.Text = "Indique um ano entre 1900 e 2199.";
            return;
        }
        Year = year;
        _date = new DateOnly(year, 1, 1);
        await ReloadAsync();
    }

    /// <summary>
    /// An empty or blank filter matches all events. Names and departments use culture-aware
    /// case-insensitive matching, and the employee code uses ordinal case-insensitive matching, all
    /// as substring tests.
    /// </summary>
    private bool Matches(HrCalendarEvent item)
    {
        string text = _filter.Text.Trim();
        return text.Length == 0 ||
            item.EmployeeName.Contains(text, StringComparison.CurrentCultureIgnoreCase) ||
            item.EmployeeCode.Contains(text, StringComparison.OrdinalIgnoreCase) ||
            item.Department.Contains(text, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// This gives the key that decides colour and legend entry. In department mode an empty
    /// department falls under one shared label; otherwise each code plus name is its own group.
    /// </summary>
    private string Group(HrCalendarEvent item) => ColorByDepartment
        ? (item.Department.Length == 0 ? "Sem departamento" : item.Department)
        : $"{item.EmployeeCode} · {item.EmployeeName}";

    /// <summary>
    /// Hashing the upper-cased key with SHA-256 gives the same colour for a key on every run and
    /// for any letter case. Each channel is the first three hash bytes mod 120 plus an offset. For
    /// example, a first byte of 200 gives 200 % 120 = 80, so red = 125. Channels stay within
    /// 45–164, 55–174 and 65–184.
    /// </summary>
    public static Color ColorFor(string key)
    {
        byte[] hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key.ToUpperInvariant()));
        return Color.FromRgb((byte)(45 + hash[0] % 120), (byte)(55 + hash[1] % 120),
            (byte)(65 + hash[2] % 120));
    }

    /// <summary>
    /// Rebuilds all twelve month grids and the legend from the filtered events, then refreshes the
    /// day list. It does nothing before the first successful load.
    /// </summary>
    private void Render()
    {
        if (_data is null) return;
        IReadOnlyList<HrCalendarEvent> visible = VisibleEvents;
        _months.Children.Clear();
        _selectedDayCell = null;
        for (int m = 1; m <= 12; m++)
        {
            var first = new DateOnly(Year, m, 1);
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            var title = OperationsUi.Text(OperationsUi.Culture.DateTimeFormat.GetMonthName(m).ToUpper(OperationsUi.Culture), 14);
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new Thickness(5, 3, 0, 5);
            grid.Children.Add(title);
            var weekdays = new UniformGrid { Columns = 7 };
            foreach (string d in new[] { "S", "T", "Q", "Q", "S", "S", "D" })
            {
                var item = OperationsUi.Text(d, 11); item.HorizontalAlignment = HorizontalAlignment.Center;
                weekdays.Children.Add(item);
            }
            Grid.SetRow(weekdays, 1); grid.Children.Add(weekdays);
            // Six rows of seven cells is enough for any month, since 31 days plus a six-cell
            // offset needs at most 37 cells.
            var days = new UniformGrid { Columns = 7, Rows = 6 };
            // This shifts DayOfWeek so that Monday is 0 and Sunday is 6, matching the header
            // order. A month starting on a Wednesday (3) gives (3 + 6) % 7 = 2 empty cells before
            // day 1.
            int offset = ((int)first.DayOfWeek + 6) % 7;
            int count = DateTime.DaysInMonth(Year, m);
            for (int i = 0; i < 42; i++)
            {
                // Cells before day 1 and after the last day are empty Borders that keep the grid
                // aligned.
                if (i < offset || i >= offset + count)
                { days.Children.Add(new Border()); continue; }
                var date = first.AddDays(i - offset);
                // An event covers a day when the day falls between Start and End, both inclusive.
                var items = visible.Where(item => item.Start <= date && item.End >= date).ToArray();
                var stack = new StackPanel();
                var number = OperationsUi.Text(date.Day.ToString(System.Globalization.CultureInfo.InvariantCulture), 11);
                number.HorizontalAlignment = HorizontalAlignment.Center; stack.Children.Add(number);
                var lines = new UniformGrid { Rows = 1, Margin = new Thickness(3, 1, 3, 1) };
                // At most four distinct groups get a bar per day, so a busy day shows only the
                // first four groups in event order. The tooltip still lists every event.
                foreach (var group in items.GroupBy(Group).Take(4))
                    lines.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(ColorFor(group.Key)),
                        Height = 4,
                        Margin = new Thickness(1, 0, 1, 0)
                    });
                stack.Children.Add(lines);
                var cell = new Border
                {
                    Child = stack,
                    Margin = new Thickness(1),
                    Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(3),
                    BorderThickness = new Thickness(date == _date ? 2 : 1),
                    BorderBrush = OperationsUi.Brush(date == _date ? "#ED0037" : "#E1E6ED"),
                    Background = OperationsUi.Brush(date == PayrollCalculation.Today ? "#FCE7EF" :
                        (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? "#EEF1F5" : "#FFFFFF")),
                    AllowDrop = true,
                    ToolTip = items.Length == 0 ? date.ToString("dd/MM/yyyy") + " · sem marcações" :
                        date.ToString("dd/MM/yyyy") + Environment.NewLine + string.Join(Environment.NewLine,
                            items.Select(row => $"{row.EmployeeName} · {row.Title} · {row.Status}"))
                };
                // This remembers the cell for the selected date, so a later click can clear its
                // highlight.
                if (date == _date) _selectedDayCell = cell;
                // A click moves the highlight from the previous cell to this one and shows the
                // day's events. A double click on an editable calendar also starts adding an event
                // on that date.
                cell.MouseLeftButtonDown += (_, args) =>
                {
                    if (_selectedDayCell is not null)
                    {
                        _selectedDayCell.BorderThickness = new Thickness(1);
                        _selectedDayCell.BorderBrush = OperationsUi.Brush("#E1E6ED");
                    }
                    _selectedDayCell = cell;
                    cell.BorderThickness = new Thickness(2);
                    cell.BorderBrush = OperationsUi.Brush("#ED0037");
                    _date = date; ShowDay();
                    if (args.ClickCount == 2 && _data.CanEdit && !_busy)
                        _ = Execute(async () =>
                        {
                            await _add(date);
                            await ReloadAsync();
                        });
                    args.Handled = true;
                };
                // A drop is offered only for a changeable event from the current data. Payloads
                // from before a reload fail the reference check in CanChange.
                cell.DragOver += (_, args) =>
                {
                    args.Effects = args.Data.GetData(typeof(HrCalendarEvent)) is HrCalendarEvent row && CanChange(row)
                        ? DragDropEffects.Move : DragDropEffects.None;
                    args.Handled = true;
                };
                cell.Drop += async (_, args) =>
                {
                    if (args.Data.GetData(typeof(HrCalendarEvent)) is HrCalendarEvent row) await MoveTo(row, date);
                    args.Handled = true;
                };
                var cellMenu = new ContextMenu();
                // Whether this entry is enabled is fixed when the cell is built, from CanEdit at
                // that moment.
                var addHere = new MenuItem { Header = "Adicionar neste dia", IsEnabled = _data.CanEdit };
                addHere.Click += async (_, _) => await Execute(async () =>
                {
                    await _add(date);
                    await ReloadAsync();
                });
                cellMenu.Items.Add(addHere);
                cell.ContextMenu = cellMenu;
                days.Children.Add(cell);
            }
            Grid.SetRow(days, 2); grid.Children.Add(days);
            _months.Children.Add(new Border
            {
                Child = grid, Background = Brushes.White, CornerRadius = new CornerRadius(7),
                BorderBrush = OperationsUi.Brush("#D3DEE8"), BorderThickness = new Thickness(1),
                Padding = new Thickness(6), Margin = new Thickness(3)
            });
        }
        // The legend lists every group among the filtered events in key order, not just the four
        // shown per day.
        _legend.Children.Clear();
        foreach (var group in visible.GroupBy(Group).OrderBy(group => group.Key))
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 3, 14, 3) };
            item.Children.Add(new Border
            {
                Width = 12, Height = 12, Background = new SolidColorBrush(ColorFor(group.Key)),
                Margin = new Thickness(0, 0, 5, 0)
            });
            item.Children.Add(OperationsUi.Text(group.Key, 11));
            _legend.Children.Add(item);
        }
        ShowDay();
    }

    /// <summary>
    /// Rebuilds the list for the selected date while keeping the previously selected event selected
    /// when one with the same Id is still present.
    /// </summary>
    private void ShowDay()
    {
        long? selectedId = SelectedEvent?.Id;
        _dayTitle.Text = $"{_date:dd/MM/yyyy} · marcações do dia";
        _dayItems.Items.Clear();
        foreach (var row in VisibleEvents.Where(item => item.Start <= _date && item.End >= _date))
        {
            var body = OperationsUi.Text($"{row.EmployeeCode} · {row.EmployeeName}   |   {row.Title}   |   {row.Start:dd/MM/yyyy} a {row.End:dd/MM/yyyy}   |   {row.Status}");
            var item = new ListBoxItem
            {
                Content = body,
                Tag = row,
                BorderBrush = new SolidColorBrush(ColorFor(Group(row))),
                BorderThickness = new Thickness(6, 0, 0, 0), Padding = new Thickness(7, 4, 7, 4),
                ToolTip = row.ProcessingReason
            };
            var menu = new ContextMenu();
            // Each menu entry's enabled state is evaluated once, when the list is built.
            void Item(string title, Func<Task> act)
            {
                var child = new MenuItem { Header = title, IsEnabled = CanChange(row) };
                child.Click += async (_, _) => await act();
                menu.Items.Add(child);
            }
            Item("Editar", async () => await Execute(async () =>
            {
                await _edit(row); await ReloadAsync();
            }));
            // Selects the row first, because MoveSelected and DeleteSelected act on the current
            // selection.
            Item("Mover para outra data", () =>
            {
                _dayItems.SelectedItem = item;
                MoveSelected();
                return Task.CompletedTask;
            });
            Item("Eliminar", async () =>
            {
                _dayItems.SelectedItem = item; await DeleteSelected();
            });
            item.ContextMenu = menu;
            _dayItems.Items.Add(item);
            if (row.Id == selectedId) _dayItems.SelectedItem = item;
        }
        Buttons();
    }

    /// <summary>
    /// Besides permission and the processed flag, the event must be the very object held in the
    /// current data. Any instance kept from before a reload is refused.
    /// </summary>
    private bool CanChange(HrCalendarEvent item) => !_busy && !_disposed && _data?.CanEdit == true &&
        !item.IsProcessed && _data.Events.Any(row => ReferenceEquals(row, item));

    private void Buttons()
    {
        HrCalendarEvent? item = SelectedEvent;
        bool modify = item is not null && CanChange(item);
        // Adding needs only an idle view on an editable calendar. Edit, Move and Delete also need
        // a selected event that can be changed.
        _addButton.IsEnabled = _busy is false && _data?.CanEdit == true;
        _editButton.IsEnabled = _moveButton.IsEnabled = _deleteButton.IsEnabled = modify;
        _year.IsEnabled = !_busy;
    }

    private async Task EditSelected()
    {
        if (SelectedEvent is not { } row || !CanChange(row)) return;
        await Execute(async () =>
        {
            await _edit(row); await ReloadAsync();
        });
    }

    /// <summary>
    /// Asks for a new start date in a form that starts at the event's current start. The validation
    /// throws when no date is chosen, and nothing moves when Edit returns false.
    /// </summary>
    private void MoveSelected()
    {
        if (SelectedEvent is not { } row || !CanChange(row)) return;
        var form = new HotelForm(Window.GetWindow(this)!, "Mover marcação");
        var target = form.Date("Nova data inicial", row.Start.ToDateTime(TimeOnly.MinValue));
        if (!form.Edit(() =>
        {
            if (target.SelectedDate is null) throw new HrException("Indique a data de destino.");
        }, "Guardar")) return;
        // The move is started without awaiting it. MoveTo performs its own checks and
        // confirmation.
        _ = MoveTo(row, DateOnly.FromDateTime(target.SelectedDate!.Value));
    }

    /// <summary>
    /// This is public and is also the drop target. It re-checks CanChange so that a stale or
    /// processed event only shows a reason in the status line.
    /// </summary>
    public async Task MoveTo(HrCalendarEvent row, DateOnly date)
    {
        if (!CanChange(row))
        {
            _status.Text = row.IsProcessed ? row.ProcessingReason : "Sem permissão para mover esta marcação.";
            return;
        }
        // Dropping on the current start date is a no-op and asks nothing.
        if (date == row.Start) return;
        if (!_confirm($"Mover {row.Title.ToLowerInvariant()} de {row.EmployeeName} para {date:dd/MM/yyyy}? A duração será mantida.")) return;
        await Execute(async () =>
        {
            await _move(row, date);
            // The moved-to date becomes selected only when it is in the shown year, so the
            // selection never leaves the displayed grid.
            _date = date.Year == Year ? date : _date;
            await ReloadAsync();
        });
    }

    private async Task DeleteSelected()
    {
        if (SelectedEvent is not { } row || !CanChange(row)) return;
        if (!_confirm($"Eliminar a marcação de {row.EmployeeName}? O registo ficará cancelado no histórico de auditoria.")) return;
        await Execute(async () => { await _delete(row); await ReloadAsync(); });
    }

    /// <summary>
    /// Runs one change with _busy set, so other actions are refused meanwhile. Reloads issued
    /// inside work return at once because _busy is still true.
    /// </summary>
    private async Task Execute(Func<Task> work)
    {
        if (_busy || _disposed) return;
        _busy = true; Buttons();
        string? message = null;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            message = ex is HrException ? ex.Message : "Não foi possível confirmar a alteração. Actualize o calendário antes de repetir.";
        }
        finally
        {
            // _busy must be cleared before this reload; otherwise ReloadAsync would return without
            // fetching. The error message is set afterwards because the reload overwrites the
            // status text.
            _busy = false;
            await ReloadAsync();
            if (message is not null && !_disposed) _status.Text = message;
            Buttons();
        }
    }

    /// <summary>
    /// Passes only the filtered events and the current colour mode, so the document matches what is
    /// on screen. The title depends on the calendar kind.
    /// </summary>
    private void PrintOrExport(bool pdf)
    {
        if (_data is null || _busy) return;
        try
        {
            HrAnnualCalendarReport.Show(Window.GetWindow(this),
                _data.Kind == HrCalendarKind.Vacation ? "Mapa anual de férias" : "Alterações mensais · calendário anual",
                Year, VisibleEvents, ColorByDepartment, pdf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _status.Text = "Não foi possível gerar o documento. Confirme o destino e tente novamente.";
        }
    }

    /// <summary>
    /// Marks the view dead and drops the data. Pending loads discard their results, and the guarded
    /// handlers stop acting.
    /// </summary>
    public void Dispose()
    {
        _disposed = true; _data = null;
        IsEnabled = false;
    }

    /// <summary>
    /// The host calls this to apply the state. Focusing the button keeps keyboard focus inside this
    /// control, so its PreviewKeyDown handler can see Escape.
    /// </summary>
    public void SetExpanded(bool expanded)
    {
        IsExpanded = expanded;
        _expandButton.Content = expanded ? "Sair do calendário expandido" : "Expandir calendário";
        _expandButton.ToolTip = expanded
            ? "Esc · voltar à vista de RH"
            : "Usar a área de trabalho, como no mapa hoteleiro";
        _expandButton.Focus();
    }
}
