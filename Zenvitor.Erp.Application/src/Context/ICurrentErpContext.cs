/*
 * Exposes the current ErpExecutionContext through a single read-only property.
 */
namespace Zenvitor.Erp.Application.Context;

public interface ICurrentErpContext
{
    ErpExecutionContext Current { get; }
}
