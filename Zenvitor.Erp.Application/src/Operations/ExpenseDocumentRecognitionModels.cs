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

/// <summary>One line of text read from the document, with the page it stands on.</summary>
public sealed record ExpenseRecognizedLine(int Page, string Text);

/// <summary>A value proposed for one field, with the page and text it was read from.</summary>
public sealed record ExpenseDocumentSuggestion(ExpenseDocumentField Field, string Value, int Page, string Evidence);
