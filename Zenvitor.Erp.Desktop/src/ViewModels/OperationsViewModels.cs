/*
 * Turns a FamilyCatalog into a searchable two-level tree of families and subfamilies, and wraps
 * operator login choices as display cards. Build walks each family, keeps the subfamilies that
 * match the search term, and drops a family when neither it nor any of its children match.
 * Subfamilies whose family id is null or not in the catalog go under one extra root with a null
 * Id. Matching accepts an exact id or a name fragment compared without regard to case or accents.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.ViewModels;

public sealed record FamilyTreeNode(
    int? Id,
    string Name,
    string? Description,
    string? ParentName,
    IReadOnlyList<FamilyTreeNode> Children,
    bool InitiallyExpanded = false)
{
    /// <summary>
    /// A root with a null Id is only ever the extra group of orphaned subfamilies, so it gets its
    /// own heading.
    /// </summary>
    public string Heading => ParentName is null ? (Id is null ? "Classificação" : "Família") : "Subfamília";

    public string Icon => ParentName is null ? "Folder" : "File";

    public string Path => ParentName is null ? Name : $"{ParentName} › {Name}";

    public string Identifier => Id?.ToString(CultureInfo.InvariantCulture) ?? "—";

    public string DisplayDescription => string.IsNullOrWhiteSpace(Description) ? "—" : Description.Trim();

    /// <summary>
    /// The flag passed with the id is true only for child nodes, so a family and a subfamily with
    /// the same id give different keys.
    /// </summary>
    public FamilyCatalogKey? Key => Id is int id ? new FamilyCatalogKey(id, ParentName is not null) : null;

    private static readonly CompareInfo Compare = CultureInfo.GetCultureInfo("pt-AO").CompareInfo;

    public static IReadOnlyList<FamilyTreeNode> Build(FamilyCatalog catalog, string search)
    {
        var term = search.Trim();
        var roots = new List<FamilyTreeNode>();
        var subfamiliesByFamily = catalog.Subfamilies.ToLookup(subfamily => subfamily.FamilyId);
        var familyIds = catalog.Families.Select(family => family.Id).ToHashSet();

        foreach (var family in catalog.Families)
        {
            var displayName = DisplayName(family.Name, family.Id);
            var familyMatches = Matches(term, family.Id, displayName);
            // When the family itself matches, its children get an empty term, so every subfamily
            // stays visible under it.
            var children = BuildChildren(subfamiliesByFamily[family.Id], displayName, familyMatches ? "" : term);
            if (!familyMatches && children.Length == 0) continue;

            roots.Add(new FamilyTreeNode(
                family.Id,
                displayName,
                family.Description,
                null,
                children,
                children.Length > 0 && (term.Length > 0 || roots.Count == 0)));
        }

        // Orphans are filtered by the raw term, because there is no matching parent whose match
        // would keep them all.
        var orphans = BuildChildren(
            catalog.Subfamilies.Where(subfamily => subfamily.FamilyId is not int parentId || !familyIds.Contains(parentId)),
            "Subfamílias sem família válida",
            term);

        if (orphans.Length > 0)
        {
            roots.Add(new FamilyTreeNode(
                null,
                "Subfamílias sem família válida",
                "A família indicada nestes registos não foi encontrada no catálogo.",
                null,
                orphans,
                true));
        }

        return roots;
    }

    private static FamilyTreeNode[] BuildChildren(
        IEnumerable<ArticleSubfamily> subfamilies,
        string parent,
        string term) =>
        subfamilies
            .Select(subfamily => (Subfamily: subfamily, Name: DisplayName(subfamily.Name, subfamily.Id)))
            .Where(item => Matches(term, item.Subfamily.Id, item.Name))
            .Select(item => new FamilyTreeNode(
                item.Subfamily.Id,
                item.Name,
                item.Subfamily.Description,
                parent,
                Array.Empty<FamilyTreeNode>(),
                false))
            .ToArray();

    private static string DisplayName(string value, int id) =>
        string.IsNullOrWhiteSpace(value) ? $"Sem nome (ID {id})" : value.Trim();

    /// <summary>
    /// An empty term matches everything. An id must equal the term exactly, so "1" does not match
    /// id 12. Names use a substring search that ignores case and accents, so "cafe" finds "Café".
    /// </summary>
    private static bool Matches(string term, int id, string name)
    {
        return term.Length == 0
            || id.ToString(CultureInfo.InvariantCulture).Equals(term, StringComparison.Ordinal)
            || Compare.IndexOf(name, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
    }
}

public sealed record LoginUserCard(OperatorLoginChoice Account)
{
    public int Id => Account.Id;
    public string Login => Account.Login;
    public string DisplayName => string.IsNullOrWhiteSpace(Account.DisplayName) ? Login : Account.DisplayName;
    public string ProfileName => string.IsNullOrWhiteSpace(Account.ProfileName) ? "Perfil por configurar" : Account.ProfileName!;
    /// <summary>
    /// Sign-in also needs a positive id and a login that is not blank and has at most 25 characters
    /// after trimming.
    /// </summary>
    public bool CanSignIn => Account.CanSignIn
        && Id > 0
        && !string.IsNullOrWhiteSpace(Login)
        && Login.Trim().Length <= 25;
    public string Status => Account.Status;

    public string Initials
    {
        get
        {
            // The initials are the first text element of the first and last words, so "Ana Maria
            // Silva" gives "AS" and "Ana" gives "A". A blank display name and blank login give
            // "?".
            var parts = DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            return (StringInfo.GetNextTextElement(parts[0]) +
                    (parts.Length > 1 ? StringInfo.GetNextTextElement(parts[^1]) : ""))
                .ToUpperInvariant();
        }
    }
}
