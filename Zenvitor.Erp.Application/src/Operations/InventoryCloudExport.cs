/*
 * Records that carry the results of moving inventory counts to and from a remote service, and of
 * creating drafts.
 */
using System.Collections.Generic;

namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Pairs a local inventory line id with its remote counterpart.
/// </summary>
public sealed record InventoryCloudLineMapping(long LocalLineId, long RemoteLineId);
public sealed record InventoryCloudExport(long RemoteInventoryId, IReadOnlyList<InventoryCloudLineMapping> Lines);
public sealed record InventoryCloudDownload(long RemoteInventoryId, string Code, string CompanyTaxId, IReadOnlyList<InventoryCloudRow> Rows);
public sealed record InventoryDraftResult(InventoryResultStatus Status, string Message, IReadOnlyList<long> DraftIds);
