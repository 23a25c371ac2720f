/*
 * Reads the extra profile IDs assigned to an operator from utilizador_permissoes and merges them
 * with the operator's primary profile into one sorted set. HasSchemaAsync checks whether the
 * assignment table has the expected unique index. ReadAdditionalAsync falls back to no extra
 * profiles when the table or its columns are missing or access to them is denied.
 */
using System.Data.Common;
using Zenvitor.Assistant;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

public static class LegacyProfileAssignments
{
    /// <summary>
    /// Merges, removes duplicates and sorts, so extra [5, 3] with primary 3 gives [3, 5];
    /// decimal.ToInt32 drops any fraction of the primary ID.
    /// </summary>
    internal static async Task<int[]> ReadEffectiveAsync(DbConnection connection, DbTransaction? transaction, int operatorId, decimal primaryProfileId, bool locked, CancellationToken cancellationToken) => (await ReadAdditionalAsync(connection, transaction, operatorId, locked, cancellationToken)).Append(decimal.ToInt32(primaryProfileId)).Distinct().Order().ToArray();

    /// <summary>
    /// The count is 2 only when the unique index has UTILIZADOR_ID first and PERFIL_ID second.
    /// </summary>
    public static Task<bool> HasSchemaAsync(DbConnection connection, CancellationToken cancellationToken = default, DbTransaction? transaction = null) => connection.ExecuteScalarAsync<bool>(new CommandDefinition("SELECT COUNT(*)=2 FROM information_schema.STATISTICS\nWHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME='utilizador_permissoes'\n  AND INDEX_NAME='ux_utilizador_permissoes_perfil' AND NON_UNIQUE=0\n  AND ((SEQ_IN_INDEX=1 AND COLUMN_NAME='UTILIZADOR_ID') OR (SEQ_IN_INDEX=2 AND COLUMN_NAME='PERFIL_ID'));", transaction: transaction, cancellationToken: cancellationToken));

    public static async Task<int[]> ReadAdditionalAsync(DbConnection connection, DbTransaction? transaction, int operatorId, bool locked, CancellationToken cancellationToken = default)
    {
        // Non-positive IDs return no profiles without querying.
        if (operatorId <= 0)
            return [];
        try
        {
            // The join skips assignments whose profile row no longer exists; when locked, FOR
            // SHARE holds shared row locks until the transaction ends.
            return (await connection.QueryAsync<int>(new CommandDefinition("SELECT assignment.PERFIL_ID\nFROM utilizador_permissoes assignment\nJOIN utilizador_perfil profile ON profile.ID=assignment.PERFIL_ID\nWHERE assignment.UTILIZADOR_ID=@operatorId AND assignment.PERFIL_ID<>0\nORDER BY assignment.PERFIL_ID" + (locked ? " FOR SHARE" : ""), new { operatorId }, transaction, cancellationToken: cancellationToken))).ToArray();
        }
        catch (MySqlException exception) when ((MySqlErrorCode)exception.Number is MySqlErrorCode.BadFieldError or MySqlErrorCode.TableAccessDenied or MySqlErrorCode.ColumnAccessDenied or MySqlErrorCode.NoSuchTable && (exception.Message.Contains("utilizador_permissoes", StringComparison.OrdinalIgnoreCase) || exception.Message.Contains("assignment.", StringComparison.OrdinalIgnoreCase)))
        {
            return [];
        }
    }
}
