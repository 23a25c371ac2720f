/*
 * Fifteen shortcut actions with fixed values; None is zero, so the default is no action.
 */
namespace Zenvitor.Erp.Desktop.Controls;

public enum ShortcutAction
{
    None = 0,
    Search = 1,
    Refresh = 2,
    CloseTab = 3,
    New = 4,
    Insert = 5,
    Remove = 6,
    Confirm = 7,
    Edit = 8,
    Save = 9,
    Cancel = 10,
    Reverse = 11,
    ChooseRubric = 12,
    ChooseEntity = 13,
    ReadSource = 14,
}
