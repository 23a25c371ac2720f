/*
 * An exception that pairs a short code string with a human-readable message, so callers can branch
 * on the code.
 */
namespace Zenvitor.Migration.Core;

internal sealed class MigrationValidationException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
