/*
 * Supplies the current UTC time through an interface that callers can substitute.
 */
namespace Zenvitor.Erp.Application.Abstractions;

public interface IClock
{
    DateTime UtcNow { get; }
}
