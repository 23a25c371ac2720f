using System.Security.Cryptography;
using System.Text;
using Zenvitor.Erp.Application.Abstractions;

namespace Zenvitor.Erp.Infrastructure.Configuration;

/// <summary>
/// Keeps each secret in its own DPAPI-protected file in the given folder. The file is named after
/// the SHA-256 of the reference, so a reference never becomes a path. Windows only.
/// </summary>
public sealed class DpapiSecretStore(string directory, DataProtectionScope scope) : ISecretStore
{
    public async ValueTask SetAsync(string reference, string secret, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, scope);
        // Written beside the target and then moved over it, so a reader never sees half a file.
        var path = PathOf(reference);
        await File.WriteAllBytesAsync(path + ".tmp", protectedBytes, cancellationToken);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Null when no secret is stored under the reference.</summary>
    public async ValueTask<string> GetAsync(string reference, CancellationToken cancellationToken = default)
    {
        var path = PathOf(reference);
        if (!File.Exists(path)) return null!;
        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, scope));
    }

    public ValueTask DeleteAsync(string reference, CancellationToken cancellationToken = default)
    {
        File.Delete(PathOf(reference));
        return ValueTask.CompletedTask;
    }

    private string PathOf(string reference) =>
        Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reference))) + ".secret");
}
