/*
 * Hashes and verifies passwords in ASP.NET Core Identity's V3 format, with a private record
 * wrapping the user id as the subject. Verification results are mapped onto a local three-state
 * outcome. Each instance fixes its iteration count when it is constructed.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace Zenvitor.Erp.Security.Passwords;

public sealed class ErpPasswordHasher
{
    private readonly PasswordHasher<PasswordSubject> _hasher;

    public ErpPasswordHasher(int iterationCount = 210_000)
    {
        // Counts below 100,000 are rejected; the default of 210,000 passes.
        if (iterationCount < 100_000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(iterationCount),
                "O número de iterações não pode ser inferior ao mínimo de segurança definido.");
        }

        _hasher = new PasswordHasher<PasswordSubject>(
            Options.Create(new PasswordHasherOptions
            {
                CompatibilityMode = PasswordHasherCompatibilityMode.IdentityV3,
                IterationCount = iterationCount
            }));
    }

    public string Hash(ulong userId, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        return _hasher.HashPassword(new PasswordSubject(userId), password);
    }

    public PasswordVerificationOutcome Verify(
        ulong userId,
        string hash,
        string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hash);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        // SuccessRehashNeeded comes back when the stored hash was made with weaker settings, such
        // as fewer iterations than this instance uses. Callers should then store a new Hash
        // result. Any other result counts as failure.
        return _hasher.VerifyHashedPassword(new PasswordSubject(userId), hash, password) switch
        {
            PasswordVerificationResult.Success =>
                PasswordVerificationOutcome.Succeeded,

            PasswordVerificationResult.SuccessRehashNeeded =>
                PasswordVerificationOutcome.SucceededRehashRequired,

            _ =>
                PasswordVerificationOutcome.Failed
        };
    }

    private sealed record PasswordSubject(ulong UserId);
}

public enum PasswordVerificationOutcome
{
    Failed = 0,
    Succeeded = 1,
    SucceededRehashRequired = 2
}
