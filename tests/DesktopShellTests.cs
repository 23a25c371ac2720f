/*
 * Exercises the desktop shell's read paths on a seeded database: summary counts, paged and
 * searched master lists, single-record lookup, and the password and sign-out flow. OpenAsync seeds
 * when needed, signs in, and builds a reader without entity editing that shares the identity's
 * profile lookup. Document visibility follows the seeded permission keys, so document counts
 * differ from the 130 rows inserted.
 */
using System.Data;
using Dapper;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Erp.Infrastructure.MySql.Identity;

namespace Zenvitor.Tests;

/// <summary>
/// The desktop shell's jobs through the services 005 OperatorConnectionFactory.CreateAsync builds:
/// one connection factory and one identity instance whose profile lookup the reader shares.
/// </summary>
public sealed class DesktopShellTests(TestDatabase db) : IClassFixture<TestDatabase>
{
    private async Task<(MySqlLegacyOperatorService Identity, MySqlOperationsReader Reader)> OpenAsync()
    {
        await SeedAsync();
        var identity = await db.SignInAsync();
        return (identity, new MySqlOperationsReader(db.Connections, false, identity.GetProfileAsync));
    }

    /// <summary>
    /// 120 rows of each master, names numbered 001-120 (warehouse 1 is the platform's own); entities
    /// are customers when even, suppliers every third, third parties every fourth. Documents: 70 of
    /// type 1 and 50 of type 2 (both FT, the second granted by a DOCID-scoped key) and 10 of type 3,
    /// whose key has an unreadable scope.
    /// </summary>
    private async Task SeedAsync()
    {
        await using var cn = await db.OpenRootAsync();
        // Seeding runs only while produtos is empty, so tests sharing the fixture insert the rows
        // once.
        if (await cn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM produtos") > 0) return;
        // A recursive CTE counting from 1 up to the named parameter: n supplies 120 and documents
        // supplies 130.
        static string Rows(string count) => $"WITH RECURSIVE s(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM s WHERE i<@{count}) ";
        // The entity flags i%2, i%3 and i%4 give 60 customers, 40 suppliers and 30 third parties
        // out of 120. Warehouses insert only ids 2 to 120.
        await cn.ExecuteAsync($"""
            INSERT INTO produtos (ID,CODIGO,NOME,GRUPO_ID,MARCA_ID) {Rows("n")}SELECT i,CONCAT('A',LPAD(i,3,'0')),CONCAT('Artigo ',LPAD(i,3,'0')),1+i%3,1+i%4 FROM s;
            INSERT INTO clientes (ID,CODIGO,NOME,TIPO_CLIENTE,TIPO_FORNECEDOR,TIPO_TERCEIRO) {Rows("n")}
                SELECT i,CONCAT('C',i),CONCAT('Entidade ',LPAD(i,3,'0')),i%2=0,i%3=0,i%4=0 FROM s;
            INSERT INTO armazens (id,ARMAZEM) {Rows("n")}SELECT i,CONCAT('Armazém ',LPAD(i,3,'0')) FROM s WHERE i>1;
            INSERT INTO produtos_grupos (ID,NOME) {Rows("n")}SELECT i,CONCAT('Família ',LPAD(i,3,'0')) FROM s;
            INSERT INTO produtos_marcas (ID,NOME) {Rows("n")}SELECT i,CONCAT('Marca ',LPAD(i,3,'0')) FROM s;
            INSERT INTO facturas_tipo (ID,TIPO,DESCRICAO,SAFTSourceDocuments,NivelAutorizacao) VALUES
                (1,'FT','Factura','SalesInvoices',1),(2,'FT','Factura B','SalesInvoices',1),(3,'FR','Factura-recibo','SalesInvoices',1);
            INSERT INTO facturas (ID,TIPO_ID,NUMERO,DATA,C_Nome,TOTAL) {Rows("documents")}
                SELECT i,IF(i<=70,1,IF(i<=120,2,3)),i,'2025-01-01'+INTERVAL i DAY,CONCAT('Cliente ',LPAD(i,3,'0')),i FROM s;
            INSERT INTO navegador_permissoes (UTILIZADOR_PERFIL,CHAVE,PERMITE) VALUES
                (1,'DocTipo;FT;view;DocVendas',-1),(1,'DocTipo;FT;view;DocVendas;DOCID=2;ARM=1',-1),(1,'DocTipo;FR;view;DocVendas;DOCID=x',-1);
            """, new { n = 120, documents = 130 });
    }

    [Fact]
    public async Task Home_summary_counts_the_masters_and_only_the_documents_the_operator_may_see()
    {
        var (_, reader) = await OpenAsync();
        var summary = await reader.GetSummaryAsync();
        // Documents count 70 + 50 = 120; the ten type 3 rows are left out.
        Assert.Equal((120L, 120L, 60L, 40L, 120L, 120L),
            (summary.Articles, summary.Entities, summary.Customers, summary.Suppliers, summary.Warehouses, summary.Documents));
        Assert.Equal(db.Target.Database, summary.Database);
    }

    /// <summary>
    /// Searches hit only numbers 110 to 119, because padded names such as Artigo 011 do not contain
    /// Artigo 11. That gives 10 rows: 5 even customers, 3 suppliers (111, 114, 117) and 2 third
    /// parties (112, 116). The matching documents are type 2 and visible.
    /// </summary>
    [Theory]
    [InlineData(MasterKind.Articles, 120, "Artigo 11", 10)]
    [InlineData(MasterKind.Entities, 120, "Entidade 11", 10)]
    [InlineData(MasterKind.Customers, 60, "Entidade 11", 5)]
    [InlineData(MasterKind.Suppliers, 40, "Entidade 11", 3)]
    [InlineData(MasterKind.ThirdParties, 30, "Entidade 11", 2)]
    [InlineData(MasterKind.Warehouses, 120, "Armazém 11", 10)]
    [InlineData(MasterKind.Families, 120, "Família 11", 10)]
    [InlineData(MasterKind.Brands, 120, "Marca 11", 10)]
    [InlineData(MasterKind.Documents, 120, "Cliente 11", 10)]
    public async Task Each_master_list_pages_by_100_and_searches(MasterKind kind, long total, string search, long found)
    {
        var (_, reader) = await OpenAsync();
        var first = await reader.GetPageAsync(kind, "", 0);
        var second = await reader.GetPageAsync(kind, "", 1);
        var matches = await reader.GetPageAsync(kind, search, 0);
        // A second page holds total − 100 rows, none when the total is 60 or fewer, and shares no
        // ID with the first page.
        Assert.Equal((total, (int)Math.Min(100, total)), (first.Total, first.Rows.Rows.Count));
        Assert.Equal((int)Math.Max(0, total - 100), second.Rows.Rows.Count);
        Assert.Empty(first.Rows.Rows.Cast<DataRow>().Select(row => row["ID"]).Intersect(second.Rows.Rows.Cast<DataRow>().Select(row => row["ID"])));
        Assert.Equal(found, matches.Total);
    }

    [Fact]
    public async Task A_master_record_is_read_by_its_key_and_a_document_of_a_hidden_type_is_not()
    {
        var (_, reader) = await OpenAsync();
        var article = await reader.GetMasterRecordAsync(MasterKind.Articles, 5);
        var customer = await reader.GetMasterRecordAsync(MasterKind.Customers, 8);
        Assert.Equal(("A005", "Artigo 005"), (article!["Código"], article["Designação"]));
        // Record 8 is even and divisible by 4 but not by 3, so it is a customer and third party.
        // Odd record 7 is no customer and 8 is no supplier, so both read null.
        Assert.Equal(("Entidade 008", "Cliente / Terceiro"), (customer!["Nome"], customer["Tipo"]));
        Assert.Null(await reader.GetMasterRecordAsync(MasterKind.Customers, 7));
        Assert.Null(await reader.GetMasterRecordAsync(MasterKind.Suppliers, 8));
        // Every other kind reads its own table by key; record 12 is a customer, supplier and third party.
        foreach (var (kind, name) in new[] { (MasterKind.Entities, "Entidade 012"), (MasterKind.Suppliers, "Entidade 012"),
                     (MasterKind.ThirdParties, "Entidade 012"), (MasterKind.Warehouses, "Armazém 012"),
                     (MasterKind.Families, "Família 012"), (MasterKind.Brands, "Marca 012") })
            Assert.Equal(name, (await reader.GetMasterRecordAsync(kind, 12))!["Nome"]);
        // Document 100 is type 2 and readable; 125 is type 3 and reads as absent.
        Assert.NotNull(await reader.GetMasterRecordAsync(MasterKind.Documents, 100));
        Assert.Null(await reader.GetMasterRecordAsync(MasterKind.Documents, 125));
    }

    [Fact]
    public async Task The_operator_changes_the_password_and_reads_the_profile_through_the_shared_identity()
    {
        var (identity, reader) = await OpenAsync();
        var profile = await identity.GetProfileAsync();
        Assert.Equal((TestDatabase.AdminLogin, "Administrador"), (profile!.Login, profile.ProfileName));
        Assert.True((await identity.ChangePasswordAsync(TestDatabase.AdminPin, "5678")).Succeeded);
        try
        {
            // The session stays on the same identity: a later change date for the reminder, and the
            // reader still sees the operator's documents.
            Assert.True((await identity.GetProfileAsync())!.PasswordChangedAtUtc > profile.PasswordChangedAtUtc);
            Assert.Equal(120, (await reader.GetSummaryAsync()).Documents);
        }
        finally
        {
            // Restoring the original PIN keeps later sign-ins with TestDatabase.AdminPin working.
            await identity.ChangePasswordAsync("5678", TestDatabase.AdminPin);
        }
        // Signing out of the one identity leaves the reader without an operator: no document is visible.
        identity.SignOut();
        Assert.Null(await identity.GetProfileAsync());
        // The reader holds the identity's lookup, not a profile, so after sign-out it sees no
        // operator and counts no documents.
        Assert.Equal(0, (await reader.GetSummaryAsync()).Documents);
    }
}
