/*
 * Returns the distinct positive UNIDADE_ID values of sub_unidades rows with a positive ID, in
 * ascending order, as an int array, running inside the caller's transaction when one is given.
 */
using System.Data.Common;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql;

internal static class MySqlWarehouseScope
{
    internal static async Task<int[]> ReadCompanyIdsAsync(
        DbConnection connection,
        DbTransaction? transaction,
        CancellationToken token)
    {
        const string sql = "SELECT DISTINCT UNIDADE_ID FROM sub_unidades WHERE ID>0 AND UNIDADE_ID>0 ORDER BY UNIDADE_ID";
        return (await connection.QueryAsync<int>(
                new CommandDefinition(sql, transaction: transaction, cancellationToken: token))
            .ConfigureAwait(false))
            .ToArray();
    }
}
