/*
 * Adds a private three-member enum to the partial HumanResourcesView control.
 */
using System.Windows.Controls;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    /// <summary>
    /// Nested and private, so only HumanResourcesView code sees it.
    /// </summary>
    private enum RubricFormulaMode { Composition, Expression, Legacy }
}
