/*
 * Builds and shows a modal, branded message dialog entirely in code, returning a MessageBoxResult.
 * A fallback result is chosen from the button set first. Header, body and action rows are then
 * assembled in a grid. Each button's Click stores its choice in a captured variable and closes the
 * window. Closing the window any other way returns the fallback.
 */
namespace Zenvitor.Erp.Desktop.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Branded replacement for native message boxes used by the desktop shell.
/// </summary>
public static class ZenvitorMessageBox
{
    public static MessageBoxResult Show(
        string text,
        string caption = "Zenvitor ERP",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // Uses the application's main window as owner. Without an application this is null, so the
        // dialog centres on screen.
        return Show(Application.Current?.MainWindow, text, caption, buttons, image, defaultResult);
    }

    public static MessageBoxResult Show(
        Window? owner,
        string text,
        string caption = "Zenvitor ERP",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // Width and height limits come from the work area, which excludes the taskbar.
        var workArea = SystemParameters.WorkArea;
        // The fallback is No for YesNo, OK for OK, and Cancel otherwise. It is returned when the
        // window closes without a click, and it also selects the IsCancel button.
        var result = buttons switch
        {
            MessageBoxButton.YesNo => MessageBoxResult.No,
            MessageBoxButton.OK => MessageBoxResult.OK,
            _ => MessageBoxResult.Cancel
        };

        // Width is 600 capped to the work area, and height follows the content.
        var window = new Window
        {
            Title = caption,
            Width = Math.Min(600, workArea.Width),
            MaxWidth = workArea.Width,
            MaxHeight = workArea.Height,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            FontFamily = new FontFamily("Segoe UI"),
            Background = Brush("#F5F6F8"),
            Foreground = Brush("#162635"),
            Icon = ZenvitorWindowIcon.Source,
            ShowInTaskbar = false,
            UseLayoutRounding = true
        };

        // The owner is only assigned when given, which also centres the dialog over it.
        if (owner is not null)
        {
            window.Owner = owner;
        }

        // Three auto-height rows hold the header, the body and the button row, in that order.
        var shell = new Grid();
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The caption wraps within the window width less 115, but never narrower than 140.
        var header = new Border
        {
            Background = Brush("#071923"),
            Padding = new Thickness(22, 16, 22, 16),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new BrandMark
                    {
                        // At 29×33 the mark scales its 46×50 design box by about 0.63.
                        Width = 29,
                        Height = 33,
                        Margin = new Thickness(0, 0, 12, 0)
                    },
                    new TextBlock
                    {
                        Text = caption,
                        FontSize = 19,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = Math.Max(140, window.Width - 115)
                    }
                }
            }
        };

        // Long text scrolls instead of growing the window. The body is capped at the work-area
        // height less 220, never below 100; a 1040-high work area gives 820.
        var body = new ScrollViewer
        {
            MaxHeight = Math.Max(100, workArea.Height - 220),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock
            {
                Text = text,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24, 22, 24, 22)
            }
        };
        Grid.SetRow(body, 1);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(18, 8, 18, 18)
        };

        // Commands are listed with the primary choice last, so it sits rightmost in the
        // right-aligned row.
        var commands = buttons switch
        {
            MessageBoxButton.YesNoCancel =>
            [
                ("Cancelar", MessageBoxResult.Cancel),
                ("Não", MessageBoxResult.No),
                ("Sim", MessageBoxResult.Yes)
            ],
            MessageBoxButton.OKCancel =>
            [
                ("Cancelar", MessageBoxResult.Cancel),
                ("OK", MessageBoxResult.OK)
            ],
            MessageBoxButton.YesNo =>
            [
                ("Não", MessageBoxResult.No),
                ("Sim", MessageBoxResult.Yes)
            ],
            _ => new[] { ("OK", MessageBoxResult.OK) }
        };

        foreach (var (label, choice) in commands)
        {
            // OK and Yes get the filled primary colours.
            var primary = choice is MessageBoxResult.OK or MessageBoxResult.Yes;
            // IsDefault goes to defaultResult, or to the fallback when that is None, and IsCancel
            // goes to the fallback. For YesNo with no default, "Não" gets both, so Enter and
            // Escape both give No. A defaultResult that matches no button leaves no default
            // button.
            var button = new Button
            {
                Content = label,
                Height = 40,
                MinWidth = 100,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(18, 0, 18, 0),
                Background = primary ? Brush("#E60035") : Brushes.White,
                Foreground = primary ? Brushes.White : Brush("#162635"),
                BorderBrush = Brush("#BFCAD6"),
                BorderThickness = new Thickness(1),
                IsDefault = choice == (defaultResult == MessageBoxResult.None ? result : defaultResult),
                IsCancel = choice == result,
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 14
            };
            // The template is built in code. The border is named "Surface" so the trigger setters
            // below can target it.
            var surface = new FrameworkElementFactory(typeof(Border), "Surface");
            surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentSourceProperty, "Content");
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            surface.AppendChild(content);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
            // Keyboard focus thickens and recolours the border, because this template has no
            // default focus visual.
            var focusTrigger = new Trigger
            {
                Property = UIElement.IsKeyboardFocusedProperty,
                Value = true
            };
            focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("#E60035"), "Surface"));
            focusTrigger.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Surface"));
            template.Triggers.Add(focusTrigger);
            var hoverTrigger = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true
            };
            // Hovering dims the surface slightly.
            hoverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "Surface"));
            template.Triggers.Add(hoverTrigger);
            button.Template = template;
            // The captured result is overwritten with this button's choice before closing.
            button.Click += (_, _) =>
            {
                result = choice;
                window.Close();
            };
            actions.Children.Add(button);
        }

        Grid.SetRow(actions, 2);
        shell.Children.Add(header);
        shell.Children.Add(body);
        shell.Children.Add(actions);
        window.Content = shell;
        // ShowDialog blocks until the window closes, after which result holds the clicked choice
        // or the fallback.
        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// Parses a hex colour string into a new brush on every call.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
}
