/*
 * Identifies a source document, its expected version and snapshot hash, and the line keys to leave
 * out.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.Erp.Application.Operations;

public sealed record DocumentTransformSource(DocumentKey Key, long? ExpectedVersion, string? ExpectedSnapshotSha256, IReadOnlyList<Guid> ExcludedLineKeys);
