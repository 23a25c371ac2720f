/*
 * Positional record reporting a save outcome: status and message, with optional id and row
 * version.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record AssetSaveResult(AssetSaveStatus Status, string Message, int? Id = null, long? RowVersion = null);
