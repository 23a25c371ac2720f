/*
 * Drives the administration jobs against the shared test database: operators and their audit
 * trail, configuration catalogues, migrating and syncing a second company, permission profiles,
 * licence files, pairing with an external portal, and a SAF-T Angola export checked against its
 * schema. Each test signs in as the company administrator and calls OperatorAdministration or the
 * service it names. Results are read back through the same API or with raw SQL on a root
 * connection. Saves pass the row as read plus the edited copy, so a save whose original no longer
 * matches the stored row is refused. HTTP servers run as separate processes started by StandIn,
 * and each test that starts one kills it in finally.
 */
using System.Diagnostics;
using System.Xml.Linq;
using System.Xml.Schema;
using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Administrator.Saft;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Erp.Infrastructure.MySql.Identity;

namespace Zenvitor.Tests;

/// <summary>The Administrator's jobs, each through OperatorAdministration signed in as the company's administrator.</summary>
public sealed class AdministratorTests(TestDatabase db) : IClassFixture<TestDatabase>
{
    /// <summary>
    /// Each call is a new sign-in with the administrator login and PIN held on TestDatabase.
    /// </summary>
    Task<OperatorAdministration> SignInAsync() => OperatorAdministration.SignInAsync(db.Target, TestDatabase.AdminLogin, TestDatabase.AdminPin);

    /// <summary>A stand-in from stubs/ (copied beside the tests), started on a free loopback port, and its base address.</summary>
    internal static (Process Server, string Address) StandIn(string name, params string[] args)
    {
        // The executable sits beside the tests and gets the .exe suffix only on Windows. Only
        // stdout is redirected.
        var server = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Zenvitor.Stubs." + name + (OperatingSystem.IsWindows() ? ".exe" : "")), args)
            { RedirectStandardOutput = true })!;
        // ReadLine blocks until the server writes its first stdout line, which is taken as the
        // base address. The process is returned so the caller can kill it.
        return (server, server.StandardOutput.ReadLine()!);
    }

    [Fact]
    public async Task Operators_are_created_with_a_pin_changed_and_audited_under_the_rules()
    {
        var admin = await SignInAsync();
        // Passing null as the original creates a user. The PIN is passed as its own argument, not
        // inside the row.
        await admin.SaveUserAsync(null, new UserRow(0, "Caixa Um", "caixa1", "", "", 1, 1, 0, 0, 1, true, false, 10), "2468", null, []);
        // The login was saved as "caixa1" and comes back upper-cased.
        var created = (await admin.UsersAsync()).Single(u => u.Login == "CAIXA1");
        // An edit passes the row as read, the changed copy, no new PIN, and the user's current
        // extra profiles so they are kept.
        await admin.SaveUserAsync(created, created with { Name = "Caixa Central", Level = 2 }, null, await admin.AdditionalProfilesAsync(created.Id), []);
        Assert.Equal(("Caixa Central", 2, true), (await admin.UsersAsync()).Where(u => u.Id == created.Id).Select(u => (u.Name, u.Level, u.Pos)).Single());
        // The PIN set at creation signs in through the legacy operator service.
        Assert.True((await new MySqlLegacyOperatorService(db.Connections).AuthenticateAsync("CAIXA1", "2468")).Succeeded);

        // The same login on a new row (Id 0) is refused.
        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() => admin.SaveUserAsync(null, created with { Id = 0 }, "1357", null, []));
        Assert.Equal("Já existe um utilizador com este login.", duplicate.Message);
        var self = (await admin.UsersAsync()).Single(u => u.Id == 1);
        // User 1 is the signed-in administrator. Lowering its own level is refused.
        var demoted = await Assert.ThrowsAsync<InvalidOperationException>(() => admin.SaveUserAsync(self, self with { Level = 1 }, null, [], []));
        Assert.Equal("Use outra conta administrativa para desactivar ou baixar o seu nível.", demoted.Message);

        await using var cn = await db.OpenRootAsync();
        // Each save leaves one audit row under user 1, described by the target user's id. Sorting
        // by action text puts "Alterar utilizador" before "Criar utilizador".
        Assert.Equal(["Alterar utilizador", "Criar utilizador"], await cn.QueryAsync<string>(
            "SELECT ACCAO FROM utilizador_historico WHERE USER_ID=1 AND DESCRICAO LIKE @text ORDER BY ACCAO", new { text = $"ID {created.Id} ·%" }));
    }

    [Fact]
    public async Task Configuration_catalogues_are_read_and_saved_and_a_stale_or_invalid_edit_is_refused()
    {
        await using (var cn = await db.OpenRootAsync())
        {
            // Writes tax row 9 at 5% and product type 9 pointing at it straight into the tables,
            // so both catalogues have a row to edit.
            await cn.ExecuteAsync("INSERT INTO facturas_iva_isencao (ID,Codigo,Taxa,TaxType,TaxCountryRegion,Motivo) VALUES (@Id,@Code,@Rate,@Type,@Region,@Reason)",
                new { Id = 9, Code = "IVA5", Rate = 5m, Type = "IVA", Region = "AO", Reason = "" });
            await cn.ExecuteAsync("INSERT INTO produtos_tipo (ID,TIPO,SAFTProductType,IVA_ID) VALUES (@Id,@Name,@Fiscal,@Tax)", new { Id = 9, Name = "Mercadoria", Fiscal = "P", Tax = 9 });
        }
        var admin = await SignInAsync();
        // Catalogues are picked by their display title.
        var tax = (await admin.ReadConfigurationAsync("IVA e isenções")).Single(t => t.Id == 9);
        // The save takes the row as read and the edited copy.
        await admin.SaveConfigurationAsync("IVA e isenções", tax, tax with { Rate = 7m, Reason = "Taxa reduzida" });
        Assert.Equal((7m, "Taxa reduzida"), (await admin.ReadConfigurationAsync("IVA e isenções")).Where(t => t.Id == 9).Select(t => (t.Rate, t.Reason)).Single());

        var kind = (await admin.ReadConfigurationAsync("Tipos de artigo")).Single(t => t.Id == 9);
        // A fiscal code of X is refused, while a lower-case s is accepted and then stored as S.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.SaveConfigurationAsync("Tipos de artigo", kind, kind with { FiscalCode = "X" }));
        await admin.SaveConfigurationAsync("Tipos de artigo", kind, kind with { Name = "Serviço", FiscalCode = "s" });
        Assert.Equal(("Serviço", "S"), (await admin.ReadConfigurationAsync("Tipos de artigo")).Where(t => t.Id == 9).Select(t => (t.Name, t.FiscalCode)).Single());
        // kind still holds the row as it was before the edit. Saving against it is refused because
        // the stored row no longer matches.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => admin.SaveConfigurationAsync("Tipos de artigo", kind, kind));
        Assert.Equal("O registo foi alterado entretanto. Actualize a lista.", stale.Message);
    }

    [Fact]
    public async Task A_second_company_is_migrated_and_its_navigator_synced_parents_first()
    {
        // A second database, named after the test database with a _ref suffix. The finally block
        // drops it even when an assertion fails.
        var second = db.Target with { Database = db.Target.Database + "_ref" };
        try
        {
            // Provisions the new company first. The runner below then finds the migrations that
            // are still pending.
            await PlatformProvisioning.InitializeAsync(second, new NewPlatform("Referência", "5417000002", "Central", "AOA", "Administrador", "ADMIN"), "1234");
            // As the admin window calls it: the runner over the administration connection of the company.
            var runner = new SqlMigrationRunner(new AdministrationConnection(second), NullLogger<SqlMigrationRunner>.Instance);
            // Pending versions are those that Inspect reports as not applied. Version 0024 is
            // expected not to be among them.
            var pending = (await runner.InspectAsync()).Where(s => !s.Applied).Select(s => s.Version).ToArray();
            Assert.NotEmpty(pending);
            Assert.DoesNotContain("0024", pending);
            // ApplyAsync returns the migrations it applied, in the same order Inspect listed them
            // as pending.
            Assert.Equal(pending, (await runner.ApplyAsync()).Select(m => m.Version));
            // Afterwards every script is applied and its stored checksum matches. The version is
            // used as the failure message.
            Assert.All(await runner.InspectAsync(), s => Assert.True(s.Applied && s.ChecksumMatches, s.Version));

            // Writes a parent ADM and its child ADM;USERS, whose PAI names the parent key, into
            // the second company only.
            await using (var cn = await new AdministrationConnection(second).OpenAsync())
                await cn.ExecuteAsync("INSERT INTO navegador (CHAVE,CODIGO,NOME,PAI,MODULO) VALUES (@Key,@Code,@Name,@Parent,@Module)",
                    new[] { new { Key = "ADM", Code = "9", Name = "Administração", Parent = (string?)null, Module = "ADM" },
                        new { Key = "ADM;USERS", Code = "9.1", Name = "Utilizadores", Parent = (string?)"ADM", Module = "ADM" } });
            var admin = await SignInAsync();
            // The comparison takes the second database's name and lists both rows as Adicionar,
            // parent first.
            var changes = await admin.CompareNavigatorAsync(second.Database);
            Assert.Equal([("ADM", "Adicionar"), ("ADM;USERS", "Adicionar")], changes.Select(c => (c.Key, c.Action)));
            // Applying the child before its parent is refused.
            var orphan = await Assert.ThrowsAsync<InvalidOperationException>(() => admin.ApplyNavigatorAsync(changes[1]));
            Assert.Equal("Aplique primeiro o registo ascendente.", orphan.Message);
            // Applied in the listed order, the parent goes in first, and the comparison then comes
            // back empty.
            foreach (var change in changes) await admin.ApplyNavigatorAsync(change);
            Assert.Empty(await admin.CompareNavigatorAsync(second.Database));
        }
        finally
        {
            await using var cn = await db.OpenRootAsync();
            await cn.ExecuteAsync($"DROP DATABASE IF EXISTS `{second.Database}`");
        }
    }

    [Fact]
    public async Task A_profile_is_read_as_a_tree_granted_saved_changed_and_removed()
    {
        var admin = await SignInAsync();
        // A null id reads every permission with none assigned, as the base for a new profile.
        var blank = await admin.ReadPermissionsAsync(null);
        var tree = new PermissionTree(blank);
        var group = tree.Root.Children[0];
        // Filter with empty text returns the choices under the first group, each with a breadcrumb
        // that starts with the group's label.
        var picked = tree.Filter(group, "").Take(2).ToArray();
        Assert.All(picked, choice => Assert.StartsWith(group.Label, choice.Breadcrumb));
        foreach (var choice in picked) choice.Granted = true;
        // Granting marks choices as pending, so PendingCount is two.
        Assert.Equal(2, tree.PendingCount);
        // Saving with the blank read as the original creates the profile from GrantedKeys.
        await admin.SaveProfileAsync(blank, "Caixas", "Operadores de caixa", tree.GrantedKeys());

        var id = (await admin.ProfilesAsync()).Single(p => p.Name == "Caixas").Id;
        var saved = await admin.ReadPermissionsAsync(id);
        // The stored keys match the two granted ones, compared in sorted order.
        Assert.Equal(picked.Select(c => c.Key).Order(), saved.Assigned.Select(p => p.Key).Order());
        var edit = new PermissionTree(saved);
        // Root.Permissions includes the granted choices, so ungranting the first one leaves a
        // single key.
        edit.Root.Permissions.First(c => c.Granted).Granted = false;
        await admin.SaveProfileAsync(saved, "Caixas", null, edit.GrantedKeys());
        var changed = await admin.ReadPermissionsAsync(id);
        Assert.Single(changed.Assigned);
        // saved now predates the edit, so saving against it again is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.SaveProfileAsync(saved, "Caixas", null, edit.GrantedKeys()));

        // Removing a profile takes the profile as read.
        await admin.RemoveProfileAsync(changed);
        Assert.DoesNotContain(await admin.ProfilesAsync(), p => p.Id == id);
        // Profile 1 still has users assigned, so removing it is refused.
        var inUse = await Assert.ThrowsAsync<InvalidOperationException>(async () => await admin.RemoveProfileAsync(await admin.ReadPermissionsAsync(1)));
        Assert.Equal("Atribua outro perfil a todos os utilizadores antes de remover este.", inUse.Message);
    }

    /// <summary>A licence file whose Hash line matches no fields: the tests make no licence that passes LocalLicense.Parse.</summary>
    static string Licence(string tax, DateTime start, DateTime end) =>
        $"Hash: {new string('0', 64)}\nSolicitacaoId: 7\nClientId: 42\nClientName: Empresa de Teste\nTaxPayer: {tax}\nNumberOfUsers: 3\n" +
            $"NumberOfMolules: 1\nLicenseStartDate: {start:yyyy-MM-dd}\nLicenseEndDate: {end:yyyy-MM-dd}\n[Module-1]\nModuleId: 101\nModuleHash: 0A1B\n";

    [Fact]
    public async Task Licence_files_are_refused_when_their_hash_fails_or_for_another_tax_number()
    {
        var today = DateTime.Today;
        // The dates run from yesterday to a year ahead, so the period is current and the refusal
        // below comes from the Hash line.
        var refused = Licence(TestDatabase.TaxNumber, today.AddDays(-1), today.AddYears(1));
        Assert.Equal("O ficheiro de licença está inconsistente ou fora do prazo.", Assert.Throws<InvalidOperationException>(() => LocalLicense.Parse(refused)).Message);

        // Import checks the tax number of what it is handed; this record passed no check.
        var other = new LocalLicense(new string('0', 64), 7, 42, "Empresa de Teste", "5417999999", 3, 1, today.AddDays(-1), today.AddYears(1), "", "", "", "", 0, [new LicenseModule(101, "0A1B")]);
        var admin = await SignInAsync();
        // Import compares the record's tax number with the company's and refuses the mismatch.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => admin.ImportLicensesAsync([other]));
        Assert.Equal("O NIF do ficheiro deve coincidir com o NIF da empresa.", error.Message);
        await using var cn = await db.OpenRootAsync();
        // The refused import writes nothing into postos_lic.
        Assert.Equal(0, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM postos_lic"));
    }

    [Fact]
    public async Task Pairing_starts_with_the_portal_and_its_refusal_is_reported()
    {
        // Starts the portal server. The finally block clears the process-wide variable and kills
        // the server.
        var (portal, address) = StandIn("MyZenvitorStandIn");
        try
        {
            Environment.SetEnvironmentVariable(MyZenvitorPairing.Setting, address);
            // The identity comes from the company: its name, its tax number and no request id yet.
            var (company, tax, idSol) = await (await SignInAsync()).LicenseIdentityAsync();
            Assert.Equal(("Empresa de Teste", TestDatabase.TaxNumber, (string?)null), (company, tax, idSol));
            // FromSettings reads the address set above, so it must come after
            // SetEnvironmentVariable.
            var pairing = MyZenvitorPairing.FromSettings();
            // The request carries a verification link under the portal's address and an expiry in
            // the future.
            var request = await pairing.StartAsync(company, tax, idSol, default);
            Assert.StartsWith(address, request.Verification.AbsoluteUri);
            Assert.True(request.Expires > DateTimeOffset.Now);
            // This portal refuses the authorisation, and CheckAsync turns the refusal into an
            // InvalidOperationException with the message below.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => pairing.CheckAsync(request, default));
            Assert.Equal("O MyZenvitor recusou a autorização deste pedido.", refused.Message);
            // Completing the refused request surfaces as an HTTP error rather than as that
            // message.
            await Assert.ThrowsAsync<HttpRequestException>(() => pairing.CompleteAsync(request, ["1"], default));
        }
        finally
        {
            Environment.SetEnvironmentVariable(MyZenvitorPairing.Setting, null);
            portal.Kill();
            portal.Dispose();
        }
    }

    [Fact]
    public async Task SafT_exports_a_period_validated_in_section_order_and_refuses_a_company_outside_Angola()
    {
        // All data below is written straight into the legacy tables through a root connection.
        await using var cn = await db.OpenRootAsync();
        // Document types: FR for SalesInvoices, OR for WorkingDocuments, RC with no source
        // section, GR for MovementOfGoods and FT for PurchaseInvoices.
        await cn.ExecuteAsync("INSERT INTO facturas_tipo (ID,TIPO,DESCRICAO,SAFTInvoiceType,SAFTSourceDocuments,SAFTSourceBilling) VALUES (@Id,@Code,@Code,@Code,@Source,@Billing)",
            new[] { (11, "FR", "SalesInvoices"), (12, "OR", "WorkingDocuments"), (13, "RC", ""), (14, "GR", "MovementOfGoods"), (15, "FT", "PurchaseInvoices") }.Select(t => new { Id = t.Item1, Code = t.Item2, Source = t.Item3, Billing = "P" }));
        await cn.ExecuteAsync("INSERT INTO facturas_iva_isencao (ID,Codigo,Taxa,Texto) VALUES (@Id,@Code,@Rate,@Text)", new { Id = 1, Code = "IVA14", Rate = 14m, Text = "NOR" });
        await cn.ExecuteAsync("INSERT INTO produtos_tipo (ID,TIPO,SAFTProductType,IVA_ID) VALUES (@Id,@Name,@Fiscal,@Tax)", new { Id = 1, Name = "Mercadoria", Fiscal = "P", Tax = 1 });
        await cn.ExecuteAsync("INSERT INTO produtos (ID,CODIGO,NOME,TIPO_ID) VALUES (@Id,@Code,@Name,@Type)", new { Id = 1, Code = "A1", Name = "Arroz", Type = 1 });
        await cn.ExecuteAsync("INSERT INTO pagamentos_modo (ID,TIPO,Rubrica) VALUES (@Id,@Name,@Code)", new { Id = 1, Name = "Numerário", Code = "NU" });
        // Six documents. 104 is dated after the period and is the only one numbered 2. Only 102
        // and 104 carry a hash, and 103 is the receipt.
        await cn.ExecuteAsync("""
            INSERT INTO facturas (ID,TIPO_ID,NUMERO,DATA,HORA,SUB_UNIDADE_ID,UTILIZADOR_ID,TOTAL,total_IVA,HASH,MOEDA_CODIGO)
            VALUES (@Id,@Type,@Number,@Date,@Date,@Warehouse,@User,@Total,@Vat,@Hash,@Currency)
            """, new[] { (101, 12, "2026-03-02", 228m, 28m, ""), (102, 11, "2026-03-05", 114m, 14m, "assinatura"), (103, 13, "2026-03-09", 114m, 0m, ""),
                (104, 11, "2026-04-01", 114m, 14m, "assinatura"), (105, 14, "2026-03-03", 228m, 28m, ""), (106, 15, "2026-03-04", 114m, 14m, "") }
            .Select(d => new { Id = d.Item1, Type = d.Item2, Number = d.Item1 == 104 ? 2 : 1, Date = DateTime.Parse(d.Item3), Warehouse = 1, User = 1, Total = d.Item4, Vat = d.Item5, Hash = d.Item6, Currency = "AOA" }));
        // One line per document except the receipt. TOTAL_ITEM is the price of 100 times the
        // quantity, with VAT of 14 per unit.
        await cn.ExecuteAsync("""
            INSERT INTO facturas_itens (ID,FACTURA_ID,P_CODIGO,QUANT,PUN,IVA_ID,IVA_Valor,TOTAL_ITEM,ImprimirEmDoc)
            VALUES (@Id,@Document,@Code,@Quantity,@Price,@Tax,@Vat,@Total,@Printed)
            """, new[] { (1001, 101, 2m, 28m), (1002, 102, 1m, 14m), (1004, 104, 1m, 14m), (1005, 105, 2m, 28m), (1006, 106, 1m, 14m) }
            .Select(l => new { Id = l.Item1, Document = l.Item2, Code = "A1", Quantity = l.Item3, Price = 100m, Tax = 1, Vat = l.Item4, Total = l.Item3 * 100, Printed = 1 }));
        // A receipt row that links document 103 to invoice 102 for 114.
        await cn.ExecuteAsync("INSERT INTO recibos (ID,ReciboID,FACTURA_ID,DATA,VALOR,PAGAMENTO_ID) VALUES (@Id,@Receipt,@Document,@Date,@Amount,@Method)",
            new { Id = 1, Receipt = 103, Document = 102, Date = new DateTime(2026, 3, 9), Amount = 114m, Method = 1 });
        // Only purchase invoice 106 gets a supplier party.
        await cn.ExecuteAsync("UPDATE facturas SET CLIENTE_ID=@Id,C_NIF=@Tax,C_Nome=@Name WHERE ID=106", new { Id = 7, Tax = "5000000007", Name = "Fornecedor" });

        var admin = await SignInAsync();
        var snapshot = await MySqlReader.LoadAsync(admin, new Options { UnitId = 1, Start = new(2026, 3, 1), End = new(2026, 3, 31), Mode = "Q" });
        // Five documents are loaded, with 104 left out by its date. Each number is the type, a
        // space, a series made of the type code, unit 1 and the year, then a slash and the number,
        // as in FR FR12026/1.
        Assert.Equal(["FR FR12026/1", "GR GR12026/1", "OR OR12026/1", "RC RC12026/1", "FT FT12026/1"], snapshot.Documents.Select(d => d.Number));
        // Invoice 102: net 100 is its total of 114 less VAT of 14. With no customer set, the party
        // tax id falls back to 999999999, and the line amount is 1 × 100.
        Assert.Equal((100m, 14m, "999999999", 100m), (snapshot.Documents[0].Net, snapshot.Documents[0].Vat, snapshot.Documents[0].Party.TaxId, snapshot.Documents[0].Lines.Single().Amount));
        // The receipt's payment points back at the invoice it settles, for 114.
        Assert.Equal(("FR FR12026/1", 114m), (snapshot.Documents[3].Payments.Single().Number, snapshot.Documents[3].Payments.Single().Amount));
        // The XML is validated in memory against the schema file beside the tests. Errors are
        // collected through the callback, so all of them are reported at once.
        var file = XmlExport.Build(snapshot);
        var schemas = new XmlSchemaSet();
        schemas.Add(null, Path.Combine(AppContext.BaseDirectory, "SAFTAO1.01_01.xsd"));
        var errors = new List<string>();
        file.Validate(schemas, (_, e) => errors.Add(e.Message));
        Assert.Empty(errors);
        var xml = file.Root!;
        // Sections come in the schema's order, not in the order the types were inserted.
        Assert.Equal(["SalesInvoices", "MovementOfGoods", "WorkingDocuments", "Payments", "PurchaseInvoices"],
            xml.Element(xml.Name.Namespace + "SourceDocuments")!.Elements().Select(e => e.Name.LocalName));
        Assert.Equal(TestDatabase.TaxNumber, xml.Descendants(xml.Name.Namespace + "TaxRegistrationNumber").Single().Value);

        // Clearing invoice 102's hash makes the same load fail, with a message naming the document
        // and its id.
        await cn.ExecuteAsync("UPDATE facturas SET HASH=@Hash WHERE ID=@Id", new { Hash = "", Id = 102 });
        var unsigned = await Assert.ThrowsAsync<InvalidOperationException>(() => MySqlReader.LoadAsync(admin, new Options { UnitId = 1, Start = new(2026, 3, 1), End = new(2026, 3, 31) }));
        Assert.Equal("Documento FR FR12026/1 (102): sem assinatura (Hash).", unsigned.Message);
        // A unit in country PT is refused, because the exporter handles Angola only.
        await cn.ExecuteAsync("INSERT INTO paises (ID,CODIGO) VALUES (@Id,@Code)", new { Id = 2, Code = "PT" });
        await cn.ExecuteAsync("INSERT INTO unidades (ID,NOME,NIF,M_Pais_ID) VALUES (@Id,@Name,@Tax,@Country)", new { Id = 2, Name = "Filial Lisboa", Tax = "500000000", Country = 2 });
        var foreign = await Assert.ThrowsAsync<InvalidOperationException>(() => MySqlReader.LoadAsync(admin, new Options { UnitId = 2, Start = new(2026, 3, 1), End = new(2026, 3, 31) }));
        Assert.Equal("Este exportador é SAF-T Angola. A empresa selecionada não está configurada para AO.", foreign.Message);
    }
}
