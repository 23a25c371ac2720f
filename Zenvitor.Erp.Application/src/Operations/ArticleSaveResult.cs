/*
 * Reports a save outcome as status and message, optionally with id and snapshot.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record ArticleSaveResult(
    ArticleSaveStatus Status,
    string Message,
    int? Id = null,
    ArticleEditSnapshot? Snapshot = null);
