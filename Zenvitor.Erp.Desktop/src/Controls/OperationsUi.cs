/*
 * Builds the WPF pieces of the operations screens (brushes, tab styling, buttons, labelled fields,
 * grids and columns), all bound with the pt-AO culture. OperationsPicker uses these helpers to
 * build a modal lookup window: a loader is called with the trimmed search text and a cancellation
 * token, and the chosen row comes back through Selected once DialogResult is set.
 * OperatorFormLogic checks login and password-change input before calling the self-service
 * service. It turns service failures into result messages and rethrows only cancellations
 * requested by the caller.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Markup;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal static class OperationsUi
{
    /// <summary>
    /// Shared by Style, which sets it as the view language, and by Column, which passes it as the
    /// converter culture.
    /// </summary>
    public static readonly System.Globalization.CultureInfo Culture =
        System.Globalization.CultureInfo.GetCultureInfo("pt-AO");

    /// <summary>
    /// Each call parses the colour string and returns a new brush.
    /// </summary>
    public static Brush Brush(string color) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Button and Grid look up "AssetButton" and "AssetGrid" through FindResource, which throws
    /// when a key is missing, so the picker calls this first to merge the dictionary into its
    /// resources.
    /// </summary>
    public static void Style(FrameworkElement view)
    {
        view.Language = XmlLanguage.GetLanguage(Culture.Name);
        view.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Zenvitor.Erp.Desktop;component/Controls/AssetViewStyles.xaml", UriKind.Relative)
        });

        // Replaces the default tab chrome with a flat border that has only a 1px bottom line.
        var tabTemplate = new ControlTemplate(typeof(TabItem));

        var surface = new FrameworkElementFactory(typeof(Border));
        // The name lets the trigger setters below reach this border through their target name.
        surface.Name = "Surface";
        surface.SetValue(Border.BackgroundProperty, Brush("#F5F7FB"));
        surface.SetValue(Border.BorderBrushProperty, Brush("#CFD9E3"));
        surface.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));

        var header = new FrameworkElementFactory(typeof(ContentPresenter));
        header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        header.SetValue(FrameworkElement.MarginProperty, new Thickness(18, 10, 18, 10));
        surface.AppendChild(header);
        tabTemplate.VisualTree = surface;

        // A selected tab gets a 3px bottom line in the accent colour and semibold text.
        var selected = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("#EE0038"), "Surface"));
        selected.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 3), "Surface"));
        selected.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        tabTemplate.Triggers.Add(selected);

        var tabs = new Style(typeof(TabItem));
        tabs.Setters.Add(new Setter(Control.TemplateProperty, tabTemplate));
        tabs.Setters.Add(new Setter(Control.FontSizeProperty, 14d));
        tabs.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#102938")));
        // Keyed by type, so the style applies implicitly to every TabItem inside the view.
        view.Resources[typeof(TabItem)] = tabs;
    }

    public static Button Button(FrameworkElement owner, string text, Action click, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)owner.FindResource("AssetButton"),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Local values set here take precedence over the shared button style, which marks the main
        // action.
        if (primary)
        {
            button.Background = Brush("#ED0037");
            button.Foreground = Brushes.White;
            button.BorderBrush = button.Background;
        }
        // Adapts the routed Click event to a parameterless action; the event arguments are
        // discarded.
        button.Click += (_, _) => click();
        return button;
    }

    public static TextBlock Text(string text, double size = 14, Brush? color = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = color ?? Brush("#102938"),
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
    };

    public static Border Card(UIElement content) => new()
    {
        Background = Brushes.White,
        BorderBrush = Brush("#D3DEE8"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(16),
        Child = content
    };

    public static FrameworkElement Field(string label, FrameworkElement input, double width = 210)
    {
        // A 12pt grey label sits above the input, and the fixed width lines fields up when they
        // wrap.
        var panel = new StackPanel { Width = width, Margin = new Thickness(0, 0, 16, 10), Children = { Text(label, 12, Brush("#526C82")) } };
        input.Margin = new Thickness(0, 5, 0, 0);
        panel.Children.Add(input);
        return panel;
    }

    public static DataGrid Grid(FrameworkElement owner)
    {
        // Automatic column generation is off, so only columns added through Column appear.
        var grid = new DataGrid
        {
            Style = (Style)owner.FindResource("AssetGrid"),
            AutoGenerateColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true
        };
        return grid;
    }

    /// <summary>
    /// A null format shows the value converted with Culture; number right-aligns the text in both
    /// display and edit mode.
    /// </summary>
    public static void Column(DataGrid grid, string title, string path, bool number = false,
        bool readOnly = true, double width = 120, string? format = null, bool wrap = false)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(8, 3, 8, 3)));
        if (wrap)
        {
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        }
        if (number)
        {
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        }

        var editingStyle = new Style(typeof(TextBox));
        editingStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,
            number ? HorizontalAlignment.Right : HorizontalAlignment.Left));

        // Edits reach the source when the cell loses focus, and exceptions raised while converting
        // or setting the value show up as validation errors on the cell.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = title,
            Binding = new Binding(path)
            {
                StringFormat = format,
                ConverterCulture = Culture,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                ValidatesOnExceptions = true,
            },
            ElementStyle = style,
            EditingElementStyle = editingStyle,
            IsReadOnly = readOnly,
            Width = new DataGridLength(width)
        });
    }
}

/// <summary>
/// Modal search window that loads rows of T through the supplied loader and returns the chosen one.
/// It works either in Enter-to-search mode or in search-as-you-type mode.
/// </summary>
internal sealed class OperationsPicker<T> : Window
{
    private readonly TextBox _search;
    private readonly DataGrid _grid;
    private readonly TextBlock _status;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<T>>> _loader;
    private readonly bool _searchAsYouType;
    /// <summary>
    /// Each load takes the next number, and only the latest load may fill the grid. For example, if
    /// load 1 ends after load 2, then 1 != 2 and its rows are dropped.
    /// </summary>
    private int _revision;
    public T? Selected { get; private set; }
    /// <summary>
    /// Setting this before the window loads only prefills the box. TextChanged is skipped while the
    /// window is not loaded, and the Loaded handler then searches with the text.
    /// </summary>
    public string SearchText { set => _search.Text = value; }

    /// <summary>
    /// Defaults to Enter-to-search mode.
    /// </summary>
    public OperationsPicker(Window owner, string title,
        Func<string, CancellationToken, Task<IReadOnlyList<T>>> loader,
        params (string Title, string Path, bool Number)[] columns) : this(owner, title, loader, false, columns)
    {
    }

    public OperationsPicker(Window owner, string title,
        Func<string, CancellationToken, Task<IReadOnlyList<T>>> loader,
        bool searchAsYouType, params (string Title, string Path, bool Number)[] columns)
    {
        Owner = owner;
        Title = title;
        Icon = ZenvitorWindowIcon.Source;
        // Capped at the work area so the window fits on small screens.
        Width = Math.Min(1000, SystemParameters.WorkArea.Width);
        Height = Math.Min(650, SystemParameters.WorkArea.Height);
        WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Background = OperationsUi.Brush("#F5F7FA");
        FontFamily = new FontFamily("Segoe UI");
        OperationsUi.Style(this);
        _loader = loader;
        _searchAsYouType = searchAsYouType;
        _search = new TextBox { Height = 34, Margin = new Thickness(0, 10, 0, 10) };
        _status = OperationsUi.Text("", 12);

        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var header = new StackPanel();
        header.Children.Add(OperationsUi.Text(title, 23));
        header.Children.Add(OperationsUi.Text(searchAsYouType
            ? "Escreva as primeiras letras ou dígitos do código ou da designação."
            : "Pesquise pelo código, designação ou identificação. Prima Enter para pesquisar.", 12));
        header.Children.Add(_search);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var choose = OperationsUi.Button(this, "Seleccionar", Choose, true);
        DockPanel.SetDock(choose, Dock.Right);
        footer.Children.Add(choose);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        _grid = OperationsUi.Grid(this);
        foreach (var column in columns)
        {
            OperationsUi.Column(_grid, column.Title, column.Path, column.Number,
                true, column.Title is "Nome" or "Designação" ? 330 : 130);
        }
        root.Children.Add(_grid);
        _grid.MouseDoubleClick += (_, _) =>
        {
            if (_grid.SelectedItem is T)
            {
                Choose();
            }
        };
        // Enter picks the current row in search-as-you-type mode and runs a search in the other
        // mode. Down moves the selection onto a row and sends focus into the grid.
        _search.KeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                if (_searchAsYouType)
                {
                    Choose();
                }
                else
                {
                    await LoadAsync();
                }
            }
            else if (_searchAsYouType && e.Key == System.Windows.Input.Key.Down && _grid.Items.Count > 0)
            {
                e.Handled = true;
                // Turns "no selection" (-1) into the first row and keeps any existing selection.
                _grid.SelectedIndex = Math.Max(0, _grid.SelectedIndex);
                _grid.MoveFocus(new System.Windows.Input.TraversalRequest(
                    System.Windows.Input.FocusNavigationDirection.First));
            }
        };
        if (searchAsYouType)
        {
            AutomationProperties.SetName(_search, "Pesquisar pelo código ou pela designação");
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            _grid.IsReadOnly = true;
            _search.TextChanged += async (_, _) =>
            {
                // The guard stops a search from starting before the window has loaded.
                if (IsLoaded)
                {
                    await LoadAsync();
                }
            };
            // Enter is caught in the preview phase, before the grid handles the key itself.
            _grid.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    e.Handled = true;
                    Choose();
                }
            };
        }

        // The first search runs as soon as the window shows, using the current text, which may be
        // empty.
        Loaded += async (_, _) => { _search.Focus(); await LoadAsync(); };
        // Cancelling here makes any pending loader stop, and LoadAsync then discards its result.
        Closed += (_, _) => { _lifetime.Cancel(); _lifetime.Dispose(); };
        WindowPlacement.Attach(this, "Picker." + typeof(T).Name);
    }

    /// <summary>
    /// Does nothing when no row is selected. Otherwise setting DialogResult closes a window opened
    /// with ShowDialog.
    /// </summary>
    private void Choose()
    {
        if (_grid.SelectedItem is T item)
        {
            Selected = item;
            DialogResult = true;
        }
    }

    private async Task LoadAsync()
    {
        var revision = ++_revision;
        try
        {
            _status.Text = "A pesquisar…";
            var rows = await _loader(_search.Text.Trim(), _lifetime.Token);
            if (_lifetime.IsCancellationRequested || revision != _revision)
            {
                return;
            }
            _grid.ItemsSource = rows;
            if (_searchAsYouType)
            {
                // Only a single hit is preselected, so Enter can take it directly; with several
                // hits nothing is preselected.
                _grid.SelectedIndex = rows.Count == 1 ? 0 : -1;
            }
            _status.Text = $"{rows.Count} registos · refine a pesquisa se necessário";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (!_lifetime.IsCancellationRequested)
            {
                // Errors are shown only while the window is still open; cancellations are ignored
                // silently.
                _status.Text = "Não foi possível pesquisar. Confirme a ligação e os acessos.";
            }
        }
    }
}

/// <summary>
/// Validates operator form input and calls the self-service service, turning failures into result
/// objects the form can show.
/// </summary>
public static class OperatorFormLogic
{
    public static async Task<OperatorLoginResult> LoginAsync(IOperatorSelfServiceService service,
        string login, string password, CancellationToken token = default)
    {
        // The login must contain non-blank text, but the password is rejected only when it is
        // empty, so spaces count as content.
        if (string.IsNullOrWhiteSpace(login) || password.Length == 0)
        {
            return new OperatorLoginResult(null, "Indique o utilizador e a senha.", false);
        }
        try
        {
            return await service.AuthenticateAsync(login, password, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new OperatorLoginResult(
                null, "Não foi possível validar o utilizador. Tente novamente.", false);
        }
    }

    public static async Task<OperatorActionResult> ChangePasswordAsync(IOperatorSelfServiceService service,
        string current, string password, string confirmation, CancellationToken token = default)
    {
        // Checks run in order: missing fields, mismatched confirmation, then the password policy,
        // so the first failure found decides the message.
        if (current.Length == 0 || password.Length == 0)
        {
            return new OperatorActionResult(false, "Preencha a senha actual e a nova senha.");
        }
        if (password != confirmation)
        {
            return new OperatorActionResult(false, "A confirmação não corresponde à nova senha.");
        }
        if (!OperatorPasswordPolicy.IsValidNewPassword(password))
        {
            return new OperatorActionResult(false, "A nova senha deve conter entre 4 e 128 dígitos (0–9).");
        }
        try
        {
            return await service.ChangePasswordAsync(current, password, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new OperatorActionResult(false,
                "Não foi possível confirmar a alteração da senha. Verifique a ligação antes de tentar novamente.");
        }
    }
}
