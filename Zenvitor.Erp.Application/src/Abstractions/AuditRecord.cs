/*
 * An immutable audit entry that records an action and its outcome against a company, user,
 * terminal and correlation id, with string metadata.
 */
namespace Zenvitor.Erp.Application.Abstractions;

public sealed record AuditRecord(
    DateTime OccurredAtUtc,
    ulong CompanyId,
    ulong UserId,
    ulong TerminalId,
    string Category,
    string Action,
    string Outcome,
    string CorrelationId,
    IReadOnlyDictionary<string, string> Metadata);
