namespace Zenvitor.Erp.Infrastructure.MySql;

// The search pattern stands in its own part so that the services that share it build while the
// rest of the reader waits for the services it delegates to.
public sealed partial class MySqlOperationsReader
{
    /// <summary>Escapes characters with special meaning in `LIKE` and adds wildcards only on search ends.</summary>
    public static string SearchPattern(string search)
        =>"%" + search.Trim()
            .Replace("!","!!",StringComparison.Ordinal)
            .Replace("%","!%",StringComparison.Ordinal)
            .Replace("_","!_",StringComparison.Ordinal)
          + "%";
}
