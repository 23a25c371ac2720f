using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;

namespace Zenvitor.Erp.Infrastructure.MySql.Identity;

/// <summary>
/// Operator sign-in against the legacy utilizador table. The signed-in operator belongs to this
/// instance; every read of the profile goes back to the server, so a disabled or renamed account
/// yields no profile.
/// </summary>
public sealed class MySqlLegacyOperatorService(IDbConnectionFactory connections) : IOperatorSelfServiceService
{
    private const string ProfileSql = """
        SELECT u.ID Id,TRIM(u.LOGIN_NOME) Login,COALESCE(u.NOME,'') DisplayName,COALESCE(u.EMail,'') Email,
            COALESCE(p.NOME,'') ProfileName,
            (SELECT MAX(c.changed_at_utc) FROM zenvitor_operator_password_changes c
                WHERE c.operator_id=u.ID AND c.login=TRIM(u.LOGIN_NOME)) ChangedAt
        FROM utilizador u JOIN utilizador_perfil p ON p.ID=u.PERFIL AND p.ID<>0
        WHERE u.ID>0 AND u.LOGIN_TIPO=0 AND u.OPTACESSO IN (0,1,2) AND UPPER(TRIM(u.LOGIN_NOME))=@login
        """;

    private volatile OperatorProfile? signedIn;

    public async Task<IReadOnlyList<OperatorLoginChoice>> ListLoginChoicesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<ChoiceRow>(new CommandDefinition("""
            SELECT u.ID Id,TRIM(u.LOGIN_NOME) Login,COALESCE(u.NOME,'') DisplayName,COALESCE(p.NOME,'') ProfileName,
                CASE WHEN COALESCE(u.OPTACESSO,-1) NOT IN (0,1,2) THEN 'Conta inactiva'
                     WHEN COALESCE(u.LOGIN_TIPO,-1)<>0 THEN 'Sem entrada por senha'
                     WHEN p.ID IS NULL THEN 'Sem perfil' ELSE '' END Status
            FROM utilizador u LEFT JOIN utilizador_perfil p ON p.ID=u.PERFIL AND p.ID<>0
            WHERE u.ID>0 AND TRIM(COALESCE(u.LOGIN_NOME,''))<>''
            ORDER BY u.NOME,u.ID LIMIT 500
            """, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(row => new OperatorLoginChoice(row.Id, row.Login, row.DisplayName, row.ProfileName,
            row.Status.Length == 0, row.Status.Length == 0 ? "Activa" : row.Status)).ToArray();
    }

    public async Task<OperatorLoginResult> AuthenticateAsync(string login, string password,
        CancellationToken cancellationToken = default)
    {
        signedIn = null;
        await using var connection = await connections.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var profile = await ReadAsync(connection, null, login, null, Hash(password), cancellationToken).ConfigureAwait(false);
        signedIn = profile;
        return profile is null
            ? new OperatorLoginResult(null, "Utilizador ou senha incorrectos.", false)
            : new OperatorLoginResult(profile, "Acesso confirmado.", true);
    }

    public async Task<OperatorProfile?> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        if (signedIn is not { } current) return null;
        await using var connection = await connections.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await ReadAsync(connection, null, current.Login, current.Id, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<OperatorActionResult> ChangePasswordAsync(string currentPassword, string newPassword,
        CancellationToken cancellationToken = default)
    {
        if (signedIn is not { } current) return new(false, "A sessão terminou. Entre novamente.");
        if (!OperatorPasswordPolicy.IsValidNewPassword(newPassword)) return new(false, OperatorPasswordPolicy.NewPasswordError);
        await using var connection = await connections.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        if (await ReadAsync(connection, transaction, current.Login, current.Id, Hash(currentPassword), cancellationToken)
                .ConfigureAwait(false) is null)
        {
            return new(false, "A senha actual não está correcta.");
        }
        await connection.ExecuteAsync(new CommandDefinition("UPDATE utilizador SET LOGIN_PASS=@hash,ORIGINAL_PASS='' WHERE ID=@Id",
            new { hash = Hash(newPassword), current.Id }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await RecordPasswordChangeAsync(connection, transaction, current.Id, current.Login).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new(true, "Senha alterada.");
    }

    public void SignOut() => signedIn = null;

    /// <summary>
    /// Records, in the transaction that set it, when an operator's password changed; the profile's
    /// PasswordChangedAtUtc is the latest of these records.
    /// </summary>
    public static Task RecordPasswordChangeAsync(DbConnection connection, DbTransaction? transaction, int operatorId, string login) =>
        connection.ExecuteAsync("""
            INSERT INTO zenvitor_operator_password_changes (operator_id,login,changed_at_utc)
            VALUES (@operatorId,@login,UTC_TIMESTAMP(6))
            """, new { operatorId, login = login.Trim() }, transaction);

    /// <summary>The stored password is the uppercase hex MD5 of its UTF-8 text, as the Administrator writes it.</summary>
    private static string Hash(string password) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(password)));

    private static async Task<OperatorProfile?> ReadAsync(DbConnection connection, DbTransaction? transaction, string login,
        int? id, string? hash, CancellationToken cancellationToken)
    {
        var row = await connection.QueryFirstOrDefaultAsync<ProfileRow>(new CommandDefinition(ProfileSql +
            (id is null ? "" : " AND u.ID=@id") + (hash is null ? "" : " AND UPPER(COALESCE(u.LOGIN_PASS,''))=@hash") +
            " ORDER BY u.ID LIMIT 1" + (transaction is null ? "" : " FOR UPDATE"),
            new { login = login.Trim().ToUpperInvariant(), id, hash }, transaction, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return row is null ? null : new OperatorProfile(row.Id, row.Login, row.DisplayName, row.Email, row.ProfileName)
        {
            PasswordChangedAtUtc = row.ChangedAt is { } changed ? new DateTimeOffset(DateTime.SpecifyKind(changed, DateTimeKind.Utc)) : null
        };
    }

    private sealed class ProfileRow
    {
        public int Id { get; init; }
        public string Login { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string Email { get; init; } = "";
        public string ProfileName { get; init; } = "";
        public DateTime? ChangedAt { get; init; }
    }

    private sealed class ChoiceRow
    {
        public int Id { get; init; }
        public string Login { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string ProfileName { get; init; } = "";
        public string Status { get; init; } = "";
    }
}
