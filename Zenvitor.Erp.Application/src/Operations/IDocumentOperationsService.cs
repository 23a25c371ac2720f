/*
 * Declares the service contract for reading, searching, saving, duplicating and transforming
 * commercial documents, plus the request and result records used by transformation. Most members
 * must be implemented, but several have default bodies: creation types come from the full
 * catalogue and can be narrowed by warehouse, while print issuer, new-document defaults, price
 * context and the extended article search return fixed fallback values or forward to a shorter
 * overload. Save and duplicate take expected version data, and duplicate and transformation each
 * carry an operation id.
 */
namespace Zenvitor.Erp.Application.Operations;

public interface IDocumentOperationsService
{
    bool CanEditDrafts { get; }
    Task<CommercialDocument?> GetDocumentAsync(DocumentKey key, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DocumentDraftListItem>> GetDraftsAsync(string? search, CancellationToken cancellationToken = default);
    Task<DocumentPage> SearchDocumentsAsync(DocumentSearchFilter filter, CancellationToken cancellationToken = default);
    /// <summary>
    /// Totals per document type and currency of every document the catalogue filter selects, not
    /// only of the page shown.
    /// </summary>
    Task<DocumentCatalogSummary> GetCatalogSummaryAsync(DocumentSearchFilter filter, CancellationToken cancellationToken = default);
    Task<DocumentCatalogs> GetCatalogsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Each call runs a full GetCatalogsAsync and keeps only its CreationTypes.
    /// </summary>
    async Task<IReadOnlyList<DocumentTypeOption>> GetCreationTypesAsync(CancellationToken cancellationToken = default)
        => (await GetCatalogsAsync(cancellationToken)).CreationTypes;
    /// <summary>
    /// A null warehouse keeps every type. Otherwise a type stays only if its CreationWarehouseIds
    /// contain that warehouse: for warehouse 3, a type listing [1, 3] stays and one listing [2] is
    /// dropped. Because this overload calls the parameterless one, an override of that overload
    /// also changes what this returns.
    /// </summary>
    async Task<IReadOnlyList<DocumentTypeOption>> GetCreationTypesAsync(int? warehouseId, CancellationToken cancellationToken = default)
        => (await GetCreationTypesAsync(cancellationToken))
            .Where(type => !warehouseId.HasValue || type.CreationWarehouseIds.Contains(warehouseId.Value))
            .ToArray();
    Task<IReadOnlyList<DocumentEntityOption>> SearchEntitiesAsync(string? search, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DocumentArticleOption>> SearchArticlesAsync(string? search, int? warehouseId, int priceTier = 1, CancellationToken cancellationToken = default);

    Task<DocumentSaveResult> SaveDraftAsync(DocumentDraft draft, long? originalVersion, CancellationToken cancellationToken = default);
    Task<DocumentSaveResult> DuplicateAsync(DocumentKey source, long? expectedVersion, string? expectedSnapshotSha256, Guid operationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DocumentTypeOption>> GetTransformationTargetsAsync(IReadOnlyList<DocumentKey> sources, CancellationToken cancellationToken = default);
    Task<DocumentTransformationResult> TransformAsync(DocumentTransformationRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default implementation reports no issuer.
    /// </summary>
    Task<DocumentPrintIssuer?> GetPrintIssuerAsync(int? warehouseId, CancellationToken cancellationToken = default) => Task.FromResult<DocumentPrintIssuer?>(null);
    /// <summary>
    /// The default header only sets the document type id, and the second collection is empty.
    /// </summary>
    Task<DocumentNewDefaults> GetNewDocumentDefaultsAsync(int documentTypeId, CancellationToken cancellationToken = default) => Task.FromResult(new DocumentNewDefaults(new DocumentHeader { DocumentTypeId = documentTypeId }, []));
    /// <summary>
    /// The default has no price context value and returns a Portuguese message saying the price
    /// source for this warehouse is unavailable.
    /// </summary>
    Task<DocumentPriceContext> GetPriceContextAsync(int warehouseId, CancellationToken cancellationToken = default) => Task.FromResult(new DocumentPriceContext(null, "A origem de preços deste armazém não está disponível."));
    /// <summary>
    /// The default ignores priceListId and pricesIncludeTax and forwards to the four-parameter
    /// overload.
    /// </summary>
    Task<IReadOnlyList<DocumentArticleOption>> SearchArticlesAsync(string? search, int? warehouseId, int priceTier, int? priceListId, bool pricesIncludeTax, CancellationToken cancellationToken = default)
        => SearchArticlesAsync(search, warehouseId, priceTier, cancellationToken);
    DocumentIssueGate GetIssueGate();
}

public sealed record DocumentTransformationRequest
{
    /// <summary>
    /// Each new instance gets a fresh Guid, but a copy made with a with-expression keeps the
    /// original id.
    /// </summary>
    public Guid OperationId { get; init; } = Guid.NewGuid();
    public IReadOnlyList<DocumentTransformSource> Sources { get; init; } = [];
    public int TargetTypeId { get; init; }
    /// <summary>
    /// The value is today's local date at midnight, fixed when the request is created.
    /// </summary>
    public DateTime Date { get; init; } = DateTime.Today;
    public DateTime? DueDate { get; init; }
    public int? WarehouseId { get; init; }
    public int? EntityId { get; init; }
    public int? ProjectId { get; init; }
    /// <summary>
    /// All three separation flags default to true, so callers have to opt out of splitting.
    /// </summary>
    public bool SeparateDocuments { get; init; } = true;
    public bool SeparateProjects { get; init; } = true;
    public bool SeparateSalespeople { get; init; } = true;
    public bool UseCurrentPrices { get; init; }
    public int? PriceTier { get; init; }
    public int? PriceListId { get; init; }
    public bool RemainingQuantitiesOnly { get; init; }
    /// <summary>
    /// This flag defaults to true, while RemainingQuantitiesOnly and UseCurrentPrices default to
    /// false.
    /// </summary>
    public bool ExcludePreviouslyTransformed { get; init; } = true;
}

/// <summary>
/// Combines the outcome status and a message with the long draft ids that the transformation
/// reports.
/// </summary>
public sealed record DocumentTransformationResult(
    DocumentSaveStatus Status,
    string Message,
    IReadOnlyList<long> DraftIds);
