/*
 * Provisions a freshly created ERP database with its first company, unit, warehouse, currency,
 * administrator profile and user. InitializeAsync validates and normalizes every input before
 * asking the migration service to build the schema. It then opens an administration connection,
 * takes a lock, applies the embedded migration scripts through CompleteModelAsync, and seeds all
 * rows inside one transaction. That transaction also records the password change, grants each
 * catalogued permission to profile 1 and writes an audit entry. MySQL or validation failures after
 * the schema exists are rewrapped to report that the structure was created but the company setup
 * needs review.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Zenvitor.Migration.Core;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Administrator;

internal static class PlatformProvisioning
{
    internal static async Task<string> InitializeAsync(MigrationTarget target, NewPlatform input, string password, IProgress<MigrationProgress>? progress = null)
    {
        AdministrationConnection.ValidateDatabase(target.Database);
        string name = OperatorAdministration.CheckText(input.Name, 255, "empresa", true), taxNumber = OperatorAdministration.CheckText(input.TaxNumber, 25, "NIF", true);
        string warehouse = OperatorAdministration.CheckText(input.Warehouse, 25, "armazém", true);
        string currency = OperatorAdministration.CheckText(input.Currency, 3, "moeda", true).ToUpperInvariant();
        // CheckText already limits the code to three characters, so this rejects shorter codes or
        // non-letters, such as "eu" or "E1".
        if (currency.Length != 3 || !currency.All(char.IsAsciiLetter)) throw new InvalidOperationException("Indique o código de três letras da moeda.");
        string administrator = OperatorAdministration.CheckText(input.AdministratorName, 100, "nome do administrador", true);
        string login = OperatorAdministration.CheckText(input.AdministratorLogin, 25, "login do administrador", true).ToUpperInvariant(), hash = OperatorAdministration.PasswordHash(password);
        string model = await new AccessMySqlMigrationService().InitializeNewDatabaseAsync(target, progress);
        try
        {
            await using MySqlConnection cn = await new AdministrationConnection(target).OpenAsync(); await OperatorAdministration.LockAsync(cn);
            await CompleteModelAsync(cn);
            await using MySqlTransaction tx = await cn.BeginTransactionAsync();
            // Re-checks under the lock and transaction that no user or company row exists, so the
            // fixed ID 1 inserts below cannot collide with rows written since the schema was
            // created.
            if (await cn.ExecuteScalarAsync<int>("SELECT (SELECT COUNT(*) FROM utilizador)+(SELECT COUNT(*) FROM empresas)", transaction: tx) != 0) throw new InvalidOperationException("O destino deixou de estar vazio.");
            // Every seeded row uses ID 1 and points at the others. Sub-unit 1 belongs to unit 1
            // and names user 1 as responsible, and user 1 uses profile 1 and sub-unit 1. The
            // currency is created with two decimals.
            await cn.ExecuteAsync("INSERT INTO empresas (ID,NOME,DESCRICAO,NIF) VALUES (1,@name,@name,@taxNumber);\nINSERT INTO unidades (ID,NOME,DESCRICAO,NIF,MOEDA_CODIGO) VALUES (1,@name,@name,@taxNumber,@currency);\nINSERT INTO sub_unidades (ID,UNIDADE_ID,NOME,Filial,MOEDA_CODIGO,RESPONSAVEL_ID)\n    VALUES (1,1,@warehouse,'SEDE',@currency,1);\nINSERT INTO armazens (id,ARMAZEM,moeda_codigo) VALUES (1,@warehouse,@currency);\nINSERT INTO moedas (CODIGO,MOEDA,DESCRICAO,Decimais) VALUES (@currency,@currency,@currency,2);\nINSERT INTO utilizador_perfil (ID,NOME,DESCRICAO) VALUES (1,'Administrador','Perfil inicial da empresa');\nINSERT INTO utilizador (ID,NOME,LOGIN_NOME,LOGIN_PASS,ORIGINAL_PASS,LOGIN_TIPO,NIVEL_ID,OPTACESSO,PERFIL,SUBUNIDADE_ID,MOEDA_CODIGO)\n    VALUES (1,@administrator,@login,@hash,'',0,3,2,1,1,@currency);", new { name, taxNumber, warehouse, currency, administrator, login, hash }, tx);
            await Zenvitor.Erp.Infrastructure.MySql.Identity.MySqlLegacyOperatorService.RecordPasswordChangeAsync(cn, tx, 1, login);
            var permissions = await PermissionCatalog.ReadAsync(cn, tx, 1);
            // Dapper runs this insert once per catalogue entry, and module names longer than 50
            // characters keep only their first 50.
            await cn.ExecuteAsync("INSERT INTO navegador_permissoes (UTILIZADOR_PERFIL,CHAVE,MODULO,PERMITE) VALUES (1,@Key,@Module,-1)", permissions.Select(x => new { Key = x.Key, Module = x.Module.Length <= 50 ? x.Module : x.Module[..50] }), tx);
            await OperatorAdministration.AuditAsync(cn, tx, 1, "Inicializar plataforma", "Modelo " + model);
            // Committing only after the audit row keeps the seeding all-or-nothing. The returned
            // model is the value produced by InitializeNewDatabaseAsync.
            await tx.CommitAsync(); return model;
        }
        catch (Exception ex) when (ex is MySqlException or InvalidOperationException) { string detail = ex is MySqlException ms ? $" Código MySQL {ms.Number}." : " " + ex.Message; throw new InvalidOperationException("A estrutura da base " + target.Database + " foi criada, mas a preparação da empresa requer revisão." + detail, ex); }
    }
    /// <summary>
    /// Runs each embedded resource whose name contains ".Migrations." in ordinal name order and
    /// requires exactly three of them. The scripts execute on the connection without the seeding
    /// transaction.
    /// </summary>
    private static async Task CompleteModelAsync(MySqlConnection cn)
    {
        var assembly = typeof(PlatformProvisioning).Assembly;
        var files = assembly.GetManifestResourceNames().Where(resource => resource.Contains(".Migrations.", StringComparison.Ordinal)).Order(StringComparer.Ordinal).ToArray();
        if (files.Length != 3) throw new InvalidOperationException("O pacote de migrações da plataforma está incompleto.");
        foreach (var resource in files)
        {
            // Takes the second-to-last dot segment, so "X.Migrations.0001_init.sql" gives file
            // "0001_init" and version "0001".
            var file = resource.Split('.')[^2]; var version = file[..4];
            using var stream = assembly.GetManifestResourceStream(resource)!; using var reader = new StreamReader(stream); var sql = await reader.ReadToEndAsync();
            await cn.ExecuteAsync(sql);
            // The checksum is the uppercase hex SHA-256 of the script text exactly as read, stored
            // beside its version and a UTC timestamp.
            var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql)));
            await cn.ExecuteAsync("INSERT INTO migration_history (version,description,checksum,applied_at_utc)\nVALUES (@version,@file,@checksum,UTC_TIMESTAMP(6))", new { version, file, checksum });
        }
    }
}
