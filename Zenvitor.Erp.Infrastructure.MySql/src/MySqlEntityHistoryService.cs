/*
 * Reads and appends the general history entries of type 0 for an entity in MySQL. Each append also
 * writes an audit row keyed by an operation id, so a resend gets the earlier result instead of a
 * second entry. Reading and writing both check the policy row of history type 0 first, and any
 * nonzero field there blocks access. A write runs in one read-committed transaction: policy check,
 * operation lookup, active-entity check, history insert, id fetch, audit insert, commit. Database
 * errors become Portuguese messages or save statuses.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>
/// Consulta e regista ocorrências gerais da entidade.
/// A identificação da operação torna um reenvio idempotente: a mesma
/// ocorrência não é duplicada.
/// </summary>
public sealed class MySqlEntityHistoryService : IEntityHistoryService
{
    /// <summary>
    /// Bound on the rows GetHistoryAsync returns; passed into HistoryQuery as the LIMIT parameter.
    /// </summary>
    public const int MaximumEntries = 500;

    /// <summary>
    /// The inner join on clientes drops history rows whose entity is missing. The state and audit
    /// joins are left joins, so entries without them still appear with empty strings. Data is cast
    /// to text so that parsing happens in C#. Rows come newest first, and id breaks ties between
    /// equal dates.
    /// </summary>
    private const string HistoryQuery = """
SELECT h.id AS Id, h.EntID AS EntityId, COALESCE(CAST(h.Data AS CHAR),'') AS LegacyDateText,
       COALESCE(h.Titulo,'') AS Subject, COALESCE(h.Texto,'') AS Note,
       COALESCE(h.HistoricoTipo_ID,0) AS HistoryTypeId, h.idUser AS LegacyUserId,
       h.idEstado AS StateId, COALESCE(s.Estado,'') AS State,
       COALESCE(h.Anexo,'') AS AttachmentReference,
       COALESCE(a.actor_windows,'') AS AuditAuthor, a.recorded_at_utc AS RecordedAtUtc
FROM zenvitor_entity_general_history h
JOIN clientes c ON c.ID=h.EntID
LEFT JOIN clienteshistoricoestados s ON s.id=h.idEstado
LEFT JOIN zenvitor_entity_history_audit a ON a.history_id=h.id AND a.entity_id=h.EntID
WHERE h.EntID=@entityId AND h.HistoricoTipo_ID=0
ORDER BY h.Data DESC, h.id DESC LIMIT @maximumEntries;
""";

    /// <summary>
    /// Each flag is normalised to 0 or 1. If the id-0 row is absent, ReadScopePolicyAsync falls
    /// back to an all-zero policy, which is not protected.
    /// </summary>
    private const string ScopePolicyQuery = """
SELECT CASE WHEN COALESCE(Privado,0)<>0 THEN 1 ELSE 0 END AS IsPrivate,
       CASE WHEN COALESCE(RequerSenha,0)<>0 THEN 1 ELSE 0 END AS RequiresPassword,
       COALESCE(Cod_Permissao,0) AS PermissionCode, COALESCE(Nivel_ID,0) AS LevelId
FROM clienteshistoricotipo WHERE id=0
""";

    private readonly IDbConnectionFactory factory;
    /// <summary>
    /// Defaults to false, so AddHistoryAsync returns NotAuthorized unless the caller explicitly
    /// enables adding.
    /// </summary>
    private readonly bool addingEnabled;

    public MySqlEntityHistoryService(IDbConnectionFactory factory, bool addingEnabled = false)
    {
        this.factory = factory;
        this.addingEnabled = addingEnabled;
    }

    public bool CanAddHistory => addingEnabled;

    public async Task<IReadOnlyList<EntityHistoryEntry>> GetHistoryAsync(int entityId, CancellationToken cancellationToken = default)
    {
        // A zero or negative id returns an empty list without opening a connection.
        if (entityId <= 0) return [];
        try
        {
            await using var connection = await factory.OpenConnectionAsync(cancellationToken);
            // Reading throws instead of returning an empty list, so protected history is never
            // shown as if there were no history.
            if ((await ReadScopePolicyAsync(connection, null, cancellationToken)).IsProtected)
                throw new InvalidOperationException("O histórico geral desta empresa exige uma autorização específica ainda não disponibilizada neste posto.");
            var rows = await connection.QueryAsync<HistoryRow>(new CommandDefinition(
                HistoryQuery,
                new { entityId, maximumEntries = MaximumEntries },
                flags: CommandFlags.Buffered,
                cancellationToken: cancellationToken));
            // OccurredAt is parsed with the invariant culture. An unparsable value, such as the
            // empty string from a null Data, gives null, while LegacyDateText keeps the raw text.
            // State falls back to a label, so StateId 7 with no name gives "Estado legado #7".
            // Author prefers the audit author, then the legacy user id, then a fixed text.
            return rows.Select(static row => new EntityHistoryEntry
                {
                    Id = row.Id,
                    EntityId = row.EntityId,
                    OccurredAt = DateTime.TryParse(row.LegacyDateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var occurred)
                        ? DateTime.SpecifyKind(occurred, DateTimeKind.Unspecified)
                        : null,
                    LegacyDateText = row.LegacyDateText,
                    Subject = row.Subject,
                    Note = row.Note,
                    HistoryTypeId = row.HistoryTypeId,
                    LegacyUserId = row.LegacyUserId,
                    StateId = row.StateId,
                    State = row.State.Length > 0 ? row.State : row.StateId.HasValue ? $"Estado legado #{row.StateId}" : "",
                    AttachmentReference = row.AttachmentReference,
                    Author = row.AuditAuthor.Length > 0 ? row.AuditAuthor : row.LegacyUserId.HasValue ? $"Utilizador legado #{row.LegacyUserId}" : "Não registado no legado",
                    RecordedAtUtc = row.RecordedAtUtc.HasValue ? DateTime.SpecifyKind(row.RecordedAtUtc.Value, DateTimeKind.Utc) : null
                }).ToArray();
        }
        catch (DbException)
        {
            // Any DbException, including one from the policy query, is replaced by this message,
            // and the original exception is not attached.
            throw new InvalidOperationException("Não foi possível consultar o histórico CRM. Confirme os acessos e a actualização da base no Administrador.");
        }
    }

    public async Task<EntityHistorySaveResult> AddHistoryAsync(int entityId, EntityHistoryDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        cancellationToken.ThrowIfCancellationRequested();
        // Null, cancellation, enablement and validation are all checked before any connection is
        // opened.
        if (!CanAddHistory) return new(EntityHistorySaveStatus.NotAuthorized, "O registo de ocorrências não está autorizado neste posto. Contacte o Administrador.");
        var validation = EntityHistoryValidation.Validate(entityId, draft);
        if (validation is not null) return new(EntityHistorySaveStatus.ValidationFailed, validation);

        var operation = draft.OperationId.ToString("D");
        // Unspecified kind makes the "O" format below carry no offset suffix. The hash therefore
        // depends only on the date value and not on its kind.
        var occurredAt = DateTime.SpecifyKind(draft.OccurredAt, DateTimeKind.Unspecified);
        var subject = draft.Subject.Trim();
        // Subject is trimmed but Note is kept as given. The same draft for the same entity always
        // yields the same JSON and so the same hash, which is stored and later compared for
        // repeated operation ids.
        var payload = JsonSerializer.Serialize(new
        {
            EntityId = entityId,
            OccurredAt = occurredAt.ToString("O", CultureInfo.InvariantCulture),
            Subject = subject,
            Note = draft.Note,
            HistoryTypeId = 0
        });
        // The hash is lowercase hex, 64 characters, the same form in which ExistingResult compares
        // it with the stored value.
        var requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();

        try
        {
            await using var connection = await factory.OpenConnectionAsync(cancellationToken);
            // Every early return below disposes the transaction without a commit, so nothing
            // written in it is kept.
            await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);
            // Inside the transaction the policy read adds FOR SHARE, locking that row until
            // commit.
            if ((await ReadScopePolicyAsync(connection, transaction, cancellationToken)).IsProtected)
                return new(EntityHistorySaveStatus.NotAuthorized, "Este histórico exige uma autorização específica. Não foi criado qualquer registo.");

            var existing = await FindOperationAsync(connection, transaction, operation, cancellationToken);
            // A known operation id is answered before the entity check, so a resend still resolves
            // after the entity is cancelled.
            if (existing is not null) return ExistingResult(existing, entityId, requestHash);

            // A missing entity gives null and a cancelled one gives 0. Both fail the check below.
            // FOR SHARE holds the row until commit.
            var isActive = await connection.QuerySingleOrDefaultAsync<int?>(new CommandDefinition(
                "SELECT CASE WHEN ClienteAnulado=0 THEN 1 ELSE 0 END FROM clientes WHERE ID=@entityId FOR SHARE;",
                new { entityId }, transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            if (isActive != 1) return new(EntityHistorySaveStatus.EntityUnavailable, "A entidade já não está disponível ou activa para acrescentar ocorrências.");

            await connection.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO zenvitor_entity_general_history (Data,EntID,HistoricoTipo_ID,Titulo,Texto)
VALUES (@occurredAt,@entityId,0,@subject,@note);
""",
                new { occurredAt, entityId, subject, note = draft.Note }, transaction,
                flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            // LAST_INSERT_ID is per connection, so on this connection it returns the id of the
            // insert just made.
            var historyId = await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT LAST_INSERT_ID();", transaction: transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));

            // The audit row shares the transaction, so if it fails the history row is rolled back
            // too. Database name, principal and timestamp come from the server.
            await connection.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO zenvitor_entity_history_audit
    (operation_id,history_id,entity_id,database_name,actor_windows,terminal,database_principal,recorded_at_utc,request_sha256,after_json)
VALUES (@operationId,@historyId,@entityId,DATABASE(),@actor,@terminal,CURRENT_USER(),UTC_TIMESTAMP(6),@requestHash,CAST(@payload AS JSON));
""",
                new
                {
                    operationId = operation,
                    historyId,
                    entityId,
                    actor = ActorName(),
                    terminal = Limit(Environment.MachineName, 128),
                    requestHash,
                    payload,
                }, transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            await transaction.CommitAsync(cancellationToken);
            return new(EntityHistorySaveStatus.Saved, "Ocorrência guardada no histórico da entidade.", historyId);
        }
        catch (MySqlException exception) when (exception.Number == 1062)
        {
            // 1062 is MySQL's duplicate-entry error. The lookup is repeated on a fresh connection
            // and judged by ExistingResult as in the normal path. Errors during this lookup are
            // swallowed and end in Unavailable.
            try
            {
                await using var connection = await factory.OpenConnectionAsync(cancellationToken);
                var existing = await FindOperationAsync(connection, null, operation, cancellationToken);
                if (existing is not null) return ExistingResult(existing, entityId, requestHash);
            }
            catch (DbException)
            {
            }
            return new(EntityHistorySaveStatus.Unavailable, "Não foi possível confirmar o registo. Tente novamente mantendo a mesma ocorrência.");
        }
        catch (MySqlException exception) when (exception.Number is 1044 or 1045 or 1142 or 1143)
        {
            // 1044, 1045, 1142 and 1143 are MySQL access-denied errors for a database, a login, a
            // table and a column.
            return new(EntityHistorySaveStatus.NotAuthorized, "O perfil da base de dados não permite registar ocorrências. Contacte o Administrador.");
        }
        catch (DbException)
        {
            return new(EntityHistorySaveStatus.Unavailable, "Não foi possível confirmar a gravação do histórico. Confirme a ligação e a actualização da base no Administrador.");
        }
    }

    private static async Task<ScopePolicy> ReadScopePolicyAsync(DbConnection connection, DbTransaction? transaction, CancellationToken cancellationToken)
    {
        // FOR SHARE is appended only when a transaction is given. A missing row becomes an
        // all-zero policy.
        return await connection.QuerySingleOrDefaultAsync<ScopePolicy>(new CommandDefinition(
            ScopePolicyQuery + (transaction is null ? ";" : " FOR SHARE;"), transaction: transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)) ?? new();
    }

    private static Task<ExistingOperation?> FindOperationAsync(DbConnection connection, DbTransaction? transaction, string operationId, CancellationToken cancellationToken)
    {
        return connection.QuerySingleOrDefaultAsync<ExistingOperation?>(new CommandDefinition(
            "SELECT history_id AS HistoryId,entity_id AS EntityId,request_sha256 AS RequestHash FROM zenvitor_entity_history_audit WHERE operation_id=@operationId;",
            new { operationId }, transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
    }

    private static EntityHistorySaveResult ExistingResult(ExistingOperation operation, int entityId, string requestHash)
    {
        // A reused id counts as the same request only when both the entity and the payload hash
        // match. Otherwise the caller must start a new operation id.
        return operation.EntityId == entityId && operation.RequestHash == requestHash
            ? new(EntityHistorySaveStatus.Saved, "Esta ocorrência já tinha sido guardada; não foi criado um duplicado.", operation.HistoryId)
            : new(EntityHistorySaveStatus.ValidationFailed, "A identificação desta operação já foi utilizada com outros dados. Inicie uma nova ocorrência.");
    }

    /// <summary>
    /// Gives "Windows:" or "OS:" followed by domain, a backslash and user name, cut to 256
    /// characters.
    /// </summary>
    private static string ActorName() => Limit((OperatingSystem.IsWindows() ? "Windows:" : "OS:") + Environment.UserDomainName + "\\" + Environment.UserName, 256);

    /// <summary>
    /// Truncates from the end, so "ABCDEF" with maximum 4 gives "ABCD". Shorter values are returned
    /// unchanged.
    /// </summary>
    private static string Limit(string value, int maximum) => value.Length <= maximum ? value : value[..maximum];

    /// <summary>
    /// Property names match the column aliases in HistoryQuery. String properties default to empty,
    /// in line with the COALESCE calls in that query.
    /// </summary>
    private sealed record HistoryRow
    {
        public int Id { get; init; }
        public int EntityId { get; init; }
        public string LegacyDateText { get; init; } = "";
        public string Subject { get; init; } = "";
        public string Note { get; init; } = "";
        public int HistoryTypeId { get; init; }
        public int? LegacyUserId { get; init; }
        public int? StateId { get; init; }
        public string State { get; init; } = "";
        public string AttachmentReference { get; init; } = "";
        public string AuditAuthor { get; init; } = "";
        public DateTime? RecordedAtUtc { get; init; }
    }

    private sealed record ScopePolicy
    {
        public int IsPrivate { get; init; }
        public int RequiresPassword { get; init; }
        public int PermissionCode { get; init; }
        public int LevelId { get; init; }
        /// <summary>
        /// Any single nonzero field makes history of type 0 protected for both reading and adding.
        /// </summary>
        public bool IsProtected => IsPrivate != 0 || RequiresPassword != 0 || PermissionCode != 0 || LevelId != 0;
    }

    /// <summary>
    /// Holds the result of FindOperationAsync. ExistingResult compares its EntityId and RequestHash
    /// with the current request.
    /// </summary>
    private sealed record ExistingOperation
    {
        public int HistoryId { get; init; }
        public int EntityId { get; init; }
        public string RequestHash { get; init; } = "";
    }
}
