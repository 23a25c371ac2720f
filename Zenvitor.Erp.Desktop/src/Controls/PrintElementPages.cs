/*
 * Three page choices with fixed values; First is zero and so the default.
 */
namespace Zenvitor.Erp.Desktop.Controls;

internal enum PrintElementPages
{
    First = 0,
    Every = 1,
    Last = 2,
}
