/*
 * Holds one database connection profile read from JSON in the user's local application data
 * folder, and checks it. LoadAsync reads operational-profile.json from ProfileDirectory,
 * deserializes it ignoring property-name case and runs Validate. The company catalog also applies
 * Validate to each catalog entry and to the current profile.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvitor.Erp.Infrastructure.Configuration;

public sealed class OperationalConnectionProfile
{
    public int SchemaVersion { get; init; } = 1;
    public string Host { get; init; } = "";
    /// <summary>
    /// Used when the JSON omits Port.
    /// </summary>
    public int Port { get; init; } = 3306;
    public string Database { get; init; } = "";
    public string User { get; init; } = "";
    public string SecretReference { get; init; } = "";
    public bool AllowEntityEditing { get; init; }
    /// <summary>
    /// Left out of written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AllowAccountingEditing { get; init; }
    public string DisplayName { get; init; } = "";
    public string DataNotice { get; init; } = "";
    public bool VerifyServerIdentity { get; init; }
    public string CertificateAuthorityFile { get; init; } = "";

    public static string ProfileDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor ERP", "Connection");

    public static async Task<OperationalConnectionProfile> LoadAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(ProfileDirectory, "operational-profile.json");
        // There is no default profile, so a missing file stops loading.
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("A ligação deve ser disponibilizada pelo Administrador.");
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken);
        var profile = JsonSerializer.Deserialize<OperationalConnectionProfile>(
            json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        Validate(profile);
        // Validate throws on null, so this never returns null.
        return profile!;
    }

    /// <summary>
    /// Requires schema 1, a port from 1 to 65535, and a non-blank host, database, user and secret
    /// reference. User "root" is refused in any casing, even with surrounding spaces.
    /// </summary>
    public static void Validate(OperationalConnectionProfile? profile)
    {
        if (profile is null ||
            profile.SchemaVersion != 1 || profile.Port is < 1 or > 65535 ||
            string.IsNullOrWhiteSpace(profile.Host) || string.IsNullOrWhiteSpace(profile.Database) ||
            string.IsNullOrWhiteSpace(profile.User) || string.IsNullOrWhiteSpace(profile.SecretReference) ||
            profile.User.Trim().Equals("root", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Perfil de ligação inválido. Contacte o Administrador.");
        }
    }
}
