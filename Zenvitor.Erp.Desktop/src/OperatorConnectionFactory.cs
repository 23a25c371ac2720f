/*
 * Builds the MySQL-backed services of a desktop workspace from a company's connection profile.
 * CreateAsync and DiscoverCompaniesAsync both get their connection options from
 * ConnectionOptionsAsync. That method validates the profile, runs the MySQL availability check,
 * and reads the password from a per-user DPAPI secret store, all before any connection factory
 * exists. CreateAsync shares one connection factory and the identity service's GetProfileAsync
 * across every service, and passes the profile's entity-edit flag to the services that take one.
 * Message turns failures from these paths into text for the operator.
 */
using System.IO;
using System.Security.Cryptography;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Startup;
using Zenvitor.Erp.Infrastructure.Configuration;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Erp.Infrastructure.MySql.Identity;

namespace Zenvitor.Erp.Desktop;

/// <summary>
/// Creates the only legacy connection used by desktop workspaces from a validated encrypted profile.
/// </summary>
public static class OperatorConnectionFactory
{
    public static async Task<OperatorWorkspaceConnection> CreateAsync(OperationalCompanyProfile company,
        CancellationToken token = default)
    {
        var profile = company.Profile;
        var secrets = SecretStore();
        var options = await ConnectionOptionsAsync(profile, secrets, token);
        var connectionFactory = new MySqlConnectionFactory(options);
        var identity = new MySqlLegacyOperatorService(connectionFactory);
        // Documents and inventory are built first because later services wrap them: adjustment
        // drafts use both, and the return service uses documents.
        var documents = new MySqlDocumentOperationsService(connectionFactory, profile.AllowEntityEditing,
            identity.GetProfileAsync);
        var inventory = new MySqlInventoryService(connectionFactory, profile.AllowEntityEditing, identity.GetProfileAsync);
        // The cloud transport gets its cloud profile and secrets through delegates bound to this
        // profile and to the same secret store that supplied the database password.
        var cloud = new LegacyInventoryCloudTransport(ct => InventoryCloudProfile.LoadAsync(profile, ct),
            (reference, ct) => secrets.GetAsync(reference, ct).AsTask());
        var cloudService = new MySqlInventoryCloudService(inventory, cloud);
        var adjustmentDrafts = new InventoryAdjustmentDraftService(inventory, documents);
        // When AllowAccountingEditing is null, the accounting service falls back to
        // AllowEntityEditing; otherwise its own flag wins.
        return new(
            new MySqlOperationsReader(connectionFactory, profile.AllowEntityEditing, identity.GetProfileAsync),
            identity,
            documents,
            inventory,
            new MySqlBillingSummaryReader(connectionFactory, identity.GetProfileAsync), cloudService,
            adjustmentDrafts,
            new MySqlDocumentDeliveryService(connectionFactory, profile.AllowEntityEditing, identity.GetProfileAsync),
            new MySqlDocumentReturnService(connectionFactory, documents, profile.AllowEntityEditing, identity.GetProfileAsync),
            new MySqlHotelService(connectionFactory, profile.AllowEntityEditing, identity.GetProfileAsync),
            new MySqlHumanResourcesService(connectionFactory, profile.AllowEntityEditing, identity.GetProfileAsync),
            new MySqlPurchasePlanningService(connectionFactory))
        {
            Expenses = new MySqlExpenseService(connectionFactory, profile.AllowEntityEditing,
                identity.GetProfileAsync),
            Treasury = new MySqlTreasuryService(connectionFactory, profile.AllowEntityEditing,
                identity.GetProfileAsync),
            // Accounting is intentionally independent of operational entity edits.
            Accounting = new MySqlAccountingService(connectionFactory, profile.AllowAccountingEditing ?? profile.AllowEntityEditing,
                identity.GetProfileAsync)
        };
    }

    internal static async Task<IReadOnlyList<MySqlCompany>> DiscoverCompaniesAsync(
        OperationalConnectionProfile profile, CancellationToken token)
    {
        // The options are copied with only Database changed to information_schema, so company
        // discovery connects without needing a company database.
        var options = await ConnectionOptionsAsync(profile, SecretStore(), token) with { Database = "information_schema" };
        return await new MySqlCompanyDiscovery(new MySqlConnectionFactory(options)).ListAsync(token);
    }

    /// <summary>
    /// The text shown to the operator when opening a company fails: the product's own messages
    /// (profile, session, MySQL availability) as they are, anything else as a generic notice.
    /// </summary>
    internal static string Message(Exception exception) => exception is InvalidOperationException or MySqlStartupException
        ? exception.Message
        : "Não foi possível abrir a empresa. Confirme a ligação e os acessos no Administrador.";

    /// <summary>
    /// Secrets are kept in a Secrets folder under the profile directory and are protected with
    /// DPAPI CurrentUser scope, which ties decryption to the current Windows user.
    /// </summary>
    private static DpapiSecretStore SecretStore() => new(
        Path.Combine(OperationalConnectionProfile.ProfileDirectory, "Secrets"), DataProtectionScope.CurrentUser);

    private static async Task<MySqlConnectionOptions> ConnectionOptionsAsync(OperationalConnectionProfile profile,
        DpapiSecretStore secrets, CancellationToken token)
    {
        // Validation and the availability check come before the secret lookup, so profile and
        // server problems surface before any credential is read.
        OperationalConnectionProfile.Validate(profile);
        await MySqlStartupServices.EnsureAvailableAsync(profile, token);
        // A missing secret becomes an InvalidOperationException, which Message passes to the
        // operator unchanged.
        var password = await secrets.GetAsync(profile.SecretReference, token)
            ?? throw new InvalidOperationException("Credencial operacional indisponível.");
        // With VerifyServerIdentity set, the server certificate and host name are checked.
        // Otherwise the connection still requires TLS but does not verify the server.
        var sslMode = profile.VerifyServerIdentity ? MySqlConnector.MySqlSslMode.VerifyFull : MySqlConnector.MySqlSslMode.Required;
        return new(profile.Host, profile.Port, profile.Database, profile.User, password, 15, sslMode, profile.CertificateAuthorityFile);
    }
}
