/*
 * Gives a company administrator's tools over one MySQL company database: editing catalogue
 * settings, operator accounts, permission profiles, licence files and navigator rows. A session
 * starts only through SignInAsync, which fixes the acting operator's id. Every read opens a
 * connection through OpenAuthorizedAsync, which checks that same operator again. Every write goes
 * through ChangeAsync, which takes a per-database named lock, opens a transaction, authorizes
 * again inside it, runs the change and commits. Writes first re-read the affected rows with FOR
 * UPDATE and compare them with the caller's earlier snapshot, so a concurrent edit aborts the save
 * instead of being overwritten.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Erp.Infrastructure.MySql.Identity;
using Zenvitor.Migration.Core;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Administrator;

/// <summary>
/// Instances are created only by SignInAsync. They keep the actor id for their whole life, and each
/// call checks it against the live authentication session and the database.
/// </summary>
internal sealed class OperatorAdministration
{
    /// <summary>
    /// These labels are also the switch labels in ConfigurationSql and SaveConfigurationAsync, so
    /// the text must match character for character or the area is rejected as unselected.
    /// </summary>
    internal static readonly string[] ConfigurationAreas =
    [
        "Tipos de artigo",
        "Tipos de documento",
        "IVA e isenções"
    ];

    /// <summary>
    /// Opens fresh connections to the one database chosen at sign-in. Each public method opens and
    /// disposes its own connection.
    /// </summary>
    private readonly AdministrationConnection connection;
    /// <summary>
    /// Holds the authentication session. OpenAuthorizedAsync asks it for the current profile on
    /// every call, so signing out here makes all later calls fail.
    /// </summary>
    private readonly MySqlLegacyOperatorService authentication;
    /// <summary>
    /// The id of the operator who signed in. It is checked before each operation and written as
    /// USER_ID in every audit row.
    /// </summary>
    private readonly int actorId;

    /// <summary>
    /// Builds one projection per area onto the same ConfigurationRecord columns, filling the unused
    /// columns with NULL or ''. Reads append ORDER BY and saves append WHERE ... FOR UPDATE to the
    /// same text, so the record a user edits and the record re-read for comparison have identical
    /// shapes. An unknown area throws before any SQL runs.
    /// </summary>
    private static string ConfigurationSql(string area) => area switch
    {
        "Tipos de artigo" => """
            SELECT ID AS Id,COALESCE(TIPO,'') AS Name,COALESCE(SAFTProductType,'') AS FiscalCode,IVA_ID AS TaxId,
                NULL AS Rate,'' AS Region,'' AS Reason FROM produtos_tipo
            """,
        "Tipos de documento" => """
            SELECT ID AS Id,COALESCE(DESCRICAO,'') AS Name,COALESCE(SAFTInvoiceType,'') AS FiscalCode,
                NULL AS TaxId,NULL AS Rate,'' AS Region,COALESCE(SAFTSourceDocuments,'') AS Reason FROM facturas_tipo
            """,
        "IVA e isenções" => """
            SELECT ID AS Id,COALESCE(Codigo,'') AS Name,COALESCE(TaxType,'') AS FiscalCode,NULL AS TaxId,
                CAST(Taxa AS DECIMAL(12,6)) AS Rate,COALESCE(TaxCountryRegion,'') AS Region,COALESCE(Motivo,'') AS Reason
            FROM facturas_iva_isencao
            """,
        _ => throw new InvalidOperationException("Seleccione uma área de configuração.")
    };

    internal async Task<IReadOnlyList<ConfigurationRecord>> ReadConfigurationAsync(string area)
    {
        await using var cn = await OpenAuthorizedAsync();
        // The ORDER BY uses the aliases, so all three areas sort by the projected Name and then
        // Id.
        return (await cn.QueryAsync<ConfigurationRecord>(ConfigurationSql(area) + " ORDER BY Name,Id"))
            .AsList();
    }

    internal async Task<IReadOnlyList<TaxChoice>> TaxChoicesAsync()
    {
        await using var cn = await OpenAuthorizedAsync();
        // Lists only rates with Taxa>=0, the same filter SaveConfigurationAsync applies when it
        // checks an article type's default tax. Every choice offered here therefore passes that
        // check. A null Codigo shows as an empty code and a null Taxa as 0.
        return (await cn.QueryAsync<TaxChoice>("""
            SELECT ID AS Id,CONCAT(COALESCE(Codigo,''),' · ',COALESCE(Taxa,0),'%') AS Name
            FROM facturas_iva_isencao WHERE Taxa>=0 ORDER BY Codigo,ID
            """)).AsList();
    }

    /// <summary>
    /// Edits one existing row of the chosen area. It never inserts or deletes rows.
    /// </summary>
    internal Task SaveConfigurationAsync(string area, ConfigurationRecord original, ConfigurationRecord input) =>
        ChangeAsync(async (MySqlConnection cn, MySqlTransaction tx) =>
        {
            var id = original.Id;
            // Re-reads the row under a row lock and requires it to equal the snapshot the user
            // edited. A row that was deleted comes back as null, which also differs, so both cases
            // raise the "altered meanwhile" error.
            if (await cn.QuerySingleOrDefaultAsync<ConfigurationRecord>(ConfigurationSql(area) +
                    " WHERE ID=@id FOR UPDATE", new { id }, transaction: tx) != original)
            {
                throw new InvalidOperationException("O registo foi alterado entretanto. Actualize a lista.");
            }

            // Name limits differ by area: 25 characters for article types, 10 for tax codes, 150
            // for document types.
            var name = CheckText(input.Name, area == "Tipos de artigo" ? 25 : area == "IVA e isenções" ? 10 : 150,
                "designação");
            // The fiscal code is trimmed and upper-cased before validation, so " p " is accepted
            // as "P".
            var fiscal = input.FiscalCode.Trim().ToUpperInvariant();
            string statement;
            object values;
            switch (area)
            {
                case "Tipos de artigo":
                    // An article type needs a fiscal code of P, S, O, E or I. It also needs a
                    // TaxId that matches exactly one tax row with a non-negative rate, so a null
                    // or deleted tax id is rejected.
                    if (fiscal is not ("P" or "S" or "O" or "E" or "I") ||
                        await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM facturas_iva_isencao WHERE ID=@TaxId AND Taxa>=0",
                        new { input.TaxId }, transaction: tx) != 1)
                    {
                        throw new InvalidOperationException("Confirme o tipo SAF-T e a definição de IVA por defeito.");
                    }
                    statement = "UPDATE produtos_tipo SET TIPO=@name,SAFTProductType=@fiscal,IVA_ID=@TaxId WHERE ID=@id";
                    values = new { id, name, fiscal, input.TaxId };
                    break;
                case "Tipos de documento":
                    // Only the description is written for document types. The FiscalCode and
                    // Reason values in the input are ignored for this area.
                    statement = "UPDATE facturas_tipo SET DESCRICAO=@name WHERE ID=@id";
                    values = new { id, name };
                    break;
                case "IVA e isenções":
                    // The rate must be present and within 0–100. A tax definition that any
                    // facturas_itens row references cannot be edited at all: EXISTS returns 1 as
                    // soon as one line uses it.
                    if (input.Rate is null or < 0 or > 100 || await cn.ExecuteScalarAsync<int>(
                        "SELECT EXISTS(SELECT 1 FROM facturas_itens WHERE IVA_ID=@id LIMIT 1)",
                        new { id }, transaction: tx) != 0)
                    {
                        throw new InvalidOperationException("Indique uma taxa entre 0 e 100. Definições utilizadas em documentos ficam protegidas.");
                    }
                    // Only the check matters here. fiscal was already trimmed and upper-cased, and
                    // this call rejects it when empty, longer than 10 characters or containing
                    // control characters.
                    CheckText(fiscal, 10, "tipo fiscal");
                    var region = CheckText(input.Region, 10, "país ou região fiscal");
                    var reason = CheckText(input.Reason, 255, "motivo", required: false);
                    statement = """
                        UPDATE facturas_iva_isencao SET Codigo=@name,Taxa=@Rate,TaxType=@fiscal,
                            TaxCountryRegion=@region,Motivo=@reason WHERE ID=@id
                        """;
                    values = new { id, name, input.Rate, fiscal, region, reason };
                    break;
                default:
                    throw new InvalidOperationException("Seleccione uma área de configuração.");
            }
            // The update and the audit row share the transaction. If either fails, ChangeAsync
            // never commits and both are discarded.
            await cn.ExecuteAsync(statement, values, tx);
            await AuditAsync(cn, tx, actorId, "Alterar catálogo",
                $"{area} · ID {id.ToString(CultureInfo.InvariantCulture)}");
        });

    private OperatorAdministration(AdministrationConnection connection, MySqlLegacyOperatorService authentication,
        int actorId)
    {
        this.connection = connection;
        this.authentication = authentication;
        this.actorId = actorId;
    }

    /// <summary>Abre uma sessão própria da base seleccionada; nunca reutiliza uma sessão de outra empresa.</summary>
    internal static async Task<OperatorAdministration> SignInAsync(MigrationTarget target, string login,
        string password)
    {
        // The database name is validated before a factory is built from the target.
        AdministrationConnection.ValidateDatabase(target.Database);
        var factory = new AdministrationConnection(target);
        var auth = new MySqlLegacyOperatorService(factory);
        // A failed authentication is raised with the service's own message. A success without a
        // profile is treated the same way.
        var result = await auth.AuthenticateAsync(login, password, CancellationToken.None);
        if (!result.Succeeded || result.Profile is null)
        {
            throw new InvalidOperationException(result.Message);
        }
        var administration = new OperatorAdministration(factory, auth, result.Profile.Id);
        try
        {
            // Opens and disposes one authorized connection only to prove that the account meets
            // the administrative conditions in AuthorizeAsync. An ordinary operator can
            // authenticate but never gets an instance.
            await using var _ = await administration.OpenAuthorizedAsync();
            return administration;
        }
        catch
        {
            // If that probe fails, the authentication session opened above is signed out before
            // the exception propagates, so no half-open session remains.
            auth.SignOut();
            throw;
        }
    }

    internal void SignOut() => authentication.SignOut();

    /// <summary>
    /// The caller owns the returned connection and must dispose it. The connection is already
    /// authorized, but without a transaction.
    /// </summary>
    internal async Task<MySqlConnection> OpenAuthorizedAsync()
    {
        // A null profile (signed out) and a different operator id both fail this check. A session
        // taken over by another login therefore cannot reuse this instance.
        if ((await authentication.GetProfileAsync(CancellationToken.None))?.Id != actorId)
        {
            throw new InvalidOperationException("A sessão terminou. Volte a entrar na empresa.");
        }
        var cn = await connection.OpenAsync();
        try
        {
            await AuthorizeAsync(cn, null);
            return cn;
        }
        catch
        {
            // If authorization fails, the freshly opened connection is disposed here, because the
            // caller never receives it to dispose.
            await cn.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Exactly one matching row is required. The operator's profile must exist and be non-zero,
    /// NIVEL_ID must be 3, LOGIN_TIPO 0 and OPTACESSO one of 0, 1 or 2, and ORIGINAL_PASS must be
    /// empty or null. When called with a transaction, the check sees that transaction's view of the
    /// rows.
    /// </summary>
    private async Task AuthorizeAsync(MySqlConnection cn, MySqlTransaction? transaction)
    {
        // Re-lê a autoridade dentro da transacção: login, nível e bloqueio
        // nunca dependem apenas do utilizador autenticado no arranque da aplicação.
        if (await cn.ExecuteScalarAsync<int>("""
            SELECT COUNT(*) FROM utilizador u JOIN utilizador_perfil p ON p.ID=u.PERFIL
            WHERE u.ID=@actorId AND p.ID<>0 AND u.NIVEL_ID=3 AND u.LOGIN_TIPO=0
                AND u.OPTACESSO IN (0,1,2) AND COALESCE(u.ORIGINAL_PASS,'')=''
            """, new { actorId }, transaction) != 1)
        {
            throw new InvalidOperationException("A operação exige uma conta administrativa da empresa.");
        }
    }

    internal async Task<IReadOnlyList<UserRow>> UsersAsync()
    {
        await using var cn = await OpenAuthorizedAsync();
        // Null columns are mapped to fixed defaults: 0 for profile, level and warehouse, -1 for
        // access and login type, and false for the POS and drawer flags. SaveUserAsync re-reads
        // with this exact projection, so both queries must stay identical for its comparison to
        // hold.
        var users = (await cn.QueryAsync<UserRow>("""
            SELECT ID AS Id,COALESCE(NOME,'') AS Name,COALESCE(LOGIN_NOME,'') AS Login,
                COALESCE(EMail,'') AS Email,COALESCE(Telemovel,'') AS Phone,COALESCE(PERFIL,0) AS ProfileId,
                COALESCE(NIVEL_ID,0) AS Level,COALESCE(OPTACESSO,-1) AS Access,
                COALESCE(LOGIN_TIPO,-1) AS LoginType,COALESCE(SUBUNIDADE_ID,0) AS WarehouseId,
                COALESCE(UtilizaPOS,0)<>0 AS Pos,COALESCE(AbrirGaveta,0)<>0 AS Drawer,
                COALESCE(LimiteDescontos,0) AS MaxDiscount
            FROM utilizador WHERE ID>0 ORDER BY NOME,ID
            """)).AsList();
        // Without the additional-profile schema, users are returned with the record's default
        // AdditionalProfileCount.
        if (!await LegacyProfileAssignments.HasSchemaAsync(cn))
        {
            return users;
        }
        // Counts only assignments whose profile still exists and is non-zero, and skips the one
        // equal to the user's principal profile. The null-safe <=> makes a user with a NULL PERFIL
        // count every valid assignment. Users with no such rows get 0 through GetValueOrDefault.
        var additionalCounts = (await cn.QueryAsync<(int UserId, int Count)>("""
            SELECT a.UTILIZADOR_ID,COUNT(*)
            FROM utilizador_permissoes a JOIN utilizador u ON u.ID=a.UTILIZADOR_ID
            JOIN utilizador_perfil p ON p.ID=a.PERFIL_ID AND p.ID<>0
            WHERE NOT (u.PERFIL<=>p.ID)
            GROUP BY a.UTILIZADOR_ID
            """)).ToDictionary(row => row.UserId, row => row.Count);
        return users.Select(user => user with
        {
            AdditionalProfileCount = additionalCounts.GetValueOrDefault(user.Id)
        }).ToArray();
    }

    /// <summary>
    /// Returns null when the schema is absent, which SaveUserAsync reads as "additional profiles
    /// unsupported". Returns an empty array for a user not yet created (null id).
    /// </summary>
    internal async Task<int[]?> AdditionalProfilesAsync(int? userId)
    {
        await using var cn = await OpenAuthorizedAsync();
        if (!await LegacyProfileAssignments.HasSchemaAsync(cn))
        {
            return null;
        }
        return userId is not { } id ? [] : await LegacyProfileAssignments.ReadAdditionalAsync(cn, null, id, false);
    }

    internal async Task<IReadOnlyList<ProfileRow>> ProfilesAsync()
    {
        await using var cn = await OpenAuthorizedAsync();
        // Profile 0 is hidden here, matching RequireProfileAsync and AuthorizeAsync, which both
        // treat id 0 as no profile.
        return (await cn.QueryAsync<ProfileRow>("""
            SELECT ID AS Id,COALESCE(NOME,'') AS Name,COALESCE(DESCRICAO,'') AS Description FROM utilizador_perfil
            WHERE ID<>0 ORDER BY NOME,ID
            """)).AsList();
    }

    internal async Task<IReadOnlyList<WarehouseRow>> WarehousesAsync()
    {
        await using var cn = await OpenAuthorizedAsync();
        return (await cn.QueryAsync<WarehouseRow>("SELECT ID AS Id,COALESCE(NOME,'') AS Name FROM sub_unidades ORDER BY NOME,ID")).AsList();
    }

    /// <summary>
    /// original is null for a new user. password is null when the password stays unchanged.
    /// originalAdditionalProfiles is the list read when the form opened, or null when the schema is
    /// missing.
    /// </summary>
    internal Task SaveUserAsync(UserRow? original, UserRow input, string? password, IReadOnlyCollection<int>? originalAdditionalProfiles,
        IReadOnlyCollection<int> selectedAdditionalProfiles)
    {
        // All field checks run before any connection is opened, so invalid input never takes the
        // lock. The login is upper-cased, so "ana" is stored as "ANA".
        var name = CheckText(input.Name, 100, "nome");
        var login = CheckText(input.Login, 25, "login").ToUpperInvariant();
        CheckText(input.Email, 255, "e-mail", required: false);
        CheckText(input.Phone, 50, "telefone", required: false);
        // Level must be 0–3, access -1–2 and login type 0 or 1. The discount must be a finite
        // number within 0–100, so NaN and infinity are rejected even though range patterns alone
        // would not catch NaN.
        if (input.Level is < 0 or > 3 || input.Access is < -1 or > 2 || input.LoginType is not 0 and not 1 ||
            !double.IsFinite(input.MaxDiscount) || input.MaxDiscount is < 0 or > 100)
        {
            throw new InvalidOperationException("Confirme o nível, o modo de acesso e o limite de descontos.");
        }
        var hash = password is null ? null : PasswordHash(password);
        // A new user with login type 0 must get a password. With login type 1 the hash may stay
        // null.
        if (original is null && hash is null && input.LoginType == 0)
        {
            throw new InvalidOperationException("Defina a palavra-passe do novo utilizador.");
        }
        // Any of these values would make AuthorizeAsync reject the operator's own account (it
        // requires level 3, login type 0 and access 0–2). This stops administrators from locking
        // themselves out in the middle of a session.
        if (original?.Id == actorId && (input.Level != 3 || input.Access == -1 || input.LoginType != 0))
        {
            throw new InvalidOperationException("Use outra conta administrativa para desactivar ou baixar o seu nível.");
        }
        return ChangeAsync(async (cn, tx) =>
        {
            await RequireProfileAsync(cn, tx, input.ProfileId);
            // The principal profile is removed from the extra list, then duplicates are dropped
            // and ids sorted. For principal 5 and a selection of {7,5,3,7}, selected becomes
            // [3,7].
            var selected = selectedAdditionalProfiles.Where(id => id != input.ProfileId).Distinct().Order().ToArray();
            foreach (var profileId in selected)
            {
                await RequireProfileAsync(cn, tx, profileId);
            }
            // Extra profiles cannot be stored when the form was opened without the schema
            // (originalAdditionalProfiles null).
            if (selected.Length > 0 && originalAdditionalProfiles is null)
            {
                throw new InvalidOperationException("Actualize a base com a migração 0024 para atribuir perfis adicionais.");
            }
            // Warehouse 0 means none and skips the existence check.
            if (input.WarehouseId != 0 && await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM sub_unidades WHERE ID=@WarehouseId", input, transaction: tx) != 1)
            {
                throw new InvalidOperationException("O armazém seleccionado deixou de existir.");
            }
            // A new user gets MAX(ID)+1 while the admin lock is held. The login check below
            // excludes this id, so for a new user it compares against every existing account.
            var id = original?.Id ?? await NextIdAsync(cn, tx, "utilizador");
            // Logins are compared after trimming and upper-casing the stored value. A stored " ana
            // " clashes with the input "ANA".
            if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM utilizador WHERE UPPER(TRIM(LOGIN_NOME))=@login AND ID<>@id",
                    new { login, id }, transaction: tx) > 0)
            {
                throw new InvalidOperationException("Já existe um utilizador com este login.");
            }
            // Re-reads the account under a row lock with the same projection as UsersAsync. The
            // re-read has no additional-profile count, so the snapshot's count is zeroed before
            // comparing; otherwise any user with extra profiles would always look changed.
            if (original is not null && await cn.QuerySingleOrDefaultAsync<UserRow>("""
                SELECT ID AS Id,COALESCE(NOME,'') AS Name,COALESCE(LOGIN_NOME,'') AS Login,
                    COALESCE(EMail,'') AS Email,COALESCE(Telemovel,'') AS Phone,COALESCE(PERFIL,0) AS ProfileId,
                    COALESCE(NIVEL_ID,0) AS Level,COALESCE(OPTACESSO,-1) AS Access,
                    COALESCE(LOGIN_TIPO,-1) AS LoginType,COALESCE(SUBUNIDADE_ID,0) AS WarehouseId,
                    COALESCE(UtilizaPOS,0)<>0 AS Pos,COALESCE(AbrirGaveta,0)<>0 AS Drawer,
                    COALESCE(LimiteDescontos,0) AS MaxDiscount
                FROM utilizador WHERE ID=@id FOR UPDATE
                """, new { id }, transaction: tx) != original with { AdditionalProfileCount = 0 })
            {
                throw new InvalidOperationException("A conta foi alterada entretanto. Actualize a lista.");
            }
            // Current extra profiles are read only for an existing user when the schema is
            // present. Otherwise the list is empty, so nothing is revoked.
            var assignments = originalAdditionalProfiles is null || original is null ? [] :
                await LegacyProfileAssignments.ReadAdditionalAsync(cn, tx, id, true);
            // The stored extra profiles must match the list seen when the form was opened, after
            // that list is sorted, or the save is refused.
            if (originalAdditionalProfiles is not null &&
                !assignments.SequenceEqual(originalAdditionalProfiles.Order()))
            {
                throw new InvalidOperationException("Os perfis do utilizador foram alterados entretanto. Volte a abrir a ficha.");
            }
            var values = new { id, name, login, hash, input.Email, input.Phone, input.ProfileId, input.Level, input.Access,
                input.LoginType, input.WarehouseId, input.Pos, input.Drawer, input.MaxDiscount };
            // For an existing user this is true when the stored hash, compared upper-cased and
            // byte-exact, differs from the new one, or when ORIGINAL_PASS is still set.
            // Re-entering the same password on a clean account therefore records no password
            // change. Every new user given a password counts as changed.
            var passwordChanged = hash is not null && (original is null || await cn.ExecuteScalarAsync<int>("""
                SELECT COUNT(*) FROM utilizador WHERE ID=@id AND
                  (BINARY UPPER(COALESCE(LOGIN_PASS,''))<>BINARY @hash OR COALESCE(ORIGINAL_PASS,'')<>'')
                """, new { id, hash }, transaction: tx) == 1);
            // On update, a null hash keeps both LOGIN_PASS and ORIGINAL_PASS. A new hash replaces
            // LOGIN_PASS and clears ORIGINAL_PASS, which AuthorizeAsync requires to be empty.
            var statement = original is null ? """
                INSERT INTO utilizador (ID,NOME,LOGIN_NOME,LOGIN_PASS,ORIGINAL_PASS,EMail,Telemovel,PERFIL,
                  NIVEL_ID,OPTACESSO,LOGIN_TIPO,SUBUNIDADE_ID,UtilizaPOS,AbrirGaveta,LimiteDescontos)
                VALUES (@id,@name,@login,@hash,'',@Email,@Phone,@ProfileId,
                  @Level,@Access,@LoginType,@WarehouseId,@Pos,@Drawer,@MaxDiscount)
                """ : """
                UPDATE utilizador SET NOME=@name,LOGIN_NOME=@login,EMail=@Email,Telemovel=@Phone,PERFIL=@ProfileId,
                  NIVEL_ID=@Level,OPTACESSO=@Access,LOGIN_TIPO=@LoginType,SUBUNIDADE_ID=@WarehouseId,
                  UtilizaPOS=@Pos,AbrirGaveta=@Drawer,LimiteDescontos=@MaxDiscount,
                  LOGIN_PASS=COALESCE(@hash,LOGIN_PASS),ORIGINAL_PASS=IF(@hash IS NULL,ORIGINAL_PASS,'')
                WHERE ID=@id
                """;
            await cn.ExecuteAsync(statement, values, tx);
            // A set difference in both directions. With stored [3,4] and selected [3,7], profile 4
            // is deleted and 7 inserted. A stored extra equal to the new principal profile is also
            // revoked, because selected excludes it.
            var revoked = assignments.Except(selected).ToArray();
            var granted = selected.Except(assignments).ToArray();
            if (revoked.Length > 0)
            {
                await cn.ExecuteAsync("DELETE FROM utilizador_permissoes WHERE UTILIZADOR_ID=@id AND PERFIL_ID IN @revoked",
                    new { id, revoked }, tx);
            }
            if (granted.Length > 0)
            {
                // Dapper runs the insert once for each element of the parameter sequence.
                await cn.ExecuteAsync("INSERT INTO utilizador_permissoes (UTILIZADOR_ID,PERFIL_ID) VALUES (@id,@profile)",
                    granted.Select(profile => new { id, profile }), tx);
            }
            if (passwordChanged)
            {
                // Runs only after the row is written, inside the same transaction.
                await MySqlLegacyOperatorService.RecordPasswordChangeAsync(cn, tx, id, login);
            }
            await AuditAsync(cn, tx, actorId, original is null ? "Criar utilizador" : "Alterar utilizador",
                $"ID {id} · perfil principal {input.ProfileId} · {granted.Length} adicional(is) atribuído(s) · " +
                $"{revoked.Length} removido(s)" +
                (hash is null ? "" : " · palavra-passe definida"));
        });
    }

    /// <summary>
    /// The order matters. The named lock is taken before the transaction begins, and authorization
    /// is re-checked inside the transaction before the change runs. If the change throws, the
    /// transaction is disposed without a commit, which rolls it back. The audit row written by the
    /// change is then discarded as well.
    /// </summary>
    private async Task ChangeAsync(Func<MySqlConnection, MySqlTransaction, Task> change)
    {
        await using var cn = await OpenAuthorizedAsync();
        await LockAsync(cn);
        await using var transaction = await cn.BeginTransactionAsync();
        await AuthorizeAsync(cn, transaction);
        await change(cn, transaction);
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Builds the lock name from a prefix plus 48 hex characters of SHA-256 of the lower-cased
    /// database name: 15 + 48 = 63 characters, within MySQL's 64-character limit for lock names.
    /// Every company database gets its own lock. GET_LOCK waits up to 5 seconds and returns 1 on
    /// success, 0 on timeout and NULL on error, so anything other than 1 is treated as busy.
    /// </summary>
    internal static async Task LockAsync(MySqlConnection cn)
    {
        var acquired = await cn.ExecuteScalarAsync<int?>(
            "SELECT GET_LOCK(CONCAT('zenvitor.admin.',LEFT(SHA2(LOWER(DATABASE()),256),48)),5)");
        if (acquired != 1)
        {
            throw new InvalidOperationException("Há outra operação administrativa em curso para esta empresa.");
        }
    }

    /// <summary>
    /// Id 0 is rejected without a query, because it stands for no profile throughout this class.
    /// </summary>
    private static async Task RequireProfileAsync(MySqlConnection cn, MySqlTransaction tx, int id)
    {
        if (id == 0 || await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM utilizador_perfil WHERE ID=@id", new { id }, tx) != 1)
        {
            throw new InvalidOperationException("Seleccione um perfil existente.");
        }
    }

    /// <summary>
    /// Only the two named tables are accepted. The result is MAX(ID)+1 over positive ids, so an
    /// empty table gives 1 and a maximum of 41 gives 42.
    /// </summary>
    private static async Task<int> NextIdAsync(MySqlConnection cn, MySqlTransaction tx, string table)
    {
        var sql = table switch
        {
            "utilizador" => "SELECT COALESCE(MAX(ID),0) FROM utilizador WHERE ID>0",
            "perfil" => "SELECT COALESCE(MAX(ID),0) FROM utilizador_perfil WHERE ID>0",
            _ => throw new ArgumentOutOfRangeException(nameof(table))
        };
        return await cn.ExecuteScalarAsync<int>(sql, transaction: tx) + 1;
    }

    /// <summary>
    /// Trims, turns null into "", then rejects an empty required value, a value over the limit or
    /// any control character. Because &amp;&amp; binds tighter than ||, the length and control
    /// checks apply even when the value is optional. For example, "  Ana  " with limit 100 returns
    /// "Ana".
    /// </summary>
    internal static string CheckText(string? value, int limit, string caption, bool required = true)
    {
        var result = value?.Trim() ?? "";
        if (required && result.Length == 0 || result.Length > limit || result.Any(char.IsControl))
        {
            throw new InvalidOperationException($"Verifique o campo {caption}. Limite de {limit} caracteres.");
        }
        return result;
    }

    /// <summary>
    /// After the policy check, hashes the UTF-8 bytes with MD5 and returns 32 upper-case hex
    /// characters. This matches the BINARY UPPER comparison in SaveUserAsync.
    /// </summary>
    internal static string PasswordHash(string password)
    {
        if (!OperatorPasswordPolicy.IsValidNewPassword(password))
        {
            throw new InvalidOperationException("A nova senha deve conter entre 4 e 128 dígitos (0–9).");
        }
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(password)));
    }

    /// <summary>
    /// Writes the row inside the caller's transaction, with the database's UTC time and the machine
    /// name of the process running this code.
    /// </summary>
    internal static Task AuditAsync(MySqlConnection cn, MySqlTransaction tx, int actor,
        string action, string description) => cn.ExecuteAsync("""
            INSERT INTO utilizador_historico (USER_ID,DATA,ACCAO,DESCRICAO,PC) VALUES
            (@actor,UTC_TIMESTAMP(),@action,@description,@computer)
            """, new { actor, action, description, computer = Environment.MachineName }, tx);

    internal Task ImportLicensesAsync(IReadOnlyList<LocalLicense> licenses) => ChangeAsync(async (cn, tx) =>
    {
        // Company tax ids are normalized with LocalLicense.TaxId, and blanks and duplicates are
        // dropped. Exactly one distinct id must remain, and every licence's TaxPayer must
        // normalize to it.
        var companyTaxIds = (await cn.QueryAsync<string>("SELECT NIF FROM empresas WHERE NIF IS NOT NULL", transaction: tx))
            .Select(value => LocalLicense.TaxId(value ?? "")).Where(value => value.Length > 0).Distinct().ToArray();
        if (companyTaxIds.Length != 1 || licenses.Any(item => LocalLicense.TaxId(item.TaxPayer) != companyTaxIds[0]))
        {
            throw new InvalidOperationException("O NIF do ficheiro deve coincidir com o NIF da empresa.");
        }
        // Module ids continue from the current maximum and increase by one for each inserted
        // module across the whole import.
        var next = await cn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM postos_lic_modulos", transaction: tx);
        // Licences that share a hash, compared case-insensitively, are imported once, using the
        // first occurrence.
        foreach (var license in licenses.DistinctBy(value => value.Hash, StringComparer.OrdinalIgnoreCase))
        {
            // Upserts using MySQL's row alias. When the key already exists, only client name,
            // address, city, country, partner, parent and Updated_at are refreshed. IdSol, user
            // and module counts, and licence dates keep their stored values.
            await cn.ExecuteAsync("""
                INSERT INTO postos_lic (hash,IdSol,ClientId,ClientName,TaxPayer,NumberOfUsers,NumberOfMolules,LicenseStartDate,LicenseEndDate,
                    ClientAddress,ClientCity,ClientCountry,Parceiro,PaternId,Created_at,Updated_at)
                VALUES (@Hash,@IdSol,@ClientId,@ClientName,@TaxPayer,@NumberOfUsers,@NumberOfModules,@LicenseStartDate,@LicenseEndDate,
                    @ClientAddress,@ClientCity,@ClientCountry,@Partner,@ParentId,UTC_TIMESTAMP(),UTC_TIMESTAMP()) AS incoming
                ON DUPLICATE KEY UPDATE ClientName=incoming.ClientName,ClientAddress=incoming.ClientAddress,
                    ClientCity=incoming.ClientCity,ClientCountry=incoming.ClientCountry,Parceiro=incoming.Parceiro,
                    PaternId=incoming.PaternId,Updated_at=UTC_TIMESTAMP()
                """, license, tx);
            var existing = (await cn.QueryAsync<LicenseModule>(
                "SELECT modulo_id AS Id,hashModulo AS Hash FROM postos_lic_modulos WHERE hash=@Hash",
                license, tx)).AsList();
            // Existing modules are left untouched only when the count matches and every expected
            // id/hash pair (hash compared case-insensitively) is present. For example, two stored
            // modules against three listed triggers a full delete and reinsert for that hash.
            if (existing.Count != license.Modules.Count || !license.Modules.All(expected => existing.Any(actual =>
                    actual.Id == expected.Id && actual.Hash.Equals(expected.Hash, StringComparison.OrdinalIgnoreCase))))
            {
                await cn.ExecuteAsync("DELETE FROM postos_lic_modulos WHERE hash=@Hash", new { license.Hash }, tx);
                foreach (var module in license.Modules)
                {
                    // Ids without an entry in ModuleCodes use the decimal id as both code and
                    // description, so module 55 is stored as "55".
                    var code = ModuleCodes.GetValueOrDefault(module.Id, module.Id.ToString(CultureInfo.InvariantCulture));
                    await cn.ExecuteAsync("""
                        INSERT INTO postos_lic_modulos (id,hash,modulo_id,modulo,descricao,hashModulo,tipo,LicenseStartDate,LicenseEndDate,Created_at,Updated_at)
                        VALUES (@id,@Hash,@moduleId,@code,@code,@moduleHash,0,@LicenseStartDate,@LicenseEndDate,UTC_TIMESTAMP(),UTC_TIMESTAMP())
                        """, new { id = ++next, license.Hash, moduleId = module.Id, code, moduleHash = module.Hash,
                            license.LicenseStartDate, license.LicenseEndDate }, tx);
                }
            }
        }
        // The count is the number of licences passed in, duplicates included.
        await AuditAsync(cn, tx, actorId, "Importar licenças", $"{licenses.Count} ficheiros verificados");
    });

    internal async Task<(string CompanyName, string TaxId, string? CurrentIdSol)> LicenseIdentityAsync()
    {
        await using var cn = await OpenAuthorizedAsync();
        // Applies the same single-tax-id rule as ImportLicensesAsync: blanks and duplicate
        // normalized ids are dropped, and more or fewer than one company id fails.
        var companies = (await cn.QueryAsync<(string Name, string? TaxId)>(
                "SELECT COALESCE(NOME,''),NIF FROM empresas WHERE NIF IS NOT NULL ORDER BY ID")).AsList()
            .Where(row => LocalLicense.TaxId(row.TaxId).Length > 0)
            .DistinctBy(row => LocalLicense.TaxId(row.TaxId)).ToArray();
        if (companies.Length != 1)
        {
            throw new InvalidOperationException("Configure um único NIF de empresa antes de autorizar licenças.");
        }
        var company = companies[0];
        var tax = LocalLicense.TaxId(company.TaxId);
        // Picks the licence with the latest end date, then the highest IdSol, whose TaxPayer
        // normalizes to the company id. When none matches, FirstOrDefault yields a default tuple
        // whose Id is null, so CurrentIdSol is null.
        var sequence = (await cn.QueryAsync<(string? TaxPayer, int? Id)>(
                "SELECT COALESCE(TaxPayer,''),IdSol FROM postos_lic WHERE IdSol IS NOT NULL ORDER BY LicenseEndDate DESC,IdSol DESC"))
            .FirstOrDefault(row => LocalLicense.TaxId(row.TaxPayer) == tax).Id;
        return (company.Name, tax, sequence?.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Maps module ids to the short codes stored by ImportLicensesAsync. Ids missing here fall back
    /// to their number as text.
    /// </summary>
    private static readonly Dictionary<int, string> ModuleCodes =
        new Dictionary<int, string>
        {
            [10] = "GC", [11] = "G", [12] = "Q", [13] = "P", [20] = "GRH", [30] = "GH", [40] = "GB", [50] = "INS",
            [101] = "V", [102] = "C", [103] = "T", [201] = "RH", [301] = "H", [900] = "SMS", [901] = "SMG",
            [902] = "MOB", [903] = "WS", [904] = "CMP"
        };

    /// <summary>
    /// The database name is placed directly into the backtick-quoted identifier, so callers
    /// validate it first. Key, Sql and Table are backticked because they are reserved words.
    /// </summary>
    private static string NavigatorSelect(string database) => $"""
        SELECT CHAVE AS `Key`,CODIGO AS Code,ID AS Id,NOME AS Name,DESCRICAO AS Description,PAI AS Parent,
            MODULO AS Module,CONFIG AS Config,LISTA AS List,`SQL` AS `Sql`,RELATORIO AS Report,SQL_query AS Query,
            TABELA AS `Table`,TABELAGRUPOS AS GroupTable,TABELASTIPO AS TypeTable,NOME_EN AS NameEn,NOME_FR AS NameFr
        FROM `{database}`.navegador
        """;

    internal async Task<IReadOnlyList<NavigatorChange>> CompareNavigatorAsync(string reference)
    {
        AdministrationConnection.ValidateDatabase(reference);
        await using var cn = await OpenAuthorizedAsync();
        // Comparing the database with itself is refused, compared case-insensitively.
        if (reference.Equals(cn.Database, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Seleccione uma base de referência diferente da base em gestão.");
        }
        // Both databases are read over the same connection through the qualified name. Current
        // rows are indexed by key, case-insensitively; two keys differing only by case would make
        // ToDictionary throw.
        var source = await cn.QueryAsync<NavigatorRecord>(NavigatorSelect(reference));
        var current = (await cn.QueryAsync<NavigatorRecord>(NavigatorSelect(cn.Database)))
            .ToDictionary(row => row.Key, StringComparer.OrdinalIgnoreCase);
        // Each reference row is paired with its current counterpart, or with null when absent.
        // Rows that are equal are dropped, and the rest are sorted by code, then key. Rows present
        // only in the managed database never appear.
        return source.Select(row => new NavigatorChange(reference, row, current.GetValueOrDefault(row.Key)))
            .Where(change => change.Source != change.Original)
            .OrderBy(change => change.Source.Code)
            .ThenBy(change => change.Key)
            .ToArray();
    }

    internal Task ApplyNavigatorAsync(NavigatorChange change)
    {
        // The reference name is validated before it reaches NavigatorSelect inside the
        // transaction.
        AdministrationConnection.ValidateDatabase(change.Reference);
        return ChangeAsync(async (cn, tx) =>
        {
            // A comparação guarda o estado inicial; releitura com bloqueio impede uma actualização cega.
            var current = await FindNavigatorAsync(cn, tx, cn.Database, change.Key);
            var source = await FindNavigatorAsync(cn, tx, change.Reference, change.Key);
            // Both sides must still equal the snapshot taken at comparison time. A row added or
            // removed since then also fails, because null no longer matches.
            if (current != change.Original || source != change.Source)
            {
                throw new InvalidOperationException("O navegador da origem ou do destino foi alterado. Compare novamente.");
            }
            // Refuses a child whose parent is missing here but exists in the reference. A row that
            // names itself as parent, or whose parent exists in neither database, is allowed
            // through.
            if (!string.IsNullOrWhiteSpace(change.Source.Parent) &&
                !change.Source.Parent.Equals(change.Key, StringComparison.OrdinalIgnoreCase) &&
                await FindNavigatorAsync(cn, tx, cn.Database, change.Source.Parent!) is null &&
                await FindNavigatorAsync(cn, tx, change.Reference, change.Source.Parent!) is not null)
            {
                throw new InvalidOperationException("Aplique primeiro o registo ascendente.");
            }

            // Inserts when the key is absent from the managed database and otherwise updates every
            // column by key. The reference row supplies all parameter values.
            var statement = current is null
                ? """
                    INSERT INTO navegador (CHAVE,CODIGO,ID,NOME,DESCRICAO,PAI,MODULO,CONFIG,LISTA,`SQL`,RELATORIO,SQL_query,
                        TABELA,TABELAGRUPOS,TABELASTIPO,NOME_EN,NOME_FR)
                    VALUES (@Key,@Code,@Id,@Name,@Description,@Parent,@Module,@Config,@List,@Sql,@Report,@Query,
                        @Table,@GroupTable,@TypeTable,@NameEn,@NameFr)
                    """
                : """
                    UPDATE navegador SET CODIGO=@Code,ID=@Id,NOME=@Name,DESCRICAO=@Description,PAI=@Parent,MODULO=@Module,
                        CONFIG=@Config,LISTA=@List,`SQL`=@Sql,RELATORIO=@Report,SQL_query=@Query,TABELA=@Table,
                        TABELAGRUPOS=@GroupTable,TABELASTIPO=@TypeTable,NOME_EN=@NameEn,NOME_FR=@NameFr
                    WHERE CHAVE=@Key
                    """;
            await cn.ExecuteAsync(statement, change.Source, tx);
            await AuditAsync(cn, tx, actorId, "Actualizar navegador",
                $"{change.Action} · {change.Key} · origem {change.Reference}");
        });
    }

    /// <summary>
    /// Adds a row lock to the lookup. The key alone selects the row, so the database name decides
    /// which schema is locked.
    /// </summary>
    private static Task<NavigatorRecord?> FindNavigatorAsync(MySqlConnection cn, MySqlTransaction tx, string database,
        string key) => cn.QuerySingleOrDefaultAsync<NavigatorRecord>(NavigatorSelect(database) +
        "\nWHERE CHAVE=@key FOR UPDATE", new { key }, tx);

    internal async Task<ProfilePermissions> ReadPermissionsAsync(int? profileId)
    {
        await using var cn = await OpenAuthorizedAsync();
        return await ReadPermissionsAsync(cn, null, profileId);
    }

    /// <summary>
    /// A null profileId describes a new profile: a blank row with Id 0 and no assigned keys. A
    /// non-null id that no longer exists throws instead of returning an empty profile.
    /// </summary>
    private async Task<ProfilePermissions> ReadPermissionsAsync(MySqlConnection cn, MySqlTransaction? tx, int? profileId)
    {
        var profile = profileId is null ? new ProfileRow(0,"","") :
            await cn.QuerySingleOrDefaultAsync<ProfileRow>("""
                SELECT ID AS Id,COALESCE(NOME,'') AS Name,COALESCE(DESCRICAO,'') AS Description FROM utilizador_perfil WHERE ID=@profileId
                """, new { profileId }, tx) ?? throw new InvalidOperationException("O perfil deixou de existir.");
        // The catalogue of grantable permissions depends on the acting operator.
        var available = await PermissionCatalog.ReadAsync(cn, tx, actorId);
        var assigned = profileId is null ? [] : (await cn.QueryAsync<PermissionRow>("""
            SELECT COALESCE(CHAVE,'') AS `Key`,COALESCE(CHAVE,'') AS Name,COALESCE(MODULO,'') AS Module
            FROM navegador_permissoes WHERE UTILIZADOR_PERFIL=@profileId AND CHAVE IS NOT NULL
            ORDER BY CHAVE,ID
            """, new { profileId }, tx)).AsList();
        var definitions = available.ToDictionary(x => x.Key, StringComparer.OrdinalIgnoreCase);
        // Blank keys are dropped and duplicates removed case-insensitively. Each key resolves to
        // its catalogue definition, or to PermissionCatalog.LocateImported when the catalogue has
        // no such key.
        var assignedRows = assigned.Where(x => x.Key.Length > 0).DistinctBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(x => definitions.TryGetValue(x.Key, out var definition) ? definition : PermissionCatalog.LocateImported(x, definitions)).ToArray();
        return new(profile, assignedRows, available);
    }

    /// <summary>
    /// A profile Id of 0 in original marks a new profile. The name and description are checked
    /// before the lock is taken.
    /// </summary>
    internal Task SaveProfileAsync(ProfilePermissions original, string name, string? description, IReadOnlySet<string> selected)
    {
        name = CheckText(name, 150, "nome do perfil");
        description = CheckText(description, 255, "descrição", required: false);
        return ChangeAsync(async (cn, tx) =>
        {
            var isNew = original.Profile.Id == 0;
            // The current state is rebuilt the same way the original was. For a new profile,
            // original.Profile must therefore equal the blank Id 0 row, and it must have no
            // assigned keys.
            var current = await ReadPermissionsAsync(cn, tx, isNew ? null : original.Profile.Id);
            var originalKeys = original.Assigned.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (original.Profile != current.Profile || !originalKeys.SetEquals(current.Assigned.Select(x => x.Key)))
            {
                throw new InvalidOperationException("O perfil ou as suas permissões mudaram. Actualize a lista.");
            }
            // A key is accepted when it is in the catalogue or already assigned, so keys kept from
            // an imported assignment still pass.
            var names = current.Available.Concat(current.Assigned).DistinctBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, StringComparer.OrdinalIgnoreCase);
            if (selected.Any(x => !names.ContainsKey(x)))
            {
                throw new InvalidOperationException("O catálogo mudou. Actualize as permissões antes de gravar.");
            }
            var id = isNew ? await NextIdAsync(cn, tx, "perfil") : original.Profile.Id;
            // The uniqueness test excludes the profile's own id, so saving a profile without
            // renaming it does not clash with itself.
            if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM utilizador_perfil WHERE NOME=@name AND ID<>@id", new { name, id }, tx) > 0)
            {
                throw new InvalidOperationException("Já existe um perfil com esse nome.");
            }
            await cn.ExecuteAsync(isNew ? "INSERT INTO utilizador_perfil (ID,NOME,DESCRICAO) VALUES (@id,@name,@description)" :
                "UPDATE utilizador_perfil SET NOME=@name,DESCRICAO=@description WHERE ID=@id", new { id, name, description }, tx);
            // Key differences are computed case-insensitively. With original {A,B} and selected
            // {B,C}, A is deleted and C inserted.
            var revoked = originalKeys.Except(selected, StringComparer.OrdinalIgnoreCase).ToArray();
            var granted = selected.Except(originalKeys, StringComparer.OrdinalIgnoreCase).Select(x => names[x]).ToArray();
            if (revoked.Length > 0)
            {
                await cn.ExecuteAsync("DELETE FROM navegador_permissoes WHERE UTILIZADOR_PERFIL=@id AND CHAVE IN @revoked", new { id, revoked }, tx);
            }
            if (granted.Length > 0)
            {
                // Each grant is written with PERMITE = -1, and its module text is cut to its first
                // 50 characters.
                await cn.ExecuteAsync("INSERT INTO navegador_permissoes (UTILIZADOR_PERFIL,CHAVE,MODULO,PERMITE) VALUES (@id,@Key,@Module,-1)",
                    granted.Select(x => new { id, x.Key, Module = x.Module.Length <= 50 ? x.Module : x.Module[..50] }), tx);
            }
            await AuditAsync(cn, tx, actorId, isNew ? "Criar perfil" : "Alterar perfil",
                $"Perfil {id} · {granted.Length} concedidas · {revoked.Length} revogadas");
        });
    }

    internal Task RemoveProfileAsync(ProfilePermissions original) => ChangeAsync(async (cn, tx) =>
    {
        var id = original.Profile.Id;
        // Rejects id 0 and a profile that has already been deleted before the snapshot comparison.
        await RequireProfileAsync(cn, tx, id);
        var current = await ReadPermissionsAsync(cn, tx, id);
        var originalKeys = original.Assigned.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (original.Profile != current.Profile || !originalKeys.SetEquals(current.Assigned.Select(x => x.Key)))
        {
            throw new InvalidOperationException("O perfil foi alterado entretanto. Actualize a lista.");
        }
        // Removal is blocked while the profile is any user's principal profile or, when the schema
        // exists, any user's extra profile. && binds tighter than ||, so the schema check guards
        // only the second query.
        var assigned = await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM utilizador WHERE PERFIL=@id", new { id }, tx) != 0 ||
            await LegacyProfileAssignments.HasSchemaAsync(cn, transaction: tx) &&
            await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM utilizador_permissoes WHERE PERFIL_ID=@id",
                new { id }, tx) != 0;
        if (assigned)
        {
            throw new InvalidOperationException("Atribua outro perfil a todos os utilizadores antes de remover este.");
        }
        // Permission rows are deleted before the profile itself, in the same transaction.
        await cn.ExecuteAsync("DELETE FROM navegador_permissoes WHERE UTILIZADOR_PERFIL=@id", new { id }, tx);
        await cn.ExecuteAsync("DELETE FROM utilizador_perfil WHERE ID=@id", new { id }, tx);
        await AuditAsync(cn, tx, actorId, "Remover perfil", $"Perfil {id}");
    });
}
