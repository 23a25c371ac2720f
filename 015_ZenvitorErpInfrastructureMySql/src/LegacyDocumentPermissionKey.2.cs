using System.Globalization;

namespace Zenvitor.Erp.Infrastructure.MySql;

internal static partial class LegacyDocumentPermissionKey
{
    /// <summary>
    /// Reads the optional "DOCID=id" segment after the group, as the administrator writes it for a
    /// second type sharing a code ("DocTipo;FT;view;DocVendas;DOCID=9;ARM=2"). A key without it
    /// has no scope. A DOCID that is not a positive whole number, or given twice, makes the key
    /// unreadable. Other segments, such as ARM=, are ignored.
    /// </summary>
    internal static bool TryReadScope(string[] parts, out int? scope)
    {
        scope = null;
        foreach (var part in parts.Skip(4))
        {
            if (!part.Trim().StartsWith("DOCID=", StringComparison.OrdinalIgnoreCase)) continue;
            if (scope is not null || !int.TryParse(part.Trim()[6..], NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
            {
                scope = null;
                return false;
            }
            scope = id;
        }
        return true;
    }
}
