
/*
 * Records that carry data for preparing a document return: per-line and whole-document
 * availability, the caller's chosen lines with quantities, and the command requesting preparation.
 * They hold no logic, and a selection points to its availability line through the shared
 * SourceLineId.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentReturnLineAvailability(
    int SourceLineId,
    string Code,
    string Description,
    string Unit,
    decimal OriginalQuantity,
    decimal LegacyReturnedQuantity,
    decimal ReservedQuantity,
    decimal AvailableQuantity,
    decimal QuantityFactor,
    decimal UnitPrice,
    decimal? TaxRate,
    bool CanReturn,
    string UnavailableReason)
{
    /// <summary>
    /// Set outside the positional parameters, so it stays empty unless an initializer supplies it.
    /// </summary>
    public string OriginalUnit { get; init; } = "";
    public decimal? OriginalDocumentQuantity { get; init; }
}

public sealed record DocumentReturnAvailability(
    CommercialDocument Source,
    IReadOnlyList<DocumentReturnTarget> Targets,
    IReadOnlyList<DocumentReturnLineAvailability> Lines,
    IReadOnlyList<string> Warnings,
    bool CanPrepare);

public sealed record DocumentReturnSelection(int SourceLineId, decimal Quantity);

public sealed record DocumentReturnPrepareCommand
{
    public DocumentKey Source { get; init; }
    public string ExpectedSnapshotSha256 { get; init; } = "";
    public int TargetTypeId { get; init; }
    /// <summary>
    /// Evaluated once, when each command is created, giving the local date at midnight.
    /// </summary>
    public DateTime Date { get; init; } = DateTime.Today;
    public string CreditReason { get; init; } = "";
    public IReadOnlyList<DocumentReturnSelection> Lines { get; init; } = Array.Empty<DocumentReturnSelection>();
    /// <summary>
    /// Each new command gets a fresh id, but a `with` copy keeps the existing one.
    /// </summary>
    public Guid OperationId { get; init; } = Guid.NewGuid();
}
