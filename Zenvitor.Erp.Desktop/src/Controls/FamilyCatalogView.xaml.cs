/*
 * Shows the family and subfamily catalogue. A tree selection sets _selection, LoadDetailsAsync
 * fetches that entry's details and one page of its articles from the workspace reader cast to
 * IFamilyCatalogService, and UpdateState redraws every text, the article list and each button's
 * enabled state from _details, _page, _permissions and _busy. Permissions are read again each time
 * the view becomes visible. A result is dropped if it arrives after the reader has changed or
 * after a newer request has started. Creating and editing go through FamilyEditWindow and deleting
 * through a confirmation box; each success rebuilds the workspace tree through ReloadAsync and
 * then reloads the details.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.ViewModels;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// The family catalogue of the workspace: the family tree, the selected family or subfamily with
/// its articles page by page, and creating, editing and deleting entries through
/// IFamilyCatalogService.
/// </summary>
public partial class FamilyCatalogView : UserControl
{
    /// <summary>
    /// All three rights are false: this is the fallback while permissions are unknown, loading or
    /// failed, so the create, edit and delete buttons stay disabled.
    /// </summary>
    private static readonly FamilyCatalogPermissions ReadOnly = new(false, false, false);
    private FamilyCatalogPermissions _permissions = ReadOnly;
    private FamilyCatalogKey? _selection;
    private FamilyCatalogDetails? _details;
    /// <summary>
    /// Zero-based page of the selected entry's articles; it is reset to 0 whenever the selection
    /// changes or the catalogue reloads.
    /// </summary>
    private int _page;
    /// <summary>
    /// Every LoadDetailsAsync call increments this; a call whose number is no longer the current
    /// one discards its result.
    /// </summary>
    private int _revision;
    /// <summary>
    /// True while a delete runs; it disables paging and all editing buttons and makes EditAsync and
    /// DeleteClick return at once.
    /// </summary>
    private bool _busy;

    public FamilyCatalogView()
    {
        InitializeComponent();
        // Each time the catalogue shows, permissions and the selected entry are read again for
        // the workspace's current reader, so a company or operator switch takes effect.
        IsVisibleChanged += async (_, _) =>
        {
            if (!IsVisible) return;
            // Re-read from the tree rather than kept from before, so the details match what the
            // tree shows now.
            _selection = (FamilyTree.SelectedItem as FamilyTreeNode)?.Key;
            await LoadPermissionsAsync();
            await LoadDetailsAsync();
        };
        UpdateState();
    }

    private MainWindowViewModel? Workspace => DataContext as MainWindowViewModel;
    private IFamilyCatalogService? Service => Workspace?.Reader as IFamilyCatalogService;

    /// <summary>
    /// The service refuses with an InvalidOperationException whose message is for the operator;
    /// anything else gets a general message naming the action.
    /// </summary>
    internal static string OperationError(Exception exception, string action) =>
        exception is InvalidOperationException
            ? exception.Message
            : "Não foi possível " + action + ". Confirme a ligação e volte a tentar.";

    private async Task LoadPermissionsAsync()
    {
        var service = Service;
        // Reset before the call so that, while waiting or after a failure, the buttons reflect no
        // rights.
        _permissions = ReadOnly;
        UpdateState();
        if (service is null) return;
        try
        {
            var permissions = await service.GetFamilyPermissionsAsync();
            // Kept only if the workspace still uses the same service; an answer from a reader
            // replaced during the await is ignored.
            if (ReferenceEquals(service, Service)) _permissions = permissions;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            CatalogStatus.Text = OperationError(exception, "ler as permissões do catálogo");
        }
        UpdateState();
    }

    private async void SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The group of subfamilies without a valid family has no key, so it shows no details.
        _selection = (FamilyTree.SelectedItem as FamilyTreeNode)?.Key;
        // A new selection always starts at its first page.
        _page = 0;
        await LoadDetailsAsync();
    }

    private async Task LoadDetailsAsync()
    {
        // Only the latest request writes its result; an older one finishing later is dropped.
        var revision = ++_revision;
        // Cleared first so the panel shows its empty state while loading, and stays empty when
        // there is no selection or no service.
        _details = null;
        CatalogStatus.Text = "";
        UpdateState();
        if (_selection is not { } key || Service is not { } service) return;
        try
        {
            var details = await service.GetFamilyDetailsAsync(key, _page);
            // Example: clicking next twice quickly starts revisions 5 and 6; if 5 finishes last it
            // returns here, and the page from 6 stays shown.
            if (revision != _revision) return;
            _details = details;
            // Id 0 is the reserved classification, which has no details.
            if (details is null && key.Id != 0) CatalogStatus.Text = "A classificação deixou de existir. Actualize o catálogo.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (revision == _revision) CatalogStatus.Text = OperationError(exception, "ler a classificação");
        }
        // A superseded call leaves the redraw to the newer one.
        if (revision == _revision) UpdateState();
    }

    /// <summary>Rebuilds the workspace tree and shows the given entry (none after a delete).</summary>
    private async Task ReloadAsync(FamilyCatalogKey? selection)
    {
        // The tree is rebuilt before the details are read, so a new or renamed entry is already in
        // the tree.
        if (Workspace is { } workspace) await workspace.ReloadFamilyCatalogAsync(selection);
        _selection = selection;
        _page = 0;
        await LoadDetailsAsync();
    }

    /// <summary>A new subfamily goes under the selected family, or under the selected subfamily's family.</summary>
    private static int? ParentOf(FamilyCatalogEntry? entry) =>
        entry is null ? null : entry.Key.IsSubfamily ? entry.ParentId : entry.Key.Id;

    /// <summary>
    /// Looks the family up by id among the root nodes that have no parent name; if none matches,
    /// the id is shown as invariant digits, so 12 becomes "12".
    /// </summary>
    private string ParentName(int parentId) =>
        Workspace?.FamilyRoots.FirstOrDefault(root => root.ParentName is null && root.Id == parentId)?.Name
        ?? parentId.ToString(CultureInfo.InvariantCulture);

    private async void NewFamilyClick(object sender, RoutedEventArgs e) =>
        await EditAsync("Nova família", null, null, null);

    private async void NewSubfamilyClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when no entry is shown.
        if (ParentOf(_details?.Entry) is { } parentId)
            await EditAsync("Nova subfamília", ParentName(parentId), null, parentId);
    }

    private async void EditClick(object sender, RoutedEventArgs e)
    {
        if (_details?.Entry is not { } entry) return;
        if (entry.Key.IsSubfamily)
            await EditAsync("Alterar subfamília", entry.ParentId is { } parentId ? ParentName(parentId) : null, entry, entry.ParentId);
        else
            await EditAsync("Alterar família", null, entry, null);
    }

    private async Task EditAsync(string title, string? parent, FamilyCatalogEntry? original, int? parentId)
    {
        // Ignored while a delete runs or when there is no catalogue service; the save delegate
        // captures this service, so the dialog saves through the reader that was current when it
        // opened.
        if (_busy || Service is not { } service) return;
        var window = new FamilyEditWindow(title, parent, original,
            (name, description) => service.SaveFamilyAsync(original, parentId, name, description))
        {
            Owner = Window.GetWindow(this)
        };
        // The tree is reloaded and the saved entry selected only when the dialog reports a saved
        // key and the workspace has not switched readers in the meantime.
        if (window.ShowDialog() == true && window.SavedKey is { } saved && ReferenceEquals(service, Service))
            await ReloadAsync(saved);
    }

    private async void DeleteClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _details?.Entry is not { } entry || Service is not { } service) return;
        var kind = entry.Key.IsSubfamily ? "a subfamília" : "a família";
        if (ZenvitorMessageBox.Show(Window.GetWindow(this), "Eliminar " + kind + " «" + entry.Name + "»?",
                "Eliminar classificação", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        _busy = true;
        UpdateState();
        try
        {
            await service.DeleteFamilyAsync(entry);
            // Cleared before the reload so that the UpdateState calls inside it enable the buttons
            // again.
            _busy = false;
            // Nothing is selected afterwards, since the deleted entry no longer exists.
            if (ReferenceEquals(service, Service)) await ReloadAsync(null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            CatalogStatus.Text = OperationError(exception, "eliminar a classificação");
        }
        finally
        {
            _busy = false;
            UpdateState();
        }
    }

    private async void PreviousClick(object sender, RoutedEventArgs e)
    {
        // Already on the first page.
        if (_page == 0) return;
        _page--;
        await LoadDetailsAsync();
    }

    private async void NextClick(object sender, RoutedEventArgs e)
    {
        _page++;
        await LoadDetailsAsync();
    }

    private void UpdateState()
    {
        var entry = _details?.Entry;
        EntryHeading.Text = entry is null ? "Classificação" : entry.Key.IsSubfamily ? "Subfamília" : "Família";
        EntryName.Text = entry?.Name ?? "Seleccione uma família ou subfamília.";
        EntryDescription.Text = entry?.Description ?? "";
        // A family shows its subfamily count and its article total, for example "3 subfamílias ·
        // 45 artigos"; a subfamily shows only the article total.
        EntryCounts.Text = _details is null ? ""
            : (entry!.Key.IsSubfamily ? "" : _details.Subfamilies + " subfamílias · ") + _details.TotalItems + " artigos";
        Items.ItemsSource = _details?.Items;
        var pageSize = FamilyCatalogDetails.PageSize;
        // The page count rounds up: with a page size of 20 and 45 items, (45 + 19) / 20 = 3, so
        // page 0 reads "Página 1 de 3".
        PageText.Text = _details is not { TotalItems: > 0 } ? ""
            : "Página " + (_page + 1) + " de " + ((_details.TotalItems + pageSize - 1) / pageSize);
        PreviousPage.IsEnabled = !_busy && _details is not null && _page > 0;
        // Next stays enabled while items remain past the current page: with a page size of 20,
        // page 1 tests 40 < total. The long keeps the product from overflowing int.
        NextPage.IsEnabled = !_busy && _details is not null && (_page + 1L) * pageSize < _details.TotalItems;
        NewFamilyButton.IsEnabled = !_busy && _permissions.CanCreate;
        // Needs a shown entry whose family id is present and not 0, the reserved classification,
        // so no subfamily can be created under it.
        NewSubfamilyButton.IsEnabled = !_busy && _permissions.CanCreate && ParentOf(entry) is not null and not 0;
        EditButton.IsEnabled = !_busy && _permissions.CanEdit && entry is not null;
        DeleteButton.IsEnabled = !_busy && _permissions.CanDelete && entry is not null;
    }
}
