/*
 * Exercises entity editing, CRM history notes and tax-number lookup through the application
 * services. EntitiesTests seeds two countries and client 10 in the shared database, then edits
 * that client through MySqlOperationsReader with an original-versus-new save and adds a history
 * note. TaxIdentityLookupTests writes a register data file and launches a local register process
 * on it. It then points TaxIdentityLookupService at that process through a settings file and
 * checks each lookup outcome.
 */
using System.Diagnostics;
using System.Text.Json;
using Dapper;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Application.TaxIdentity;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Erp.Infrastructure.MySql.TaxIdentity;

namespace Zenvitor.Tests;

/// <summary>Entity editing and CRM history through MySqlOperationsReader, built as 005 builds it.</summary>
public sealed class EntitiesTests(TestDatabase db) : IClassFixture<TestDatabase>, IAsyncLifetime
{
    /// <summary>
    /// Rebuilt for each test in InitializeAsync; the null! only covers the gap between construction
    /// and that call.
    /// </summary>
    MySqlOperationsReader reader = null!;

    public async Task InitializeAsync()
    {
        // The profile callback comes from a fresh sign-in with the fixture's default credentials;
        // the boolean is passed through as given.
        reader = new MySqlOperationsReader(db.Connections, true, (await db.SignInAsync()).GetProfileAsync);
        await using var cn = await db.OpenRootAsync();
        // xUnit builds a new instance and runs InitializeAsync before every test while the
        // database is shared across the class, so INSERT IGNORE keeps the second run from failing
        // on the existing keys 1, 2 and 10.
        await cn.ExecuteAsync("""
            INSERT IGNORE INTO paises (ID,CODIGO,PAIS,Nacionalidade) VALUES (1,'AO','Angola','Angolana'),(2,'PT','Portugal','Portuguesa');
            INSERT IGNORE INTO clientes (ID,CODIGO,NOME,NIF,Moeda,idNacionalidade,TIPO_CLIENTE,TIPO_FORNECEDOR,TIPO_TERCEIRO,ClienteAnulado)
                VALUES (10,'C10','Cliente Teste','5417000002','AOA',1,1,0,0,0);
            """);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task Entity_becomes_a_supplier_with_another_tax_country_and_a_stale_edit_conflicts()
    {
        // The current edit values serve as the original the save compares against.
        var original = (await reader.GetEntityDetailAsync(10))!.EditValues!;
        // Only IsSupplier and TaxCountryId change; client 10 was seeded as a customer only, with
        // nationality 1.
        var saved = await reader.SaveEntityAsync(10, original, original with { IsSupplier = true, TaxCountryId = 2 });
        Assert.Equal(EntitySaveStatus.Saved, saved.Status);
        var detail = (await reader.GetEntityDetailAsync(10))!;
        // IsCustomer survives the edit, and TaxCountryCode is resolved through paises, so country
        // 2 reads back as PT.
        Assert.Equal((true, true, "PT"), (detail.EditValues!.IsCustomer, detail.EditValues.IsSupplier, detail.TaxCountryCode));
        // The pre-save original no longer matches the stored row, so even an unrelated change to
        // Name is reported as Conflict instead of overwriting the supplier change.
        var stale = await reader.SaveEntityAsync(10, original, original with { Name = "Outro nome" });
        Assert.Equal(EntitySaveStatus.Conflict, stale.Status);
    }

    [Fact]
    public async Task History_note_is_added_and_listed()
    {
        var draft = new EntityHistoryDraft { OccurredAt = new DateTime(2024, 5, 2, 10, 30, 0), Subject = "Visita comercial", Note = "Pediu tabela de preços." };
        // Assert.Single below holds because no other test in the class writes history for client
        // 10.
        var added = await reader.AddHistoryAsync(10, draft);
        Assert.Equal(EntityHistorySaveStatus.Saved, added.Status);
        var entry = Assert.Single(await reader.GetHistoryAsync(10));
        // The time of day round-trips to the minute, not only the date.
        Assert.Equal(("Visita comercial", "Pediu tabela de preços.", new DateTime(2024, 5, 2, 10, 30, 0)), (entry.Subject, entry.Note, entry.OccurredAt));
    }
}

/// <summary>The NIF lookup against the stand-in registers (stubs/TaxRegistryStandIn), started on a loopback port.</summary>
public sealed class TaxIdentityLookupTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, since xUnit constructs the class per test; Dispose
    /// removes it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("zt-nif-").FullName;
    readonly Process register;
    readonly TaxIdentityLookupService lookup;

    public TaxIdentityLookupTests()
    {
        // The data file has one Angola entry and one EU VAT entry, so every other number looked up
        // must come back as absent or invalid.
        var data = Path.Combine(folder, "registers.json");
        File.WriteAllText(data, JsonSerializer.Serialize(new
        {
            Angola = new[] { new { Nif = "5417000009", Name = "Comércio Geral, Lda", Address = "Rua Direita 1", Locality = "Luanda", Province = "Luanda", Country = "Angola", Phone = "", Email = "" } },
            EuVat = new[] { new { CountryCode = "PT", Number = "501964843", Name = "Fornecedor SA", Address = "Lisboa" } }
        }));
        (register, var address) = AdministratorTests.StandIn("TaxRegistryStandIn", "--data", data);
        // The helper returned the running register process and its base address. The service
        // receives one address per register under that base, through a JSON settings file.
        var settings = Path.Combine(folder, "tax-identity-lookup.json");
        File.WriteAllText(settings, JsonSerializer.Serialize(new { AngolaRegisterAddress = address + "ao/", EuVatRegisterAddress = address + "vies/" }));
        lookup = new TaxIdentityLookupService(settings);
    }

    public void Dispose()
    {
        // The register process is stopped before the folder and its data file are deleted
        // recursively.
        register.Kill();
        register.Dispose();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Lookup_finds_reports_absent_numbers_and_refuses_malformed_ones()
    {
        // The spaced input matches the stored 5417000009, so spaces are ignored in the lookup.
        var found = await lookup.LookupAsync("AO", "541 700 0009");
        Assert.Equal((TaxIdentityLookupStatus.Found, "Comércio Geral, Lda", "Luanda"), (found.Status, found.Name, found.Locality));
        Assert.Equal(TaxIdentityLookupStatus.NotFound, (await lookup.LookupAsync("AO", "5417000001")).Status);
        var registered = await lookup.LookupAsync("PT", "501964843");
        Assert.Equal((TaxIdentityLookupStatus.Found, "Fornecedor SA"), (registered.Status, registered.Name));
        // 123456789 is accepted as input but is absent from the EU VAT data, while 123456780 and
        // the five-digit Angolan number below are classed as InvalidInput.
        Assert.Equal(TaxIdentityLookupStatus.NotRegisteredForEuVat, (await lookup.LookupAsync("PT", "123456789")).Status);
        Assert.Equal(TaxIdentityLookupStatus.InvalidInput, (await lookup.LookupAsync("PT", "123456780")).Status);
        Assert.Equal(TaxIdentityLookupStatus.InvalidInput, (await lookup.LookupAsync("AO", "12345")).Status);
    }
}
