/*
 * Drives a login screen. Picking a company asks the factory for a workspace connection, lists the
 * users who can sign in, filters them by a search text and then authenticates the chosen user with
 * a password. Each company load raises a revision counter and replaces a cancellation source
 * linked to the model's lifetime, so any async step that finds a newer revision or a disposed
 * model signs out its connection and stops. A full sign-in checks availability, authenticates,
 * checks that the profile matches the card, reads a summary and re-reads the profile. Only then
 * does it publish Company, Connection, AuthenticatedProfile and VerifiedSummary, raise
 * Authenticated and mark the connection as handed over. Each state change raises PropertyChanged
 * for the properties derived from it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.Startup;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop.ViewModels;

public sealed class LoginViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Called once per company load with that load's token. The connection it returns becomes
    /// _connection only if the load is still current.
    /// </summary>
    private readonly Func<OperationalCompanyProfile, CancellationToken, Task<OperatorWorkspaceConnection>> _factory;
    /// <summary>
    /// When set, it is awaited before every authentication. Apart from cancellation, any exception
    /// it throws ends the sign-in with an error status.
    /// </summary>
    private readonly Func<OperationalCompanyProfile, CancellationToken, Task>? _availabilityCheck;
    /// <summary>
    /// Parent of every selection source. Cancelling it in Dispose stops every load and sign-in
    /// still running.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Replaced on each load. Authentication reuses its token, so cancelling it also stops a
    /// sign-in.
    /// </summary>
    private CancellationTokenSource? _selectionCancellation;
    private OperationalCompanyProfile? _company;
    /// <summary>
    /// The working connection for the loaded company. The public Connection is set only once a full
    /// sign-in succeeds.
    /// </summary>
    private OperatorWorkspaceConnection? _connection;
    private LoginUserCard? _selectedUser;
    /// <summary>
    /// Every card that can sign in. _users holds the subset that matches Search.
    /// </summary>
    private IReadOnlyList<LoginUserCard> _allUsers = [];
    private IReadOnlyList<LoginUserCard> _users = [];
    private bool _loading;
    private bool _authenticating;
    private bool _error;
    private bool _disposed;
    /// <summary>
    /// Set once a sign-in hands over the connection. It keeps CanSubmit false and stops Dispose
    /// from signing that connection out.
    /// </summary>
    private bool _transferred;
    /// <summary>
    /// True while SelectCompany swaps the list, so a selection reset raised by the view during the
    /// swap is ignored.
    /// </summary>
    private bool _updatingCompanies;
    /// <summary>
    /// Raised by each load and by Dispose. Async steps compare it with the value they captured to
    /// find out whether they are stale.
    /// </summary>
    private int _revision;
    private string _search = "";
    private string _status = "Seleccione a empresa para continuar.";

    /// <summary>
    /// The task of the latest company load, so callers can await it.
    /// </summary>
    public Task PendingLoad { get; private set; } = Task.CompletedTask;

    public LoginViewModel(
        IReadOnlyList<OperationalCompanyProfile> companies,
        Func<OperationalCompanyProfile, CancellationToken, Task<OperatorWorkspaceConnection>> factory,
        Func<OperationalCompanyProfile, CancellationToken, Task>? availabilityCheck = null)
    {
        // Copied into a new array, so later changes to the caller's list are not seen.
        Companies = companies.ToArray();
        _factory = factory;
        _availabilityCheck = availabilityCheck;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? SecretResetRequested;
    public event Action? Authenticated;
    public event Action<Exception>? ConnectionFailed;

    public IReadOnlyList<OperationalCompanyProfile> Companies { get; private set; }
    public IReadOnlyList<LoginUserCard> Users { get => _users; private set { _users = value; Changed(); Changed(nameof(UserCountText)); Changed(nameof(IsEmpty)); } }

    public OperationalCompanyProfile? SelectedCompany
    {
        get => _company;
        set
        {
            // Ignored when disposed, while authenticating, during a list swap, or when the value
            // does not change.
            if (_disposed || IsAuthenticating || _updatingCompanies || Equals(value, _company)) return;
            // A company outside Companies is rejected. Null is accepted and clears the loaded
            // users.
            if (value is not null && !Companies.Contains(value)) return;
            _company = value;
            Changed();
            // The load is started here without being awaited. Its task is kept in PendingLoad.
            PendingLoad = LoadCompanyAsync();
        }
    }

    internal void SelectCompany(IReadOnlyList<OperationalCompanyProfile> companies, OperationalCompanyProfile? selected)
    {
        // The selection must be in the new list, so a null selection is rejected unless the list
        // holds null.
        if (_disposed || IsAuthenticating || !companies.Contains(selected)) return;
        _updatingCompanies = true;
        try { Companies = companies; Changed(nameof(Companies)); }
        finally { _updatingCompanies = false; }
        // For the same company, the change is raised again so the view picks the selection back up
        // after the swap, and nothing is reloaded.
        if (Equals(selected, _company)) { Changed(nameof(SelectedCompany)); return; }
        SelectedCompany = selected;
    }

    public LoginUserCard? SelectedUser
    {
        get => _selectedUser;
        set
        {
            if (_disposed || IsAuthenticating || ReferenceEquals(value, _selectedUser)) return;
            // Only cards from the current filtered list that can sign in are accepted.
            if (value is not null && (!Users.Contains(value) || !value.CanSignIn)) return;
            _selectedUser = value;
            // Changing the user signs out any session on the connection and asks the view to clear
            // the password box.
            _connection?.Operators.SignOut();
            SecretResetRequested?.Invoke();
            Changed(); Changed(nameof(SelectedName)); Changed(nameof(PasswordCaption)); Changed(nameof(CanSubmit));
            // While a load is running, the loading message stays in place.
            if (!IsLoading) SetStatus(value is null ? "Seleccione o utilizador para continuar." : "Introduza a palavra-passe para entrar.", false);
        }
    }

    public string Search
    {
        get => _search;
        // Each change filters the list again, which may clear the selected user.
        set { if (_search == value) return; _search = value; Changed(); FilterUsers(); }
    }

    public bool IsLoading { get => _loading; private set { _loading = value; Changed(); NotifyState(); } }
    public bool IsAuthenticating { get => _authenticating; private set { _authenticating = value; Changed(); NotifyState(); } }
    public bool IsBusy => IsLoading || IsAuthenticating;
    public bool CanChooseCompany => !IsAuthenticating;
    public bool CanChooseUser => !IsBusy;
    /// <summary>
    /// This needs a loaded connection. That guarantees the non-null fields that AuthenticateAsync
    /// reads.
    /// </summary>
    public bool CanSubmit => !IsBusy && !_disposed && !_transferred && _connection is not null && SelectedUser is { CanSignIn: true };
    /// <summary>
    /// False while loading, so an empty list shows as loading instead of empty.
    /// </summary>
    public bool IsEmpty => !IsLoading && Users.Count == 0;
    public bool HasError { get => _error; private set { _error = value; Changed(); } }
    public string Status { get => _status; private set { _status = value; Changed(); } }
    public string SelectedName => SelectedUser?.DisplayName ?? "Nenhum utilizador seleccionado";
    public string PasswordCaption => SelectedUser is null ? "Palavra-passe" : "Palavra-passe de " + SelectedName;

    public string UserCountText
    {
        get
        {
            if (IsLoading) return "A carregar utilizadores…";
            if (_allUsers.Count == 0) return "Sem utilizadores disponíveis";
            var countText = Users.Count == _allUsers.Count
                ? $"{Users.Count} utilizadores disponíveis"
                : $"{Users.Count} de {_allUsers.Count} utilizadores disponíveis";
            // With 500 cards of which 12 match, this gives "12 de 500 utilizadores disponíveis ·
            // limite de 500".
            return countText + (_allUsers.Count >= 500 ? " · limite de 500" : "");
        }
    }

    public OperatorWorkspaceConnection? Connection { get; private set; }

    /// <summary>
    /// Exposes the connection before any hand-over, for the password change flow.
    /// </summary>
    internal OperatorWorkspaceConnection? ActiveConnectionForPasswordChange => _connection;
    public OperatorProfile? AuthenticatedProfile { get; private set; }
    public OperationalSummary? VerifiedSummary { get; private set; }
    public OperationalCompanyProfile? Company { get; private set; }
    public Task ReloadAsync()
    {
        if (_disposed || IsAuthenticating) return Task.CompletedTask;
        PendingLoad = LoadCompanyAsync();
        return PendingLoad;
    }

    private async Task LoadCompanyAsync()
    {
        // The company and the new revision are captured before any await. Later steps check them
        // against the live fields.
        var company = _company;
        var revision = ++_revision;
        // Cancels the previous load, or a sign-in using its token, before replacing the source.
        _selectionCancellation?.Cancel();
        _selectionCancellation?.Dispose();
        _selectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _selectionCancellation.Token;
        // The old connection is signed out and dropped, and any published result is cleared.
        _connection?.Operators.SignOut();
        _connection = null;
        ClearResult();
        _selectedUser = null;
        // Written to the field, not through Search, so FilterUsers does not run on an empty list.
        // The change is raised below.
        _search = "";
        _allUsers = [];
        Users = [];
        SecretResetRequested?.Invoke();
        Changed(nameof(Search)); Changed(nameof(SelectedUser)); Changed(nameof(SelectedName)); Changed(nameof(PasswordCaption));
        IsLoading = company is not null;
        SetStatus(company is null ? "A empresa deve ser disponibilizada pelo Administrador." : "A obter os utilizadores da empresa…", false);
        // With no company there is nothing to fetch, and IsLoading is already false.
        if (company is null) { NotifyState(); return; }
        OperatorWorkspaceConnection? created = null;
        try
        {
            created = await _factory(company, token);
            // A newer load or Dispose happened during the await, so this connection is discarded.
            if (!IsCurrent(revision)) { created.Operators.SignOut(); return; }
            var choices = await created.Operators.ListLoginChoicesAsync(token);
            if (!IsCurrent(revision)) { created.Operators.SignOut(); return; }
            _connection = created;
            // Choices that cannot sign in are dropped before any filtering.
            _allUsers = choices.Select(choice => new LoginUserCard(choice)).Where(card => card.CanSignIn).ToArray();
            FilterUsers();
            SetStatus(_allUsers.Count == 0 ? "Não existem utilizadores disponíveis para entrar. Confirme as contas activas e os acessos no Administrador." : "Seleccione o utilizador para continuar.", false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            created?.Operators.SignOut();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            created?.Operators.SignOut();
            if (IsCurrent(revision) && !token.IsCancellationRequested)
            {
                SetStatus("Não foi possível obter os utilizadores. Confirme a ligação e os acessos no Administrador.", true);
                ConnectionFailed?.Invoke(exception);
            }
        }
        finally { if (IsCurrent(revision)) IsLoading = false; }
    }

    /// <summary>
    /// True only when the whole sequence finishes and the connection is handed over.
    /// </summary>
    public async Task<bool> SignInAsync(string password) => await AuthenticateAsync(password, finish: true) is not null;

    /// <summary>
    /// Stops once the password is verified. The connection stays signed in without being published,
    /// until EndPasswordChange signs it out.
    /// </summary>
    public Task<OperatorProfile?> AuthenticateForPasswordChangeAsync(string password)
        => AuthenticateAsync(password, finish: false);

    private async Task<OperatorProfile?> AuthenticateAsync(string password, bool finish)
    {
        if (!CanSubmit) return null;
        if (string.IsNullOrEmpty(password)) { SetStatus("Introduza a palavra-passe.", true); return null; }
        var connection = _connection!;
        var company = _company!;
        var user = _selectedUser!;
        // Captured but not raised. Only a new load or Dispose makes it stale.
        var revision = _revision;
        var token = _selectionCancellation!.Token;
        IsAuthenticating = true;
        SetStatus("A confirmar o acesso…", false);
        // The password has already been passed in, so the box is cleared right away.
        SecretResetRequested?.Invoke();
        try
        {
            if (_availabilityCheck is not null) await _availabilityCheck(company, token);
            if (!IsCurrent(revision) || token.IsCancellationRequested) { connection.Operators.SignOut(); return null; }
            var result = await connection.Operators.AuthenticateAsync(user.Login, password, token);
            if (!IsCurrent(revision)) { connection.Operators.SignOut(); return null; }
            if (!result.Succeeded || result.Profile is null)
            {
                connection.Operators.SignOut();
                SetStatus(string.IsNullOrWhiteSpace(result.Message) ? "Não foi possível confirmar o acesso." : result.Message!, true);
                return null;
            }
            var profile = result.Profile;
            // The profile must match the selected card by Id and by trimmed login, ignoring case.
            // Otherwise the list is treated as stale.
            if (profile.Id != user.Id || !profile.Login.Trim().Equals(user.Login.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                connection.Operators.SignOut();
                SetStatus("A lista de utilizadores mudou. Actualize a lista e tente novamente.", true);
                return null;
            }
            if (!finish) return profile;
            SetStatus("A abrir a empresa…", false);
            var summary = await connection.Reader.GetSummaryAsync(token);
            if (!IsCurrent(revision)) { connection.Operators.SignOut(); return null; }
            // The profile is read again after the summary and must still match the authenticated
            // one.
            var confirmed = await connection.Operators.GetProfileAsync(token);
            if (!IsCurrent(revision) || confirmed is null || confirmed.Id != profile.Id || !confirmed.Login.Equals(profile.Login, StringComparison.OrdinalIgnoreCase))
            {
                connection.Operators.SignOut();
                if (IsCurrent(revision)) SetStatus("A sessão não foi confirmada. Entre novamente.", true);
                return null;
            }
            Company = company;
            Connection = connection;
            AuthenticatedProfile = confirmed;
            VerifiedSummary = summary;
            // Set before IsAuthenticating is cleared, so CanSubmit stays false from here on.
            _transferred = true;
            IsAuthenticating = false;
            SetStatus("Acesso confirmado.", false);
            Authenticated?.Invoke();
            return confirmed;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            connection.Operators.SignOut();
            return null;
        }
        catch (MySqlStartupException exception)
        {
            connection.Operators.SignOut();
            if (IsCurrent(revision) && !token.IsCancellationRequested)
            {
                SetStatus("Não foi possível estabelecer a ligação ao MySQL. Confirme o servidor no Administrador.", true);
                ConnectionFailed?.Invoke(exception);
            }
            return null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            connection.Operators.SignOut();
            if (IsCurrent(revision)) SetStatus("Não foi possível abrir a empresa. Confirme a ligação e tente novamente.", true);
            return null;
        }
        finally { if (IsCurrent(revision)) IsAuthenticating = false; }
    }

    /// <summary>
    /// Signs out the session whether or not the password was saved.
    /// </summary>
    public void EndPasswordChange(bool saved)
    {
        if (_disposed) return;
        _connection?.Operators.SignOut();
        SecretResetRequested?.Invoke();
        SetStatus(saved ? "Palavra-passe alterada. Entre com a nova palavra-passe." : "Introduza a palavra-passe para entrar.", false);
    }

    private void FilterUsers()
    {
        var search = Search.Trim();
        // IgnoreNonSpace ignores diacritics, so "jose" matches "José".
        var comparer = CultureInfo.GetCultureInfo("pt-PT").CompareInfo;
        // Display name, login and profile name are joined with spaces and searched as one string.
        Users = search.Length == 0 ? _allUsers : _allUsers.Where(user => comparer.IndexOf(user.DisplayName + " " + user.Login + " " + user.ProfileName, search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToArray();
        // Clearing through the setter also signs out and clears the password box.
        if (_selectedUser is not null && !Users.Contains(_selectedUser)) SelectedUser = null;
    }

    private void SetStatus(string message, bool error) { Status = message; HasError = error; }

    public void SetFeedback(string message, bool error = false)
    {
        if (!_disposed) SetStatus(message, error);
    }

    /// <summary>
    /// Always false after Dispose, because Dispose also raises the revision.
    /// </summary>
    private bool IsCurrent(int revision) => !_disposed && revision == _revision;
    private void ClearResult() { Company = null; Connection = null; AuthenticatedProfile = null; VerifiedSummary = null; }
    private void NotifyState() { foreach (var name in new[] { nameof(IsBusy), nameof(CanChooseCompany), nameof(CanChooseUser), nameof(CanSubmit), nameof(IsEmpty), nameof(UserCountText) }) Changed(name); }
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Makes every pending continuation see itself as stale.
        _revision++;
        _lifetime.Cancel();
        _selectionCancellation?.Cancel();
        // A handed-over connection belongs to whoever took Connection, so it is left signed in.
        if (!_transferred) _connection?.Operators.SignOut();
        // Sources are cancelled above before they are disposed here.
        _selectionCancellation?.Dispose();
        _lifetime.Dispose();
        SecretResetRequested?.Invoke();
    }
}
