/*
 * Tests two jobs that write per-user files: workstation connection profiles and downloaded product
 * updates. The constructor redirects XDG_DATA_HOME into a fresh temp folder, and Dispose restores
 * it and deletes the folder, so the profile directory and the update cache start empty for each
 * test. The profile test creates a MySQL account with SELECT rights on the test database. The
 * update test runs the catalogue server as a separate process and downloads from it.
 */
using System.Text.Json;
using Dapper;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Tests;

/// <summary>
/// Workstation profiles and product updates write under LocalApplicationData, which on Linux follows
/// XDG_DATA_HOME: it points at a temp folder here, and the class runs apart from the others.
/// </summary>
[Collection(nameof(DatabaseTests))]
public sealed class AdministratorWorkstationTests : IClassFixture<TestDatabase>, IDisposable
{
    readonly TestDatabase db;
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the variable's value
    /// before it is replaced.
    /// </summary>
    readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("zt-post-").FullName;

    public AdministratorWorkstationTests(TestDatabase db)
    {
        this.db = db;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        // The recursive delete also removes any profile files and cached packages the test left.
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Workstation_profiles_are_tested_saved_read_and_removed()
    {
        // The login is zp followed by the database name from its third character on. The finally
        // block drops the account.
        var login = "zp" + db.Target.Database[2..];
        var post = db.Target with { User = login, Password = "Posto-2026" };
        await using var cn = await db.OpenRootAsync();
        await cn.ExecuteAsync($"CREATE USER '{login}'@'%' IDENTIFIED BY 'Posto-2026'");
        try
        {
            await cn.ExecuteAsync($"GRANT SELECT ON `{db.Target.Database}`.* TO '{login}'@'%'");
            // The root target is refused for a workstation, while the SELECT-only login passes and
            // returns at least 1.
            var root = await Assert.ThrowsAsync<InvalidOperationException>(() => PostProfiles.TestAsync(db.Target));
            Assert.Equal("Utilize uma conta operacional com privilégios limitados para o posto.", root.Message);
            Assert.True(await PostProfiles.TestAsync(post) >= 1);

            // DPAPI is Windows-only: elsewhere the save stops at the secret, before any profile file is written.
            if (OperatingSystem.IsWindows()) await PostProfiles.SaveAsync(post, "Sede", true, true);
            else
            {
                await Assert.ThrowsAsync<PlatformNotSupportedException>(() => PostProfiles.SaveAsync(post, "Sede", true, true));
                Assert.Empty(await PostProfiles.ReadAsync());
            }

            // The files a save leaves: the default profile, and a catalogue once a second company is saved.
            var sede = new OperationalConnectionProfile { Host = post.Host, Port = (int)post.Port, Database = post.Database, User = login, SecretReference = "admin.operational.a", DisplayName = "Sede" };
            var filial = new OperationalConnectionProfile { Host = post.Host, Port = (int)post.Port, Database = "filial", User = login, SecretReference = "admin.operational.b", DisplayName = "Filial" };
            await File.WriteAllTextAsync(Path.Combine(PostProfiles.DirectoryPath, "operational-profile.json"), JsonSerializer.Serialize(sede));
            await File.WriteAllTextAsync(Path.Combine(PostProfiles.DirectoryPath, "operational-companies.json"),
                JsonSerializer.Serialize(new { SchemaVersion = 1, Companies = new[] { new OperationalCompanyProfile("a", sede), new("b", filial) } }));
            // Companies come back in catalogue order.
            var companies = await PostProfiles.ReadAsync();
            Assert.Equal(["Sede", "Filial"], companies.Select(c => c.DisplayName));
            // The first company, which matches the default profile, is the main one and cannot be
            // removed.
            var main = await Assert.ThrowsAsync<InvalidOperationException>(() => PostProfiles.RemoveAsync(companies[0]));
            Assert.Equal("Defina outra empresa como principal antes de remover esta entrada.", main.Message);
            // Removing the second company leaves only Sede.
            await PostProfiles.RemoveAsync(companies[1]);
            Assert.Equal(["Sede"], (await PostProfiles.ReadAsync()).Select(c => c.DisplayName));
        }
        finally
        {
            await cn.ExecuteAsync($"DROP USER '{login}'@'%'");
        }
    }

    /// <summary>Detecting installed products (registry) and running an installer are Windows-only; the catalogue and the download run here.</summary>
    [Fact]
    public async Task Update_catalogue_is_fetched_and_a_package_verified_while_a_wrong_hash_and_a_non_executable_are_refused()
    {
        // Starts the catalogue server. The finally block clears the setting and kills the server.
        var (server, address) = AdministratorTests.StandIn("UpdateCatalogueStandIn");
        try
        {
            Environment.SetEnvironmentVariable(ProductUpdates.Setting, address);
            // The catalogue is keyed by product, and Native and Mini pick the two packages.
            var catalogue = await ProductUpdates.FetchAsync(default);
            var native = catalogue[ProductUpdates.Native];
            // The name the cache gives a verified package: the slug, the first 16 hex digits of
            // its SHA-256, and .exe.
            var verified = $"{native.slug}-{native.sha256[..16]}.exe";
            // The server hashes the same bytes it serves, so this download matches its catalogue
            // entry.
            await ProductUpdates.DownloadAsync(native, null, default);
            // The catalogue entry is mutable. Replacing its hash makes the same download fail the
            // hash check.
            native.sha256 = new string('0', 64);
            var tampered = await Assert.ThrowsAsync<InvalidDataException>(() => ProductUpdates.DownloadAsync(native, null, default));
            Assert.Equal("O SHA-256 do instalador difere do catálogo.", tampered.Message);
            // The Mini package is refused on its format or size and is not kept in the cache.
            var archive = await Assert.ThrowsAsync<InvalidDataException>(() => ProductUpdates.DownloadAsync(catalogue[ProductUpdates.Mini], null, default));
            Assert.Equal("Formato ou tamanho inesperado no instalador.", archive.Message);
            // Only the verified package stays in the cache.
            Assert.Equal([verified], Directory.GetFiles(ProductUpdates.CacheDirectory).Select(Path.GetFileName));
        }
        finally
        {
            Environment.SetEnvironmentVariable(ProductUpdates.Setting, null);
            server.Kill();
            server.Dispose();
        }
    }
}
