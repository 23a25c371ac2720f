/*
 * Builds a read-only window, entirely in code, that shows the result of one tax-number lookup. The
 * constructor reads the TaxIdentityLookupResult once and copies its values into new text elements,
 * so nothing stays bound to the result afterwards. The layout has a dark header band, a scrollable
 * body and a footer with a close button. AddValue produces each labelled field, Brush turns hex
 * colour strings into brushes, and CreateCloseButtonTemplate gives the close button its look and
 * its hover, pressed and focus states.
 */
using System;
using Zenvitor.Erp.Application.TaxIdentity;
using Zenvitor.Erp.Desktop.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Zenvitor.Erp.Desktop;

public sealed class TaxIdentityResultWindow : Window
{
    public TaxIdentityResultWindow(TaxIdentityLookupResult result, string currentName)
    {
        // A null result throws before any window property is set. currentName is not checked: a
        // null or blank name reaches AddValue and shows as a dash.
        ArgumentNullException.ThrowIfNull(result);
        WindowPlacement.Attach(this, "TaxIdentityResult", false);
        Title = "Zenvitor ERP • Consulta do NIF"; Icon = ZenvitorWindowIcon.Source;
        var work = SystemParameters.WorkArea;
        // Each preferred size is capped by the work area, so on a 1280×680 work area the window
        // opens at 820×680.
        Width = Math.Min(820, work.Width); Height = Math.Min(700, work.Height);
        // The minimums are capped by the chosen size so that MinHeight can never exceed Height. On
        // a 500-high work area, Height and MinHeight are both 500.
        MinWidth = Math.Min(650, Width); MinHeight = Math.Min(520, Height);
        MaxWidth = work.Width; MaxHeight = work.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI"); UseLayoutRounding = true; TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        Background = Brush("#F5F6F8"); Foreground = Brush("#14212D");

        var grid = new Grid();
        // The grid has three rows: a fixed 68-unit header, a star-sized body that takes the
        // leftover height, and a fixed 74-unit footer.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(68) });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(74) });
        var header = new Border { Background = Brush("#071923"), Padding = new Thickness(24, 0, 24, 0) };
        var headerStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        headerStack.Children.Add(new BrandMark { Width = 32, Height = 36, Margin = new Thickness(0, 0, 12, 0) });
        headerStack.Children.Add(new TextBlock
        {
            Text = "Consulta do NIF", Foreground = Brushes.White,
            FontSize = 23, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Child = headerStack;
        // The header has no Grid.SetRow call, so it sits in row 0.
        grid.Children.Add(header);

        var content = new StackPanel { Margin = new Thickness(24) };
        // Any status not listed here, including values added later to the enum, falls to the
        // "unavailable" heading.
        string title = result.Status switch
        {
            TaxIdentityLookupStatus.Found => "Registo localizado",
            TaxIdentityLookupStatus.NotFound => "Registo não localizado",
            TaxIdentityLookupStatus.NotRegisteredForEuVat => "Sem confirmação de IVA intra-UE",
            TaxIdentityLookupStatus.UnsupportedCountry => "País sem serviço de consulta",
            TaxIdentityLookupStatus.InvalidInput => "Verifique a origem e o número",
            _ => "Consulta indisponível"
        };
        content.Children.Add(new TextBlock
        {
            Text = title, FontSize = 23, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        });
        content.Children.Add(new TextBlock
        {
            Text = result.Message, FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#516576"), Margin = new Thickness(0, 0, 0, 18)
        });
        // These four rows appear for every status. Blank values show as a dash through AddValue.
        AddValue(content, "Origem do NIF", result.CountryCode);
        AddValue(content, "NIF consultado", result.Nif);
        AddValue(content, "Serviço", result.Provider);
        AddValue(content, "Âmbito da consulta", result.Scope);
        // Only a Found result shows name and address data. The name already on the record is
        // placed just above the returned name so the two can be compared.
        if (result.Status == TaxIdentityLookupStatus.Found)
        {
            AddValue(content, "Nome na ficha", currentName);
            AddValue(content, "Nome devolvido", result.Name);
            AddValue(content, "Morada devolvida", result.Address);
            // Unlike Name and Address, which always get a row with a dash when blank, these
            // optional fields are left out entirely when blank.
            if (!string.IsNullOrWhiteSpace(result.Locality)) AddValue(content, "Localidade", result.Locality);
            if (!string.IsNullOrWhiteSpace(result.Province)) AddValue(content, "Província", result.Province);
            if (!string.IsNullOrWhiteSpace(result.Country)) AddValue(content, "País da morada devolvida", result.Country);
            if (!string.IsNullOrWhiteSpace(result.Phone)) AddValue(content, "Telefone devolvido", result.Phone);
            if (!string.IsNullOrWhiteSpace(result.Email)) AddValue(content, "E-mail devolvido", result.Email);
        }
        // UtcDateTime converts from any offset, so 14:30 at +01:00 prints as 13:30:00. In this
        // custom format the "/" is replaced by the current culture's date separator.
        AddValue(content, "Consultado em (UTC)", result.CheckedAtUtc.UtcDateTime.ToString("dd/MM/yyyy HH:mm:ss"));
        content.Children.Add(new TextBlock
        {
            Text = "A consulta não alterou nem gravou a ficha. Confirme os dados devolvidos antes de os utilizar.",
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#6C7C8A"),
            Margin = new Thickness(0, 14, 0, 0)
        });
        // Only the body scrolls. The header and footer keep their fixed rows when the content is
        // taller than the window.
        var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1); grid.Children.Add(scroll);

        // IsCancel makes Escape activate this button, so both Escape and a click run the Click
        // handler that closes the window.
        var closeButton = new Button
        {
            Content = "Voltar à ficha", Background = Brush("#E60035"),
            Foreground = Brushes.White, BorderThickness = new Thickness(0),
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            Height = 44, MinWidth = 172, Padding = new Thickness(22, 0, 22, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 24, 0), Cursor = Cursors.Hand,
            Template = CreateCloseButtonTemplate(), IsCancel = true
        };
        // Sets an explicit name for screen readers that does not depend on the button's content.
        AutomationProperties.SetName(closeButton, "Voltar à ficha");
        closeButton.Click += (_, _) => Close();
        Grid.SetRow(closeButton, 2);
        grid.Children.Add(closeButton);
        Content = grid;
    }

    /// <summary>
    /// Replaces the default button chrome with a Border named "Surface" whose background, border
    /// and padding follow the button's own properties, and whose corners are fixed at radius 5.
    /// Each trigger targets "Surface" by that name. The pressed trigger is added after the hover
    /// trigger, so it wins while both are true. The focus trigger changes only the border, so it
    /// can combine with either of them.
    /// </summary>
    private static ControlTemplate CreateCloseButtonTemplate()
    {
        var surface = new FrameworkElementFactory(typeof(Border), "Surface");
        surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // Makes the presenter show the Content of the Button that uses the template.
        presenter.SetValue(ContentPresenter.ContentSourceProperty, "Content");
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        surface.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#CB002F"), "Surface"));
        template.Triggers.Add(hover);
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#AC0028"), "Surface"));
        template.Triggers.Add(pressed);
        var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("#76001C"), "Surface"));
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Surface"));
        template.Triggers.Add(focus);
        return template;
    }

    /// <summary>
    /// Appends a small label followed by a read-only TextBox, which lets the value be selected and
    /// copied but not edited. A null, empty or whitespace value is shown as "—".
    /// </summary>
    private static void AddValue(Panel panel, string label, string value)
    {
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Brush("#677888"),
            Margin = new Thickness(0, 8, 0, 4) });
        panel.Children.Add(new TextBox
        {
            Text = string.IsNullOrWhiteSpace(value) ? "—" : value, IsReadOnly = true,
            FontSize = 15, Background = Brushes.White, BorderBrush = Brush("#DBE2EA"),
            BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8),
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>
    /// Parses a colour string such as "#F5F6F8" and creates a new brush on every call. A string
    /// that cannot be parsed throws.
    /// </summary>
    private static SolidColorBrush Brush(string value) => new((Color)ColorConverter.ConvertFromString(value));
}
