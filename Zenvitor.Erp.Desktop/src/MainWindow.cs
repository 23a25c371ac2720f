/*
 * Routes navigation targets to detail tabs and opens document, delivery, return and inventory
 * editors from them. TryNavigateOperationsAsync maps a target string to a view built over one
 * service of the current operator connection. It wires the view's events back into the
 * editor-opening methods and hands the view to ViewModel.OpenDetailTabAsync together with a close
 * check, a release action and a refresh callback. Most handlers capture ViewModel.ContextVersion
 * when the view is built and compare it before acting, so events from a view created under an
 * earlier context are dropped. ConfigureOperatorAsync sets the approved companies, active company
 * and connection that these methods read, and OperatorMenuClick runs the operator actions one at a
 * time behind a busy flag.
 */
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.Recognition;
using Zenvitor.Erp.Desktop.ViewModels;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when the target was handled here, including when an error was reported instead
    /// of opening a tab. Returns false when the target is not one of these, or when its service is
    /// absent on the connection, so the caller can try other routes.
    /// </summary>
    private async Task<bool> TryNavigateOperationsAsync(string target)
    {
        if (target == "Accounting")
        {
            var accounting = _operatorConnection?.Accounting;
            // Unlike the other targets, a missing accounting service is reported to the operator
            // rather than falling through to false.
            if (accounting is null)
            {
                ViewModel.ReportNavigationError("A Contabilidade está indisponível nesta ligação. Confirme a empresa no Administrador.");
                return true;
            }
            // The version is captured before the view exists, and the predicate compares it to the
            // live value. This predicate sits in the slot where other tabs pass ConfirmClose.
            var accountingContext = ViewModel.ContextVersion;
            AccountingView view = new(accounting);
            // Dispatcher.InvokeAsync queues the editor opening on the UI thread without awaiting
            // it. The connection is read when the event fires, not when the tab was built.
            view.SourceDocumentRequested += key => _ = Dispatcher.InvokeAsync(() => OpenDocumentEditorAsync(_operatorConnection!.Documents, key));
            await ViewModel.OpenDetailTabAsync(target, "Contabilidade", "Chart", view,
                () => accountingContext == ViewModel.ContextVersion,
                view.Release,
                view.RefreshAsync);
            return true;
        }
        // This single captured version is what the Treasury, Expenses, Hotel and Documents
        // closures later compare against.
        int version = ViewModel.ContextVersion;
        if (target == "NewArticle")
        {
            await OpenNewArticleAsync();
            return true;
        }
        if (target == "NewRubric")
        {
            await OpenNewFinancialRubricAsync();
            return true;
        }
        if (target == "Treasury" && _operatorConnection?.Treasury is { } treasury)
        {
            // A numeric id from the treasury view is wrapped as a legacy document key. Note
            // preparation receives the captured version so it can tell whether the context changed
            // meanwhile.
            TreasuryView view = new(treasury)
            {
                OpenDocumentAsync = async id => await OpenDocumentEditorAsync(_operatorConnection!.Documents, DocumentKey.Legacy(id)),
                PrepareNoteAsync = (kind, origin) => PrepareTreasuryNoteAsync(kind, origin, version),
            };
            // The treasury tab passes a predicate that is false while the view reports IsBusy.
            await ViewModel.OpenDetailTabAsync(target, "Tesouraria", "Treasury", view,
                () => !view.IsBusy,
                view.Dispose,
                view.RefreshAsync);
            return true;
        }
        if (target == "Expenses" && _operatorConnection?.Expenses is { } expenses)
        {
            ExpensesView view = new(expenses, new WindowsExpenseDocumentReader());
            view.OpenDocumentRequested += key => _ = Dispatcher.InvokeAsync(() => OpenDocumentEditorAsync(_operatorConnection!.Documents, key));
            // A rubric's article is read as a master record and opened from the reader it was read
            // from, while the context and this tab are still current.
            view.ArticleRequested += id => _ = Dispatcher.InvokeAsync(async () =>
            {
                // Without a current reader the request is dropped.
                if (ViewModel.Reader is not { } reader) return;
                var row = await reader.GetMasterRecordAsync(MasterKind.Articles, id);
                // True only while the context is unchanged and this exact view instance is still
                // held by a tab. It is evaluated after the await because the tab may have closed
                // during the read, and it is passed on so OpenArticleAsync can check again.
                bool IsViewOpen() => version == ViewModel.ContextVersion && ViewModel.Tabs.Any(tab => tab.DetailContent == view);
                // ReferenceEquals makes sure the reader used for the read was not replaced while
                // the read ran.
                if (row is not null && IsViewOpen() && ReferenceEquals(reader, ViewModel.Reader))
                    await OpenArticleAsync(reader, row, IsViewOpen);
            });
            await ViewModel.OpenDetailTabAsync(target, "Lançamento de despesas", "Treasury", view,
                view.ConfirmClose,
                view.Dispose,
                view.RequestRefreshAsync);
            return true;
        }
        if (target == "PurchasePlanning" && _operatorConnection?.PurchasePlanning is { } planning)
        {
            PurchasePlanningView view = new(planning);
            // This tab's close predicate always returns true.
            await ViewModel.OpenDetailTabAsync(target, "Apoio a encomendas", "Cart", view,
                () => true,
                view.Dispose,
                view.RefreshAsync);
            return true;
        }
        if (target == "RH" && _operatorConnection?.HumanResources is { } hr)
        {
            HumanResourcesView view = new(hr);
            await ViewModel.OpenDetailTabAsync(target, "Recursos Humanos", "Team", view,
                () => !view.IsBusy,
                view.Dispose,
                view.RefreshAsync);
            return true;
        }
        if (target == "Hotelaria" && _operatorConnection?.Hotel is { } hotel)
        {
            HotelOperationsView view = new(hotel, ViewModel.Source) { PrintStore = ActivePrintStore };
            // The company is copied to a local so the delegate carries the profile that was active
            // at creation. OpenLegacyReceptionAsync then checks that it is still the active one.
            // With no active company the delegate is left unset.
            OperationalCompanyProfile? company = _activeCompany;
            if (company is not null)
            {
                view.OpenLegacyReceptionAsync = (preview, cancellation) =>
                    OpenLegacyReceptionAsync(preview, company, cancellation);
            }
            // Hotel invoice numbers open as legacy document keys, while reception drafts open as
            // draft keys.
            view.InvoiceRequested += async invoiceNumber =>
            {
                await OpenDocumentEditorAsync(_operatorConnection.Documents, DocumentKey.Legacy(invoiceNumber));
            };
            view.ReceptionDraftRequested += async key =>
            {
                await OpenDocumentEditorAsync(_operatorConnection.Documents, DocumentKey.Draft(key));
            };
            // Closing requires the same context and a view that is not saving.
            await ViewModel.OpenDetailTabAsync(target, "Hotelaria", "Hotel", view,
                () => version == ViewModel.ContextVersion && !view.IsSaving,
                view.Dispose,
                view.RefreshAsync);
            return true;
        }
        // "NewDocument" goes straight to a blank editor, without building the catalog view.
        if (target is "Documents" or "NewDocument" && _operatorConnection?.Documents is { } documents)
        {
            if (target == "NewDocument")
            {
                await OpenDocumentEditorAsync(documents, null);
                return true;
            }
            DocumentCatalogView view = new(documents);
            view.OpenRequested += async key => await OpenDocumentEditorAsync(documents, key);
            view.TransformRequested += async keys => await TransformDocumentsAsync(documents, keys);
            view.SummaryRequested += async () =>
            {
                // The summary uses the view's filter at the moment of the request. It is shown
                // only if the context survived the await, so a late result cannot land in a
                // different company's catalog.
                DocumentCatalogSummary summary = await documents.GetCatalogSummaryAsync(view.Filter());
                if (version == ViewModel.ContextVersion)
                {
                    view.ShowSeriesSummary(summary);
                }
            };
            await ViewModel.OpenDetailTabAsync(target, "Documentos", "File", view,
            () => true,
            view.Dispose,
            view.RefreshAsync);
            return true;
        }
        if (target == "BillingSummary" && _operatorConnection?.BillingSummary is { } billingSummary)
        {
            var view = new BillingSummaryView(billingSummary) { PrintStore = ActivePrintStore };
            view.OpenRequested += async key => await OpenDocumentEditorAsync(_operatorConnection.Documents, key);
            await ViewModel.OpenDetailTabAsync(target, "Resumo de facturação", "Chart", view,
                () => true,
                view.Dispose,
                view.RefreshAsync);
            return true;
        }
        if (target == "Inventories" && _operatorConnection?.Inventory is { } inventory)
        {
            // The inventory catalog also receives the connection's Cloud service, which it is
            // given even if null.
            InventoryCatalogView view = new(inventory, _operatorConnection.Cloud);
            view.OpenRequested += async id => await OpenInventoryAsync(inventory, id);
            await ViewModel.OpenDetailTabAsync(target, "Inventários", "Box", view,
                () => true,
                view.Dispose,
                view.RefreshAsync);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Hands the reception to the legacy program only if the bill still matches the reviewed
    /// preview. Any mismatch throws HotelOperationException with a user-facing message, and nothing
    /// is opened.
    /// </summary>
    private async Task OpenLegacyReceptionAsync(HotelReceptionPreview reviewed, OperationalCompanyProfile company, CancellationToken token)
    {
        // The company must still be the active one, with its hotel service. An authenticated
        // profile is also required because its Id is passed to the issuer.
        if (!ReferenceEquals(_activeCompany, company) || _operatorConnection?.Hotel is not { } hotel
            || await _operatorConnection.Operators.GetProfileAsync(token) is not { } actor)
            throw new HotelOperationException("Autentique o operador para emitir no VB6.");
        // The preview is re-read by stay and billing entity. A bill that can no longer be
        // prepared, or whose Snapshot differs from the reviewed one, stops the hand-off.
        var current = await hotel.GetReceptionPreviewAsync(reviewed.Stay.Id, reviewed.BillingEntityId, token);
        if (!current.CanPrepare || current.Snapshot != reviewed.Snapshot)
            throw new HotelOperationException("A conta mudou. Volte a abrir o fecho e confira o total.");
        // Checked again after the awaits, since the active company could have been switched while
        // the preview was loading.
        if (!ReferenceEquals(_activeCompany, company)) throw new HotelOperationException("A empresa activa mudou.");
        // The issuer is built from the company's profile and receives the authenticated operator's
        // Id.
        await new LegacyHotelReceptionIssuer(company.Profile).OpenAsync(current, actor.Id, token);
    }

    /// <summary>
    /// A null key means a new document. Before opening, it confirms that drafts are editable and
    /// that some creatable type with a positive Id exists, matching the requested type when one is
    /// given. An existing key reuses an open tab for the same document.
    /// </summary>
    private async Task OpenDocumentEditorAsync(
        IDocumentOperationsService service,
        DocumentKey? documentKey,
        int? initialDocumentTypeId = null,
        DocumentHeader? origin = null)
    {
        int version = ViewModel.ContextVersion;
        if (documentKey is null)
        {
            if (!service.CanEditDrafts)
            {
                ViewModel.ReportNavigationError("Esta ligação permite apenas consulta.");
                return;
            }
            try
            {
                IReadOnlyList<DocumentTypeOption> types = await service.GetCreationTypesAsync(origin?.WarehouseId);
                // After the await, it gives up silently if the context changed or the connection's
                // document service was replaced.
                if (version != ViewModel.ContextVersion || !ReferenceEquals(service, _operatorConnection?.Documents))
                {
                    return;
                }
                // An explicit type id wins over the origin's. For example, with
                // initialDocumentTypeId 5, the types [5 not creatable, 7 creatable] yield no match
                // and an error.
                int? requested = initialDocumentTypeId ?? origin?.DocumentTypeId;
                if (!types.Any(type => type.CanCreate && type.Id > 0
                    && (requested is null || type.Id == requested.Value)))
                {
                    ViewModel.ReportNavigationError(
                        "Não existe uma série válida com permissão Novo para este documento. Actualize o menu ou confirme o perfil no Administrador.");
                    return;
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                if (version == ViewModel.ContextVersion)
                {
                    ViewModel.ReportNavigationError(
                        "Não foi possível confirmar a permissão Novo e a validade da série. Confirme a ligação e tente novamente.");
                }
                return;
            }
        }
        // For an existing document, a tab already showing the same key is navigated to instead of
        // opening a second one.
        if (documentKey is { } existingKey &&
            ViewModel.Tabs.FirstOrDefault(tab =>
                tab.DetailContent is DocumentDetailView detail && detail.DocumentKey == existingKey) is { } existing)
        {
            await ViewModel.NavigateToAsync(existing.Target);
            return;
        }

        // Existing documents are keyed by their DocumentKey text. Each new draft gets a fresh GUID
        // in "N" format, 32 hex digits without dashes, so every new document gets its own tab.
        string key = $"Record:Document:{documentKey?.ToString() ?? "New:" + Guid.NewGuid().ToString("N")}";
        DocumentDetailView view = new(service, documentKey, ViewModel.Source, initialDocumentTypeId, origin);
        // Print settings and the template manager are attached only when a company is active, and
        // they use the company captured here.
        if (_activeCompany is { } company)
        {
            view.PrintStore = DocumentPrintStore.ForCompany(company);
            view.ManagePrintTemplates = () =>
            {
                if (version == ViewModel.ContextVersion)
                {
                    view.OpenPrintManager(company.DisplayName);
                }
            };
        }
        // Only the tab still holding this view is retitled after a save.
        view.Saved += (saved, title) =>
        {
            if (version != ViewModel.ContextVersion)
            {
                return;
            }
            if (ViewModel.Tabs.FirstOrDefault(tab => tab.DetailContent == view) is { } tab)
            {
                tab.Title = title;
            }
        };
        view.TransformRequested += async source =>
        {
            if (version != ViewModel.ContextVersion)
            {
                return;
            }
            await TransformDocumentsAsync(service, [source]);
        };
        view.OriginRequested += async source =>
        {
            if (version != ViewModel.ContextVersion)
            {
                return;
            }
            await OpenDocumentEditorAsync(service, source);
        };
        view.DeliveriesRequested += async source =>
        {
            if (version != ViewModel.ContextVersion
                || _operatorConnection?.Deliveries is not { } deliveries)
            {
                return;
            }
            await OpenDeliveriesAsync(deliveries, source);
        };
        view.ReturnsRequested += async source =>
        {
            if (version != ViewModel.ContextVersion
                || _operatorConnection?.Returns is not { } returns)
            {
                return;
            }
            await OpenReturnsAsync(returns, source);
        };
        view.SearchRequested += async (_, _) =>
        {
            if (version == ViewModel.ContextVersion)
            {
                await ViewModel.NavigateToAsync("Documents");
            }
        };
        // Equipment requests proceed only if the current Reader also implements
        // IAssetOperationsService.
        view.EquipmentRequested += async eventLine =>
        {
            if (version != ViewModel.ContextVersion
                || ViewModel.Reader is not IAssetOperationsService service)
            {
                return;
            }
            await OpenAssetAsync(service, eventLine);
        };
        view.ArticleShortcutRequested += async shortcut =>
        {
            if (version == ViewModel.ContextVersion)
            {
                await OpenDocumentArticleShortcutAsync(view, shortcut);
            }
        };
        // Closes the tab by the key computed above.
        view.CloseRequested += (_, _) =>
        {
            if (version == ViewModel.ContextVersion)
            {
                CloseDetail(key);
            }
        };
        // The title shows the key's Id for existing documents.
        await ViewModel.OpenDetailTabAsync(key,
            documentKey.HasValue ? $"Documento · {documentKey.Value.Id}" : "Novo documento",
            "File",
            view,
            view.ConfirmClose,
            view.Dispose,
            view.RequestRefreshAsync);
    }
    /// <summary>
    /// "Novo documento" ▸ type in the billing menu: a new draft of that type.
    /// </summary>
    private async Task CreateDocumentDraftAsync(DocumentTypeOption type)
    {
        // Does nothing when the connection has no document service.
        if (_operatorConnection?.Documents is { } documents)
        {
            await OpenDocumentEditorAsync(documents, null, type.Id);
        }
    }

    private async Task OpenDeliveriesAsync(
        IDocumentDeliveryService service,
        DocumentKey document)
    {
        // The target is built from the DocumentKey's text, so each document has at most one
        // deliveries tab, and a repeat request navigates to it.
        string target = "Record:Deliveries:" + document;
        if (ViewModel.Tabs.Any(tab => tab.Target == target))
        {
            await ViewModel.NavigateToAsync(target);
            return;
        }
        DocumentDeliveriesView view = new(service, document);
        await ViewModel.OpenDetailTabAsync(target,
            "Entregas · " + document.Id, "Truck", view,
            view.ConfirmClose,
            view.Dispose,
            view.RequestRefreshAsync);
    }

    private async Task OpenReturnsAsync(
        IDocumentReturnService service,
        DocumentKey document)
    {
        string target = "Record:Returns:" + document;
        if (ViewModel.Tabs.Any(tab => tab.Target == target))
        {
            await ViewModel.NavigateToAsync(target);
            return;
        }
        // The version is taken only after the duplicate check, for the document-opening handler
        // below.
        int version = ViewModel.ContextVersion;
        DocumentReturnsView view = new(service, document);
        view.OpenDocumentRequested += async key =>
        {
            if (version == ViewModel.ContextVersion
                && _operatorConnection?.Documents is { } documents)
            {
                await OpenDocumentEditorAsync(documents, key);
            }
        };
        // This tab refreshes through view.LoadAsync rather than RequestRefreshAsync.
        await ViewModel.OpenDetailTabAsync(target,
            "Devoluções / NC · " + document.Id, "File", view,
            view.ConfirmClose,
            view.Dispose,
            view.LoadAsync);
    }

    private async Task TransformDocumentsAsync(
        IDocumentOperationsService service,
        IReadOnlyList<DocumentKey> sources)
    {
        int version = ViewModel.ContextVersion;
        DocumentTransformationWindow dialog = new(this, service, sources);
        // The dialog is modal. Nothing opens if it is not confirmed, or if the context changed
        // while it was open.
        if (dialog.ShowDialog() != true || version != ViewModel.ContextVersion)
        {
            return;
        }

        // At most the first ten created drafts are opened, one editor each, so 12 drafts give 10
        // tabs. The version is re-checked between openings because each await can span a context
        // switch.
        foreach (long id in dialog.CreatedDraftIds.Take(10))
        {
            if (version != ViewModel.ContextVersion)
            {
                return;
            }
            await OpenDocumentEditorAsync(service, DocumentKey.Draft(id));
        }
    }

    /// <summary>
    /// A null id prepares a new inventory under a GUID key. An id already open in an
    /// InventoryDetailView is navigated to instead.
    /// </summary>
    private async Task OpenInventoryAsync(IInventoryService service, long? id)
    {
        if (id is { } number)
        {
            ShellTab? existing = ViewModel.Tabs.FirstOrDefault(tab =>
                tab.DetailContent is InventoryDetailView detail
                && detail.InventoryId == number);
            if (existing is not null)
            {
                await ViewModel.NavigateToAsync(existing.Target);
                return;
            }
        }

        int version = ViewModel.ContextVersion;
        string key = $"Record:Inventory:{id?.ToString() ?? "New:" + Guid.NewGuid().ToString("N")}";
        // Cloud and InventoryAdjustments are passed as null when there is no connection.
        InventoryDetailView view = new(
            service,
            id,
            _operatorConnection?.Cloud,
            _operatorConnection?.InventoryAdjustments) { PrintStore = ActivePrintStore };
        view.Saved += (savedId, name) =>
        {
            if (version != ViewModel.ContextVersion)
            {
                return;
            }
            if (ViewModel.Tabs.FirstOrDefault(tab => tab.DetailContent == view) is { } tab)
            {
                tab.Title = "Inventário · " + name;
            }
        };
        view.OpenDocumentRequested += async document =>
        {
            if (version != ViewModel.ContextVersion ||
                _operatorConnection?.Documents is not { } documents)
            {
                return;
            }
            await OpenDocumentEditorAsync(documents, document);
        };
        view.CloseRequested += (_, _) =>
        {
            if (version == ViewModel.ContextVersion)
            {
                CloseDetail(key);
            }
        };
        await ViewModel.OpenDetailTabAsync(key,
            id is null ? "Preparar inventário" : "Inventário · " + id,
            "Box", view, view.ConfirmClose, view.Dispose, view.RequestRefreshAsync);
    }

    /// <summary>
    /// Creates the connection through the factory, which defaults to
    /// OperatorConnectionFactory.CreateAsync, using the operator lifetime token. It leaves no
    /// operator signed in. First throws InvalidOperationException if the validated list holds no
    /// company with the active one's destination.
    /// </summary>
    public async Task ConfigureOperatorAsync(
        IReadOnlyList<OperationalCompanyProfile> companies,
        OperationalCompanyProfile active,
        Func<OperationalCompanyProfile, CancellationToken, Task<OperatorWorkspaceConnection>>? factory = null)
    {
        _approvedCompanies = OperationalCompanyCatalog.ValidateAvailable(companies, active.Profile);
        _activeCompany = _approvedCompanies.First(company =>
            OperationalCompanyCatalog.SameDestination(company.Profile, active.Profile));
        // The chosen factory is kept in _operatorFactory.
        _operatorFactory = factory ?? OperatorConnectionFactory.CreateAsync;
        _operatorConnection = await _operatorFactory(_activeCompany, _operatorLifetime.Token);
        SetOperatorProfile(null);
    }

    /// <summary>
    /// Takes a connection that is already open. The profile is re-read from it and must have an Id
    /// of at least 1 and the same Id and Login as the given profile. Otherwise it throws before any
    /// field is changed.
    /// </summary>
    public async Task ConfigureOperatorAsync(
        IReadOnlyList<OperationalCompanyProfile> companies,
        OperationalCompanyProfile active,
        OperatorWorkspaceConnection connection,
        OperatorProfile authenticatedProfile,
        Func<OperationalCompanyProfile, CancellationToken, Task<OperatorWorkspaceConnection>>? factory = null)
    {
        OperatorProfile verified = await connection.Operators.GetProfileAsync(_operatorLifetime.Token)
            ?? throw new InvalidOperationException("Sessão do operador indisponível.");
        if (verified.Id < 1 || verified.Id != authenticatedProfile.Id || verified.Login != authenticatedProfile.Login)
        {
            throw new InvalidOperationException("Sessão do operador indisponível.");
        }
        _approvedCompanies = OperationalCompanyCatalog.ValidateAvailable(companies, active.Profile);
        _activeCompany = _approvedCompanies.First(company =>
            OperationalCompanyCatalog.SameDestination(company.Profile, active.Profile));
        _operatorFactory = factory ?? OperatorConnectionFactory.CreateAsync;
        _operatorConnection = connection;
        SetOperatorProfile(verified);
    }

    /// <summary>
    /// Falls back to the login when the display name is null, empty or whitespace.
    /// </summary>
    private static string DisplayOperator(OperatorProfile profile)
        => string.IsNullOrWhiteSpace(profile.DisplayName)
            ? profile.Login : profile.DisplayName;

    private void SetOperatorProfile(OperatorProfile? profile)
    {
        _operatorProfile = profile;
        // A null profile clears the shown name and the password-change time.
        ViewModel.SetOperatorName(profile is null ? null : DisplayOperator(profile),
            profile?.PasswordChangedAtUtc);
    }

    /// <summary>
    /// The menu is rebuilt on every click and not opened at all while an operator action is
    /// running.
    /// </summary>
    private void OperatorMenuClick(object sender, RoutedEventArgs e)
    {
        if (_operatorBusy) return;
        ContextMenu menu = new() { PlacementTarget = (UIElement)sender };
        void Add(object header, Func<Task> action)
        {
            MenuItem item = new() { Header = header };
            // The flag is checked again on click and set before awaiting, so a second item cannot
            // start meanwhile. Cancellation is ignored silently, other exceptions become a
            // navigation error, and finally always clears the flag.
            item.Click += async (_, _) =>
            {
                if (_operatorBusy) return;
                _operatorBusy = true;
                try { await action(); }
                catch (OperationCanceledException) { }
                catch (Exception exception) { ViewModel.ReportNavigationError(OperatorConnectionFactory.Message(exception)); }
                finally { _operatorBusy = false; }
            };
            menu.Items.Add(item);
        }
        Add("Trocar de empresa", SwitchCompanyAsync);
        Add("A minha ficha", ShowMyProfileAsync);
        Add("Alterar a minha senha", ChangeMyPasswordAsync);
        menu.Items.Add(new Separator());
        // The last item signs in when no operator profile is set and signs out otherwise.
        Add(_operatorProfile is null ? "Entrar" : "Sair",
            _operatorProfile is null ? SignInAsync : SignOutAsync);
        menu.IsOpen = true;
    }
}
