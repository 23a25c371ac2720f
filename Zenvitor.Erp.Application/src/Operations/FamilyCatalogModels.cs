/*
 * Immutable records for an article family catalog, holding families, subfamilies that may name a
 * parent family, a flattened entry form keyed by kind, and create, edit and delete flags.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record ArticleFamily(
    int Id,
    string Name,
    string Description);

public sealed record ArticleSubfamily(
    int Id,
    int? FamilyId,
    string Name,
    string Description);

public sealed record FamilyCatalog(
    IReadOnlyList<ArticleFamily> Families,
    IReadOnlyList<ArticleSubfamily> Subfamilies);

/// <summary>
/// Value equality covers both fields, so a family and a subfamily with the same Id give different
/// keys.
/// </summary>
public readonly record struct FamilyCatalogKey(int Id, bool IsSubfamily);

public sealed record FamilyCatalogEntry(
    FamilyCatalogKey Key,
    string Name,
    string Description,
    int? ParentId);

public sealed record FamilyCatalogPermissions(
    bool CanCreate,
    bool CanEdit,
    bool CanDelete);
