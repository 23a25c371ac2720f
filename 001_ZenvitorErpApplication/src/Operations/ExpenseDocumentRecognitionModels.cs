namespace Zenvitor.Erp.Application.Operations;

public sealed record ExpenseDocumentRecognition
{
    /// <summary>
    /// Unset properties default to empty strings and lists rather than null.
    /// </summary>
    public string FileName { get; init; } = "";
    public string MediaType { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public int PageCount { get; init; }
    public IReadOnlyList<ExpenseRecognizedLine> Lines { get; init; } = [];
    public IReadOnlyList<ExpenseDocumentSuggestion> Suggestions { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that base type also catch
/// unreadable-document failures.
/// </summary>
public sealed class ExpenseDocumentReadException : InvalidOperationException
{
    public ExpenseDocumentReadException(string message) : base(message)
    {
    }
}
