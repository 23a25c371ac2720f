/*
 * Loads the application icon from its pack resource lazily, on first access to Source. It is
 * decoded fully on load and frozen, so every window shares one instance.
 */
namespace Zenvitor.Erp.Desktop.Controls;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Shares the application-package icon with every native desktop presentation surface.
/// </summary>
public static class ZenvitorWindowIcon
{
    private static readonly Lazy<ImageSource> Icon = new(() =>
    {
        var frame = BitmapFrame.Create(
            new Uri("pack://application:,,,/Zenvitor.Erp.Desktop;component/Assets/Zenvitor.ico", UriKind.Absolute),
            BitmapCreateOptions.None,
            BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    });

    public static ImageSource Source => Icon.Value;
}
