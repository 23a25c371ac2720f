/*
 * Three probe outcomes with fixed values; Ready is zero and so the default.
 */
namespace Zenvitor.Erp.Desktop.Startup;

public enum MySqlProbeStatus
{
    Ready = 0,
    Unreachable = 1,
    Rejected = 2,
}
