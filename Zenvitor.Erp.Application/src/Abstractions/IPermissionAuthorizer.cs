/*
 * Answers asynchronously whether a given ErpExecutionContext holds a permission named by a string
 * code.
 */
using Zenvitor.Erp.Application.Context;

namespace Zenvitor.Erp.Application.Abstractions;

public interface IPermissionAuthorizer
{
    ValueTask<bool> IsAllowedAsync(ErpExecutionContext context, string permissionCode, CancellationToken cancellationToken = default);
}
