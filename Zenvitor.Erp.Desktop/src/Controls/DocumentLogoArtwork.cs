namespace Zenvitor.Erp.Desktop.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// The brand at the left end of the document editor's hero, drawn on the wine band itself: the
/// mark and the product name. It shrinks with the size the hero gives it and never grows past its
/// design size.
/// </summary>
public sealed class DocumentLogoArtwork : Viewbox
{
    public DocumentLogoArtwork()
    {
        Stretch = Stretch.Uniform;
        StretchDirection = StretchDirection.DownOnly;
        var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 10, 20, 10) };
        content.Children.Add(new BrandMark { Width = 40, Height = 44, Margin = new Thickness(0, 0, 10, 0) });
        content.Children.Add(new TextBlock
        {
            Text = "Zenvitor", FontSize = 26, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center
        });
        Child = content;
    }
}
