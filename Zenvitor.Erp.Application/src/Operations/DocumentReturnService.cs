/*
 * Immutable records that carry a return proposal drawn from a source invoice: the proposal with
 * its state, row version, source snapshot hash, target, warnings and the lines still available to
 * return, plus a result record pairing a save status and message with optional identifiers.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>A line still available on a source invoice, in the source's own unit.</summary>
public sealed record DocumentReturnProposalLine(
	int SourceLineId,
	string Code,
	string Description,
	string Unit,
	decimal Quantity,
	decimal OriginalQuantity,
	decimal QuantityFactor,
	decimal UnitPrice,
	decimal? TaxRate,
	decimal? SourceStoredLineTotal,
	decimal? SourceStoredTaxAmount,
	decimal? SourceStoredDiscountAmount);

/// <summary>
/// Text fields and lists default to empty strings and empty arrays, so an instance whose
/// initializer leaves them unset holds no nulls there.
/// </summary>
public sealed record DocumentReturnProposal
{
	public long Id { get; init; }
	public long RowVersion { get; init; }
	public DocumentReturnState State { get; init; }
	public DocumentKey Source { get; init; }
	public string SourceNumber { get; init; } = "";
	public string SourceSnapshotSha256 { get; init; } = "";
	/// <summary>
	/// Unless the initializer sets Target, it defaults to a target built from zero and two empty
	/// strings.
	/// </summary>
	public DocumentReturnTarget Target { get; init; } = new DocumentReturnTarget(0, "", "");
	public DateTime Date { get; init; }
	public string CreditReason { get; init; } = "";
	public string EntityName { get; init; } = "";
	public string CurrencyCode { get; init; } = "";
	public IReadOnlyList<DocumentReturnProposalLine> Lines { get; init; } = Array.Empty<DocumentReturnProposalLine>();
	public long? DraftId { get; init; }
	public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// The three identifiers default to null, so a result built from only a status and message carries
/// none of them.
/// </summary>
public sealed record DocumentReturnResult(
	DocumentSaveStatus Status,
	string Message,
	long? ProposalId = null,
	long? RowVersion = null,
	long? DraftId = null);
