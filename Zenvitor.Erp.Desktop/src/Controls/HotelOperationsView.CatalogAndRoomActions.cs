/*
 * Wires the hotel screen's catalog and room actions to the view's editors. Add actions pass null
 * to an editor and edit actions pass the selected item; edits run only when a matching row is
 * selected. Catalog tabs get New/Edit buttons and double-click editing only when the board's
 * access allows catalog edits. Room lists are filtered by type, search text and, for the cleaning
 * list, by rooms that still need cleaning.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelOperationsView : UserControl, IDisposable
{
    sealed partial class CatalogTab
    {
        /// <summary>
        /// Passing null asks the shared editor for a new room type, while the edit method below
        /// hands it the selected one.
        /// </summary>
        internal async Task AddRoomType()
        {
            await view.EditRoomType(null);
        }

        /// <summary>
        /// Does nothing when no row is selected or the selection is not a HotelRoomType.
        /// </summary>
        internal async Task EditSelectedRoomType()
        {
            if (types.SelectedItem is HotelRoomType selected)
            {
                await view.EditRoomType(selected);
            }
        }

        internal async Task AddTariff()
        {
            await view.EditTariff(null);
        }

        internal async Task EditSelectedTariff()
        {
            if (rates.SelectedItem is HotelTariff selected)
            {
                await view.EditTariff(selected);
            }
        }

        internal async Task AddPrice()
        {
            await view.EditPrice(null);
        }

        /// <summary>
        /// Each state becomes a read-only checkbox column bound to the named property, so the grid
        /// only displays it.
        /// </summary>
        internal void AddState(string title, string property)
        {
            states.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = title,
                Binding = new System.Windows.Data.Binding(property),
                Width = new DataGridLength(125),
                IsReadOnly = true
            });
        }

        internal void AddCatalog(string title, DataGrid data, Action create, Action edit)
        {
            var tools = Tools();
            // Without EditCatalogs the toolbar stays empty and no double-click handler is
            // attached, leaving the grid view-only.
            if (board.Access.EditCatalogs)
            {
                tools.Children.Add(DesktopShortcuts.WithShortcut(view.Button("Novo", create, true), ShortcutAction.New));
                tools.Children.Add(DesktopShortcuts.WithShortcut(view.Button("Editar", edit), ShortcutAction.Edit));
                data.MouseDoubleClick += (_, e) =>
                {
                    // Only double-clicks that land inside a row trigger edit, so headers and empty
                    // space are ignored.
                    if (e.OriginalSource is DependencyObject source && SourceRow(source) is not null)
                    {
                        edit();
                    }
                };
            }
            tabs.Items.Add(new TabItem { Header = title, Content = WithTools(tools, data) });
        }
    }

    private void Refresh(HotelBoard board, DataGrid rooms, bool cleaning)
    {
        // An id of 0 turns off the type filter, so with no type selected every room passes this
        // test.
        var type = (_type.SelectedItem as HotelRoomType)?.Id ?? 0;
        var query = _search.Text.Trim();
        // Search text is tested against the number, the type name and the group name. The cleaning
        // list holds only the rooms still to clean.
        rooms.ItemsSource = board.Rooms.Where(room => (type == 0 || room.TypeId == type) && (!cleaning || room.NeedsCleaning) && Matches(query, room.Number, room.TypeName, room.GroupName));
    }

    private async Task MarkCleaned(DataGrid grid)
    {
        // The selection is passed on even when it is null or not a HotelRoom.
        await UpdateCleaning(grid.SelectedItem as HotelRoom, true);
    }

    private async Task MarkDirty(DataGrid grid)
    {
        await UpdateCleaning(grid.SelectedItem as HotelRoom, false);
    }

    private async Task AddRoom()
    {
        await EditRoom(null);
    }

    private async Task EditSelectedRoom(DataGrid grid)
    {
        if (grid.SelectedItem is HotelRoom selected)
        {
            await EditRoom(selected);
        }
    }

    /// <summary>
    /// async void because it is an event handler.
    /// </summary>
    private async void EditClickedRoom(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source && SourceRow(source) is HotelRoom room)
        {
            await EditRoom(room);
        }
    }
}
