/*
 * Small closure classes let MainWindow carry state captured when a view or action was set up, and
 * check it again before acting later. Most scopes store the ViewModel's ContextVersion and Reader
 * at creation and compare them with the current values, so a callback from a view opened under an
 * earlier context does nothing. The document openers read the Documents service from
 * _operatorConnection on every call and do nothing when it is null. Several scopes also supply
 * ShellTab predicates that find or test the tab holding a given view.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.ViewModels;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class OpenerScope
    {
        /// <summary>
        /// Checks IsCurrent first, then reads Documents from the connection as it is now rather
        /// than from a captured copy; a missing connection or service makes the call a no-op.
        /// </summary>
        public async void OpenDocument(DocumentKey key)
        {
            if (!IsCurrent()) return;
            var documents = window._operatorConnection?.Documents;
            if (documents != null) await window.OpenDocumentEditorAsync(documents, key);
        }

        public async void OpenInventory(long? id)
        {
            if (!IsCurrent()) return;
            await window.OpenInventoryAsync(inventory, id);
        }

        /// <summary>
        /// Unlike the other openers it returns a Task, so callers can await it; the integer id is
        /// wrapped with DocumentKey.Legacy before opening.
        /// </summary>
        public async Task OpenLegacyDocumentAsync(int id)
        {
            if (!IsCurrent()) return;
            var documents = window._operatorConnection?.Documents;
            if (documents != null) await window.OpenDocumentEditorAsync(documents, DocumentKey.Legacy(id));
        }

        public async void OpenSourceDocument(DocumentKey document)
        {
            if (!IsCurrent()) return;
            var documents = window._operatorConnection?.Documents;
            if (documents != null) await window.OpenDocumentEditorAsync(documents, document);
        }
    }
    /// <summary>
    /// Carries its own accountingContext instead of calling owner.IsCurrent, so only the context
    /// version is compared here.
    /// </summary>
    private sealed class AccountingScope
    {
        public int accountingContext;
        public AccountingView view;
        public OpenerScope owner;

        public async void OpenDocument(DocumentKey key)
        {
            // For example, if 3 was captured and ContextVersion is now 4, the call returns without
            // opening anything.
            if (accountingContext != owner.window.ViewModel.ContextVersion) return;
            var documents = owner.window._operatorConnection?.Documents;
            if (documents != null) await owner.window.OpenDocumentEditorAsync(documents, key);
        }

        public bool IsIdle() => !view.IsBusy;
    }
    private sealed class DocumentKeyMatch
    {
        public DocumentKey key;

        /// <summary>
        /// Compares keys with ==, so the result depends on how DocumentKey defines equality.
        /// </summary>
        public bool Matches(DocumentDetailView detail) => detail.DocumentKey == key;
    }
    private sealed class ExpensesScope
    {
        public ExpensesView view;
        public OpenerScope owner;

        /// <summary>
        /// The reader is captured before the await, and the row lookup may finish after the context
        /// has changed.
        /// </summary>
        public async void OpenCustomer(int id)
        {
            var reader = owner.window.ViewModel.Reader;
            if (!owner.IsCurrent() || reader == null) return;
            var row = await reader.GetMasterRecordAsync(MasterKind.Customer, id);
            // Checks again after the lookup: the scope must still be current, the Reader must be
            // the same instance, and the row must exist. IsViewOpen is passed on as the condition
            // for later navigation.
            if (owner.IsCurrent() && reader == owner.window.ViewModel.Reader && row != null)
                await owner.window.OpenArticleAsync(reader, row, IsViewOpen);
        }

        public bool IsViewOpen()
        {
            // True only while the owner is current and some tab still shows this expenses view.
            return owner.IsCurrent() && owner.window.ViewModel.Tabs.Any(tab => tab.DetailContent == view);
        }
    }
    private sealed class HotelReceptionScope
    {
        public OperationalCompanyProfile company;
        public HotelOperationsView view;
        public OpenerScope owner;

        /// <summary>
        /// Issues in order: confirm the scope, the hotel service and an operator profile; fetch the
        /// preview again; require it to be preparable and its Snapshot to equal the reviewed one;
        /// confirm the context once more after the awaits; then open the issuer.
        /// </summary>
        public async Task IssueReceptionAsync(HotelReceptionPreview reviewed, System.Threading.CancellationToken token)
        {
            // A null profile fails the { } pattern and throws the same error as a missing
            // operator.
            if (!owner.IsCurrent() || owner.window._operatorConnection?.Hotel != owner.hotel
                || await owner.window._operatorConnection.Operators.GetProfileAsync(token) is not { } actor)
                throw new HotelOperationException("Autentique o operador para emitir no VB6.");
            var current = await owner.hotel.GetReceptionPreviewAsync(reviewed.Stay.Id, reviewed.BillingEntityId, token);
            if (!current.CanPrepare || current.Snapshot != reviewed.Snapshot)
                throw new HotelOperationException("A conta mudou. Volte a abrir o fecho e confira o total.");
            // The awaits above may span a context change, so the check is repeated just before
            // issuing.
            if (!owner.IsCurrent()) throw new HotelOperationException("A empresa activa mudou.");
            await new LegacyHotelReceptionIssuer(company.Profile).OpenAsync(current, actor.Id, token);
        }

        /// <summary>
        /// Leaving is refused while the view is saving.
        /// </summary>
        public bool CanLeave() => !view.IsSaving;
    }
    private sealed class ArticleDetailScope
    {
        public int version;
        public MainWindow owner;
        public IOperationsReader reader;
        public Func<bool> canNavigate;
        public int id;
        public string key;
        public ArticleDetailView detail;

        public bool IsCurrent()
        {
            // A null canNavigate counts as allowed.
            return version == owner.ViewModel.ContextVersion && reader == owner.ViewModel.Reader && (canNavigate?.Invoke() ?? true);
        }

        public bool IsArticleTab(ShellTab tab)
        {
            // Matches by article Id, not by view instance, so any tab showing the same article
            // matches.
            return tab.DetailContent is ArticleDetailView article && article.ViewModel.Id == id;
        }

        public async void NewArticle(object sender, EventArgs e)
        {
            if (IsCurrent()) await owner.OpenNewArticleAsync();
        }

        public async void ShowArticles(object sender, EventArgs e)
        {
            if (IsCurrent())
            {
                await owner.ViewModel.NavigateToAsync("Articles");
                // Checked again because the context can change during the navigation await.
                if (IsCurrent())
                    owner.FocusMasterSearch(null, EventArgs.Empty);
            }
        }

        public void Close(object a, EventArgs b) { if (IsCurrent()) owner.CloseDetail(key); }

        public void UpdateTitle(int savedId, string code)
        {
            if (!IsCurrent()) return;
            var tab = owner.ViewModel.Tabs.FirstOrDefault(IsDetailTab);
            // The tab is found by this detail instance; for example, code "A12" gives the title
            // "Artigo · A12".
            if (tab != null) tab.Title = "Artigo · " + code;
        }

        public bool IsDetailTab(ShellTab tab) => tab.DetailContent == detail;

        /// <summary>
        /// The selected layout is read before Dispose so it is kept for later article views.
        /// </summary>
        public void ReleaseDetail() { owner._articleLayout = detail.SelectedLayout; detail.Dispose(); }
    }
    private sealed class OperatorMenuScope
    {
        public MainWindow owner;
        public ContextMenu menu;

        public void AddItem(string label, Func<Task> action)
        {
            var item = new MenuItem
            {
                Header = label,
                Padding = new Thickness(12, 8, 12, 8)
            };
            // Every click sends the action through RunOperatorActionAsync rather than running it
            // directly.
            item.Click += async (_, _) => await owner.RunOperatorActionAsync(action);
            menu.Items.Add(item);
        }
    }
    private sealed class DocumentSourceScope
    {
        public int version;
        public MainWindow owner;
        public IOperationsReader reader;
        public DocumentDetailView source;

        public bool IsCurrent()
        {
            // Also requires the source document view to still be open in a tab.
            return version == owner.ViewModel.ContextVersion && reader == owner.ViewModel.Reader && owner.ViewModel.Tabs.Any(tab => tab.DetailContent == source);
        }

        public bool IsSourceTab(ShellTab tab) => tab.DetailContent == source;
    }
    private sealed partial class ArticleMovementsScope
    {
        public int version;
        public MainWindow owner;
        public IOperationsReader reader;
        public string key;
        public ArticleMovementsView view;

        public bool IsCurrent()
        {
            return version == owner.ViewModel.ContextVersion && reader == owner.ViewModel.Reader;
        }

        /// <summary>
        /// Matches on the tab's Target string rather than on its content.
        /// </summary>
        public bool IsKeyTab(ShellTab tab) => tab.Target == key;

        public bool IsViewOpen()
        {
            return IsCurrent() && owner.ViewModel.Tabs.Any(IsViewTab);
        }

        public bool IsViewTab(ShellTab tab) => tab.DetailContent == view;
    }
}
