using System.Text.Json;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Infrastructure.Configuration;

/// <summary>
/// The inventory cloud settings the Administrator writes beside the operational profile. The cloud
/// transport checks that they belong to the open company (its tax id).
/// </summary>
public static class InventoryCloudProfile
{
    /// <summary>inventory-cloud.json in the workstation's connection folder.</summary>
    public static string FilePath => Path.Combine(OperationalConnectionProfile.ProfileDirectory, "inventory-cloud.json");

    /// <summary>Null when the cloud is not configured on this workstation.</summary>
    public static async Task<InventoryCloudSettings?> LoadAsync(OperationalConnectionProfile profile,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(FilePath)) return null;
        await using var stream = File.OpenRead(FilePath);
        return await JsonSerializer.DeserializeAsync<InventoryCloudSettings>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken);
    }
}
