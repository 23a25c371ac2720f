/*
 * Wraps an EntityDetailView in a borderless, resizable window whose size is fitted to the work
 * area. The window has no system caption, so dragging, minimizing, maximizing and closing come
 * from the card's own header. A search request is raised to subscribers and then closes the
 * window. Closing is cancelled unless the card's ConfirmClose agrees, and the card is disposed
 * after the window closes.
 */
using System.Data;
using System.Windows;
using System.Windows.Shell;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Application.TaxIdentity;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.ViewModels;

namespace Zenvitor.Erp.Desktop;

/// <summary>Stand-alone borderless window hosting an entity card.</summary>
public sealed class EntityDetailWindow : Window
{
    private readonly EntityDetailView _view;

    public EntityDetailWindow(DataRow row, MasterKind kind, IOperationsReader reader,
        ITaxIdentityLookupService? taxLookup = null)
    {
        _view = new EntityDetailView(row, kind, reader, taxLookup);
        Content = _view;
        Title = $"Zenvitor ERP • Ficha de Entidade • {_view.ViewModel.EntityId}";
        Icon = ZenvitorWindowIcon.Source;
        // The design size is clamped to the work area, and the minimums never exceed the result.
        // For example, on a 1280×720 work area the window becomes 1280×720 with MinWidth 1080 and
        // MinHeight 650.
        Width = Math.Min(1672, SystemParameters.WorkArea.Width);
        Height = Math.Min(941, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(1080, Width);
        MinHeight = Math.Min(650, Height);
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A caption height of 0 gives the system no drag area. The 5-pixel border keeps edge
        // resizing available despite WindowStyle.None.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(5),
            GlassFrameThickness = new Thickness(0),
        });
        _view.CloseRequested += (_, _) => Close();
        // SearchRequested is raised before Close, so subscribers act while the card is still open.
        // That close still goes through ConfirmClose and can be cancelled.
        _view.SearchRequested += (_, e) =>
        {
            SearchRequested?.Invoke(this, e);
            Close();
        };
        // Cancelling here also blocks the closes triggered by CloseRequested, search and Escape.
        Closing += (_, e) => e.Cancel = !_view.ConfirmClose();
        Closed += (_, _) => _view.Dispose();
        WindowPlacement.Attach(this, "EntityDetail", positionOnly: false);
    }

    /// <summary>View model of the hosted card.</summary>
    public EntityDetailViewModel ViewModel => _view.ViewModel;

    /// <summary>Entity chosen with the card's Use action, if any.</summary>
    public int? SelectedEntityId => _view.SelectedEntityId;

    public event EventHandler? SearchRequested;
}
