/*
 * Hosts one article record as a WPF control that can sit in its own window or be docked inside
 * another view, over an ArticleDetailViewModel built from a DataRow and an IOperationsReader. The
 * view handles presentation and user confirmation, and the view model does the loading, editing
 * and saving. ApplyLayout rearranges one set of named XAML elements into four layouts by changing
 * grid rows, columns, spans, panels and visibility, not by swapping templates. Refresh, save,
 * close and Escape all check the saving and unsaved-changes state first. Every async call receives
 * the token of _lifetime, which Dispose cancels. ArticleFieldTemplateSelector picks the editable
 * or read-only template for each field.
 */
using System.Collections;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.ViewModels;

namespace Zenvitor.Erp.Desktop;

public partial class ArticleDetailView : UserControl, IDisposable
{
    /// <summary>
    /// Dispose cancels and then disposes this source; the token is copied in the constructor
    /// because reading Token from a disposed source throws ObjectDisposedException.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _cancellationToken;
    private readonly ArticleDetailViewModel _viewModel;
    /// <summary>
    /// Set only by DockEmbedded and never cleared; while true, the title-bar handlers leave the
    /// host window alone.
    /// </summary>
    private bool _embedded;
    private bool _disposed;

    /// <summary>
    /// The order here is the order shown in the selector; the constructor's First call throws if
    /// initialLayout has no entry in this list.
    /// </summary>
    public IReadOnlyList<Proposal> Proposals { get; } =
    [
        new(ArticleLayout.Legacy, "A · Clássica por separadores"),
        new(ArticleLayout.Entity, "B · Ficha em duas colunas"),
        new(ArticleLayout.Stock, "C · Operações de stock"),
        new(ArticleLayout.Commercial, "D · Preços em destaque")
    ];

    public ArticleDetailView(
        DataRow row,
        IOperationsReader reader,
        ArticleLayout initialLayout = ArticleLayout.Legacy)
    {
        _cancellationToken = _lifetime.Token;
        _viewModel = new ArticleDetailViewModel(row, reader);
        InitializeComponent();
        DataContext = _viewModel;
        // Forwarding stops after Dispose, so a save that completes after the view is gone does not
        // reach Saved subscribers.
        _viewModel.Saved += (id, code) =>
        {
            if (!_disposed)
                Saved?.Invoke(id, code);
        };
        // The layout is also applied directly below; applying it twice is harmless because
        // ApplyLayout only assigns properties.
        ProposalSelector.SelectedItem = Proposals.First(proposal => proposal.Layout == initialLayout);
        ApplyLayout(initialLayout);
        Loaded += OnLoaded;
        PreviewKeyDown += HandleKeys;
    }

    public ArticleLayout SelectedLayout { get; private set; }
    public ArticleDetailViewModel ViewModel => _viewModel;
    public bool IsSaving => _viewModel.IsSaving;
    public bool HasUnsavedChanges => _viewModel.HasUnsavedChanges;

    /// <summary>
    /// Non-interactive check; ConfirmClose is the variant that asks the user.
    /// </summary>
    public bool CanClose => !IsSaving && !HasUnsavedChanges;

    public int? SavedArticleId => _viewModel.SavedArticleId;

    public event EventHandler? SearchRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? NewRequested;
    public event Action<int, string>? Saved;

    /// <summary>
    /// Purchases maps to tab index 1 and every other target to tab 0. When this runs before Loaded,
    /// SectionChanged skips loading and OnLoaded loads the purchases instead.
    /// </summary>
    public void SelectQuickAccessSection(DocumentArticleQuickAccess target)
    {
        if (!_disposed)
            SectionTabs.SelectedIndex = target == DocumentArticleQuickAccess.Purchases ? 1 : 0;
    }

    /// <summary>
    /// One-way switch: the header row collapses to zero height, the alternate proposal selector
    /// appears, and the root is fixed at 788 units high.
    /// </summary>
    public void DockEmbedded()
    {
        _embedded = true;
        HeaderRow.Height = new GridLength(0);
        HeaderBar.Visibility = Visibility.Collapsed;
        EmbeddedProposalSelector.Visibility = Visibility.Visible;
        RootGrid.Height = 788;
    }

    /// <summary>
    /// Repeat calls return at once; cancelling signals every async view-model call that was started
    /// with _cancellationToken.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.RefreshAsync(_cancellationToken);
        // SectionChanged skips a section chosen before the load (a document line's purchases), so
        // the purchases tab loads here when it is the visible tab.
        if (SectionTabs.SelectedIndex == 1)
            await _viewModel.LoadPurchasesAsync(_cancellationToken);
    }

    private void ProposalChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers selection changes raised while InitializeComponent is still
        // assigning the named elements.
        if (ClassificationCard is not null &&
            ProposalSelector.SelectedItem is Proposal proposal)
            ApplyLayout(proposal.Layout);
    }

    /// <summary>
    /// Worked example for Stock: ClassificationRow 0, LeftColumn 0, RightColumn 315, and the card
    /// moves to row 1, column 2, span 1, with a 14-unit left margin; the tabs take column 0 with
    /// span 2 and a strip docked left. For Legacy: row 119, both side columns 0, and the card at
    /// row 0, column 0, span 3.
    /// </summary>
    private void ApplyLayout(ArticleLayout layout)
    {
        SelectedLayout = layout;
        bool legacy = layout == ArticleLayout.Legacy;
        bool entity = layout == ArticleLayout.Entity;
        bool stock = layout == ArticleLayout.Stock;
        bool commercial = layout == ArticleLayout.Commercial;
        ClassificationRow.Height = new GridLength(legacy ? 119 : 0);
        LeftColumn.Width = new GridLength(entity ? 356 : 0);
        RightColumn.Width = new GridLength(stock ? 315 : commercial ? 359 : 0);
        Grid.SetRow(ClassificationCard, legacy ? 0 : 1);
        Grid.SetColumn(ClassificationCard, legacy || entity ? 0 : 2);
        Grid.SetColumnSpan(ClassificationCard, legacy ? 3 : 1);
        ClassificationCard.Margin = legacy
            ? new Thickness(0, 0, 0, 10)
            : entity
                ? new Thickness(0, 0, 14, 0)
                : new Thickness(14, 0, 0, 0);
        // FindResource throws if the "Navy" resource is not found, and the cast requires it to be
        // a Brush.
        ClassificationCard.Background = commercial ? (System.Windows.Media.Brush)FindResource("Navy")
            : System.Windows.Media.Brushes.White;
        ClassificationCard.Padding = legacy
            ? new Thickness(17, 10, 5, 6)
            : new Thickness(19, 17, 7, 17);
        System.Windows.Documents.TextElement.SetForeground(ClassificationText,
            commercial ? System.Windows.Media.Brushes.White : Foreground);
        ClassificationFields.ItemsPanel = legacy
            ? (ItemsPanelTemplate)FindResource("ClassificationStrip")
            : (ItemsPanelTemplate)FindResource("TwoColumns");
        // In Legacy the picker sits beside the fields in a star column; elsewhere that column
        // collapses to 0 and the picker moves below, into row 1, column 0.
        SubfamilyPickerColumn.Width = new GridLength(legacy ? 1 : 0, GridUnitType.Star);
        Grid.SetRow(SubfamilyPicker, legacy ? 0 : 1);
        Grid.SetColumn(SubfamilyPicker, legacy ? 1 : 0);
        // Each side panel and its central counterpart are set as opposites, so exactly one stock
        // view and one commercial view is visible.
        SideStock.Visibility = entity || stock ? Visibility.Visible : Visibility.Collapsed;
        CentralStock.Visibility = entity || stock ? Visibility.Collapsed : Visibility.Visible;
        SideCommercial.Visibility = commercial ? Visibility.Visible : Visibility.Collapsed;
        CommercialCard.Visibility = commercial ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumnSpan(BarcodeCard, commercial ? 3 : 1);
        BarcodeFields.ItemsPanel = legacy || commercial
            ? (ItemsPanelTemplate)FindResource("FourColumns")
            : (ItemsPanelTemplate)FindResource("TwoColumns");
        CommercialFields.ItemsPanel = legacy
            ? (ItemsPanelTemplate)FindResource("FourColumns")
            : (ItemsPanelTemplate)FindResource("TwoColumns");
        Grid.SetColumn(SectionTabs, entity ? 1 : 0);
        Grid.SetColumnSpan(SectionTabs, legacy ? 3 : entity ? 1 : 2);
        SectionTabs.TabStripPlacement = stock ? Dock.Left : Dock.Top;
        SectionTabs.Margin = entity || stock || commercial ? new Thickness(0, 0, 0, 1) : new Thickness(0);
        IdentityBand.Margin = commercial ? new Thickness(20, 20, 20, 12) : new Thickness(20, 15, 20, 12);
    }

    public async Task RequestRefreshAsync()
    {
        if (_disposed || !_viewModel.CanRefresh)
            return;
        // When a save outcome is unknown, the edit is dropped and the method returns without
        // rereading the record.
        if (_viewModel.IsSaveOutcomeUncertain)
        {
            _viewModel.CancelEdit();
            return;
        }
        if (_viewModel.IsEditing)
        {
            // Answering anything but Yes keeps the edits and skips the refresh; with no unsaved
            // changes the edit is cancelled without asking.
            if (HasUnsavedChanges && Zenvitor.Erp.Desktop.Controls.ZenvitorMessageBox.Show(Window.GetWindow(this),
                    "Descartar as alterações e reler a ficha do artigo?", "Actualizar artigo",
                    MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            _viewModel.CancelEdit();
        }

        await _viewModel.RefreshAsync(_cancellationToken);
        // Purchases are reloaded only while their tab is visible.
        if (SectionTabs.SelectedIndex == 1)
            await _viewModel.LoadPurchasesAsync(_cancellationToken);
    }

    private async void SectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs, so only events raised
        // by the tab control itself are handled.
        if (!ReferenceEquals(e.Source, sender))
            return;
        if (IsLoaded && SectionTabs.SelectedIndex == 1)
            await _viewModel.LoadPurchasesAsync(_cancellationToken);
    }

    /// <summary>
    /// Makes the header act as a title bar: a double-click toggles maximize and a single left press
    /// drags. The loop walks up from the pressed element, so presses inside a button or combo box
    /// are ignored.
    /// </summary>
    private void TitleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_embedded || e.ChangedButton != MouseButton.Left ||
            e.OriginalSource is not System.Windows.Media.Visual source)
            return;
        for (DependencyObject? cursor = source; cursor is not null;
             cursor = System.Windows.Media.VisualTreeHelper.GetParent(cursor))
            if (cursor is System.Windows.Controls.Primitives.ButtonBase or ComboBox)
                return;
        Window? window = Window.GetWindow(this);
        // Dragging starts only from the Normal state; a maximized window just ignores a single
        // press.
        if (e.ClickCount == 2)
            MaximizeClick(sender, e);
        else if (window?.WindowState == WindowState.Normal)
            window.DragMove();
    }

    private void MinimizeClick(object sender, RoutedEventArgs e)
    {
        if (!_embedded)
        {
            Window? window = Window.GetWindow(this);
            if (window is not null)
                window.WindowState = WindowState.Minimized;
        }
    }

    private void MaximizeClick(object sender, RoutedEventArgs e)
    {
        if (!_embedded)
        {
            Window? window = Window.GetWindow(this);
            if (window is not null)
                window.WindowState = window.WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
        }
    }

    private void CloseClick(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void RefreshClick(object sender, RoutedEventArgs e)
    {
        await RequestRefreshAsync();
    }

    private void SearchClick(object sender, RoutedEventArgs e)
    {
        if (IsSaving)
            return;
        SearchRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Always false while a save runs, without prompting. Otherwise true when nothing is unsaved or
    /// the user answers Yes, and the prompt text depends on whether the last save outcome is still
    /// uncertain.
    /// </summary>
    public bool ConfirmClose()
    {
        return !IsSaving && (!HasUnsavedChanges || ZenvitorMessageBox.Show(Window.GetWindow(this),
            _viewModel.IsSaveOutcomeUncertain
                ? "O resultado da gravação ainda não foi confirmado. Fechar a ficha sem repetir Guardar?"
                : "Existem alterações por guardar. Fechar e descartá-las?",
            "Ficha de artigo", MessageBoxButton.YesNo, MessageBoxImage.None,
            MessageBoxResult.None) == MessageBoxResult.Yes);
    }

    public async Task SaveCurrentAsync()
    {
        if (_disposed || IsSaving)
            return;
        // Commits the pending cell and then the row of the price grid, so typed values reach the
        // view model; if either commit fails, nothing is saved.
        if (!EditablePricesGrid.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !EditablePricesGrid.CommitEdit(DataGridEditingUnit.Row, true))
            return;
        await _viewModel.SaveAsync(_cancellationToken);
    }

    private async void EditClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.BeginEditAsync(_cancellationToken);
    }

    private async void SaveClick(object sender, RoutedEventArgs e)
    {
        await SaveCurrentAsync();
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        if (IsSaving)
            return;
        if (HasUnsavedChanges && ZenvitorMessageBox.Show(Window.GetWindow(this),
                "Descartar as alterações feitas nesta ficha?", "Cancelar alteração",
                MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None) != MessageBoxResult.Yes)
            return;
        _viewModel.CancelEdit();
    }

    private void NewClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanRequestNew)
            return;
        NewRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddPriceClick(object sender, RoutedEventArgs e)
    {
        _viewModel.AddPriceRow();
    }

    private void RemovePriceClick(object sender, RoutedEventArgs e)
    {
        // Passes null when the selection is not an ArticlePriceEditor.
        _viewModel.RemoveNewPriceRow(EditablePricesGrid.SelectedItem as ArticlePriceEditor);
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so these shortcuts run before the focused child sees the key. While
    /// the subfamily picker is open, every key is left to it.
    /// </summary>
    private async void HandleKeys(object sender, KeyEventArgs e)
    {
        if (SubfamilyPicker.IsOpen)
            return;

        if (e.Key == Key.Escape && !ProposalSelector.IsDropDownOpen && !EmbeddedProposalSelector.IsDropDownOpen)
        {
            // Escape is left to any open drop-down, so closing a list does not also cancel the
            // edit or close the view.
            if (Descendants(this).OfType<ComboBox>().Any(combo => combo.IsDropDownOpen))
                return;
            e.Handled = true;
            if (_viewModel.IsEditing)
                CancelClick(sender, e);
            else
                CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (DesktopShortcuts.Matches(ShortcutAction.Refresh, e))
        {
            e.Handled = true;
            // The key is still marked handled on auto-repeat, but only the first press starts a
            // refresh.
            if (!e.IsRepeat)
                await RequestRefreshAsync();
        }
        else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            SearchClick(sender, e);
        }
        else if (DesktopShortcuts.Matches(ShortcutAction.Save, e))
        {
            e.Handled = true;
            // The button's enabled state gates the shortcut, so the keyboard cannot save when the
            // button could not.
            if (!e.IsRepeat && SaveArticleButton.IsEnabled)
                await SaveCurrentAsync();
        }
    }

    /// <summary>
    /// Lazy, recursive, pre-order walk of the visual tree that yields root first.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (DependencyObject child in Descendants(System.Windows.Media.VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }

    public sealed record Proposal(ArticleLayout Layout, string Name);
}

public sealed class ArticleFieldTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// Uses "EditField" for ArticleEditField items and ReadOnlyTemplateKey (default "Field") for
    /// everything else, resolved upward from the container. Returns null when the container is not
    /// a FrameworkElement, and FindResource throws if the key is missing.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (container is not FrameworkElement element)
            return null;
        return (DataTemplate)element.FindResource(
            item is ArticleEditField ? "EditField" : ReadOnlyTemplateKey);
    }

    public string ReadOnlyTemplateKey { get; set; } = "Field";
}
