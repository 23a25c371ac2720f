/*
 * A master-data card control for clients, suppliers, third parties and entities. The constructor
 * builds the view model from a DataRow and wires the history panel. The card loads its data once,
 * on the first Loaded. Closing, refreshing and the save shortcut all consider two sources of
 * state: the view model and the history panel. Close and refresh refuse to run while either one is
 * saving, and they prompt before discarding unsaved work. Tax identity lookup results are observed
 * through PropertyChanged and shown once each in a dialog posted to the dispatcher. Dispose
 * cancels the shared lifetime token and releases only what the card owns. Hosts react to
 * SearchRequested and CloseRequested and read SelectedEntityId.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Application.TaxIdentity;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.ViewModels;
using Zenvitor.Erp.Infrastructure.MySql.TaxIdentity;

namespace Zenvitor.Erp.Desktop;

/// <summary>Embeddable master-data card shared by stand-alone card windows and workspace tabs.</summary>
public partial class EntityDetailView : UserControl, IDisposable
{
    /// <summary>
    /// This token is passed to every LoadAsync call and is checked by the deferred lookup dialog.
    /// It is cancelled in Dispose, so work started by the card stops after teardown.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly IOperationsReader _reader;
    private readonly ITaxIdentityLookupService _taxLookup;
    /// <summary>
    /// This is true only when the constructor created the lookup service itself. A service supplied
    /// by the caller is never disposed here.
    /// </summary>
    private readonly bool _ownsTaxLookup;
    /// <summary>
    /// Holds the last result shown. It is compared by reference, so repeated notifications carrying
    /// the same result object open no second dialog.
    /// </summary>
    private TaxIdentityLookupResult? _displayedTaxLookup;
    /// <summary>
    /// Loaded fires again each time the control re-enters a visual tree. This flag limits the
    /// automatic load to the first time.
    /// </summary>
    private bool _loaded;
    private bool _disposed;

    public EntityDetailView(DataRow row, MasterKind kind, IOperationsReader reader,
        ITaxIdentityLookupService? taxLookup = null)
    {
        _reader = reader;
        _ownsTaxLookup = taxLookup is null;
        _taxLookup = taxLookup ?? TaxIdentityLookupService.CreateDefault();
        ViewModel = new EntityDetailViewModel(row, _taxLookup);
        InitializeComponent();
        DataContext = ViewModel;
        // HistoryPanel exists only after InitializeComponent. The reader is cast with "as", so a
        // reader that does not implement IEntityHistoryService passes null.
        HistoryPanel.Configure(reader as IEntityHistoryService, ViewModel.EntityId);
        // Any MasterKind value not listed falls through to the client heading.
        WindowHeading.Text = kind switch
        {
            MasterKind.Suppliers => "Ficha de Fornecedor",
            MasterKind.ThirdParties => "Ficha de Terceiro",
            MasterKind.Entities => "Ficha de Entidade",
            _ => "Ficha de Cliente",
        };
        Loaded += async (_, _) =>
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            await ViewModel.LoadAsync(_reader, _lifetime.Token);
        };
        // Dispose removes this subscription.
        ViewModel.PropertyChanged += TaxLookupChanged;
        // PreviewKeyDown tunnels, so the card sees shortcuts before the focused child control
        // handles them.
        PreviewKeyDown += HandleKeys;
    }

    public EntityDetailViewModel ViewModel { get; }

    /// <summary>
    /// Element the save shortcut belongs to: the history panel while it is active, otherwise
    /// the whole card.
    /// </summary>
    internal DependencyObject SaveShortcutScope => ViewModel.IsHistory ? HistoryPanel : this;

    public event EventHandler? SearchRequested;
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Set only by UseEntityClick. It stays null when the card closes any other way.
    /// </summary>
    public int? SelectedEntityId { get; private set; }

    /// <summary>Hides the local title bar when the card is hosted inside a tab.</summary>
    public void DockEmbedded()
    {
        LocalHeader.Visibility = Visibility.Collapsed;
        // The header row is zeroed as well as collapsed, so no empty band remains above the
        // canvas.
        CanvasRoot.RowDefinitions[0].Height = new GridLength(0);
        CanvasRoot.Height = 873;
    }

    /// <summary>
    /// Refuses to close while a save is running and asks before discarding unsaved changes.
    /// </summary>
    public bool ConfirmClose()
    {
        // A save running in either the card or the history panel blocks closing without any
        // prompt.
        if (ViewModel.IsSaving || HistoryPanel.IsSaving)
        {
            return false;
        }

        // The prompt appears only when one of the two has unsaved work. It passes No as the
        // default result, and only an explicit Yes allows the close.
        return (!ViewModel.HasUnsavedChanges && !HistoryPanel.HasUnsavedDraft) ||
            ZenvitorMessageBox.Show(Window.GetWindow(this),
                "Existem alterações por guardar. Pretende descartá-las e fechar esta ficha?",
                "Alterações por guardar", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public void Dispose()
    {
        // Guarded so that a repeated Dispose call does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The token is cancelled before the source is disposed. Calling Cancel on an already
        // disposed CancellationTokenSource would throw.
        _lifetime.Cancel();
        HistoryPanel.Dispose();
        ViewModel.PropertyChanged -= TaxLookupChanged;
        _lifetime.Dispose();
        // The service is disposed only if it is one the card created and it actually implements
        // IDisposable.
        if (_ownsTaxLookup && _taxLookup is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// Reloads both the master details and the independently paged history. Any dirty editor
    /// or locally added file must be made explicit because refreshing discards those drafts.
    /// </summary>
    public async Task RequestRefreshAsync()
    {
        // While saving, a refresh request is ignored silently, with no prompt.
        if (ViewModel.IsSaving || HistoryPanel.IsSaving)
        {
            return;
        }

        if ((ViewModel.HasUnsavedChanges || HistoryPanel.HasUnsavedDraft) &&
            ZenvitorMessageBox.Show(Window.GetWindow(this),
                "Pretende descartar as alterações e reler a ficha?",
                "Actualizar ficha", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Drafts are discarded first. Then the master details load, and only after that does the
        // history page refresh; the two steps run one after the other.
        ViewModel.CancelEdit();
        HistoryPanel.DiscardDraft();
        await ViewModel.LoadAsync(_reader, _lifetime.Token);
        await HistoryPanel.RefreshAsync();
    }

    /// <summary>Shows each new tax identity lookup result in a dialog.</summary>
    private void TaxLookupChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means that every property changed, so those notifications
        // also trigger the check.
        if (e.PropertyName is not (null or "" or nameof(EntityDetailViewModel.TaxLookupResult)))
        {
            return;
        }

        var result = ViewModel.TaxLookupResult;
        // Reference comparison means a new result object is still shown even when its values equal
        // the previous one.
        if (result is null || ReferenceEquals(_displayedTaxLookup, result))
        {
            return;
        }

        // The result is recorded before the dialog is posted. A second notification arriving
        // before the dispatcher runs therefore does not queue a second dialog.
        _displayedTaxLookup = result;
        // The dialog is deferred out of the PropertyChanged callback. ShowDialog blocks, so
        // running it inline would stall the code that raised the notification.
        Dispatcher.BeginInvoke(() =>
        {
            // These checks run again when the posted action executes. If the card was disposed or
            // hidden, or a newer result replaced this one, the dialog is skipped, and this result
            // is never shown later.
            if (!_disposed && IsVisible && !_lifetime.IsCancellationRequested &&
                ReferenceEquals(ViewModel.TaxLookupResult, result))
            {
                new TaxIdentityResultWindow(result, ViewModel.EntityName)
                {
                    Owner = Window.GetWindow(this),
                }.ShowDialog();
            }
        });
    }

    private void TitleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Walks up from the clicked element. A press on any button inside the title area is left
        // to that button rather than starting a drag or a maximize.
        for (DependencyObject? current = source;
             current is not null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase)
            {
                return;
            }
        }

        // A double-click toggles maximize, the same as the maximize button.
        if (e.ClickCount == 2)
        {
            MaximizeClick(sender, e);
            return;
        }

        // DragMove needs the left button held down, which the check at the top of this method
        // ensures. The null check covers the case where the card has no host window.
        Window.GetWindow(this)?.DragMove();
    }

    private void MinimizeClick(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is { } owner)
        {
            owner.WindowState = WindowState.Minimized;
        }
    }

    private void MaximizeClick(object sender, RoutedEventArgs e) => SetMaximized();

    private void SetMaximized()
    {
        if (Window.GetWindow(this) is { } owner)
        {
            // Toggles between maximized and normal. A minimized window becomes maximized.
            owner.WindowState = owner.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private async void TabClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag is the tab name passed to the view model.
        if (sender is RadioButton { Tag: string target })
        {
            await ViewModel.SelectTabAsync(target);
        }
    }

    private void FullCardClick(object sender, RoutedEventArgs e)
    {
        // Both buttons open the same menu, anchored below whichever button was clicked.
        OpenSectionMenu((FrameworkElement)sender);
    }

    private void MoreClick(object sender, RoutedEventArgs e)
    {
        OpenSectionMenu((FrameworkElement)sender);
    }

    /// <summary>
    /// Lists every card section, followed by a command that reloads the card.
    /// </summary>
    private void OpenSectionMenu(FrameworkElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom, MinWidth = 235 };
        // Each label maps to the Tag value used by the tab radio buttons and by SelectTabAsync.
        IEnumerable<(string Label, string Tab)> hiddenSections =
        [
            ("Identificação e contactos", "Geral"),
            ("Condições comerciais", "Comercial"),
            ("Conta corrente", "Conta corrente"),
            ("Documentos da entidade", "Documentos"),
            ("Histórico CRM", "Histórico"),
            ("Ficheiros", "Ficheiros"),
        ];
        foreach (var (label, tab) in hiddenSections)
        {
            var item = new MenuItem { Header = label, Padding = new Thickness(12, 7, 12, 7) };
            item.Click += async (_, _) => await ActivateTabAsync(tab);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var refresh = new MenuItem { Header = "Actualizar dados", Padding = new Thickness(12, 7, 12, 7) };
        refresh.Click += async (_, _) => await RequestRefreshAsync();
        menu.Items.Add(refresh);
        menu.IsOpen = true;
    }

    /// <summary>Checks the tab button matching the target before selecting that tab.</summary>
    private async Task ActivateTabAsync(string target)
    {
        // Uses an ordinal Tag match so that the tab strip mirrors a choice made from the menu. A
        // target that matches no Tag leaves all six buttons unchecked.
        foreach (var radio in new[] { Tab0, Tab1, Tab2, Tab3, Tab4, Tab5 })
        {
            radio.IsChecked = string.Equals(radio.Tag as string, target, StringComparison.Ordinal);
        }

        await ViewModel.SelectTabAsync(target);
    }

    private void SearchClick(object sender, RoutedEventArgs e) => SearchRequested?.Invoke(this, EventArgs.Empty);

    private void UseEntityClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when the entity cannot be used, so SelectedEntityId stays null.
        if (!ViewModel.CanUseEntity)
        {
            return;
        }

        // The id is set before CloseRequested is raised, so hosts reading it while closing see the
        // chosen entity.
        SelectedEntityId = ViewModel.EntityId;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void HandleKeys(object sender, KeyEventArgs e)
    {
        // When a combo box drop-down is open anywhere in the card, Escape is left unhandled so
        // that it reaches the combo box instead of closing the card.
        if (e.Key == Key.Escape && !HasOpenCombo(this))
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        else if (DesktopShortcuts.Matches(ShortcutAction.Save, e))
        {
            // The event is marked handled before the repeat check, so a held key is also kept from
            // children. Only the first press saves.
            e.Handled = true;
            if (e.IsRepeat)
            {
                return;
            }

            // When the history tab is active the shortcut saves the history panel's draft;
            // otherwise it saves the card.
            if (ViewModel.IsHistory)
            {
                await HistoryPanel.SaveDraftAsync();
            }
            else
            {
                await ViewModel.SaveAsync();
            }
        }
        else if (DesktopShortcuts.Matches(ShortcutAction.Refresh, e))
        {
            e.Handled = true;
            if (!e.IsRepeat)
            {
                await RequestRefreshAsync();
            }
        }
        else if (e.Key == Key.F && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchClick(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A depth-first search of the whole visual tree that stops at the first open drop-down.
    /// </summary>
    private static bool HasOpenCombo(DependencyObject element)
    {
        if (element is ComboBox { IsDropDownOpen: true })
        {
            return true;
        }

        var children = VisualTreeHelper.GetChildrenCount(element);
        for (var index = 0; index < children; index++)
        {
            if (HasOpenCombo(VisualTreeHelper.GetChild(element, index)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Handles generated document columns. Only text columns get a new binding; other column types
    /// keep their defaults.
    /// </summary>
    private void DocumentColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.Column is not DataGridTextColumn column)
        {
            return;
        }

        // All text columns format with the pt-AO culture, so numbers and dates follow that
        // culture's conventions.
        var binding = new Binding(e.PropertyName)
        {
            ConverterCulture = CultureInfo.GetCultureInfo("pt-AO"),
        };
        if (e.PropertyName == "Total")
        {
            // The total shows with two decimals, using pt-AO separators.
            binding.StringFormat = "N2";
            e.Column.MinWidth = 160;
        }
        if (e.PropertyName == "Data")
        {
            binding.Converter = new DocumentDateConverter();
            e.Column.MinWidth = 130;
        }

        if (e.PropertyName is "Entidade" or "NIF")
        {
            e.Column.MinWidth = 190;
        }

        // The binding is replaced even when no special case applied, so every text column uses the
        // same culture.
        column.Binding = binding;
    }

    /// <summary>Shows parsable date values as dd/MM/yyyy and leaves other values unchanged.</summary>
    private sealed class DocumentDateConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The value goes through invariant text and is parsed back. A DateTime value therefore
            // renders as day/month/year, while text that does not parse is returned unchanged, and
            // null stays null.
            return DateTime.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date.ToString("dd/MM/yyyy", culture)
                : value!;
        }

        /// <summary>
        /// The converter is display-only; DoNothing leaves the source untouched.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter,
            CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
    }
}
