/*
 * Two remembered states with fixed values; Normal is zero and the default.
 */
namespace Zenvitor.Erp.Desktop.Controls;

public enum RememberedWindowState
{
    Normal = 0,
    Maximized = 1,
}
