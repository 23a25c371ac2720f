/*
 * Builds the list of companies the application can connect to from an optional JSON catalog in the
 * connection profile folder, and makes sure the result covers the current connection profile.
 * LoadAsync loads the current profile first and reads the catalog when the file exists. It checks
 * the catalog's schema version and entry count, then passes the entries through Validate to
 * ValidateAvailable. ValidateAvailable checks each entry's id and profile, rejects repeated ids
 * and destinations, and appends the current profile under the reserved id when no entry has its
 * destination.
 */
using System.Text.Json;

namespace Zenvitor.Erp.Infrastructure.Configuration;

public static class OperationalCompanyCatalog
{
    /// <summary>
    /// Reserved id given to the current profile when it is added to the list.
    /// </summary>
    private const string CurrentId = "current";
    private const int Schema = 1;
    private const int MaxCompanies = 100;

    private sealed class Catalog
    {
        public int SchemaVersion { get; init; }
        public List<OperationalCompanyProfile>? Companies { get; init; }
    }

    public static async Task<IReadOnlyList<OperationalCompanyProfile>> LoadAsync(CancellationToken cancellationToken = default)
    {
        var current = await OperationalConnectionProfile.LoadAsync(cancellationToken).ConfigureAwait(false);
        var path = Path.Combine(OperationalConnectionProfile.ProfileDirectory, "operational-companies.json");
        if (!File.Exists(path))
        {
            // With no catalog file, the list holds only the current profile.
            return [new(CurrentId, current)];
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        var catalog = JsonSerializer.Deserialize<Catalog>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        // A JSON null deserializes to null and fails here, because a null schema version differs
        // from 1.
        if (catalog?.SchemaVersion != Schema || catalog.Companies is not { Count: >= 1 and <= MaxCompanies })
        {
            throw new InvalidOperationException("Catálogo de empresas inválido. Contacte o Administrador.");
        }

        return Validate(catalog.Companies, current);
    }

    public static IReadOnlyList<OperationalCompanyProfile> Validate(
        IReadOnlyList<OperationalCompanyProfile> companies,
        OperationalConnectionProfile current)
    {
        ArgumentNullException.ThrowIfNull(companies);
        if (companies.Count is < 1 or > MaxCompanies)
        {
            throw new InvalidOperationException("Catálogo de empresas inválido.");
        }

        return ValidateAvailable(companies, current);
    }

    public static IReadOnlyList<OperationalCompanyProfile> ValidateAvailable(
        IReadOnlyList<OperationalCompanyProfile> companies,
        OperationalConnectionProfile current)
    {
        ArgumentNullException.ThrowIfNull(companies);
        OperationalConnectionProfile.Validate(current);
        if (companies.Count == 0)
        {
            throw new InvalidOperationException("Catálogo de empresas inválido.");
        }

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var company in companies)
        {
            // Ids must be 1 to 80 ASCII letters, digits, '-', '.' or '_'. Duplicates are found
            // ignoring case, so "Acme" and "acme" collide.
            if (company is null ||
                string.IsNullOrWhiteSpace(company.Id) ||
                company.Id.Length > 80 ||
                company.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')) ||
                !ids.Add(company.Id))
            {
                throw new InvalidOperationException("Identificador de empresa inválido ou repetido.");
            }

            OperationalConnectionProfile.Validate(company.Profile);
            if (!destinations.Add(Destination(company.Profile)))
            {
                throw new InvalidOperationException("A mesma ligação de empresa está repetida no catálogo.");
            }
        }

        // The current profile is matched by destination, not by id. If an entry matches, it keeps
        // its own id and nothing is appended, so 100 unmatched entries return 101.
        if (!companies.Any(c => SameDestination(c.Profile, current)))
        {
            // The set already holds every catalog id, so this fails when an entry uses "current"
            // in any casing.
            if (!ids.Add(CurrentId))
            {
                throw new InvalidOperationException("O catálogo reserva o identificador da empresa actual.");
            }
            return companies.Concat([new(CurrentId, current)]).ToArray();
        }

        return companies.ToArray();
    }

    public static bool SameDestination(OperationalConnectionProfile first, OperationalConnectionProfile second) =>
        StringComparer.OrdinalIgnoreCase.Equals(Destination(first), Destination(second));

    /// <summary>
    /// NUL separators keep fields apart, so host "ab" with database "c" differs from host "a" with
    /// database "bc". Host, database and user are trimmed, while port and secret reference are used
    /// as they are.
    /// </summary>
    private static string Destination(OperationalConnectionProfile profile) =>
        $"{profile.Host.Trim()}\0{profile.Port}\0{profile.Database.Trim()}\0{profile.User.Trim()}\0{profile.SecretReference}";
}
