/*
 * Checks the ERP password hasher and the permission authorizer in memory, with no database.
 */
using Zenvitor.Erp.Application.Context;
using Zenvitor.Erp.Security.Authorization;
using Zenvitor.Erp.Security.Passwords;

namespace Zenvitor.Tests;

public class SecurityTests
{
    [Fact]
    public void Password_hash_verifies_and_a_wrong_password_or_older_hash_is_told_apart()
    {
        // 100_000 is the lowest value the constructor accepts; 99_999 throws below.
        var hasher = new ErpPasswordHasher(100_000);
        var hash = hasher.Hash(7, "Segredo#2026");
        Assert.Equal(PasswordVerificationOutcome.Succeeded, hasher.Verify(7, hash, "Segredo#2026"));
        Assert.Equal(PasswordVerificationOutcome.Failed, hasher.Verify(7, hash, "segredo#2026"));
        // A default-constructed hasher accepts this hash but asks for a rehash, so its default
        // setting differs from 100_000.
        Assert.Equal(PasswordVerificationOutcome.SucceededRehashRequired, new ErpPasswordHasher().Verify(7, hash, "Segredo#2026"));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ErpPasswordHasher(99_999));
    }

    [Fact]
    public async Task Authorizer_allows_only_codes_in_the_context()
    {
        // Only codes in the context's set are allowed; sales.void is not in it.
        var context = new ErpExecutionContext(1, 1, 1, 1, 1, "c", new HashSet<string> { "sales.post" });
        var authorizer = new PermissionAuthorizer();
        Assert.True(await authorizer.IsAllowedAsync(context, "sales.post"));
        Assert.False(await authorizer.IsAllowedAsync(context, "sales.void"));
    }
}
