/*
 * Answers permission checks from the permissions already held by the execution context, returning
 * an already-completed ValueTask so async callers can await it.
 */
using Zenvitor.Erp.Application.Abstractions;
using Zenvitor.Erp.Application.Context;

namespace Zenvitor.Erp.Security.Authorization;

public sealed class PermissionAuthorizer : IPermissionAuthorizer
{
    public ValueTask<bool> IsAllowedAsync(
        ErpExecutionContext context,
        string permissionCode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Null, empty or whitespace codes throw instead of returning false.
        ArgumentException.ThrowIfNullOrWhiteSpace(permissionCode);

        cancellationToken.ThrowIfCancellationRequested();

        return ValueTask.FromResult(context.HasPermission(permissionCode));
    }
}
