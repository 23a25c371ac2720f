/*
 * Immutable record pairing a kind label with an optional string value.
 */
namespace Zenvitor.Shared.Contracts.Migration;

public sealed record AccessCell(string Kind, string? Value);
