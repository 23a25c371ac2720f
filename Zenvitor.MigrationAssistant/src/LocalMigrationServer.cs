/*
 * Finds a local MySQL server installed under the common application-data folder and builds a
 * connection target for it. DiscoverAsync returns an instance only when the process runs as
 * administrator. The instance record, DPAPI secret and config file must all exist and none may be
 * a reparse point. The record must also match the expected status, data root, version and config
 * hash, and any mismatch yields null. Target decrypts the stored root password and returns a
 * loopback target for the named database.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Zenvitor.Migration.Core;

namespace Zenvitor.MigrationAssistant;

internal sealed class LocalMigrationServer
{
    private readonly uint port;
    private readonly string secretPath;

    public LocalMigrationServer(uint port, string secretPath)
    {
        this.port = port;
        this.secretPath = secretPath;
    }

    public uint Port => port;

    public static async System.Threading.Tasks.Task<LocalMigrationServer?> DiscoverAsync()
    {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            return null;
        }

        var root = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Zenvitor",
            "MySQL8"));
        var instance = Path.Combine(root, "instance.json");
        var secret = Path.Combine(root, "private", "administrator-root.dpapi");
        var config = Path.Combine(root, "my.ini");
        if (!File.Exists(instance) || !File.Exists(secret) || !File.Exists(config))
        {
            return null;
        }

        // If the folder or any file is a reparse point, such as a symbolic link or junction,
        // discovery ends.
        foreach (var path in new[] { root, Path.Combine(root, "private"), instance, secret, config })
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }
        }

        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(instance));
        var data = document.RootElement;
        // A missing property makes GetProperty throw KeyNotFoundException rather than return null.
        if (data.GetProperty("status").GetString() != "Complete" ||
            data.GetProperty("testMode").GetBoolean() ||
            !Path.GetFullPath(data.GetProperty("dataRoot").GetString()!).Equals(root, StringComparison.OrdinalIgnoreCase) ||
            data.GetProperty("version").GetString() != "8.4.11")
        {
            return null;
        }

        // The hex SHA-256 of my.ini is compared case-insensitively, since ToHexString emits
        // uppercase.
        var configHash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(config)));
        if (!configHash.Equals(data.GetProperty("configSha256").GetString(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var port = data.GetProperty("port").GetUInt32();
        return port is > 0 and <= 65535 ? new LocalMigrationServer(port, secret) : null;
    }

    public MigrationTarget Target(string database)
    {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UnauthorizedAccessException();
        }

        var cipher = File.ReadAllBytes(secretPath);
        var entropy = Encoding.UTF8.GetBytes("ZenvitorERP.MySqlServer.Root.v1");
        // Unprotect with CurrentUser scope succeeds only for the Windows user that protected the
        // blob and with the same entropy bytes. Otherwise it throws CryptographicException.
        var opened = ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser);
        try
        {
            return new MigrationTarget("127.0.0.1", port, database, "root", Encoding.UTF8.GetString(opened));
        }
        finally
        {
            // The decrypted bytes are wiped once the password string has been built.
            CryptographicOperations.ZeroMemory(opened);
        }
    }
}
