/*
 * Lets the user choose a client for this search box from a searchable list of codes and names, and
 * applies the choice through Select.
 */
using System.Windows;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HotelEntitySearch
{
    /// <summary>
    /// Opens the client picker with the typed text as its search.
    /// </summary>
    private void OpenPicker()
    {
        var picker = new OperationsPicker<EntityCatalogOption>(_owner, "Seleccionar " + _label.ToLowerInvariant(),
            (search, ct) => _service.FindEntitiesAsync(search, ct),
            ("Código", nameof(EntityCatalogOption.Code), false), ("Nome", nameof(EntityCatalogOption.Name), false))
        {
            SearchText = Input.Text.Trim()
        };
        // Nothing changes when the picker is cancelled or closes without a selection.
        if (picker.ShowDialog() == true && picker.Selected is { } entity) Select(entity);
    }
}
