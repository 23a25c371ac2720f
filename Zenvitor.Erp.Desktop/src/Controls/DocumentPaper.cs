/*
 * Six paper choices with fixed integer values; A4 is zero and so the default.
 */
namespace Zenvitor.Erp.Desktop.Controls;

internal enum DocumentPaper
{
    A4 = 0,
    A5 = 1,
    Roll58 = 2,
    Roll72 = 3,
    Roll80 = 4,
    Custom = 5,
}
