namespace Zenvitor.Erp.Application.Operations;

/// <summary>Decisão de emissão.</summary>
public sealed record DocumentIssueGate(bool CanIssue, string Message, string? FiscalPackageVersion);
