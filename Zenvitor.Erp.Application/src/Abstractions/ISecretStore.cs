/*
 * An asynchronous store for secrets addressed by a string reference, with set, get and delete
 * operations that all use that same reference as the key.
 */
namespace Zenvitor.Erp.Application.Abstractions;

public interface ISecretStore
{
    ValueTask SetAsync(string reference, string secret, CancellationToken cancellationToken = default);
    ValueTask<string> GetAsync(string reference, CancellationToken cancellationToken = default);
    ValueTask DeleteAsync(string reference, CancellationToken cancellationToken = default);
}
