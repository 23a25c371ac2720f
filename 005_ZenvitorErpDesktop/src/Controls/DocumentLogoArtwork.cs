namespace Zenvitor.Erp.Desktop.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// The brand at the left end of the document editor's hero: the mark and the product name on a
/// light panel. It shrinks with the width the hero gives it and never grows past its design size.
/// </summary>
public sealed class DocumentLogoArtwork : Border
{
    public DocumentLogoArtwork()
    {
        Background = OperationsUi.Brush("#FFF9FA");
        CornerRadius = new CornerRadius(13, 0, 0, 13);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new BrandMark { Width = 40, Height = 44, Margin = new Thickness(0, 0, 10, 0) });
        content.Children.Add(new TextBlock
        {
            Text = "Zenvitor", FontSize = 26, FontWeight = FontWeights.SemiBold,
            Foreground = OperationsUi.Brush("#5C0A24"), VerticalAlignment = VerticalAlignment.Center
        });
        Child = new Viewbox
        {
            Child = content, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(20, 10, 20, 10)
        };
    }
}
