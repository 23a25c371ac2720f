namespace Zenvitor.Erp.Application.Accounting;

/// <summary>Um lançamento contabilístico: data, diário, natureza, terceiro e linhas.</summary>
public sealed record AccountingEntry(
    int Id,
    DateOnly Date,
    string Journal,
    string Reference,
    string Description,
    string? Party,
    string? CostCenter,
    IReadOnlyList<AccountingLine> Lines,
    bool Confirmed,
    int? ReversalOf = null,
    bool Reversed = false);
