/*
 * Opens detail tabs in the main window for documents, articles, rubrics, entities and master
 * records, and builds the drop-down menu that leads to document lists, new drafts and master
 * lists. Most openers first call CanOpenOperationalData, then capture ViewModel.ContextVersion and
 * the current Reader. They compare these again inside async continuations and event handlers, so
 * work started under an older context does nothing once the context has changed. Rubric, entity
 * and master-record openers select an already open matching tab instead of adding a second one;
 * otherwise they pass the view to ShowDetail, which wraps it in a ShellTab and selects it. A
 * view's Closed event goes through CloseDetail, which closes the tab only if it is still the
 * selected one.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Zenvitor.Erp.Application.Menus;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.ViewModels;
using Microsoft.Win32;

namespace Zenvitor.Erp.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the document in the editor only when the operator connection exposes a documents
    /// service; with no connection, or no documents on it, the call returns without any message.
    /// </summary>
    private async Task OpenDocumentDetailAsync(DocumentKey document)
    {
        if (!CanOpenOperationalData())
            return;

        var documents = _operatorConnection?.Documents;
        if (documents is not null)
        {
            await OpenDocumentEditorAsync(documents, document);
            return;
        }
    }

    private async Task OpenArticleDetailAsync(int id)
    {
        if (!CanOpenOperationalData())
            return;

        // Version and reader are captured before the await so the result can be discarded if the
        // user switches context while the record is being fetched.
        var version = ViewModel.ContextVersion;
        var reader = ViewModel.Reader;
        if (reader is not null)
        {
            DataRow? row = await reader.GetMasterRecordAsync(MasterKind.Articles, id);
            // The permission check is repeated after the await because the fetch may finish after
            // access was lost. The check is passed on as a delegate, not as its current result, so
            // it can be evaluated again later.
            if (CanOpenOperationalData() && row is not null && version == ViewModel.ContextVersion &&
                ReferenceEquals(reader, ViewModel.Reader))
                await OpenArticleAsync(reader, row, CanOpenOperationalData);
        }
    }

    private void CloseDetail(string target)
    {
        // Queued on the dispatcher at Input priority instead of running inside the caller. The tab
        // is looked up by target when the queued work runs, and is closed only if it is still the
        // selected tab; closing a background tab this way is skipped without a message.
        Dispatcher.BeginInvoke(() =>
                               {
                                   var tab = ViewModel.Tabs.FirstOrDefault(tab => tab.Target == target);
                                   if (tab is null || ViewModel.SelectedTab != tab)
                                       return;

                                   // CloseTab can refuse, for example while changes are
                                   // unconfirmed, and the status message then tells the user what
                                   // to do first.
                                   ViewModel.StatusMessage = CloseTab(tab)
                                                                 ? "Ficha fechada."
                                                                 : "A ficha não foi fechada. Confirme as alterações ou liberte o registo antes de tentar novamente.";
                               },
                               DispatcherPriority.Input);
    }

    private async void OpenRubricDetail(int? id, string target)
    {
        if (!CanOpenOperationalData())
            return;

        var version = ViewModel.ContextVersion;
        var reader = ViewModel.Reader;
        if (reader is null)
            return;

        // True only while neither the context version nor the reader instance has changed; every
        // handler below checks it before acting.
        bool isCurrent() => version == ViewModel.ContextVersion && ReferenceEquals(reader, ViewModel.Reader);

        // Matches on RubricId, not on target, so when id is null an open view whose RubricId is
        // also null is reused.
        var existing = ViewModel.Tabs.FirstOrDefault(tab => tab.DetailContent is RubricDetailView rubric && rubric.RubricId == id);
        if (existing is not null)
        {
            ViewModel.SelectedTab = existing;
            return;
        }

        var view = new RubricDetailView(reader, id);
        view.NewRequested += async (_, _) =>
                             {
                                 if (isCurrent())
                                     await OpenNewFinancialRubricAsync();
                             };
        view.Closed += (_, _) =>
                       {
                           if (isCurrent())
                               CloseDetail(target);
                       };
        // After a save, the tab holding this exact view, found by reference, is retitled with the
        // saved code.
        view.RecordSaved += (saved,
                             code) =>
                            {
                                if (!isCurrent())
                                    return;

                                var tab = ViewModel.Tabs.FirstOrDefault(tab => ReferenceEquals(tab.DetailContent, view));
                                if (tab is not null)
                                    tab.Title = $"Rubrica · {code}";
                            };
        // The close request returns to the Articles list and focuses its search box, and checks
        // isCurrent both before and after the navigation await.
        ShowDetail(view,
                   target,
                   "Rubrica",
                   async (_,
                          _) =>
                   {
                       if (!isCurrent())
                           return;

                       await ViewModel.NavigateToAsync("Articles");
                       if (isCurrent())
                           FocusMasterSearch(null, EventArgs.Empty);
                   });
    }

    private void OpenRubricMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not Button source)
            return;

        // Captured when the menu opens; a click after a context change does nothing.
        var version = ViewModel.ContextVersion;
        var documents = _operatorConnection?.Documents;
        var menu = new ContextMenu();
        void addItem(string caption,
                     string target)
        {
            var item = new MenuItem
                       {
                           Header = caption,
                           Padding = new Thickness(12,
                                                   7,
                                                   12,
                                                   7)
                       };
            item.Click += async (_,
                                 _) =>
                          {
                              if (version == ViewModel.ContextVersion)
                                  await NavigateTargetAsync(target);
                          };
            menu.Items.Add(item);
        }

        addItem("Documentos Faturação", "Documents/Sale");
        addItem("Faturas Pendentes", "Documents/Sale/Issued");
        addItem("Recibos Pendentes", "Documents/Receipt/Issued");
        addItem("Documentos de Custo", "Documents/Purchase");
        addItem("Fornecedores Pendentes", "Documents/Purchase/Issued");

        // A null DocumentTypes yields no items. The types are sorted by description, ignoring
        // case, so "fatura" and "Fatura" sort together.
        foreach (var type in (_operatorConnection?.DocumentTypes ?? [])
                             .OrderBy(type => type.Description, StringComparer.OrdinalIgnoreCase))
        {
            // " · NC" is appended when the type has a CreditNote. When drafts cannot be edited the
            // item stays visible but disabled, with a tooltip giving the reason.
            var item = new MenuItem
                       {
                           Header =
                               $"{type.AtCode} · {type.Description}" + (type.CreditNote is null ? "" : " · NC"),
                           Padding = new Thickness(12,
                                                   7,
                                                   12,
                                                   7),
                           IsEnabled = documents?.CanEditDrafts == true,
                           ToolTip = documents?.CanEditDrafts == true
                                         ? $"Criar rascunho de {type.Description}."
                                         : "Os rascunhos de documentos estão indisponíveis."
                       };
            item.Click += async (_,
                                 _) =>
                          {
                              // CanEditDrafts is checked again at click time because it may have
                              // changed since the menu was built. A null document with the type id
                              // requests a new draft of that type.
                              if (version == ViewModel.ContextVersion && documents is not null &&
                                  documents.CanEditDrafts)
                                  await OpenDocumentEditorAsync(documents,
                                                                null,
                                                                type.Id);
                          };
            menu.Items.Add(item);
        }

        // The separator divides the document entries above from the master-list entries below.
        menu.Items.Add(new Separator());
        foreach (var (caption, target) in new (string Caption, string Target)[]
                                          {
                                              ("Artigos e Serviços", "Articles"),
                                              ("Terceiros", "Entities"),
                                              ("Colaboradores", "Employees")
                                          })
            addItem(caption, target);
        // The menu is anchored to the clicked button before it is opened.
        menu.PlacementTarget = source;
        menu.IsOpen = true;
    }

    private void OpenEntityDetail(int id,
                                  string sourceTarget)
    {
        if (!CanOpenOperationalData())
            return;

        var version = ViewModel.ContextVersion;
        var reader = ViewModel.Reader;
        if (reader is null)
            return;

        // The target string serves as both the tab identity and the key CloseDetail later searches
        // for.
        var target = $"Entities/{id}";
        var existing = ViewModel.Tabs.FirstOrDefault(current => current.Target == target);
        if (existing is not null)
        {
            ViewModel.SelectedTab = existing;
            return;
        }

        var detail = new EntityDetailView(reader, id);
        detail.Closed += (_,
                          _) =>
                         {
                             if (version == ViewModel.ContextVersion)
                                 CloseDetail(target);
                         };
        // Runs on every property change of the entity view model. It keeps the tab title in step
        // with EntityName, but leaves the title unchanged while the record is being edited.
        System.ComponentModel.PropertyChangedEventHandler rename = (_,
                                                                    _) =>
        {
            if (version != ViewModel.ContextVersion || detail.ViewModel.IsEditing)
                return;

            var tab = ViewModel.Tabs.FirstOrDefault(current => current.Target == target);
            if (tab is not null)
                tab.Title = $"Entidade · {detail.ViewModel.EntityName}";
        };

        detail.ViewModel.PropertyChanged += rename;
        ShowDetail(detail,
                   target,
                   "Entidade",
                   async (_,
                          _) =>
                   {
                       if (version != ViewModel.ContextVersion)
                           return;

                       await ViewModel.NavigateToAsync(sourceTarget);
                       if (version == ViewModel.ContextVersion)
                           FocusMasterSearch(null, EventArgs.Empty);
                   },
                   release: () =>
                   {
                       detail.ViewModel.PropertyChanged -= rename;
                       detail.Dispose();
                   });
    }

    private void OpenMasterRecordDetail(MasterKind kind,
                                        int id)
    {
        if (!CanOpenOperationalData())
            return;

        var version = ViewModel.ContextVersion;
        var reader = ViewModel.Reader;
        if (reader is null)
            return;

        var key = $"Master/{kind}/{id}";
        var existing = ViewModel.Tabs.FirstOrDefault(tab => tab.Target == key);
        if (existing is not null)
        {
            ViewModel.SelectedTab = existing;
            return;
        }

        // Declared first so the loader lambda can read detail.LifetimeToken. The null-forgiving
        // access holds only if the view does not call the loader before its constructor returns.
        MasterRecordView? detail = null;
        detail = new MasterRecordView(id,
                                      () => reader.GetMasterRecordAsync(kind,
                                                                        id,
                                                                        detail!.LifetimeToken));
        detail.Closed += (_,
                          _) =>
                         {
                             if (version == ViewModel.ContextVersion)
                                 CloseDetail(key);
                         };
        ShowDetail(detail,
                   key,
                   kind == MasterKind.Sellers ? "Série docum." : "Registo",
                   async (_,
                          _) =>
                   {
                       if (version != ViewModel.ContextVersion)
                           return;

                       // Returns to the list named after the kind, e.g. MasterKind.Articles
                       // navigates to "Articles".
                       await ViewModel.NavigateToAsync(kind.ToString());
                       if (version == ViewModel.ContextVersion)
                           FocusMasterSearch(null, EventArgs.Empty);
                   });
    }

    /// <summary>
    /// Creates the tab, applies calcApp and release only when they are supplied (otherwise the tab
    /// keeps its own defaults), then opens and selects it. Callers in this class ignore the
    /// returned tab.
    /// </summary>
    private ShellTab ShowDetail(FrameworkElement detailContent,
                                string target,
                                string title,
                                RoutedEventHandler closeRequested,
                                string? calcApp = null,
                                Action? release = null)
    {
        var tab = new ShellTab(target,
                               title,
                               detailContent,
                               closeRequested);
        if (calcApp is not null)
            tab.CalcAppName = calcApp;
        if (release is not null)
            tab.Release = release;
        ViewModel.OpenTab(tab,
                          select: true);
        return tab;
    }
}
