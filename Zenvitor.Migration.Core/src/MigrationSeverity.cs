/*
 * Three severity levels with fixed numeric values, ordered from Information up to Error.
 */
namespace Zenvitor.Migration.Core;

public enum MigrationSeverity
{
    Information = 0,
    Warning = 1,
    Error = 2
}
