using System.Security.Cryptography;
using System.Text;
using Zenvitor.Erp.Infrastructure.Configuration;
using Zenvitor.Erp.Infrastructure.MySql;

namespace Zenvitor.Erp.Desktop;

/// <summary>
/// The companies offered in the login's company menu: the workstation catalogue, plus the company
/// databases found on the server of the selected company.
/// </summary>
public static class LoginCompanyDirectory
{
    public static Task<IReadOnlyList<OperationalCompanyProfile>> ReadConfiguredAsync(CancellationToken cancellationToken) =>
        OperationalCompanyCatalog.LoadAsync(cancellationToken);

    /// <summary>Same host (trimmed, any case) and port.</summary>
    public static bool SameServer(OperationalConnectionProfile first, OperationalConnectionProfile second) =>
        first.Host.Trim().Equals(second.Host.Trim(), StringComparison.OrdinalIgnoreCase) && first.Port == second.Port;

    /// <summary>
    /// Adds each discovered database as a company reached with the server profile's account and
    /// settings, unless the catalogue already holds that destination. Its id is derived from the
    /// destination, so it stays the same between lookups and fits the catalogue's id rules.
    /// </summary>
    public static IReadOnlyList<OperationalCompanyProfile> Merge(IReadOnlyList<OperationalCompanyProfile> companies,
        OperationalConnectionProfile server, IReadOnlyList<MySqlCompany> discovered)
    {
        var merged = companies.ToList();
        foreach (var company in discovered)
        {
            var profile = new OperationalConnectionProfile
            {
                SchemaVersion = server.SchemaVersion,
                Host = server.Host,
                Port = server.Port,
                Database = company.Database,
                User = server.User,
                SecretReference = server.SecretReference,
                AllowEntityEditing = server.AllowEntityEditing,
                AllowAccountingEditing = server.AllowAccountingEditing,
                DisplayName = company.Name,
                DataNotice = server.DataNotice,
                VerifyServerIdentity = server.VerifyServerIdentity,
                CertificateAuthorityFile = server.CertificateAuthorityFile
            };
            if (merged.Any(item => OperationalCompanyCatalog.SameDestination(item.Profile, profile))) continue;
            var id = "server-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{profile.Host.Trim()}\0{profile.Port}\0{profile.Database}\0{profile.User.Trim()}")))[..24].ToLowerInvariant();
            if (merged.Any(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase))) continue;
            merged.Add(new(id, profile));
        }
        return merged;
    }
}
