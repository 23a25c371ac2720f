/*
 * Stores operational connection profiles and a company catalogue as JSON in the profile directory,
 * and keeps passwords and API keys in a per-user DPAPI secret store under references that the JSON
 * names. SaveAsync first proves the credentials through TestAsync. It then holds an exclusive lock
 * file while it merges the entry into the catalogue and decides which profile is the default.
 * RemoveAsync takes the same lock. Secrets are stored before any file that refers to them, and
 * every file is written through WriteAsync, which fills a temporary file and swaps it in.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.Configuration;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Erp.Infrastructure.MySql.Identity;
using Zenvitor.Migration.Core;
using MySqlConnector;

namespace Zenvitor.Erp.Administrator;

internal static class PostProfiles
{
  internal static string DirectoryPath => OperationalConnectionProfile.ProfileDirectory;
  private static string DefaultPath => Path.Combine(DirectoryPath, "operational-profile.json");
  private static string CatalogPath => Path.Combine(DirectoryPath, "operational-companies.json");
  private static DpapiSecretStore SecretStore() => new(Path.Combine(DirectoryPath, "Secrets"), DataProtectionScope.CurrentUser);
  private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

  /// <summary>
  /// Returns the number of login choices that the operator service lists. Before that it validates
  /// the database name and rejects the root account in any letter case, ignoring surrounding
  /// spaces. Connection and query failures propagate as exceptions, which is how SaveAsync uses
  /// this method as a gate.
  /// </summary>
  internal static async Task<int> TestAsync(MigrationTarget target)
  {
    AdministrationConnection.ValidateDatabase(target.Database);
    if (target.User.Trim().Equals("root", StringComparison.OrdinalIgnoreCase))
    {
      throw new InvalidOperationException("Utilize uma conta operacional com privilégios limitados para o posto.");
    }

    await using var connection = await new AdministrationConnection(target).OpenAsync();
    // checked throws OverflowException if the port does not fit an int. VerifyServerIdentity
    // selects VerifyFull, which checks the certificate chain and host name; otherwise Required
    // only demands TLS.
    var logical = new MySqlLegacyOperatorService(new MySqlConnectionFactory(new MySqlConnectionOptions(
      target.Host,
      checked((int)target.Port),
      target.Database,
      target.User,
      target.Password,
      15,
      SslMode: target.VerifyServerIdentity ? MySqlSslMode.VerifyFull : MySqlSslMode.Required,
      CertificateAuthorityFile: target.CertificateAuthorityFile)));
    return (await logical.ListLoginChoicesAsync()).Count;
  }

  /// <summary>
  /// Until a default profile file exists, this returns an empty list without reading the catalogue.
  /// </summary>
  internal static async Task<IReadOnlyList<OperationalCompanyProfile>> ReadAsync()
    => File.Exists(DefaultPath)
      ? await OperationalCompanyCatalog.LoadAsync()
      : [];

  internal static async Task SaveAsync(
    MigrationTarget target,
    string companyName,
    bool canEdit,
    bool makeDefault,
    bool? canEditAccounting = null)
  {
    // The name is checked and capped at 150 characters, and TestAsync must then succeed, so
    // unusable credentials never reach disk.
    companyName = OperatorAdministration.CheckText(companyName, 150, "nome no posto", required: true);
    await TestAsync(target);
    Directory.CreateDirectory(DirectoryPath);
    // FileShare.None makes this lock exclusive: another save or remove, in this or another
    // process, fails to open it until the using scope ends.
    await using var gate = new FileStream(Path.Combine(DirectoryPath, ".catalog.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    var secretReference = "admin.operational." + Guid.NewGuid().ToString("N");
    var candidate = new OperationalConnectionProfile
    {
      Host = target.Host,
      Port = checked((int)target.Port),
      Database = target.Database,
      User = target.User,
      SecretReference = secretReference,
      DisplayName = companyName,
      AllowEntityEditing = canEdit,
      AllowAccountingEditing = canEditAccounting,
      VerifyServerIdentity = target.VerifyServerIdentity,
      CertificateAuthorityFile = target.CertificateAuthorityFile
    };
    OperationalConnectionProfile.Validate(candidate);
    var current = File.Exists(DefaultPath)
      ? await OperationalConnectionProfile.LoadAsync()
      : null;
    var companies = (await ReadAsync()).ToList();
    // SingleOrDefault throws if two entries already match the same host, port, database and user.
    var match = companies.SingleOrDefault(item => SameDatabase(item.Profile, candidate));
    // A matching entry keeps its id. For example, saving the same host, port, database and user as
    // entry "a1" replaces it as "a1". A match whose id is "current" gets a fresh id instead.
    var entryId = match is not null && match.Id != "current"
      ? match.Id
      : Guid.NewGuid().ToString("N");
    companies.RemoveAll(item => SameDatabase(item.Profile, candidate));
    var currentIndex = companies.FindIndex(item => item.Id == "current");
    if (currentIndex >= 0)
    {
      companies[currentIndex] = companies[currentIndex] with { Id = Guid.NewGuid().ToString("N") };
    }
    companies.Add(new(entryId, candidate));

    // The candidate becomes the default when none exists yet, when makeDefault is set, or when it
    // points at the default's own destination; otherwise the loaded default stays.
    var active = current is null || makeDefault || SameDatabase(current, candidate) ? candidate : current;
    OperationalCompanyCatalog.Validate(companies, active);
    await SecretStore().SetAsync(secretReference, target.Password);
    // With no default file yet, only the default profile is written and no catalogue file is
    // created.
    if (current is null)
    {
      await WriteAsync(DefaultPath, candidate);
    }
    else
    {
      await WriteAsync(CatalogPath, new CompanyCatalog(1, companies));
      if (ReferenceEquals(active, candidate))
      {
        await WriteAsync(DefaultPath, candidate);
      }
    }
  }

  /// <summary>
  /// The inventory cloud settings the desktop reads (003 InventoryCloudProfile), with the API key
  /// stored, as the database password is, before the file that names it. Each save uses a new reference.
  /// </summary>
  internal static async Task SaveCloudAsync(InventoryCloudSettings settings, string apiKey)
  {
    Directory.CreateDirectory(DirectoryPath);
    var secretReference = "admin.inventory-cloud." + Guid.NewGuid().ToString("N");
    await SecretStore().SetAsync(secretReference, apiKey);
    await WriteAsync(InventoryCloudProfile.FilePath, settings with { ApiKeySecretReference = secretReference });
  }

  /// <summary>
  /// Refuses to remove the entry at the default profile's destination. It also requires exactly one
  /// entry with both the same id and the same destination, so a stale list reports a changed
  /// catalogue instead of deleting another entry.
  /// </summary>
  internal static async Task RemoveAsync(OperationalCompanyProfile company)
  {
    await using var gate = new FileStream(Path.Combine(DirectoryPath, ".catalog.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    var current = await OperationalConnectionProfile.LoadAsync();
    if (OperationalCompanyCatalog.SameDestination(company.Profile, current))
    {
      throw new InvalidOperationException("Defina outra empresa como principal antes de remover esta entrada.");
    }

    var companies = (await ReadAsync()).ToList();
    if (companies.RemoveAll(x => x.Id == company.Id && OperationalCompanyCatalog.SameDestination(x.Profile, company.Profile)) != 1)
    {
      throw new InvalidOperationException("O catálogo mudou. Actualize a lista.");
    }
    OperationalCompanyCatalog.Validate(companies, current);
    await WriteAsync(CatalogPath, new CompanyCatalog(1, companies));
  }

  /// <summary>
  /// Port must match exactly and the other three fields ignore case; password, TLS options and
  /// display name play no part.
  /// </summary>
  private static bool SameDatabase(OperationalConnectionProfile first, OperationalConnectionProfile second)
    => first.Port == second.Port
      && first.Host.Equals(second.Host, StringComparison.OrdinalIgnoreCase)
      && first.Database.Equals(second.Database, StringComparison.OrdinalIgnoreCase)
      && first.User.Equals(second.User, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Writes to a uniquely named temporary file beside the target, then swaps it in. File.Replace
  /// keeps the previous content as path.bak, and File.Move covers a first write.
  /// </summary>
  private static async Task WriteAsync<T>(string path, T content)
  {
    var file = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      await File.WriteAllBytesAsync(file, JsonSerializer.SerializeToUtf8Bytes(content, Json));
      if (File.Exists(path))
      {
        File.Replace(file, path, path + ".bak");
      }
      else
      {
        File.Move(file, path);
      }
    }
    finally
    {
      // After a successful swap the temporary name no longer exists and File.Delete does nothing;
      // after a failure it removes the partial file.
      File.Delete(file);
    }
  }

  private sealed record CompanyCatalog(int SchemaVersion, List<OperationalCompanyProfile> Companies);
}
