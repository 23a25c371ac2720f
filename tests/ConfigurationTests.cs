/*
 * Loads the operational company catalogue from files written into a throwaway data folder. Checks
 * how the current connection profile joins the listed companies and how reserved or duplicate ids
 * are rejected.
 */
using System.Text.Json;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Tests;

public class ConfigurationTests
{
    // On Linux LocalApplicationData follows XDG_DATA_HOME, so the catalogue is read from a temp folder.
    private static async Task<IReadOnlyList<OperationalCompanyProfile>> LoadAsync(OperationalConnectionProfile current, object catalog)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            // ProfileDirectory is evaluated after the variable has changed, which is what points
            // both files into the temp folder.
            Directory.CreateDirectory(OperationalConnectionProfile.ProfileDirectory);
            await File.WriteAllTextAsync(Path.Combine(OperationalConnectionProfile.ProfileDirectory, "operational-profile.json"), JsonSerializer.Serialize(current));
            await File.WriteAllTextAsync(Path.Combine(OperationalConnectionProfile.ProfileDirectory, "operational-companies.json"), JsonSerializer.Serialize(catalog));
            return await OperationalCompanyCatalog.LoadAsync();
        }
        finally
        {
            // Restoring the variable and deleting the folder in finally keeps later tests on the
            // real location even when loading throws.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(root, true);
        }
    }

    private static OperationalConnectionProfile Profile(string database, string name = "") =>
        new() { Host = "db.local", Database = database, User = "erp", SecretReference = "ref." + database, DisplayName = name };

    [Fact]
    public async Task Catalogue_adds_the_current_company_and_reserves_its_id()
    {
        var companies = await LoadAsync(Profile("sede"),
            new { SchemaVersion = 1, Companies = new[] { new OperationalCompanyProfile("filial", Profile("filial", "Filial Norte")) } });
        // The current profile follows the listed companies and takes the id current. It has no
        // display name, so it shows its database name, sede.
        Assert.Equal(["Filial Norte", "sede"], companies.Select(company => company.DisplayName));
        Assert.Equal("current", companies[1].Id);

        var reserved = await Assert.ThrowsAsync<InvalidOperationException>(() => LoadAsync(Profile("sede"),
            new { SchemaVersion = 1, Companies = new[] { new OperationalCompanyProfile("current", Profile("filial")) } }));
        Assert.Contains("reserva", reserved.Message);
        // The ids a and A collide, so ids are compared without regard to case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => LoadAsync(Profile("sede"),
            new { SchemaVersion = 1, Companies = new[] { new OperationalCompanyProfile("a", Profile("filial")), new OperationalCompanyProfile("A", Profile("outra")) } }));
    }
}
