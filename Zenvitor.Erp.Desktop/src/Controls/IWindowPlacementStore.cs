/*
 * Placements stored by string key: Read may return null, TryWrite reports success as a bool.
 */
namespace Zenvitor.Erp.Desktop.Controls;

public interface IWindowPlacementStore
{
    RememberedWindowPlacement? Read(string key);

    bool TryWrite(string key, RememberedWindowPlacement placement);
}
