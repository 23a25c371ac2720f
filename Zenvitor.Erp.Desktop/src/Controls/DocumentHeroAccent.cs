namespace Zenvitor.Erp.Desktop.Controls;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Decoration behind the document editor's wine hero: the wave lines of the sign-in backdrop,
/// stretched over the whole band. It takes no clicks, so the controls above it stay usable.
/// </summary>
public sealed class DocumentHeroAccent : Border
{
    public DocumentHeroAccent()
    {
        IsHitTestVisible = false;
        Child = new WaveBackdrop { Opacity = 0.8 };
    }
}
