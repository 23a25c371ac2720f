/*
 * Describes one queued job: its identity, idempotency key, execution context, JSON payload and UTC
 * request time.
 */
using Zenvitor.Erp.Application.Context;

namespace Zenvitor.Erp.Application.BackgroundJobs;

public sealed record BackgroundJobRequest(Guid JobId, string JobType, string IdempotencyKey, ErpExecutionContext Context, string PayloadJson, DateTime RequestedAtUtc);
