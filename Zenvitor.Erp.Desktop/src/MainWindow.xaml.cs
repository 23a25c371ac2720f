/*
 * Opens article cards, article statements and the article search in the workspace tabs, both from
 * the main window and from shortcuts on document lines, and builds the billing and reports
 * drop-down menus with their print manager entry. Each asynchronous path captures
 * ViewModel.ContextVersion before it awaits and compares it again afterwards, so a result that
 * arrives after a company or operator switch is dropped rather than shown against the new context.
 * Readers that also implement IFinancialRubricService are first asked what kind of record an id
 * is, and financial rubrics are sent to OpenFinancialRubricAsync instead of the article card.
 * Indicators attach once when their panel loads, keep at most one background refresh queued as the
 * workspace changes, and detach when the window closes.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.ViewModels;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Incremented each time the billing menu opens; a document type load compares its captured
    /// value with this one so that only the newest menu is filled.
    /// </summary>
    private int _billingMenuRevision;
    /// <summary>
    /// Set while the print manager is being prepared and shown, so further clicks do nothing until
    /// the finally block clears it.
    /// </summary>
    private bool _openingPrintManager;
    /// <summary>
    /// True between the indicators panel loading and the window closing; queued updates check it
    /// again, so work queued before closing does nothing.
    /// </summary>
    private bool _indicatorsAttached;
    /// <summary>
    /// Collapses a burst of workspace property changes into a single dispatcher callback.
    /// </summary>
    private bool _indicatorUpdateQueued;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };
    private IReadOnlyList<OperationalCompanyProfile> _approvedCompanies = [];
    /// <summary>
    /// Company whose print store and display name the print manager uses; while it is null the
    /// print manager item is disabled.
    /// </summary>
    private OperationalCompanyProfile? _activeCompany;
    /// <summary>
    /// Operator connection whose Documents and BillingSummary feed the billing menu, statement
    /// document links, the print manager and the indicators; while it is null those are disabled or
    /// report an error.
    /// </summary>
    private OperatorWorkspaceConnection? _operatorConnection;
    private OperatorProfile? _operatorProfile;
    private Func<OperationalCompanyProfile, CancellationToken, Task<OperatorWorkspaceConnection>>? _operatorFactory;
    private readonly CancellationTokenSource _operatorLifetime = new();
    private bool _operatorBusy;
    private bool _sessionExit;
    private bool _navigationCollapsed;
    private bool _informationCollapsed;
    /// <summary>
    /// Layout last chosen in an article card; each new card is created with it, and a card's close
    /// callback copies its SelectedLayout back here.
    /// </summary>
    private ArticleLayout _articleLayout = new();

    /// <summary>
    /// async void so it can serve as a click handler; the work is in OpenNewArticleAsync, which the
    /// card's own "new" event also calls.
    /// </summary>
    private async void NewArticleClick(object sender, RoutedEventArgs e) => await OpenNewArticleAsync();

    private async Task OpenNewArticleAsync()
    {
        // A click is ignored while the view model or the operator handling is busy, so no card is
        // opened against a connection that is changing.
        if (ViewModel.IsBusy || _operatorBusy)
        {
            return;
        }

        var reader = ViewModel.Reader;
        // The pattern needs a reader that implements IArticleEditor and reports CanEditArticles; a
        // null reader fails it too and gets the same message.
        if (reader is not IArticleEditor { CanEditArticles: true })
        {
            ZenvitorMessageBox.Show(this,
                "A criação de artigos não está disponível nesta ligação. Confirme o acesso no Administrador.",
                "Novo artigo", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            return;
        }

        // A null row means a new article: the id becomes 0, so the rubric lookup and the
        // existing-tab search are skipped and a unique key is generated.
        await OpenArticleAsync(reader, null);
    }

    /// <summary>
    /// Opens the card for row, or an empty card when row is null; canNavigate lets a caller add its
    /// own condition, and IsCurrentNavigation rechecks it with the context version after every
    /// await.
    /// </summary>
    private async Task OpenArticleAsync(IOperationsReader reader, System.Data.DataRow? row, Func<bool>? canNavigate = null)
    {
        var expectedVersion = ViewModel.ContextVersion;
        // The ID column is converted with the invariant culture, so a row with ID 42 gives 42; an
        // id of 0 or less follows the new-article path.
        var id = row is null ? 0 : Convert.ToInt32(row["ID"], CultureInfo.InvariantCulture);
        // Only readers that also classify rubrics take this branch; any other reader goes straight
        // to the article card.
        if (id > 0 && reader is IFinancialRubricService rubricQuery)
        {
            FinancialRubricKind kind;
            try
            {
                kind = await rubricQuery.GetRubricKindAsync(id);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A failure is reported only while the navigation is still current; one that
                // belongs to a stale context is dropped silently.
                if (IsCurrentNavigation())
                {
                    ViewModel.ReportNavigationError("Não foi possível identificar a ficha. Confirme a ligação e volte a abrir.");
                }
                return;
            }

            if (!IsCurrentNavigation())
            {
                return;
            }
            if (kind == FinancialRubricKind.NotFound)
            {
                ViewModel.ReportNavigationError("O registo deixou de estar disponível nesta empresa.");
                return;
            }

            ViewModel.ReportNavigationError("");
            // A financial rubric opens in its own view; any other found kind falls through to the
            // article card below.
            if (kind == FinancialRubricKind.FinancialRubric)
            {
                await OpenFinancialRubricAsync(reader, rubricQuery, id);
                return;
            }
        }

        // When the rubric lookup was skipped this is the first check, so a caller whose
        // canNavigate already returns false stops here.
        if (!IsCurrentNavigation())
        {
            return;
        }
        // An existing article that already has a card open is brought forward rather than opened
        // in a second tab; new articles always get a fresh tab.
        if (id > 0)
        {
            var existingTab = ViewModel.Tabs.FirstOrDefault(tab =>
                tab.DetailContent is ArticleDetailView article && article.ViewModel.Id == id);
            if (existingTab is not null)
            {
                await ViewModel.NavigateToAsync(existingTab.Target);
                return;
            }
        }

        // Id 42 gives "Record:Article:42"; a new article gets "New:" plus a 32-digit GUID, so
        // several new cards can be open at once, and CloseRequested closes the tab by this same
        // key.
        var key = "Record:Article:" + (id > 0
            ? id.ToString(CultureInfo.InvariantCulture)
            : "New:" + Guid.NewGuid().ToString("N"));
        var detail = new ArticleDetailView(row, reader, _articleLayout);
        detail.DockEmbedded();
        // The task is discarded on purpose; the card's "new" request goes through the same busy
        // and permission checks as the toolbar button.
        detail.NewRequested += (_, _) => _ = OpenNewArticleAsync();
        detail.SearchRequested += (_, _) =>
        {
            // The search acts only while this card's navigation is still current and the reader
            // allows correcting articles, and it passes the card's current code as the search
            // text.
            if (IsCurrentNavigation() && reader is IArticleEditor { CanCorrectArticles: true })
            {
                _ = OpenArticleSearchAsync(reader, DocumentArticleQuickAccess.None, null, detail.ViewModel.Code);
            }
        };
        detail.CloseRequested += (_, _) => _ = ViewModel.CloseTabAsync(key);
        detail.Saved += (savedId, summary) => _ = ViewModel.RefreshAfterMasterSaveAsync(MasterKind.Articles, savedId, summary);
        // The close callback reads SelectedLayout before calling Dispose, so the next card opens
        // with the layout this one ended with.
        await ViewModel.OpenDetailTabAsync(key,
            id > 0 ? "Artigo · " + detail.ViewModel.Code : "Novo artigo", "Box",
            detail, detail.ConfirmClose, () => { _articleLayout = detail.SelectedLayout; detail.Dispose(); },
            detail.RequestRefreshAsync);

        // True while the context version is unchanged and the caller's condition, if there is one,
        // still holds.
        bool IsCurrentNavigation() => expectedVersion == ViewModel.ContextVersion &&
            (canNavigate?.Invoke() ?? true);
    }

    /// <summary>
    /// Resolves the article behind a document line by id and code, then opens its statement (or the
    /// rubric view) for the Movements target, or opens its card and selects the requested section
    /// for any other target.
    /// </summary>
    private async Task OpenDocumentArticleShortcutAsync(DocumentDetailView source, DocumentArticleShortcut shortcut)
    {
        var expectedVersion = ViewModel.ContextVersion;
        var reader = ViewModel.Reader;
        // Also requires the source document view to still have its own view model as DataContext,
        // since feedback is written to that view.
        bool IsCurrentNavigation() => expectedVersion == ViewModel.ContextVersion &&
            ReferenceEquals(source.DataContext, source.ViewModel);
        if (!IsCurrentNavigation())
        {
            return;
        }

        // The movements reader is needed even for non-statement targets, because it resolves the
        // line's id and code to an article.
        var service = reader as IArticleMovementsReader;
        if (service is null)
        {
            source.SetQuickAccessFeedback("Os acessos ao artigo não estão disponíveis nesta ligação.");
            return;
        }

        try
        {
            var article = await service.ResolveArticleAsync(shortcut.ArticleId, shortcut.ArticleCode);
            if (!IsCurrentNavigation())
            {
                return;
            }
            if (article is null)
            {
                source.SetQuickAccessFeedback("O artigo desta linha não foi encontrado nesta empresa.");
                return;
            }
            if (shortcut.Target == DocumentArticleQuickAccess.Movements)
            {
                // For a statement request, a rubric id opens the rubric view, a missing record
                // gives feedback, and anything else continues to the article statement.
                if (reader is IFinancialRubricService movementRubricQuery)
                {
                    var kind = await movementRubricQuery.GetRubricKindAsync(article.Id);
                    if (!IsCurrentNavigation())
                    {
                        return;
                    }
                    if (kind == FinancialRubricKind.NotFound)
                    {
                        source.SetQuickAccessFeedback("A rubrica ou artigo deixou de estar disponível nesta empresa.");
                        return;
                    }
                    if (kind == FinancialRubricKind.FinancialRubric)
                    {
                        await OpenFinancialRubricAsync(reader, movementRubricQuery, article.Id);
                        return;
                    }
                }
                await OpenArticleMovementsAsync(reader, service, article);
                return;
            }

            // Other targets reload the master record so the card opens with current data.
            var row = await reader.GetMasterRecordAsync(MasterKind.Articles, article.Id);
            if (!IsCurrentNavigation())
            {
                return;
            }
            if (row is null)
            {
                source.SetQuickAccessFeedback("A ficha do artigo deixou de estar disponível.");
                return;
            }

            // IsCurrentNavigation is passed down so OpenArticleAsync stops if the source document
            // is left while its own lookups run.
            await OpenArticleAsync(reader, row, IsCurrentNavigation);
            if (IsCurrentNavigation())
            {
                // OpenArticleAsync may have opened a tab, selected an existing one, or stopped
                // early; the section is selected only when the selected tab is this article's
                // card, so nothing happens after an early stop.
                var selectedTab = ViewModel.Tabs.FirstOrDefault(tab => tab.IsSelected &&
                    tab.DetailContent is ArticleDetailView openArticle && openArticle.ViewModel.Id == article.Id);
                if (selectedTab?.DetailContent is ArticleDetailView detail && detail.ViewModel.Id == article.Id)
                {
                    detail.SelectQuickAccessSection(shortcut.Target);
                }
            }
        }
        catch (ArticleMovementRuleException exception)
        {
            if (IsCurrentNavigation())
            {
                source.SetQuickAccessFeedback(exception.Message);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (IsCurrentNavigation())
            {
                source.SetQuickAccessFeedback("Não foi possível abrir o artigo. Confirme a ligação e as permissões de consulta.");
            }
        }
    }

    private async Task OpenArticleMovementsAsync(
        IOperationsReader reader,
        IArticleMovementsReader service,
        ArticleMovementArticle article)
    {
        var expectedVersion = ViewModel.ContextVersion;
        // The reader passed in must still be the workspace's current reader, otherwise the
        // statement is not opened.
        if (expectedVersion != ViewModel.ContextVersion || !ReferenceEquals(reader, ViewModel.Reader))
        {
            return;
        }

        // One statement tab per article: a second request for article 42 selects the existing
        // "Record:ArticleMovements:42" tab.
        var key = "Record:ArticleMovements:" + article.Id.ToString();
        if (ViewModel.Tabs.Any(tab => tab.Target == key))
        {
            await ViewModel.NavigateToAsync(key);
            return;
        }

        var view = new ArticleMovementsView(service, article.Id);
        // Document links open through the operator connection; the article link goes through
        // OpenArticleMovementsForIdAsync with this same service, which must still be the current
        // reader.
        view.OpenDocumentRequested += target => _ = OpenMovementDocumentAsync(target);
        view.ArticleRequested += id => _ = OpenArticleMovementsForIdAsync(service, id);
        // The statement passes a close check that always returns true, and Dispose and refresh are
        // handed to the tab.
        await ViewModel.OpenDetailTabAsync(key, "Extracto · " + article.Code, "Chart",
            view, static () => true, view.Dispose, view.RequestRefreshAsync);
    }

    /// <summary>
    /// Opens a document of the article statement in the document editor of the operator
    /// connection.
    /// </summary>
    private Task OpenMovementDocumentAsync(DocumentKey document)
    {
        // Without a documents service on the operator connection, the link only reports a
        // navigation error.
        if (_operatorConnection?.Documents is { } documents)
        {
            return OpenDocumentEditorAsync(documents, document);
        }
        ViewModel.ReportNavigationError("Os documentos não estão disponíveis nesta ligação.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The statement's "Ficha do artigo": opens the card of that article, while the statement
    /// still belongs to the current connection.
    /// </summary>
    private async Task OpenArticleMovementsForIdAsync(IArticleMovementsReader service, int id)
    {
        var expectedVersion = ViewModel.ContextVersion;
        var reader = ViewModel.Reader;
        // A statement opened under an earlier connection holds a different service, so its
        // requests are ignored.
        if (reader is null || !ReferenceEquals(reader, service))
        {
            return;
        }

        try
        {
            var row = await reader.GetMasterRecordAsync(MasterKind.Articles, id);
            if (expectedVersion != ViewModel.ContextVersion)
            {
                return;
            }
            if (row is null)
            {
                ViewModel.ReportNavigationError("A ficha do artigo deixou de estar disponível.");
                return;
            }
            // The card may open only while the context version captured before the lookup is
            // unchanged.
            await OpenArticleAsync(reader, row, () => expectedVersion == ViewModel.ContextVersion);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (expectedVersion == ViewModel.ContextVersion)
            {
                ViewModel.ReportNavigationError("Não foi possível abrir o artigo. Confirme a ligação e as permissões de consulta.");
            }
        }
    }

    /// <summary>
    /// The article card's search: shows the article list with the card's code in its search box,
    /// selected so that typing replaces it. Cards opened from the list start at their first
    /// section; the card passes no section (None).
    /// </summary>
    private async Task OpenArticleSearchAsync(IOperationsReader reader, DocumentArticleQuickAccess target,
        Func<bool>? canNavigate, string? search)
    {
        // Stops if the reader changed or the caller's condition fails; a null canNavigate lets the
        // search continue.
        if (!ReferenceEquals(reader, ViewModel.Reader) || canNavigate?.Invoke() == false)
        {
            return;
        }

        var expectedVersion = ViewModel.ContextVersion;
        await ViewModel.NavigateToAsync(nameof(MasterKind.Articles));
        // The search text is set only if the navigation did not change the context and actually
        // shows the article list; a null search becomes an empty string.
        if (expectedVersion == ViewModel.ContextVersion && ViewModel.IsArticleList)
        {
            ViewModel.Search = search ?? "";
            FocusMasterSearch(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The menu opens at once with its fixed entries and a disabled "Novo documento", whose submenu
    /// is filled after the document types load.
    /// </summary>
    private async Task ShowBillingMenuAsync(FrameworkElement anchor)
    {
        var expectedVersion = ViewModel.ContextVersion;
        // For example, if the third opening is still loading when a fourth menu opens, 3 no longer
        // equals 4 and the older result is dropped; unchecked lets the counter wrap at
        // int.MaxValue instead of throwing.
        var revision = unchecked(++_billingMenuRevision);
        var menu = new ContextMenu
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = 240
        };

        AddTargetItem(menu.Items, "Documentos", "Documents");
        var create = new MenuItem
        {
            Header = "Novo documento",
            Padding = new Thickness(12, 7, 12, 7),
            IsEnabled = false
        };
        menu.Items.Add(create);
        AddTargetItem(menu.Items, "Resumo de facturação", "BillingSummary");
        menu.Items.Add(new Separator());
        menu.Items.Add(CreatePrintManagerMenuItem());
        // Opened before the await, so the menu does not wait for the document types.
        menu.IsOpen = true;

        var documents = _operatorConnection?.Documents;
        // Without an operator documents service the item stays disabled and its tooltip explains
        // why.
        if (documents is null)
        {
            create.ToolTip = "Seleccione uma empresa e entre com um utilizador disponível.";
            return;
        }

        create.Items.Add(new MenuItem
        {
            Header = "A carregar tipos de documento…",
            IsEnabled = false
        });
        try
        {
            var types = await documents.GetCreationTypesAsync();
            // The result is also dropped if the user has already closed the menu.
            if (revision != _billingMenuRevision || expectedVersion != ViewModel.ContextVersion || !menu.IsOpen)
            {
                return;
            }

            create.Items.Clear();
            // Only types with CanCreate are grouped; each click handler captures the loop variable
            // of its own iteration, so each item creates its own type.
            foreach (var group in DocumentCreationGroups.Create(types.Where(static type => type.CanCreate)))
            {
                var groupMenu = new MenuItem
                {
                    Header = group.Title,
                    Padding = new Thickness(12, 7, 12, 7)
                };
                foreach (var type in group.Types)
                {
                    var item = new MenuItem
                    {
                        Header = type.DisplayName,
                        Padding = new Thickness(12, 7, 12, 7)
                    };
                    item.Click += async (_, _) => await CreateDocumentDraftAsync(type);
                    groupMenu.Items.Add(item);
                }

                create.Items.Add(groupMenu);
            }
            // Enabled only when drafts can be edited and at least one group exists; an empty list
            // takes precedence over read-only access for the tooltip.
            create.IsEnabled = documents.CanEditDrafts && create.Items.Count > 0;
            if (create.Items.Count == 0)
            {
                create.ToolTip = "Não existem documentos com permissão Novo e série válida nesta empresa.";
            }
            else if (!documents.CanEditDrafts)
            {
                create.ToolTip = "Esta ligação permite apenas consulta.";
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The item was created disabled, so after a failure it stays disabled and shows only
            // the retry tooltip; a stale failure leaves the menu untouched.
            if (expectedVersion == ViewModel.ContextVersion && revision == _billingMenuRevision)
            {
                create.Items.Clear();
                create.ToolTip = "Não foi possível consultar os tipos. Volte a abrir o menu após confirmar a ligação.";
            }
        }
    }

    private void AddTargetItem(ItemCollection items, string title, string target)
    {
        var item = new MenuItem
        {
            Header = title,
            Padding = new Thickness(12, 7, 12, 7)
        };
        item.Click += async (_, _) => await NavigateTargetAsync(target);
        items.Add(item);
    }

    /// <summary>
    /// The summary item's state is computed when the menu opens, and its click checks the version
    /// captured then, so a menu left open across a context switch does nothing.
    /// </summary>
    private void ShowReportsMenu(FrameworkElement anchor)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = 200
        };
        var ownerVersion = ViewModel.ContextVersion;
        var summary = new MenuItem
        {
            Header = "Resumo de facturação",
            Padding = new Thickness(12, 7, 12, 7),
            IsEnabled = _operatorConnection?.BillingSummary is not null
        };
        summary.Click += async (_, _) =>
        {
            if (ownerVersion == ViewModel.ContextVersion)
            {
                await NavigateTargetAsync("BillingSummary");
            }
        };
        menu.Items.Add(summary);
        menu.Items.Add(new Separator());
        menu.Items.Add(CreatePrintManagerMenuItem());
        menu.IsOpen = true;
    }

    private DocumentPrintStore? ActivePrintStore =>
        _activeCompany is { } company ? DocumentPrintStore.ForCompany(company) : null;

    private MenuItem CreatePrintManagerMenuItem()
    {
        // Same rule as the reports menu: the enabled state is fixed when the item is built and the
        // click rechecks the version from that moment.
        var ownerVersion = ViewModel.ContextVersion;
        var item = new MenuItem
        {
            Header = "Gestão de impressão",
            Padding = new Thickness(12, 7, 12, 7),
            IsEnabled = _activeCompany is not null && _operatorConnection is not null
        };
        item.Click += async (_, _) =>
        {
            if (ownerVersion == ViewModel.ContextVersion)
            {
                await OpenPrintManagerAsync();
            }
        };
        return item;
    }

    private async Task OpenPrintManagerAsync()
    {
        // Company and connection are checked again because they can be cleared after the menu was
        // built.
        if (_openingPrintManager || _activeCompany is not { } company || _operatorConnection is not { } connection)
        {
            return;
        }

        var ownerVersion = ViewModel.ContextVersion;
        _openingPrintManager = true;
        try
        {
            // Without a documents service the manager still opens, with an empty list of types.
            IReadOnlyList<DocumentTypeOption> types = connection.Documents is { } documents
                ? (await documents.GetCatalogsAsync()).Types
                : Array.Empty<DocumentTypeOption>();
            if (ownerVersion == ViewModel.ContextVersion)
            {
                // ShowDialog blocks until the window closes, so the guard flag stays set for as
                // long as the manager is open.
                new DocumentPrintManagerWindow(this, DocumentPrintStore.ForCompany(company), company.DisplayName, types)
                    .ShowDialog();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (ownerVersion == ViewModel.ContextVersion)
            {
                ZenvitorMessageBox.Show(this,
                    "Não foi possível abrir a gestão de impressão. Confirme a ligação à empresa.",
                    "Gestão de impressão", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            }
        }
        finally
        {
            _openingPrintManager = false;
        }
    }

    private void IndicatorsPanelLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the panel re-enters the visual tree, so handlers are attached
        // only once.
        if (_indicatorsAttached)
        {
            return;
        }

        _indicatorsAttached = true;
        ViewModel.PropertyChanged += IndicatorsWorkspaceChanged;
        Closed += IndicatorsWindowClosed;
        QueueIndicatorUpdate();
    }

    private void IndicatorsWorkspaceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three property names trigger a refresh; other changes are ignored.
        if (e.PropertyName is "ContextVersion" or "Reader" or "Updated")
        {
            QueueIndicatorUpdate();
        }
    }

    private void QueueIndicatorUpdate()
    {
        if (_indicatorUpdateQueued || !_indicatorsAttached)
        {
            return;
        }

        _indicatorUpdateQueued = true;
        // Background priority lets pending layout and input work run first; the flag is cleared
        // before configuring, so changes during the refresh queue another one.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
        {
            _indicatorUpdateQueued = false;
            if (!_indicatorsAttached)
            {
                return;
            }

            // The billing summary is passed only when the workspace reader is the operator
            // connection's reader; otherwise the indicators get null.
            var billingSummary = ViewModel.Reader is null || !ReferenceEquals(ViewModel.Reader, _operatorConnection?.Reader)
                ? null
                : _operatorConnection?.BillingSummary;
            await ViewModel.ConfigureIndicatorsAsync(billingSummary, ViewModel.ContextVersion, true);
        }));
    }

    private async void ShowIndicatorPeriodSelector()
    {
        var dialog = new IndicatorsPeriodDialog(ViewModel.IndicatorPeriod, ViewModel.IndicatorYears)
        {
            Owner = this
        };
        // The period is applied only when the dialog is confirmed.
        if (dialog.ShowDialog() == true)
        {
            await ViewModel.SetIndicatorPeriodAsync(dialog.Period);
        }
    }

    private async void RefreshIndicatorsClick(object sender, RoutedEventArgs e) => await ViewModel.RefreshIndicatorsAsync();

    private void IndicatorsWindowClosed(object? sender, EventArgs e)
    {
        // Clearing the flag makes already queued updates return early, and removing both handlers
        // stops the view model from calling back into the closed window.
        _indicatorsAttached = false;
        ViewModel.PropertyChanged -= IndicatorsWorkspaceChanged;
        Closed -= IndicatorsWindowClosed;
    }
}
