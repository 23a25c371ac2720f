/*
 * Four start outcomes with fixed values; Started is zero and so the default.
 */
namespace Zenvitor.Erp.Desktop.Startup;

public enum MySqlStartStatus
{
    Started = 0,
    Unavailable = 1,
    Denied = 2,
    Failed = 3,
}
