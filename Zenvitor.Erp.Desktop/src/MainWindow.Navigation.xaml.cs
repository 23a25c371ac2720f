/*
 * Handles the main window's navigation: the header module buttons, quick links, the favorites,
 * recent and new-tab menus, the global search box, keyboard shortcuts, and opening record detail
 * tabs. Most routes end in NavigateTargetAsync, which passes a target string to
 * ViewModel.NavigateToAsync; the exception is "Assets", which builds its own catalog tab. Detail
 * tabs are keyed by target strings such as "Record:Entity:" plus the row ID, so a second request
 * for the same record focuses the open tab instead of creating another. Click and Enter handlers
 * return early while ViewModel.IsBusy. Asset and focus callbacks capture ContextVersion and do
 * nothing once it has changed.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.Startup;
using Zenvitor.Erp.Desktop.ViewModels;

namespace Zenvitor.Erp.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Header layout switches at a width of 1450: below it every column shrinks (a 1300-wide window
    /// gets brand 240, search 300, tools 240, profile 180) and the information panel is hidden
    /// whatever its collapsed flag says.
    /// </summary>
    private void AdaptToWindow()
    {
        var balanced = ActualWidth < 1450;
        BrandColumn.Width = new GridLength(balanced ? 240 : 290);
        SearchColumn.Width = new GridLength(balanced ? 300 : 420);
        ToolsColumn.Width = new GridLength(balanced ? 240 : 330);
        ProfileColumn.Width = new GridLength(balanced ? 180 : 216);
        // The panel shows only when the window is wide, the panel has not been collapsed and no
        // detail is shown. ShowInfoButton always takes the opposite visibility, so the panel can
        // be brought back.
        var showInformation = !balanced && !_informationCollapsed && !ViewModel.IsDetail;
        InfoColumn.Width = new GridLength(showInformation ? 368 : 0);
        InformationPanel.Visibility = showInformation ? Visibility.Visible : Visibility.Collapsed;
        ShowInfoButton.Visibility = showInformation ? Visibility.Collapsed : Visibility.Visible;
        HeroBrand.Visibility = ActualHeight < 860
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A positive Delta (wheel turned away from the user) reduces the offset and scrolls the tabs
    /// left. The event is marked handled so the wheel does not also scroll a parent.
    /// </summary>
    private void TabWheel(object sender, MouseWheelEventArgs e)
    {
        TabStrip.ScrollToHorizontalOffset(TabStrip.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private async void ModuleClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag selects the module. Senders without a string Tag, and any click while
        // busy, are ignored.
        if (sender is not Button { Tag: string target } || ViewModel.IsBusy) return;
        switch (target)
        {
            case "Home":
                await ViewModel.NavigateToAsync(target);
                break;
            case "Commercial":
                // Each pair is (menu header, navigation target). The target is used only when the
                // item is chosen.
                ShowMenu(sender as Button,
                ("Clientes", "Customers"),
                ("Entidades", "Entities"),
                ("Fornecedores", "Suppliers"),
                ("Terceiros", nameof(MasterKind.ThirdParties)),
                ("Veículos e equipamentos", "Assets"));
                break;
            case "Billing":
                await ShowBillingMenuAsync(sender as Button);
                break;
            case "Relatórios":
                ShowReportsMenu(sender as Button);
                break;
            case "Hotelaria":
                await NavigateTargetAsync("Hotelaria");
                break;
            case "Accounting":
                await NavigateTargetAsync(target);
                break;
            case "RH":
                await NavigateTargetAsync("RH");
                break;
            case "Tesouraria":
                ShowMenu(sender as Button,
                    ("Tesouraria", "Treasury"),
                    ("Lançamento de despesas", "Expenses"),
                    ("Nova rubrica", "NewRubric"));
                break;
            case "Purchases":
                ShowMenu(sender as Button,
                ("Apoio a encomendas", "PurchasePlanning"),
                ("Fornecedores", "Suppliers"),
                ("Encomendas a Fornecedor", "Unavailable:Encomendas a Fornecedor"));
                break;
            case "Stock":
                ShowMenu(sender as Button,
                    ("Artigos", nameof(MasterKind.Articles)),
                    ("Novo artigo", "NewArticle"),
                    ("Armazéns", "Warehouses"),
                    ("Famílias", "Families"),
                    ("Marcas", "Brands"),
                    ("Preparação de inventário", "Inventories"),
                    ("Consulta de Stock", "Unavailable:Consulta de Stock"));
                break;
            case "Administração":
                OpenAdministrator();
                break;
            default:
                // Tags that match no case are passed unchanged to ShowUnavailable.
                ViewModel.ShowUnavailable(target);
                break;
        }
    }

    void OpenAdministrator() =>
        AdministratorLauncher.OpenOrNotify(this);

    private async void QuickClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string target } || ViewModel.IsBusy) return;
        await NavigateTargetAsync(target);
    }

    /// <summary>
    /// A new context menu is built on every call and opened below the anchor. An empty choices
    /// array still opens an empty menu.
    /// </summary>
    void ShowMenu(FrameworkElement? anchor, params (string title, string target)[] choices)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = 200
        };
        foreach (var (title, target) in choices)
        {
            var item = new MenuItem
            {
                Header = title,
                Padding = new Thickness(12, 7, 12, 7)
            };
            // The deconstructed foreach variables are new on each pass, so every item navigates to
            // its own target.
            item.Click += async (_, _) => await NavigateTargetAsync(target);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    void FavoritesClick(object sender, RoutedEventArgs e)
    {
        // A favorite whose Target is exactly "Unavailable" gets its title appended. A Title of
        // "Stock" becomes "Unavailable:Stock", which is the same form the module menus use.
        ShowMenu(sender as FrameworkElement, ViewModel.Favorites
            .Select(row => (row.Title, row.Target is "Unavailable"
                ? row.Target + ":" + row.Title : row.Target))
            .ToArray());
    }

    void RecentClick(object sender, RoutedEventArgs e)
    {
        // An empty recent list shows a hint instead of opening an empty menu.
        if (ViewModel.RecentModules.Count == 0)
        {
            ZenvitorMessageBox.Show(this, "Os módulos consultados nesta sessão surgirão aqui.",
                "Módulos recentes");
            return;
        }
        ShowMenu(sender as FrameworkElement,
            ViewModel.RecentModules.Select(row => (row.Title, row.Target)).ToArray());
    }

    void NotificationsClick(object sender, RoutedEventArgs e)
    {
        // Titles are separated by a blank line. When there are no notifications the joined string
        // is empty, and the placeholder text is shown.
        var message = string.Join(Environment.NewLine + Environment.NewLine,
            ViewModel.Notifications.Select(row => row.Title));
        ZenvitorMessageBox.Show(this,
            string.IsNullOrWhiteSpace(message) ? "Sem notificações nesta sessão." : message,
            "Notificações Zenvitor", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    void ShortcutsClick(object sender, RoutedEventArgs e)
    {
        new ShortcutSettingsWindow(this).ShowDialog();
    }

    void HelpClick(object sender, RoutedEventArgs e)
    {
        ZenvitorMessageBox.Show(this,
            "Zenvitor ERP " + ViewModel.Version + "\n\n" +
            "A entrada utiliza a empresa e o utilizador seleccionados no login. " +
            "No menu do operador pode trocar de empresa, consultar a própria ficha, alterar a palavra-passe ou sair.\n\n" +
            "As fichas de entidades e artigos abrem em separadores. Nas entidades, " +
            "clique em Alterar, edite os campos e utilize Guardar ou Cancelar. " +
            "A gravação requer o perfil operacional autorizado pelo Administrador.\n\n" +
            "Consulte ou altere as teclas em Atalhos, na barra superior.\n\n" +
            ViewModel.Notice, "Ajuda Zenvitor", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    void PeriodClick(object sender, RoutedEventArgs e)
    {
        ShowIndicatorPeriodSelector();
    }

    void NewTabClick(object sender, RoutedEventArgs e)
    {
        // GlobalSearchKeyDown also shows this menu when Enter is pressed in an empty search box.
        ShowMenu(sender as FrameworkElement,
            ("Clientes", "Customers"), ("Artigos", "Articles"),
            ("Entidades", "Entities"), ("Faturas", "Documents"),
            ("Fornecedores", "Suppliers"), ("Terceiros", nameof(MasterKind.ThirdParties)), ("Veículos e equipamentos", "Assets"),
            ("Armazéns", "Warehouses"), ("Famílias", "Families"), ("Marcas", "Brands"),
            ("Inventários", "Inventories"), ("Resumo de facturação", "BillingSummary"), ("Recursos Humanos", "RH"));
    }

    async void WindowKeyDown(object sender, KeyEventArgs e)
    {
        // While an operator action is running, every key is swallowed before any shortcut lookup.
        if (_operatorBusy)
        {
            e.Handled = true;
            return;
        }
        var selectedTab = ViewModel.Tabs.FirstOrDefault(tab => tab.IsSelected);
        // The key is translated into a configured action. Search, Refresh and CloseTab are handled
        // here, and other mapped actions go to buttons in the visible content.
        switch (ShortcutPreferences.Current.Find(ShortcutKey.Read(e)))
        {
            case ShortcutAction.Search:
                GlobalSearch.Focus();
                GlobalSearch.SelectAll();
                e.Handled = true;
                break;
            case ShortcutAction.Refresh:
                // The key is marked handled even on auto-repeat, so a held key reaches no other
                // control, but only the first press refreshes. A selected tab's own Refresh takes
                // priority over the view model's command.
                e.Handled = true;
                if (!e.IsRepeat)
                {
                    if (selectedTab?.Refresh is { } refresh)
                        await refresh();
                    else if (ViewModel.RefreshCommand.CanExecute(null))
                        ViewModel.RefreshCommand.Execute(null);
                }
                break;
            case ShortcutAction.CloseTab:
                e.Handled = true;
                if (!e.IsRepeat && selectedTab?.CanClose == true &&
                    ViewModel.CloseTabCommand.CanExecute(selectedTab))
                    ViewModel.CloseTabCommand.Execute(selectedTab);
                break;
            case ShortcutAction.None:
                // Escape clears the global search only when no detail is shown. The event is left
                // unhandled, so other controls still receive it.
                if (e.Key == Key.Escape && !ViewModel.IsDetail)
                {
                    GlobalSearch.Clear();
                    Keyboard.ClearFocus();
                }
                break;
            default:
                // Button shortcuts search the selected tab's detail content, or the master
                // workspace when there is none. For Save inside an entity detail, the scope
                // narrows to that view's SaveShortcutScope.
                var scope = selectedTab?.DetailContent as DependencyObject ?? MasterWorkspace;
                if (ShortcutPreferences.Current.Find(ShortcutKey.Read(e)) == ShortcutAction.Save &&
                    scope is EntityDetailView entityDetail)
                    scope = entityDetail.SaveShortcutScope;
                // While busy, Handled is left as it was and no button is triggered.
                if (!ViewModel.IsBusy)
                    e.Handled = DesktopShortcuts.TryHandleButtons(scope, e);
                break;
        }
    }

    private void GlobalSearchChanged(object sender, TextChangedEventArgs e)
    {
        // SearchHint is checked because it may not be set yet. The hint shows only while the box
        // is empty.
        if (SearchHint is not null)
            SearchHint.Visibility = string.IsNullOrEmpty(GlobalSearch.Text)
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void GlobalSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter acts, and not while busy. An empty or all-whitespace query opens the new-tab
        // menu.
        if (e.Key != Key.Enter || ViewModel.IsBusy) return;
        e.Handled = true;
        var query = GlobalSearch.Text.Trim();
        if (query.Length == 0)
        {
            NewTabClick(GlobalSearch, e);
            return;
        }
        // Keywords are matched whole after trimming and lowercasing with pt-AO culture. "Armazéns"
        // becomes "armazéns" and maps to "Warehouses", but "armazens norte" matches nothing and
        // becomes a free-text search.
        var target = query.ToLower(CultureInfo.GetCultureInfo("pt-AO")) switch
        {
            "início" or "inicio" => "Home",
            "artigos" => "Articles",
            "clientes" => "Customers",
            "entidades" => "Entities",
            "fornecedores" => "Suppliers",
            "armazéns" or "armazens" => "Warehouses",
            "terceiros" => nameof(MasterKind.ThirdParties),
            "veículos" or "veiculos" or "geradores" or "equipamentos" => "Assets",
            "inventário" or "inventario" or "inventários" or "inventarios" => "Inventories",
            "resumo" or "resumo de facturação" => "BillingSummary",
            "lista abc" or "apoio a encomenda" or "apoio à encomenda" or "apoio a encomendas" => "PurchasePlanning",
            "rh" or "recursos humanos" => "RH",
            "despesas" or "lançamento de despesas" or "lancamento de despesas" => "Expenses",
            "tesouraria" => "Treasury",
            "contabilidade" => "Accounting",
            "nova rubrica" => "NewRubric",
            "famílias" or "familias" => "Families",
            "marcas" => "Brands",
            "faturas" or "facturas" or "documentos" => nameof(MasterKind.Documents),
            _ => null
        };
        if (target is not null)
        {
            await NavigateTargetAsync(target);
        }
        else
        {
            // Free text searches the current list. If no list is shown, the Articles list opens
            // first.
            if (!ViewModel.IsList)
                await ViewModel.NavigateToAsync(nameof(MasterKind.Articles));
            // Queries are cut to 150 characters, so a 200-character entry keeps its first 150.
            ViewModel.Search = query.Length > 150 ? query[..150] : query;
            if (ViewModel.SearchCommand.CanExecute(null))
                ViewModel.SearchCommand.Execute(null);
        }
        // The box is cleared after both paths.
        GlobalSearch.Clear();
    }

    private async void OpenDetails(object sender, RoutedEventArgs e)
    {
        // Document lists take their selection from DocumentMaster, while other lists use the view
        // model's Selected row. Nothing opens without a selection or a Reader.
        var selected = ViewModel.IsDocumentList ? DocumentMaster.SelectedRow : ViewModel.Selected;
        if (selected is null || ViewModel.IsBusy || ViewModel.Reader is null) return;
        // A mouse-triggered call counts only if the click source sits inside a DataGridRow, so
        // double-clicks on headers or blank space are ignored. Non-mouse args skip this check.
        if (e is MouseButtonEventArgs mouse &&
            (mouse.OriginalSource is not DependencyObject source || FindRow(source) is null))
            return;
        if (ViewModel.CurrentKind == MasterKind.Articles)
        {
            await OpenArticleAsync(ViewModel.Reader, selected.Row);
        }
        else if (ViewModel.CurrentKind == MasterKind.Documents &&
            _operatorConnection?.Documents is { } documentOperations)
        {
            await OpenDocumentEditorAsync(
                documentOperations, DocumentKey.Legacy(
                    Convert.ToInt32(selected.Row["ID"], CultureInfo.InvariantCulture)));
        }
        else if (ViewModel.CurrentKind is MasterKind.Entities or MasterKind.Suppliers or MasterKind.Customers or MasterKind.ThirdParties)
        {
            // The entity key uses the raw ID value as text, with no integer conversion.
            var key = "Record:Entity:" + selected.Row["ID"];
            if (ViewModel.Tabs.Any(tab => tab.Target == key))
            {
                await ViewModel.NavigateToAsync(key);
                return;
            }
            var sourceTarget = ViewModel.CurrentKind.ToString();
            var detail = new EntityDetailView(selected.Row, ViewModel.CurrentKind, ViewModel.Reader);
            detail.DockEmbedded();
            // Keeps the tab title in step with the entity name while it is edited. The handler is
            // detached by the cleanup delegate passed to OpenDetailTabAsync.
            PropertyChangedEventHandler rename = (_, _) =>
            {
                var tab = ViewModel.Tabs.FirstOrDefault(item => item.Target == key);
                if (tab is not null) tab.Title = "Entidade · " + detail.ViewModel.EntityName;
            };
            detail.ViewModel.PropertyChanged += rename;
            // Search from the detail returns to the list kind the record was opened from, captured
            // before the current kind can change.
            detail.SearchRequested += (_, _) => NavigateTargetAsync(sourceTarget);
            detail.CloseRequested += (_, _) => CloseDetail(key);
            await ViewModel.OpenDetailTabAsync(key, "Entidade · " + detail.ViewModel.EntityName, "Users",
                detail, detail.ConfirmClose, () => detail.ViewModel.PropertyChanged -= rename,
                detail.RequestRefreshAsync);
        }
        else
        {
            var kind = ViewModel.CurrentKind;
            var id = Convert.ToInt32(selected.Row["ID"], CultureInfo.InvariantCulture);
            var key = "Record:" + kind + ":" + id;
            if (ViewModel.Tabs.Any(tab => tab.Target == key))
            {
                await ViewModel.NavigateToAsync(key);
                return;
            }
            var reader = ViewModel.Reader;
            var detail = new MasterRecordView(selected.Row, kind);
            // Refresh re-reads this record by kind and id through the reader captured when the tab
            // opened, not through whatever Reader is current later.
            detail.RefreshRequested += () => reader.GetMasterRecordAsync(kind, id);
            detail.CloseRequested += (_, _) => CloseDetail(key);
            detail.SearchRequested += (_, _) => NavigateTargetAsync(kind.ToString());
            // Unlike entity details, these tabs pass a close check that always returns true, and
            // they dispose the view as their cleanup.
            await ViewModel.OpenDetailTabAsync(key, detail.Heading + " · " + detail.RecordName,
                detail.RecordIcon, detail, () => true, detail.Dispose,
                detail.RequestRefreshAsync);
        }
    }

    void CloseDetail(string target)
    {
        // Does nothing if the tab is already gone or the close command refuses it.
        var tab = ViewModel.Tabs.FirstOrDefault(item => item.Target == target);
        if (tab is not null && ViewModel.CloseTabCommand.CanExecute(tab))
            ViewModel.CloseTabCommand.Execute(tab);
    }

    async Task NavigateTargetAsync(string target)
    {
        // Only Assets needs special handling here. Its catalog tab is created once, keyed by
        // "Assets", and later requests focus that tab.
        if (target != "Assets")
        {
            await ViewModel.NavigateToAsync(target);
            return;
        }
        if (ViewModel.Tabs.Any(tab => tab.Target == "Assets"))
        {
            await ViewModel.NavigateToAsync("Assets");
            return;
        }
        // Asset management needs the reader to implement IAssetOperationsService. Otherwise a
        // message is shown and no tab opens.
        if (ViewModel.Reader is not IAssetOperationsService service)
        {
            ZenvitorMessageBox.Show(this,
                "A gestão de equipamentos não está disponível nesta ligação.",
                "Veículos e equipamentos");
            return;
        }
        var catalog = new AssetCatalogView(service);
        // Open requests from the catalog are ignored once ContextVersion differs from its value
        // when the catalog was created.
        var contextVersion = ViewModel.ContextVersion;
        catalog.OpenRequested += async id =>
        {
            if (contextVersion == ViewModel.ContextVersion)
                await OpenAssetAsync(service, id);
        };
        await ViewModel.OpenDetailTabAsync(
            "Assets", "Veículos e equipamentos", "Box", catalog,
            () => true, catalog.Dispose, catalog.RefreshAsync);
    }

    async Task OpenAssetAsync(IAssetOperationsService service, int? id)
    {
        // A null id means a new asset. A positive id first looks for a tab already showing that
        // asset. An id of zero or below skips the lookup and gets a key ending in that number.
        var contextVersion = ViewModel.ContextVersion;
        if (id is > 0)
        {
            var existing = ViewModel.Tabs.FirstOrDefault(tab =>
                tab.DetailContent is AssetDetailView view &&
                view.AssetId == id);
            if (existing is not null)
            {
                await ViewModel.NavigateToAsync(existing.Target);
                return;
            }
        }
        // Each new asset gets a unique key from a fresh Guid, so several unsaved assets can be
        // open at once.
        var key = id is null ? "Record:Asset:New:" + Guid.NewGuid().ToString("N")
            : "Record:Asset:" + id.Value;
        var detail = new AssetDetailView(service, id);
        detail.CloseRequested += (_, _) =>
        {
            if (contextVersion == ViewModel.ContextVersion)
                CloseDetail(key);
        };
        detail.Saved += (savedId, name) =>
        {
            if (contextVersion != ViewModel.ContextVersion) return;
            // The tab is found by its content, not its key, because a new asset's key holds the
            // Guid rather than the saved id.
            var savedTab = ViewModel.Tabs.FirstOrDefault(tab => tab.DetailContent == detail);
            if (savedTab is not null)
                savedTab.Title = "Equipamento · " + name;
        };
        await ViewModel.OpenDetailTabAsync(
            key, id is null ? "Novo equipamento" : "Equipamento · " + id, "Box",
            detail, detail.ConfirmClose, detail.Dispose, detail.RequestRefreshAsync);
    }

    private void FocusMasterSearch(object sender, EventArgs e)
    {
        // Focus is posted to the dispatcher so it runs after the current event processing. It is
        // skipped if ContextVersion changed in between.
        var contextVersion = ViewModel.ContextVersion;
        Dispatcher.BeginInvoke(() =>
        {
            if (contextVersion == ViewModel.ContextVersion)
            {
                MasterSearch.Focus();
                MasterSearch.SelectAll();
            }
        });
    }

    private void MasterColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Numeric formatting is applied to each column the DataGrid generates.
        if (sender is DataGrid grid)
            OperationalGridFormatting.ApplyNumeric(grid, e);
    }

    /// <summary>
    /// Passes DocumentMaster with plain RoutedEventArgs, so OpenDetails skips the mouse row check.
    /// </summary>
    private void OpenDocument(object sender, EventArgs e) => OpenDetails(DocumentMaster, new RoutedEventArgs());

    /// <summary>
    /// Walks up the visual tree from the source and returns the nearest DataGridRow. It returns
    /// null for null input or when no row encloses the source.
    /// </summary>
    static DataGridRow? FindRow(DependencyObject? source)
    {
        for (var item = source; item is not null; item = VisualTreeHelper.GetParent(item))
            if (item is DataGridRow row) return row;
        return null;
    }
}
