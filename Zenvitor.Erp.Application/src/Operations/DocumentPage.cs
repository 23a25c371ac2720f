/*
 * One page of document list rows with the overall total count.
 */
using System.Collections.Generic;

namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentPage(IReadOnlyList<DocumentListItem> Items, long Total, int Page, int PageSize);
