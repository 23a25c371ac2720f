using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.ViewModels;

namespace Zenvitor.Erp.Desktop.Controls;

/// Selector de subfamília em árvore pesquisável, num popup aberto pelo botão.
public partial class ArticleSubfamilyPicker : UserControl
{
    private ArticleDetailViewModel? Model => DataContext as ArticleDetailViewModel;

    internal bool IsOpen => PickerPopup.IsOpen;

    /// <summary>
    /// Empty until the first opening loads the model's catalog.
    /// </summary>
    private FamilyCatalog _catalog = new(Array.Empty<ArticleFamily>(), Array.Empty<ArticleSubfamily>());
    private IReadOnlyList<FamilyTreeNode> _roots = Array.Empty<FamilyTreeNode>();

    public ArticleSubfamilyPicker()
    {
        InitializeComponent();
    }

    private void PopupOpened(object? sender, EventArgs e)
    {
        var model = Model;
        // Opening without a model or with read-only fields is undone at once, before the catalog
        // is loaded.
        if (model is null || !model.CanEditFields)
        {
            ClosePicker();
            return;
        }
        _catalog = model.GetFamilyPickerCatalog();
        SearchBox.Clear();
        UpdateTree();

        // Prioridade Input: o foco e a selecção só depois de a árvore estar gerada.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            // The popup can close before this queued call runs, and by then the tree has no
            // source.
            if (!IsOpen)
            {
                return; // fechado entretanto
            }
            _ = SearchBox.Focus();

            // Selecciona e mostra a subfamília actual, se estiver na árvore.
            var family = _roots.FirstOrDefault(root => root.Id == model.EditFamilyId);
            var subfamily = family?.Children.FirstOrDefault(child => child.Id == model.EditSubfamilyId);
            var item = subfamily is not null ? GetItem(subfamily) : null;
            if (item is not null)
            {
                item.IsSelected = true;
                item.BringIntoView();
            }
        }));
    }

    private void PopupClosed(object? sender, EventArgs e)
    {
        // Liberta as containers preparadas; a árvore reconstrói-se ao reabrir.
        PickerTree.ItemsSource = null;
    }

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        if (PickerPopup?.IsOpen == true)
        {
            UpdateTree(); // sem pesquisa a interagir com o popup fechado
        }
    }

    private void UpdateTree()
    {
        var search = SearchBox.Text.Trim();
        var familyId = Model?.EditFamilyId;

        // Só famílias com subfamílias; abertas com pesquisa ou se forem a família actual.
        _roots = FamilyTreeNode.Build(_catalog, search)
            .Where(root => root.Id is not null && root.Children.Count > 0)
            .Select(root => root with { InitiallyExpanded = search.Length > 0 || root.Id == familyId })
            .ToArray();
        // Every rebuild creates new node copies, so each TreeViewItem is recreated and its
        // one-time IsExpanded binding applies again. While searching, all families open; without a
        // search, only the current family opens.
        PickerTree.ItemsSource = _roots;

        // Sem resultados o popup mantém-se aberto, com o aviso.
        EmptyNotice.Text = search.Length == 0 ? "Não há subfamílias disponíveis." : "Sem resultados para esta pesquisa.";
        EmptyNotice.Visibility = _roots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// Clique num nó: activa-o, com o TreeViewItem que o contém.
    private void NodeClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border section || section.DataContext is not FamilyTreeNode node)
        {
            return;
        }
        DependencyObject? current = section;
        // Walks up from the template's Border to its container. A null result is tolerated by
        // ActivateNode.
        while (current is not null && current is not TreeViewItem)
        {
            current = VisualTreeHelper.GetParent(current);
        }
        ActivateNode(node, current as TreeViewItem);
        e.Handled = true;
    }

    /// Premir numa família não a selecciona: o clique só a contrai ou expande.
    private void NodePress(object sender, MouseButtonEventArgs e)
    {
        // Handling the press keeps the TreeView from selecting a family. Presses on subfamilies
        // pass through and select them normally.
        if (sender is not Border { DataContext: FamilyTreeNode node } || node.ParentName is not null)
        {
            return;
        }
        e.Handled = true;
    }

    /// Activação de um nó: contrair/expandir na família e, numa subfamília,
    /// escolhê-la e fechar o popup.
    private void ActivateNode(FamilyTreeNode node, TreeViewItem? item)
    {
        if (node.ParentName is null)
        {
            if (item is not null)
            {
                item.IsExpanded = !item.IsExpanded;
            }
            return;
        }
        // If the model rejects the subfamily, the popup stays open.
        if (node.Id is { } subfamilyId && Model?.TrySelectSubfamily(subfamilyId) == true)
        {
            ClosePicker(restoreFocus: true);
        }
    }

    /// Abrir o popup por teclado (F4 ou Alt+↓) enquanto o botão tem o foco.
    private void TriggerKeyDown(object sender, KeyEventArgs e)
    {
        if (IsOpen)
        {
            return; // dentro do popup o PopupKeyDown trata
        }
        // Alt+↓ arrives as Key.System, with the real key in SystemKey.
        if (e.Key == Key.F4
            || (e.Key == Key.System && e.SystemKey == Key.Down))
        {
            // SetCurrentValue changes the checked state without replacing a binding or style value
            // on it. The popup follows through its TwoWay IsOpen binding.
            PickerButton.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
            e.Handled = true;
        }
    }

    /// Escape/F4 fecham o popup; na pesquisa, Enter escolhe a única subfamília e
    /// ↓ passa à árvore; na árvore, Enter/Espaço activam o nó seleccionado.
    private void PopupKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape || e.Key == Key.F4)
        {
            ClosePicker(restoreFocus: true);
            e.Handled = true;
            return;
        }
        if (SearchBox.IsKeyboardFocusWithin || ReferenceEquals(e.Source, SearchBox))
        {
            if (e.Key != Key.Enter && e.Key != Key.Down)
            {
                return; // as restantes teclas ficam para a pesquisa
            }
            // Enter picks directly only when the filter leaves exactly one family with exactly one
            // subfamily. No container is needed, since ActivateNode ignores it for subfamilies.
            if (e.Key == Key.Enter && _roots is [{ Children: [var only] }])
            {
                ActivateNode(only, null); // resultado único: escolhe-o
            }
            else if (_roots.FirstOrDefault() is { } first)
            {
                // With nothing selected, focus goes to the first subfamily if its family opened
                // expanded, otherwise to the family itself. Children[0] always exists because
                // UpdateTree drops families without children.
                var row = PickerTree.SelectedItem as FamilyTreeNode
                    ?? (first.InitiallyExpanded ? first.Children[0] : first);
                _ = GetItem(row)?.Focus();
            }
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter || e.Key == Key.Space)
        {
            if (PickerTree.SelectedItem is FamilyTreeNode row)
            {
                ActivateNode(row, GetItem(row));
                e.Handled = true;
            }
        }
    }

    /// Contentor de um nó: directo na raiz ou, numa subfamília, através do
    /// contentor da família (null se ainda não estiver gerado).
    private TreeViewItem? GetItem(FamilyTreeNode node)
    {
        var parent = node.ParentName is null
            ? node
            : _roots.FirstOrDefault(item => item.Children.Contains(node));
        if (parent is null)
        {
            return null;
        }
        // Forces the containers to be generated first, because right after ItemsSource changes
        // ContainerFromItem returns null. A subfamily's container exists only once its family has
        // generated its children, so a collapsed family usually yields null here.
        PickerTree.UpdateLayout();
        var parentItem = PickerTree.ItemContainerGenerator.ContainerFromItem(parent) as TreeViewItem;
        return ReferenceEquals(node, parent)
            ? parentItem
            : parentItem?.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
    }

    private void ClosePicker(bool restoreFocus = false)
    {
        PickerButton.SetCurrentValue(ToggleButton.IsCheckedProperty, false); // fecha o popup
        // A disabled button cannot take focus. Closing because the control was disabled passes no
        // restoreFocus.
        if (restoreFocus && PickerButton.IsEnabled)
        {
            _ = PickerButton.Focus();
        }
    }

    /// Desactivado o controlo com o popup aberto, o popup fecha-se.
    private void PickerEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (PickerPopup?.IsOpen == true && !IsEnabled)
        {
            ClosePicker();
        }
    }

    /// Ao descarregar o controlo, o popup não pode ficar aberto.
    private void PickerUnloaded(object sender, RoutedEventArgs e)
    {
        ClosePicker();
    }
}
