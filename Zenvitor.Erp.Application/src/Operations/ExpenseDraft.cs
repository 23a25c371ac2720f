/*
 * Holds an expense document while it is being entered: its dates, document type and number,
 * supplier details, optional links to an entity, warehouse and project, currency, withholding,
 * notes, its lines and an optional attachment. As an immutable record, changes are made by copying
 * with a with-expression.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record ExpenseDraft
{
    /// <summary>
    /// Each new draft gets a fresh identifier, and with-expression copies keep it unless it is set
    /// explicitly.
    /// </summary>
    public Guid OperationId { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Takes the local clock time at creation, while DocumentDate takes today's date at midnight.
    /// </summary>
    public DateTime RegistrationDate { get; init; } = DateTime.Now;
    public DateTime DocumentDate { get; init; } = DateTime.Today;
    public DateTime? DueDate { get; init; }
    public int DocumentTypeId { get; init; }
    public string SourceDocumentNumber { get; init; } = "";

    public int? EntityId { get; init; }

    public string SupplierName { get; init; } = "";
    public string SupplierTaxId { get; init; } = "";
    public string SupplierTaxCountryCode { get; init; } = "";
    public string Address { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Iban { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public int? WarehouseId { get; init; }
    public int? ProjectId { get; init; }
    public string CurrencyCode { get; init; } = "";
    public decimal WithholdingAmount { get; init; }
    public string Notes { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so a new draft has no lines rather than a null list.
    /// </summary>
    public IReadOnlyList<ExpenseLineDraft> Lines { get; init; } = Array.Empty<ExpenseLineDraft>();
    public ExpenseAttachment? Attachment { get; init; }
    public string? RecognitionSourceSha256 { get; init; }
    public bool RecognizedDataReviewed { get; init; }
}
