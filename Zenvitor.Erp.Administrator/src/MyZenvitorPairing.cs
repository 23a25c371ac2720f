using System.Net.Http.Json;

namespace Zenvitor.Erp.Administrator;

/// <summary>A pairing started with the portal: the address and code the user confirms there before Expires, polled every Interval.</summary>
internal sealed record PairingRequest(Uri Verification, string Code, DateTimeOffset Expires, TimeSpan Interval);

/// <summary>
/// A licence the portal approved. License is null when its file fails LocalLicense.Parse, so it
/// cannot be selected or imported.
/// </summary>
internal sealed record ApprovedLicense(string Id, string Description, LocalLicense? License)
{
    public bool Selected { get; set; }
}

/// <summary>
/// Client of the MyZenvitor portal, the licence server. Its address is a setting, the environment
/// variable ZENVITOR_MYZENVITOR_URL; the code names none. JSON over HTTP:
///   POST pairing {company, taxId, idSol}       → {verification, code, expiresIn, interval} (seconds)
///   GET  pairing/{code}                        → {status: pending|approved|refused|expired, message,
///                                                 licenses: [{id, description, content}]} (content: the licence file)
///   POST pairing/{code}/complete {licenses}    → 2xx once the imported licences are confirmed
/// </summary>
internal sealed class MyZenvitorPairing(Uri address)
{
    internal const string Setting = "ZENVITOR_MYZENVITOR_URL";
    /// <summary>Redirects are off so a request never leaves the configured portal.</summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };

    internal static MyZenvitorPairing FromSettings() =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(Setting), UriKind.Absolute, out var address)
            ? new(new Uri(address.AbsoluteUri.TrimEnd('/') + "/"))
            : throw new InvalidOperationException("O endereço do MyZenvitor não está configurado neste posto.");

    internal async Task<PairingRequest> StartAsync(string company, string taxId, string? idSol, CancellationToken cancellationToken)
    {
        using var response = await Http.PostAsJsonAsync(new Uri(address, "pairing"), new { company, taxId, idSol }, cancellationToken);
        response.EnsureSuccessStatusCode();
        var started = await response.Content.ReadFromJsonAsync<Started>(cancellationToken);
        if (started is null || !Uri.TryCreate(started.Verification, UriKind.Absolute, out var verification) || string.IsNullOrWhiteSpace(started.Code))
            throw new InvalidOperationException("O MyZenvitor devolveu uma resposta inválida.");
        return new(verification, started.Code, DateTimeOffset.Now.AddSeconds(started.ExpiresIn), TimeSpan.FromSeconds(Math.Max(started.Interval, 1)));
    }

    /// <summary>Empty while the portal waits for the user; the approved licences once approved. A refusal or an expired code throws with the portal's message.</summary>
    internal async Task<IReadOnlyList<ApprovedLicense>> CheckAsync(PairingRequest pairing, CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(new Uri(address, "pairing/" + Uri.EscapeDataString(pairing.Code)), cancellationToken);
        response.EnsureSuccessStatusCode();
        var state = await response.Content.ReadFromJsonAsync<State>(cancellationToken);
        if (state?.Status == "pending") return [];
        if (state?.Status != "approved") throw new InvalidOperationException(state?.Message ?? "O MyZenvitor não autorizou o pedido.");
        return (state.Licenses ?? []).Select(item => new ApprovedLicense(item.Id, item.Description, Parse(item.Content))).ToArray();
    }

    internal async Task CompleteAsync(PairingRequest pairing, string[] licenseIds, CancellationToken cancellationToken)
    {
        using var response = await Http.PostAsJsonAsync(new Uri(address, "pairing/" + Uri.EscapeDataString(pairing.Code) + "/complete"),
            new { licenses = licenseIds }, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private static LocalLicense? Parse(string content)
    {
        try { return LocalLicense.Parse(content); }
        catch (InvalidOperationException) { return null; }
    }

    private sealed record Started(string Verification, string Code, int ExpiresIn, int Interval);
    private sealed record State(string Status, string? Message, List<Approved>? Licenses);
    private sealed record Approved(string Id, string Description, string Content);
}
