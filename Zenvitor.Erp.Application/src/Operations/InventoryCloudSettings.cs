/*
 * Immutable settings for the cloud count transport. Every text property defaults to an empty
 * string, the host list to empty, the port to 3306, and the count window to one day. The schema
 * version comes from the protocol constant.
 */
using Zenvitor.Fiscal.Core;
using System.Text.Json;

namespace Zenvitor.Erp.Application.Operations;

public sealed record InventoryCloudSettings
{
    /// <summary>
    /// A record built without setting this carries the protocol's current version, 1.
    /// </summary>
    public int SchemaVersion { get; init; } = InventoryCloudCountProtocol.SchemaVersion;
    public string DestinationId { get; init; } = "";
    public string DiscoveryEndpoint { get; init; } = "";
    public string ExpectedApiHost { get; init; } = "";
    public string CompanyPublicId { get; init; } = "";
    public string CompanyTaxId { get; init; } = "";
    public string ApiKeyHeaderName { get; init; } = "";
    public string ApiKeyPrefix { get; init; } = "";
    public string ApiKeySecretReference { get; init; } = "";
    /// <summary>
    /// Array.Empty gives a shared zero-length list instead of null, so readers can enumerate it
    /// without a null check.
    /// </summary>
    public IReadOnlyList<string> AllowedDatabaseHosts { get; init; } = Array.Empty<string>();
    public string DatabaseHostOverride { get; init; } = "";
    public string SslCa { get; init; } = "";
    public uint DatabasePort { get; init; } = 3306;
    public int CountWindowDays { get; init; } = 1;
    public string ClientVersion { get; init; } = "";
}

public static class InventoryCloudCountProtocol
{
    /// <summary>The only settings version the cloud transport accepts.</summary>
    public const int SchemaVersion = 1;
}
