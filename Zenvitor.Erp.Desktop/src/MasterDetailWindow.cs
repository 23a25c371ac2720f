/*
 * Shows one data row in a MasterRecordView inside a window sized to the screen's work area. The
 * window closes when the view asks to close or to search; a search request is first raised as this
 * window's SearchRequested. The view is disposed once the window has closed.
 */
using System.Data;
using System.Windows;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop;

public sealed class MasterDetailWindow : Window
{
    public MasterDetailWindow(DataRow row, MasterKind kind)
    {
        View = new MasterRecordView(row, kind);
        Content = View;
        Title = $"Zenvitor ERP • {View.Heading}";
        Icon = ZenvitorWindowIcon.Source;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        // The size is capped by the work area: a 1280-wide area gives Width 1100, a 1024-wide area
        // gives 1024.
        Width = Math.Min(1100, SystemParameters.WorkArea.Width);
        Height = Math.Min(780, SystemParameters.WorkArea.Height);
        // The minimums are clamped to the chosen size, so MinWidth never exceeds Width even on a
        // small work area.
        MinWidth = Math.Min(650, Width);
        MinHeight = Math.Min(500, Height);
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        View.CloseRequested += (_, _) => Close();
        View.SearchRequested += (_, _) =>
        {
            // Subscribers are notified before Close runs, so they can act while this window still
            // exists.
            SearchRequested?.Invoke(this, EventArgs.Empty);
            Close();
        };
        Closed += (_, _) => View.Dispose();
        WindowPlacement.Attach(this, "MasterDetail");
    }

    public MasterRecordView View { get; }
    public event EventHandler? SearchRequested;
}
