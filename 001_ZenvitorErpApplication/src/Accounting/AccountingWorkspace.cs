using Zenvitor.Erp.Application.Common;
using Zenvitor.Erp.Domain.Accounting;

namespace Zenvitor.Erp.Application.Accounting;

/// <summary>
/// Two workspaces are equal only when both Access and Book compare equal.
/// </summary>
public sealed record AccountingWorkspace(
    AccountingAccess Access,
    AccountingBook Book);
