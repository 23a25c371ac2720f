/*
 * Loads and saves editable master data for one row of the clientes table in MySQL through Dapper.
 * Catalog reads run one batched query and map its six result sets into option lists, plus a fixed
 * list of price tiers. A save first checks the editing flag, the id and the caller's own
 * validation. It then opens one read-committed transaction and locks the row, checks that the row
 * is active and still equal to the caller's original, and validates catalog references. It updates
 * only the changed columns, reads the row back, writes an audit row and commits. Expected failures
 * come back as an EntitySaveResult status, as do database exceptions.
 */
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>
/// editingEnabled defaults to false, so saves return NotAuthorized unless the creator passes true;
/// CanEditEntities only exposes that flag.
/// </summary>
public sealed class MySqlEntityEditor(IDbConnectionFactory factory, bool editingEnabled = false) : IEntityEditor {
    public bool CanEditEntities => editingEnabled;

    public async Task<EntityEditCatalogs> GetEntityEditCatalogsAsync(CancellationToken cancellationToken = default) {
        await using var connection = await factory.OpenConnectionAsync(cancellationToken);
        // A null transaction makes the catalog read run outside any transaction; SaveEntityAsync
        // reuses the same reader inside its own transaction.
        return await ReadCatalogsAsync(connection, null, cancellationToken);
    }

    private static async Task<EntityEditCatalogs> ReadCatalogsAsync(
        DbConnection connection, DbTransaction? transaction, CancellationToken cancellationToken) {
        // Every statement yields the columns Id, Code, Name and ParentId so all six map onto
        // EntityCatalogOption. The geography tables drop ID 0 and below, while the payment tables
        // keep ID 0. Rows with blank names are dropped. Currencies have no Id and are matched by
        // Code elsewhere.
        const string sql = """
SELECT ID AS Id, COALESCE(CODIGO,'') AS Code, TRIM(PAIS) AS Name, NULL AS ParentId
FROM paises WHERE ID>0 AND TRIM(COALESCE(PAIS,''))<>'' ORDER BY PAIS,ID;
SELECT ID AS Id, '' AS Code, TRIM(PROVINCIA) AS Name, PAIS_ID AS ParentId
FROM provincias WHERE ID>0 AND TRIM(COALESCE(PROVINCIA,''))<>'' ORDER BY PROVINCIA,ID;
SELECT ID AS Id, '' AS Code, TRIM(LOCALIDADE) AS Name, PROVINCIA_ID AS ParentId
FROM localidades WHERE ID>0 AND TRIM(COALESCE(LOCALIDADE,''))<>'' ORDER BY LOCALIDADE,ID;
SELECT NULL AS Id, CODIGO AS Code, CONCAT(CODIGO,' — ',COALESCE(MOEDA,'')) AS Name, NULL AS ParentId
FROM moedas WHERE TRIM(CODIGO)<>'' ORDER BY CODIGO;
SELECT ID AS Id, '' AS Code, TRIM(TIPO) AS Name, NULL AS ParentId
FROM pagamentos_tipo WHERE ID>=0 AND TRIM(COALESCE(TIPO,''))<>'' ORDER BY TIPO,ID;
SELECT ID AS Id, '' AS Code, TRIM(TIPO) AS Name, NULL AS ParentId
FROM pagamentos_modo WHERE ID>=0 AND TRIM(COALESCE(TIPO,''))<>'' ORDER BY TIPO,ID;
""";
        // The grid reader must be consumed in statement order, so the initializer order below has
        // to match the SQL order, or lists get the wrong rows.
        using var reader = await connection.QueryMultipleAsync(new CommandDefinition(
            sql, transaction: transaction, cancellationToken: cancellationToken));
        // PriceTiers is not read from the database: it is a fixed list with ids 0 to 3, which
        // ValidateCatalogs uses to check UTILIZA_PVP.
        return new EntityEditCatalogs {
            Countries = (await reader.ReadAsync<EntityCatalogOption>()).AsList(),
            Provinces = (await reader.ReadAsync<EntityCatalogOption>()).AsList(),
            Localities = (await reader.ReadAsync<EntityCatalogOption>()).AsList(),
            Currencies = (await reader.ReadAsync<EntityCatalogOption>()).AsList(),
            PaymentTerms = (await reader.ReadAsync<EntityCatalogOption>()).AsList(),
            PaymentMethods = (await reader.ReadAsync<EntityCatalogOption>()).AsList(),
            PriceTiers = [
                new(0, "0", "Do documento", null), new(1, "1", "PVP 1", null),
                new(2, "2", "PVP 2", null), new(3, "3", "PVP 3", null),
            ],
        };
    }

    /// <summary>
    /// Returns null when no row has the id, and throws if more than one does. With forUpdate, the
    /// row stays locked until the surrounding transaction ends. CondPag and ModoPag are converted
    /// to numbers only when they hold 1–2 or 1–5 digits, so "7" gives 7 and "A1" gives null. Flag
    /// columns become bool, with NULL kept as null.
    /// </summary>
    internal static async Task<EntityEditValues?> ReadValuesAsync(
        DbConnection connection, DbTransaction? transaction, int entityId, bool forUpdate, CancellationToken cancellationToken) {
        var select = """
SELECT COALESCE(NOME,'') AS Name, COALESCE(NIF,'') AS Nif,
       COALESCE(M_Telefone,'') AS Phone, COALESCE(M_Email,'') AS Email,
       COALESCE(M_Morada,'') AS Address, COALESCE(MORADA,'') AS Reference,
       idNacionalidade AS TaxCountryId, M_Localidade_ID AS LocalityId,
       M_Provincia_ID AS ProvinceId, M_Pais_ID AS CountryId,
       CASE WHEN CondPag REGEXP '^[0-9]{1,2}$' THEN CAST(CondPag AS SIGNED) ELSE NULL END AS PaymentTermsId,
       CASE WHEN ModoPag REGEXP '^[0-9]{1,5}$' THEN CAST(ModoPag AS SIGNED) ELSE NULL END AS PaymentMethodId,
       UTILIZA_PVP AS PriceTier, COALESCE(Moeda,'') AS CurrencyCode,
       CAST(DESCONTO AS DECIMAL(30,12)) AS DiscountPercent,
       CASE WHEN MostrarSaldo IS NULL THEN NULL ELSE MostrarSaldo<>0 END AS ShowBalance,
       CASE WHEN LimitarCredito IS NULL THEN NULL ELSE LimitarCredito<>0 END AS LimitCredit,
       CASE WHEN CartaoConsumo IS NULL THEN NULL ELSE CartaoConsumo<>0 END AS ConsumptionCard,
       CAST(LimiteCred AS DECIMAL(30,12)) AS CreditLimit,
       TIPO_CLIENTE<>0 AS IsCustomer, TIPO_FORNECEDOR<>0 AS IsSupplier, TIPO_TERCEIRO<>0 AS IsThirdParty
FROM clientes WHERE ID=@entityId
""" + (forUpdate ? " FOR UPDATE;" : ";");
        return await connection.QuerySingleOrDefaultAsync<EntityEditValues>(new CommandDefinition(
            select, new { entityId }, transaction, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Cheap checks run before any connection is opened, and each one returns a status instead of
    /// throwing.
    /// </summary>
    public async Task<EntitySaveResult> SaveEntityAsync(int entityId, EntityEditValues original, EntityEditValues values, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(values);
        cancellationToken.ThrowIfCancellationRequested();
        if (!CanEditEntities) {
            return new(EntitySaveStatus.NotAuthorized, "A edição de entidades não está autorizada neste posto. Contacte o Administrador.");
        }
        if (entityId <= 0) {
            return new(EntitySaveStatus.ValidationFailed, "A entidade seleccionada não é válida para edição.");
        }
        // Validate returns null when the values pass, otherwise the message shown to the user.
        var validation = EntityEditValidation.Validate(original, values);
        if (validation is not null) {
            return new(EntitySaveStatus.ValidationFailed, validation);
        }
        try {
            await using var connection = await factory.OpenConnectionAsync(cancellationToken);
            // Every early return below disposes the transaction without committing, which discards
            // it and releases the row lock.
            await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);
            // Locking the row first serialises concurrent saves, so the comparison with original
            // and the UPDATE below see the same row state.
            var current = await ReadValuesAsync(connection, transaction, entityId, true, cancellationToken);
            if (current is null) {
                return new(EntitySaveStatus.Conflict, "A entidade deixou de existir. Actualize a listagem antes de continuar.");
            }
            // A missing row or a NULL ClienteAnulado also yields something other than 1, so both
            // count as inactive.
            var active = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
                "SELECT CASE WHEN ClienteAnulado=0 THEN 1 ELSE 0 END FROM clientes WHERE ID=@entityId;",
                new { entityId }, transaction, cancellationToken: cancellationToken));
            if (active != 1) {
                return new(EntitySaveStatus.NotAuthorized, "Esta entidade não está activa e não pode ser alterada.");
            }
            // This is an optimistic concurrency check: original is what the caller loaded, and any
            // difference means the row changed since then.
            if (current != original) {
                return new(EntitySaveStatus.Conflict, "A ficha foi alterada por outro posto. Cancele a edição e actualize os dados antes de voltar a alterar.");
            }
            // Changes are taken against current, which equals original at this point.
            var changes = ChangedValues(current, values);
            // When nothing changed, the method reports Saved without writing an UPDATE or an audit
            // row.
            if (changes.Count == 0) {
                return new(EntitySaveStatus.Saved, "Não existem alterações para guardar.");
            }
            // The catalogs are read again inside the transaction, so references are checked
            // against the rows present now, not those the editor loaded.
            var catalogs = await ReadCatalogsAsync(connection, transaction, cancellationToken);
            validation = ValidateCatalogs(current, values, catalogs);
            if (validation is not null) {
                return new(EntitySaveStatus.ValidationFailed, validation);
            }
            var parameters = new DynamicParameters();
            parameters.Add("entityId", entityId);
            var assignments = new List<string>();
            // Column names come only from the literals in ChangedValues, and values travel as
            // parameters. For example, changes to NOME and Moeda give "UPDATE clientes SET
            // `NOME`=@value0,`Moeda`=@value1 WHERE ID=@entityId;".
            for (var i = 0; i < changes.Count; i++) {
                var parameter = "value" + i.ToString(CultureInfo.InvariantCulture);
                assignments.Add($"`{changes[i].Column}`=@{parameter}");
                parameters.Add(parameter, changes[i].Value);
            }
            await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE clientes SET " + string.Join(",", assignments) + " WHERE ID=@entityId;",
                parameters, transaction, cancellationToken: cancellationToken));
            // The row is read back without FOR UPDATE because the lock is already held. The
            // after-image is what the database stored, passed through the same conversions as the
            // before-image.
            var saved = await ReadValuesAsync(connection, transaction, entityId, false, cancellationToken)
                ?? throw new InvalidOperationException("Entity disappeared within its locked transaction.");
            // The audit insert shares the transaction, so a failing insert leaves the UPDATE
            // uncommitted too. changed_fields holds a JSON array of column names.
            await connection.ExecuteAsync(new CommandDefinition("""
INSERT INTO zenvitor_entity_audit
    (entity_id,database_name,actor_windows,terminal,database_principal,changed_at_utc,before_json,after_json,changed_fields)
VALUES (@entityId,DATABASE(),@actor,@terminal,CURRENT_USER(),UTC_TIMESTAMP(6),@before,@after,@fields);
""", new {
    entityId, actor = ActorName(), terminal = Limit(Environment.MachineName, 128),
    before = System.Text.Json.JsonSerializer.Serialize(current),
    after = System.Text.Json.JsonSerializer.Serialize(saved),
    fields = System.Text.Json.JsonSerializer.Serialize(changes.Select(static c => c.Column).ToArray()),
}, transaction, cancellationToken: cancellationToken));
            // CancellationToken.None keeps a late cancellation from interrupting the commit once
            // all the work is done.
            await transaction.CommitAsync(CancellationToken.None);
            return new(EntitySaveStatus.Saved, "Alterações guardadas com sucesso.");
        }
        catch (MySqlException ex) when (ex.Number is 1044 or 1045 or 1142 or 1143 or 1370) {
            return new(EntitySaveStatus.NotAuthorized, "A conta deste posto não tem autorização para gravar a entidade e a auditoria. Contacte o Administrador.");
        }
        catch (DbException) {
            // Other database errors, including those during commit, give Unavailable. Exceptions
            // that are not DbException propagate to the caller.
            return new(EntitySaveStatus.Unavailable, "Não foi possível confirmar a gravação. Actualize a ficha para verificar os dados e tente novamente.");
        }
    }

    /// <summary>
    /// Only fields that changed are checked, so stored values that fall outside the catalogs can be
    /// kept as they are. The checks run in a fixed order, and the method returns the first failing
    /// message, or null.
    /// </summary>
    public static string? ValidateCatalogs(
        EntityEditValues original, EntityEditValues values, EntityEditCatalogs catalogs) {
        // True only when the value changed to a non-null id missing from the options. For example,
        // 3→8 with no option 8 is true, while 3→null is false, so clearing is allowed.
        static bool UnknownChanged(int? before, int? after, IReadOnlyList<EntityCatalogOption> options) =>
            before != after && after.HasValue && !options.Any(option => option.Id == after);
        if (UnknownChanged(original.TaxCountryId, values.TaxCountryId, catalogs.Countries)) {
            return "Seleccione uma origem do NIF existente no catálogo de países.";
        }
        if (UnknownChanged(original.CountryId, values.CountryId, catalogs.Countries)) {
            return "Seleccione um país existente no catálogo.";
        }
        if (UnknownChanged(original.ProvinceId, values.ProvinceId, catalogs.Provinces)) {
            return "Seleccione uma província existente no catálogo.";
        }
        if (UnknownChanged(original.LocalityId, values.LocalityId, catalogs.Localities)) {
            return "Seleccione uma localidade existente no catálogo.";
        }
        if (UnknownChanged(original.PaymentTermsId, values.PaymentTermsId, catalogs.PaymentTerms)) {
            return "Seleccione uma condição de pagamento existente no catálogo.";
        }
        if (UnknownChanged(original.PaymentMethodId, values.PaymentMethodId, catalogs.PaymentMethods)) {
            return "Seleccione um modo de pagamento existente no catálogo.";
        }
        // These bounds match the digit widths that ReadValuesAsync accepts for CondPag (two
        // digits) and ModoPag (five digits). For example, terms 100 or -1 are rejected here.
        if (values.PaymentTermsId != original.PaymentTermsId
            && (values.PaymentTermsId is < 0 or > 99)) {
            return "A condição de pagamento não cabe no campo do modelo legado.";
        }
        if (values.PaymentMethodId != original.PaymentMethodId
            && (values.PaymentMethodId is < 0 or > 99999)) {
            return "O modo de pagamento não cabe no campo do modelo legado.";
        }
        if (UnknownChanged(original.PriceTier, values.PriceTier, catalogs.PriceTiers)) {
            return "Seleccione uma opção PVP válida.";
        }
        // Currencies are matched by Code. Blank codes are not in the catalog, so changing to an
        // empty code fails.
        if (original.CurrencyCode != values.CurrencyCode
            && !catalogs.Currencies.Any(option => option.Code == values.CurrencyCode)) {
            return "Seleccione uma moeda existente no catálogo.";
        }
        // Runs only when both ids are set and one of them changed. It is skipped when the province
        // is unknown, its parent is not positive, or the parent country is absent from the
        // catalog. For example, province 5 with ParentId 2 and country 3 fails.
        if ((original.ProvinceId != values.ProvinceId || original.CountryId != values.CountryId)
            && values.CountryId is { } country && values.ProvinceId is { } province) {
            var parent = catalogs.Provinces.FirstOrDefault(option => option.Id == province)?.ParentId;
            if (parent is > 0 && catalogs.Countries.Any(option => option.Id == parent) && parent != country) {
                return "A província seleccionada pertence a outro país.";
            }
        }
        // Same rule one level down: a changed locality or province must agree with the locality's
        // catalog parent when that parent is a known province.
        if ((original.LocalityId != values.LocalityId || original.ProvinceId != values.ProvinceId)
            && values.ProvinceId is { } changedProvince && values.LocalityId is { } locality) {
            var parent = catalogs.Localities.FirstOrDefault(option => option.Id == locality)?.ParentId;
            if (parent is > 0 && catalogs.Provinces.Any(option => option.Id == parent) && parent != changedProvince) {
                return "A localidade seleccionada pertence a outra província.";
            }
        }
        return null;
    }

    /// <summary>
    /// The order of the Add calls fixes the column order in the UPDATE and in the audit field list.
    /// Default equality treats null and "" as different, so either change is saved.
    /// </summary>
    private static List<ChangedField> ChangedValues(EntityEditValues original, EntityEditValues values) {
        var changes = new List<ChangedField>();
        void Add<T>(string column, T before, T after) {
            if (!EqualityComparer<T>.Default.Equals(before, after)) {
                changes.Add(new(column, after));
            }
        }
        Add("NOME", original.Name, values.Name);
        Add("NIF", original.Nif, values.Nif);
        Add("M_Telefone", original.Phone, values.Phone);
        Add("M_Email", original.Email, values.Email);
        Add("M_Morada", original.Address, values.Address);
        Add("MORADA", original.Reference, values.Reference);
        Add("idNacionalidade", original.TaxCountryId, values.TaxCountryId);
        Add("M_Localidade_ID", original.LocalityId, values.LocalityId);
        Add("M_Provincia_ID", original.ProvinceId, values.ProvinceId);
        Add("M_Pais_ID", original.CountryId, values.CountryId);
        Add("CondPag", original.PaymentTermsId, values.PaymentTermsId);
        Add("ModoPag", original.PaymentMethodId, values.PaymentMethodId);
        Add("UTILIZA_PVP", original.PriceTier, values.PriceTier);
        Add("Moeda", original.CurrencyCode, values.CurrencyCode);
        Add("DESCONTO", original.DiscountPercent, values.DiscountPercent);
        Add("MostrarSaldo", original.ShowBalance, values.ShowBalance);
        Add("LimitarCredito", original.LimitCredit, values.LimitCredit);
        Add("CartaoConsumo", original.ConsumptionCard, values.ConsumptionCard);
        Add("LimiteCred", original.CreditLimit, values.CreditLimit);
        Add("TIPO_CLIENTE", original.IsCustomer, values.IsCustomer);
        Add("TIPO_FORNECEDOR", original.IsSupplier, values.IsSupplier);
        Add("TIPO_TERCEIRO", original.IsThirdParty, values.IsThirdParty);
        return changes;
    }

    /// <summary>
    /// Column is always one of the literals in ChangedValues; Value is the new value boxed for
    /// DynamicParameters.
    /// </summary>
    private sealed record ChangedField(string Column, object? Value);

    /// <summary>
    /// The prefix depends on the OS. Domain and user name are joined with a backslash and cut to
    /// 256 characters, so a 300-character name keeps its first 256.
    /// </summary>
    private static string ActorName() =>
        Limit((OperatingSystem.IsWindows() ? "Windows:" : "OS:") + Environment.UserDomainName + "\\" + Environment.UserName, 256);
    private static string Limit(string value, int length) => value.Length <= length ? value : value[..length];
}
