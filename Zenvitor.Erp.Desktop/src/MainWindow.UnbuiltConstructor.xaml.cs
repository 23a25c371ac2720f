/*
 * Builds the main shell window around its view model and routes document and billing open requests
 * to the editors. The constructor wires a 30-second clock tick and registers Closed handlers that
 * release tabs, unsubscribe, dispose the operator and clear the feature navigator. Each open
 * method acts only when its version equals the view model's current ContextVersion, so requests
 * made under an older context are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.ViewModels;

namespace Zenvitor.Erp.Desktop;

public partial class MainWindow : Window
{
    public MainWindow(MainWindowViewModel viewModel)
    {
        // DataContext is assigned before InitializeComponent so bindings declared in the markup
        // resolve against the view model on load.
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clock.Tick += (_, _) => ViewModel.UpdateClock();
        Closed += (_, _) => _clock.Stop();
        Closed += (_, _) => { foreach (var tab in ViewModel.Tabs) tab.Release?.Invoke(); };
        Closed += (_, _) => ViewModel.PropertyChanged -= ViewModelChanged;
        Closed += (_, _) => DisposeOperator();
        Closed += (_, _) => ViewModel.FeatureNavigatorAsync = null;
        ViewModel.PropertyChanged += ViewModelChanged;
        ViewModel.FeatureNavigatorAsync = NavigateShellFeatureAsync;
        Loaded += (_, _) => UpdateNavigationSelection();
        SizeChanged += (_, _) => AdaptToWindow();
    }

    /// <summary>
    /// Returns a completed task without opening anything when the version is stale or no document
    /// service is connected.
    /// </summary>
    private Task OpenInformationAsync(int id, int version) =>
        version == ViewModel.ContextVersion && _operatorConnection?.Documents is { } documents
            ? OpenDocumentEditorAsync(documents, DocumentKey.Legacy(id))
            : Task.CompletedTask;

    private async void OpenDraftInformation(long id, int version)
    {
        if (version != ViewModel.ContextVersion || _operatorConnection?.Documents is not { } documents) return;
        var key = DocumentKey.Draft(id);
        var detail = ViewModel.Tabs.Select(tab => tab.DetailContent).OfType<DocumentDetailView>()
            .FirstOrDefault(view => Equals(view.CurrentKey, key));
        // An already open view of the same draft is refreshed first so the editor works from
        // current data.
        if (detail is not null) await detail.RequestRefreshAsync();
        await OpenDocumentEditorAsync(documents, key);
    }
    private async void OpenDocument(DocumentKey? key, int version)
    {
        if (version == ViewModel.ContextVersion)
            await OpenDocumentEditorAsync(_operatorConnection?.Documents!, key);
    }
    private async void OpenDocuments(IReadOnlyList<DocumentKey> keys, int version)
    {
        if (version != ViewModel.ContextVersion) return;
        await TransformDocumentsAsync(_operatorConnection?.Documents!, keys);
    }
    private async void OpenBillingSummary(int version)
    {
        if (version == ViewModel.ContextVersion)
            await ViewModel.NavigateToAsync("BillingSummary");
    }
}
