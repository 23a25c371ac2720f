/*
 * Defines immutable treasury records: a posting input that names its source and destination by id
 * with one amount, an operation record with display text, separate outgoing and incoming amounts
 * and currencies and a reversal link, and an entity with code, name and tax id.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record TreasuryPosting(
    Guid RequestId,
    TreasuryOperationKind Kind,
    DateOnly Date,
    string Reference,
    string Description,
    int? SourceId,
    int? DestinationId,
    decimal Amount,
    decimal? ExchangeRate = null,
    int? DocumentId = null,
    int? RubricId = null,
    int? CostCenterId = null);

public sealed record TreasuryOperation(
    long Id,
    TreasuryOperationKind Kind,
    DateTime Date,
    string Reference,
    string Description,
    string Operator,
    string Entity,
    int? DocumentId,
    long? ReversalOf,
    bool Reversed,
    decimal? ExchangeRate,
    string Source,
    string Destination,
    decimal? Outgoing,
    string SourceCurrency,
    decimal? Incoming,
    string DestinationCurrency)
{
    /// <summary>
    /// Every string is set to empty rather than null, and each nullable field is set to null.
    /// </summary>
    public TreasuryOperation()
        : this(0L, default, default, "", "", "", "", null, null, false, null, "", "", null, "", null, "")
    {
    }
}

public sealed record TreasuryEntity(
    int Id,
    string Code,
    string Name,
    string TaxId)
{
    /// <summary>
    /// Id is zero and every string is empty.
    /// </summary>
    public TreasuryEntity()
        : this(0, "", "", "")
    {
    }
}
