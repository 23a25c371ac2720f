/*
 * Declares the transport under the cloud service: a status read, an upload that yields an export
 * result, and a download addressed by company tax id and code.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IInventoryCloudTransport
{
    Task<InventoryCloudStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<InventoryCloudExport> ExportAsync(InventoryCloudUpload upload, CancellationToken cancellationToken = default);
    Task<InventoryCloudDownload> DownloadAsync(string companyTaxId, string code, CancellationToken cancellationToken = default);
}
