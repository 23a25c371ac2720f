/*
 * Distinct InvalidOperationException subtype carrying only a message, so callers can catch it
 * separately.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed class ArticleMovementRuleException : InvalidOperationException
{
    public ArticleMovementRuleException(string message) : base(message)
    {
    }
}
