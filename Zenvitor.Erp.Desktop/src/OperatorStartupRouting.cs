/*
 * Routes operator sign-in. ShowLogin runs the modal LoginWindow and turns its result into a
 * session. RunAsync takes a session from a login delegate and opens the workspace with it. When a
 * session is incomplete, both paths sign the operator out before throwing. RunAsync also signs out
 * and rethrows when opening the workspace fails, so a failed start leaves no signed-in connection
 * behind.
 */
using System.Windows;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop;

/// <summary>
/// Separates profile/authentication routing from Application.Run so failed navigation is testable.
/// </summary>
public static class OperatorStartupRouting
{
    public static async Task<bool> RunAsync(Func<Task<OperatorLoginSession?>> login,
        Func<OperatorLoginSession, Task> openWorkspace)
    {
        var session = await login();
        // A cancelled login returns false without touching any connection.
        if (session is null) return false;
        try
        {
            if (session.Profile.Id <= 0 || string.IsNullOrWhiteSpace(session.Profile.Login))
                throw new InvalidOperationException("Sessão indisponível.");
            await openWorkspace(session);
            return true;
        }
        catch
        {
            // This catch covers both the profile check and any openWorkspace failure; the original
            // exception still propagates to the caller.
            session.Connection.Operators.SignOut();
            throw;
        }
    }

    public static OperatorLoginSession? ShowLogin(IReadOnlyList<OperationalCompanyProfile> companies,
        OperationalCompanyProfile? initial = null,
        Func<OperationalCompanyProfile, CancellationToken, Task<OperatorWorkspaceConnection>>? factory = null,
        Window? owner = null)
    {
        var window = new LoginWindow(companies, initial, factory);
        if (owner is not null) window.Owner = owner;
        // Any dialog result other than an explicit true, including a window closed without
        // confirming, counts as cancel.
        if (window.ShowDialog() is not true) return null;
        var company = window.Company;
        var connection = window.Connection;
        var profile = window.AuthenticatedProfile;
        var summary = window.VerifiedSummary;
        if (company is null || connection is null || profile is null || summary is null)
        {
            // The connection may exist even when another part is missing, so it is signed out
            // before the exception.
            window.Connection?.Operators.SignOut();
            throw new InvalidOperationException("Sessão indisponível.");
        }
        return new(company, connection, profile, summary) { Companies = window.ViewModel.Companies };
    }
}
