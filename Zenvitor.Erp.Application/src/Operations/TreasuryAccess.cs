/*
 * Three independent treasury permissions: read, post and configure.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record TreasuryAccess(
	bool CanRead,
	bool CanPost,
	bool CanConfigure);
