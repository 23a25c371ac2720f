/*
 * A contract for asynchronously obtaining a DbConnection, with cancellation support.
 */
using System.Data.Common;

namespace Zenvitor.Erp.Application.Abstractions;

public interface IDbConnectionFactory
{
    ValueTask<DbConnection> OpenConnectionAsync(CancellationToken cancellationToken = default);
}
