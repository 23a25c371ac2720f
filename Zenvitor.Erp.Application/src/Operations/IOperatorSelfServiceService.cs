/*
 * Declares the operator self-service contract (sign-in, reading and changing one's own password,
 * sign-out, listing login choices) with a static password policy; results report success and a
 * user-facing message.
 */
namespace Zenvitor.Erp.Application.Operations;

public sealed record OperatorProfile(
    int Id,
    string Login,
    string DisplayName,
    string Email,
    string ProfileName)
{
    /// <summary>
    /// When null, ShouldRemind never reminds.
    /// </summary>
    public DateTimeOffset? PasswordChangedAtUtc { get; init; }
}

public static class OperatorPasswordPolicy
{
    public const string NewPasswordError = "A nova senha deve conter entre 4 e 128 dígitos (0–9).";
    public const string Reminder = "A sua senha foi alterada há mais de 3 meses. Pode alterá-la no menu do operador.";

    /// <summary>
    /// A null value fails; otherwise 4 to 128 characters, each an ASCII digit, so "0123" passes and
    /// "12a4" fails.
    /// </summary>
    public static bool IsValidNewPassword(string? password) =>
        password is { Length: >= 4 and <= 128 } && password.All(char.IsAsciiDigit);

    /// <summary>
    /// Reminds only when a change time exists and now lies past it plus three calendar months, e.g.
    /// changed 31 January, reminder after 30 April.
    /// </summary>
    public static bool ShouldRemind(DateTimeOffset? changedAtUtc, DateTimeOffset nowUtc) =>
        changedAtUtc is { } changed && nowUtc > changed && nowUtc > changed.AddMonths(3);
}

public sealed record OperatorLoginResult(
    OperatorProfile? Profile,
    string Message,
    bool Succeeded);

public sealed record OperatorActionResult(
    bool Succeeded,
    string Message);

public sealed record OperatorLoginChoice(
    int Id,
    string Login,
    string DisplayName,
    string ProfileName,
    bool CanSignIn,
    string Status);

/// <summary>
/// Port interno: o operador autentica-se e consulta/altera a própria senha.
/// </summary>
public interface IOperatorSelfServiceService
{
    Task<OperatorLoginResult> AuthenticateAsync(
        string login,
        string password,
        CancellationToken cancellationToken = default);

    Task<OperatorProfile?> GetProfileAsync(
        CancellationToken cancellationToken = default);

    Task<OperatorActionResult> ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default);

    void SignOut();

    /// <summary>
    /// Default body returns an empty list, so implementations need not override it.
    /// </summary>
    Task<IReadOnlyList<OperatorLoginChoice>> ListLoginChoicesAsync(
        CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<OperatorLoginChoice>>(Array.Empty<OperatorLoginChoice>());
}
