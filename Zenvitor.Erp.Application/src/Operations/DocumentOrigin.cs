namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// Representa um documento de origem com informaçţes resumidas para exibiçăo na interface.
/// </summary>
public sealed record DocumentOrigin(
    DocumentKey Key,
    string TypeCode,
    string Number,
    DateTime? Date,
    string EntityName,
    string CurrencyCode,
    decimal? Total,
    bool IsAvailable)
{
    /// <summary>
    /// Referęncia legível do documento (tipo + número ou #id).
    /// </summary>
    public string Reference =>
        !string.IsNullOrWhiteSpace(Number)
            ? (!string.IsNullOrWhiteSpace(TypeCode) ? $"{TypeCode} {Number}" : Number)
            : $"#{Key.Id}";

    /// <summary>
    /// Indica se o documento năo está disponível (năo encontrado).
    /// </summary>
    public string Status => IsAvailable ? "" : "Indisponível";

    /// <summary>
    /// Indica se o documento é gerado automaticamente e năo pode ser editado.
    /// </summary>
    public bool IsAutomatic { get; init; }
}
