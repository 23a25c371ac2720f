using System.Globalization;

namespace Zenvitor.Erp.Infrastructure.MySql;

internal static partial class LegacyDocumentPermissionKey
{
    /// <summary>
    /// Reads the optional scope segments after DocTipo;code;action;group. A key without a DOCID
    /// segment applies to the type code and gives a null scope; "DOCID=9" (written by the
    /// administrator's permission catalogue as ";DOCID=9;ARM=2") limits it to type ID 9. A DOCID
    /// that is not a positive whole number makes the key unreadable.
    /// </summary>
    internal static bool TryReadScope(string[] parts, out int? scope)
    {
        scope = null;
        foreach (var part in parts.Skip(4))
        {
            if (!part.StartsWith("DOCID=", StringComparison.OrdinalIgnoreCase)) continue;
            if (scope is not null || !int.TryParse(part.AsSpan(6), NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
            {
                scope = null;
                return false;
            }
            scope = id;
        }
        return true;
    }
}
