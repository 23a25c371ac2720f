/*
 * Shows an article card by hosting an ArticleDetailView as the whole content of a window. The
 * window's XAML size is fitted to the screen's work area. The view's search and close requests are
 * passed on, and closing is cancelled when the view's ConfirmClose returns false. The view is
 * disposed once the window has closed.
 */
using System.Windows;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;

namespace Zenvitor.Erp.Desktop;

public partial class ArticleDetailWindow : Window
{
    public ArticleDetailWindow(
        System.Data.DataRow row,
        IOperationsReader reader,
        ArticleLayout initialLayout = ArticleLayout.Legacy)
    {
        InitializeComponent();
        View = new ArticleDetailView(row, reader, initialLayout);
        Content = View;
        DataContext = View.ViewModel;
        Title = "Zenvitor ERP · Ficha de Artigo · " + View.ViewModel.Code;
        Icon = ZenvitorWindowIcon.Source;
        // The XAML sizes are clamped after InitializeComponent. For example, a XAML width of 1600
        // on a 1366-wide work area becomes 1366.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        // The minimums are lowered to the clamped size so that MinWidth and MinHeight never exceed
        // Width and Height.
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        View.SearchRequested += (_, _) => SearchRequested?.Invoke(this, EventArgs.Empty);
        View.CloseRequested += (_, _) => Close();
        // Cancelling here keeps the window open, so Closed and the Dispose call in its handler
        // only run after the view agrees to close.
        Closing += (_, args) =>
        {
            if (!View.ConfirmClose())
            {
                args.Cancel = true;
            }
        };
        Closed += (_, _) => View.Dispose();
        WindowPlacement.Attach(this, "ArticleDetail", positionOnly: false);
    }

    public ArticleDetailView View { get; }

    public ArticleLayout SelectedLayout => View.SelectedLayout;

    public event EventHandler? SearchRequested;
}
