/*
 * Four print element kinds with fixed values; Text is zero and the default.
 */
namespace Zenvitor.Erp.Desktop.Controls;

internal enum PrintElementKind
{
    Text = 0,
    Logo = 1,
    Items = 2,
    TaxSummary = 3,
}
