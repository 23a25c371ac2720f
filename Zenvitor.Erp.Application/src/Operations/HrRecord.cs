/*
 * Base record giving each HR record an Id and a Version, both zero until set.
 */
namespace Zenvitor.Erp.Application.Operations;

public abstract record HrRecord {
    public long Id { get; init; }
    public int Version { get; init; }
}
