/*
 * Builds an editing session for one profile's permissions. Each available or assigned permission
 * becomes a Choice that remembers its starting grant state and has a display path, taken from the
 * row or derived from its key. CreateNode groups the choices by the path segment at each depth,
 * recursively, so each node lists every permission beneath it in display order. The root's flat
 * list drives the pending-change count, the granted key set and filtering.
 */
using System.Globalization;

namespace Zenvitor.Erp.Administrator;

/// <summary>Segment inside a permission's display path, not a stored module name.</summary>
internal sealed record PermissionBranch(string Key, string Name, int Order);

/// <summary>Immutable display path from the broadest group to an exact permission.</summary>
internal sealed record PermissionLocation(params PermissionBranch[] Path)
{
    /// <summary>Creates a child path without mutating the parent's immutable label collection.</summary>
    internal PermissionLocation Append(string key, string name, int order) => new([.. Path, new(key, name, order)]);

    /// <summary>Parent group of an exact permission.</summary>
    internal PermissionLocation Parent() => new(Path[..^1]);

    /// <summary>
    /// Builds a two-level path for rows with no stored location. The key is split on ';', and the
    /// first part picks the area label, ignoring case. Both branches use order int.MaxValue, so
    /// they sort after any branch with a smaller order.
    /// </summary>
    internal static PermissionLocation ForImported(PermissionRow row)
    {
        var parts = row.Key.Split(';');
        if (parts.Length >= 2)
        {
            var area = parts[0].ToUpperInvariant() switch
            {
                "CONTAS" => "Tesouraria",
                "ARMAZEM" => "Armazéns",
                "ARTIGO" => "Artigos",
                "DOCTIPO" => "Documentos",
                _ => "Permissões importadas",
            };
            // For DocTipo keys, everything from the fourth part on becomes the document. Contas
            // keys with exactly four parts use the third part, and all other keys have none. For
            // example, "Contas;A;B;C" gives scope "A · B" and branch key "Contas;A;B".
            var document = parts[0].Equals("DocTipo", StringComparison.OrdinalIgnoreCase) ? string.Join(';', parts.Skip(3)) : parts[0].Equals("Contas", StringComparison.OrdinalIgnoreCase) && parts.Length is 4 ? parts[2] : string.Empty;
            var scope = document.Length is 0 ? parts[1] : $"{parts[1]} · {document}";
            return new([new(area, area, int.MaxValue), new($"{parts[0]};{parts[1]};{document}", scope, int.MaxValue)]);
        }

        // Keys without ';' fall under their module. A blank module falls under the generic
        // imported group.
        var module = string.IsNullOrWhiteSpace(row.Module) ? "Permissões importadas" : row.Module;
        return new([new(module, module, int.MaxValue), new("outros", "Outras permissões", int.MaxValue)]);
    }
}

/// <summary>Editing session for one profile snapshot. Groups are display categories derived
/// from the available and assigned permissions.</summary>
internal sealed class PermissionTree
{
    public PermissionTree(ProfilePermissions profile) => Root = CreateNode("Todos os grupos", ReadChoices(profile), 0, true);

    internal Node Root { get; }
    /// <summary>
    /// Counts choices whose current flag differs from the snapshot. Toggling a choice twice cancels
    /// out.
    /// </summary>
    internal int PendingCount => Root.Permissions.Count(choice => choice.Granted != choice.InitiallyGranted);

    internal HashSet<string> GrantedKeys() => Root.Permissions.Where(choice => choice.Granted).Select(choice => choice.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null branch means the root. A blank or whitespace filter returns the branch's own array
    /// rather than a copy.
    /// </summary>
    internal IReadOnlyList<Choice> Filter(Node? branch, string filter)
    {
        var permissions = (branch ?? Root).Permissions;
        var query = filter.Trim();
        return query.Length is 0 ? permissions
            : [.. permissions.Where(choice => Matches(choice, query))];
    }

    private static Node CreateNode(string label, IReadOnlyList<Choice> permissions, int depth, bool isRoot = false)
    {
        // Choices whose path ends at this depth are leaves, ranked by ActionOrder. Subgroups are
        // ranked by their segment Order. Both are merged into one ordering, so leaves and
        // subgroups can interleave.
        var exact = permissions.Where(choice => choice.Location.Path.Length == depth).Select(choice => new { Rank = choice.Permission.ActionOrder, Order = choice.Key, Node = default(Node), Items = new[] { choice } });
        var grouped = permissions.Where(choice => choice.Location.Path.Length > depth).GroupBy(choice => choice.Location.Path[depth].Key, StringComparer.OrdinalIgnoreCase)
            .Select(siblings =>
            {
                // Segments that share a key, compared ignoring case, may carry different names or
                // orders. The segment with the lowest Order supplies the group's label and rank.
                var segment = siblings.Select(choice => choice.Location.Path[depth]).MinBy(item => item.Order)!;
                var node = CreateNode(segment.Name, [.. siblings], depth + 1);
                return new { Rank = segment.Order, Order = segment.Key, Node = (Node?)node, Items = node.Permissions };
            });
        var entries = exact.Concat(grouped).OrderBy(entry => entry.Rank).ThenBy(entry => entry.Order, StringComparer.OrdinalIgnoreCase).ToArray();
        // A node's permissions are its leaves followed by each subgroup's full list, in entry
        // order. As a result, the root holds every choice exactly once.
        return new(label, entries.Select(entry => entry.Node).OfType<Node>().ToArray(), entries.SelectMany(entry => entry.Items).ToArray(), isRoot);
    }

    /// <summary>
    /// Names, labels and modules are matched using culture rules, while the key is matched with an
    /// ordinal comparison that ignores case.
    /// </summary>
    private static bool Matches(Choice choice, string query) =>
        choice.Location.Path.Any(branch => Contains(branch.Name, query)) || Contains(choice.Label, query) || choice.Key.Contains(query, StringComparison.OrdinalIgnoreCase) || Contains(choice.Permission.Module, query);

    private static Choice[] ReadChoices(ProfilePermissions profile)
    {
        // Grant state comes only from Assigned. DistinctBy keeps the first row for each key, so
        // when both lists contain a key, the Available row's metadata wins.
        var grants = profile.Assigned.Select(permission => permission.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return [.. profile.Available.Concat(profile.Assigned).DistinctBy(permission => permission.Key, StringComparer.OrdinalIgnoreCase)
            .Select(permission => new Choice(permission, grants.Contains(permission.Key)))];
    }

    internal sealed class Choice(PermissionRow permission, bool granted)
    {
        internal PermissionRow Permission { get; } = permission;
        internal PermissionLocation Location { get; } = permission.Location ?? PermissionLocation.ForImported(permission);
        internal bool InitiallyGranted { get; } = granted;
        internal bool Granted { get; set; } = granted;
        public string Key => Permission.Key;
        public string Label => Permission.ActionLabel ?? Permission.Name;
        public string Breadcrumb => string.Join(" › ", Location.Path.Select(branch => branch.Name));
    }

    internal sealed class Node(string label, Node[] children, Choice[] permissions, bool isRoot)
    {
        public string Label { get; } = label;
        public IReadOnlyList<Node> Children { get; } = children;
        /// <summary>
        /// Only the root starts expanded and selected.
        /// </summary>
        public bool IsExpanded { get; set; } = isRoot;
        public bool IsSelected { get; set; } = isRoot;
        internal Choice[] Permissions { get; } = permissions;
    }

    /// <summary>
    /// IgnoreNonSpace makes accents irrelevant, so "armazens" matches "Armazéns".
    /// </summary>
    private static bool Contains(string value, string query) =>
        CultureInfo.CurrentCulture.CompareInfo.IndexOf(value, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
}
