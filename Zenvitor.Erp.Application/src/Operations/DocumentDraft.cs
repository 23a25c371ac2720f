/*
 * Editable document draft; each new instance gets a fresh random OperationId unless the
 * initializer sets one.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentDraft
{
    public long Id { get; init; }
    public DocumentHeader Header { get; init; } = new();
    public IReadOnlyList<DocumentLine> Lines { get; init; } = Array.Empty<DocumentLine>();
    public Guid OperationId { get; init; } = Guid.NewGuid();
}
