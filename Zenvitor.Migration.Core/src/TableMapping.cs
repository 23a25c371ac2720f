namespace Zenvitor.Migration.Core;
/// <summary>
/// Link the validated source table with the current target table and its structurally permitted columns.
/// </summary>
internal sealed record TableMapping(Zenvitor.Shared.Contracts.Migration.AccessTableExport Source, TargetTable Target, IReadOnlyList<TargetColumn> Columns, string? RowsPath);
