
/*
 * Immutable records that carry an inventory outcome (a status and message, with an optional id and
 * row version) and id/name pairs for options and document types.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record InventoryResult(
    InventoryResultStatus Status,
    string Message,
    long? Id = null,
    long? RowVersion = null);

public sealed record InventoryOption(int Id, string Name, int? ParentId = null)
{
    public InventoryOption() : this(0, "", null)
    {
    }

    /// <summary>
    /// The text form is only the name; the id and parent id are left out.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record InventoryDocumentType(int Id, string Name, int MovementId)
{
    public InventoryDocumentType() : this(0, "", 0)
    {
    }
}
