/*
 * Bundles a family catalog entry with its subfamily count, total item count and item list.
 */
using System.Collections.Generic;
namespace Zenvitor.Erp.Application.Operations;

public sealed record FamilyCatalogDetails(
    FamilyCatalogEntry Entry,
    int Subfamilies,
    long TotalItems,
    IReadOnlyList<FamilyCatalogItem> Items)
{
    public const int PageSize = 100;
}
