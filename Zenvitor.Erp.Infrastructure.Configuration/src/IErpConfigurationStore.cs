/*
 * Asynchronous store contract that loads the ERP configuration and saves a configuration to a path
 * the caller gives.
 */
using Zenvitor.Erp.Application.Configuration;

namespace Zenvitor.Erp.Infrastructure.Configuration;

public interface IErpConfigurationStore
{
    ValueTask<ErpConfiguration> LoadAsync(CancellationToken cancellationToken = default);
    ValueTask SaveAsync(string path, ErpConfiguration configuration, CancellationToken cancellationToken = default);
}
