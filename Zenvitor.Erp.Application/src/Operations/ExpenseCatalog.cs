/*
 * Declares immutable data records for expense handling: a rubric tying a code and name to an
 * article id, a base configuration of optional defaults, a catalog bundling permission flags,
 * option lists, that configuration and warnings, and attachment metadata with optional raw bytes.
 * Properties are init-only, so an instance changes only through with-expressions, and initialisers
 * give strings, lists and the configuration non-null defaults.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record ExpenseRubric(
    string Code,
    string Name,
    int ArticleId)
{
    /// <summary>
    /// Chains to the positional constructor with empty code and name and article id 0.
    /// </summary>
    public ExpenseRubric() : this("", "", 0)
    {
    }
}

public sealed record ExpenseBaseConfiguration
{
    public long? Version { get; init; }
    public int? DocumentTypeId { get; init; }
    public int? WarehouseId { get; init; }
    public string RubricCode { get; init; } = "";
    public int? TaxDefinitionId { get; init; }
    public int? CostCentreId { get; init; }
    public int? ProjectId { get; init; }
    public string CurrencyCode { get; init; } = "";
    public string Notes { get; init; } = "";
}

public sealed record ExpenseCatalog
{
    public bool CanCreate { get; init; }
    public bool CanEdit { get; init; }
    public bool CanCancel { get; init; }
    public bool CanConfigure { get; init; }
    public IReadOnlyList<ExpenseDocumentType> DocumentTypes { get; init; } = [];
    public IReadOnlyList<ExpenseRubric> Rubrics { get; init; } = [];
    public IReadOnlyList<ExpenseTaxOption> Taxes { get; init; } = [];
    public IReadOnlyList<ExpenseOption> Warehouses { get; init; } = [];
    public IReadOnlyList<ExpenseOption> CostCentres { get; init; } = [];
    public IReadOnlyList<ExpenseOption> Projects { get; init; } = [];
    public IReadOnlyList<ExpenseOption> Currencies { get; init; } = [];
    public IReadOnlyList<ExpenseOption> Entities { get; init; } = [];
    public ExpenseBaseConfiguration Configuration { get; init; } = new ExpenseBaseConfiguration();
    public string CompanyCurrencyCode { get; init; } = "";
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed record ExpenseAttachment
{
    /// <summary>
    /// Evaluates to 20,971,520 bytes; nothing in this record enforces the limit.
    /// </summary>
    public const int MaximumContentBytes = 20 * 1024 * 1024;

    public string FileName { get; init; } = "";
    public string MediaType { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Length { get; init; }

    /// <summary>
    /// Keeps raw bytes out of System.Text.Json output, so serialised attachments carry only name,
    /// media type, hash and length.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[]? Content { get; init; }
}
