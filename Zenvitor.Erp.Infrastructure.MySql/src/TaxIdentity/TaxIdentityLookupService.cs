using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenvitor.Erp.Application.TaxIdentity;

namespace Zenvitor.Erp.Infrastructure.MySql.TaxIdentity;

/// <summary>
/// Looks a tax number up in the register of its country: Angola's taxpayer register (AO) and, for
/// Portugal (PT), the EU VAT register. The registers are outside services; their addresses come from
/// tax-identity-lookup.json in the workstation's connection folder, written by hand (nothing in the
/// product writes it; its two settings are the properties of <see cref="Settings"/>).
/// Nothing is written to the record.
/// </summary>
public sealed class TaxIdentityLookupService : ITaxIdentityLookupService
{
    /// <summary>The register addresses. A blank address leaves that country's lookup unavailable.</summary>
    public sealed record Settings
    {
        public string AngolaRegisterAddress { get; init; } = "";
        public string EuVatRegisterAddress { get; init; } = "";
    }

    public static string DefaultSettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor ERP", "Connection", "tax-identity-lookup.json");

    /// <summary>Redirects are off so a lookup never leaves the configured register.</summary>
    private static readonly HttpClient DefaultHttp = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(12) };
    private readonly string settingsPath;
    private readonly HttpClient http;

    public TaxIdentityLookupService(string settingsPath, HttpClient? httpClient = null) { this.settingsPath = settingsPath; http = httpClient ?? DefaultHttp; }

    /// <summary>The settings file is read at each lookup, so a change to it applies without a restart.</summary>
    public static TaxIdentityLookupService CreateDefault() => new(DefaultSettingsPath);

    public async Task<TaxIdentityLookupResult> LookupAsync(string countryCode, string nif, CancellationToken cancellationToken = default)
    {
        var country = (countryCode ?? "").Trim().ToUpperInvariant();
        var number = string.Concat((nif ?? "").Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
        var result = new TaxIdentityLookupResult { CountryCode = country, Nif = number, CheckedAtUtc = DateTimeOffset.UtcNow };
        if (country is not ("AO" or "PT"))
            return result with { Status = TaxIdentityLookupStatus.UnsupportedCountry, Message = "A consulta do NIF está disponível para Angola e Portugal." };
        var angola = country == "AO";
        result = angola
            ? result with { Provider = "AGT — Administração Geral Tributária", Scope = "Registo de contribuintes de Angola" }
            : result with { Provider = "VIES — Comissão Europeia", Scope = "Registo de IVA intra-UE" };
        if (!(angola ? AngolanNif(number) : PortugueseNif(number)))
            return result with { Status = TaxIdentityLookupStatus.InvalidInput, Message = angola
                ? "O NIF angolano tem 10 dígitos, ou 9 dígitos, 2 letras e 3 dígitos."
                : "O NIF português tem 9 dígitos e um dígito de controlo válido." };
        try
        {
            Settings? settings = File.Exists(settingsPath)
                ? JsonSerializer.Deserialize<Settings>(await File.ReadAllTextAsync(settingsPath, cancellationToken), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                : null;
            var address = angola ? settings?.AngolaRegisterAddress : settings?.EuVatRegisterAddress;
            if (string.IsNullOrWhiteSpace(address))
                return result with { Status = TaxIdentityLookupStatus.Unavailable, Message = "A consulta do NIF não está configurada neste posto. Contacte o Administrador." };
            // Angola: GET {address}{nif}. EU VAT register: GET {address}ms/PT/vat/{nif}.
            var uri = new Uri(new Uri(address.TrimEnd('/') + "/"), angola ? number : "ms/PT/vat/" + number);
            using var response = await http.GetAsync(uri, cancellationToken);
            if (angola && response.StatusCode == HttpStatusCode.NotFound)
                return result with { Status = TaxIdentityLookupStatus.NotFound, Message = "O NIF não consta do registo de contribuintes de Angola." };
            if (!response.IsSuccessStatusCode)
                return result with { Status = TaxIdentityLookupStatus.Unavailable, Message = "O serviço de consulta não respondeu. Tente novamente mais tarde." };
            var reply = await response.Content.ReadFromJsonAsync<Reply>(cancellationToken) ?? new Reply();
            // The EU VAT register only confirms numbers registered for intra-EU VAT; any other
            // number may still exist in the national register.
            if (!angola && reply.IsValid != true)
                return result with { Status = TaxIdentityLookupStatus.NotRegisteredForEuVat, Message = "O NIF não está registado para IVA intra-UE; a identidade não foi confirmada." };
            return result with
            {
                Status = TaxIdentityLookupStatus.Found, Message = "Registo localizado. Confirme os dados devolvidos antes de os utilizar.",
                Name = reply.Name ?? "", Address = reply.Address ?? "", Locality = reply.Locality ?? "", Province = reply.Province ?? "",
                Country = reply.Country ?? "", Phone = reply.Phone ?? "", Email = reply.Email ?? ""
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException or UriFormatException
                                           || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return result with { Status = TaxIdentityLookupStatus.Unavailable, Message = "O serviço de consulta não respondeu. Tente novamente mais tarde." };
        }
    }

    private static bool AngolanNif(string value) => Regex.IsMatch(value, @"^(\d{10}|\d{9}[A-Z]{2}\d{3})$");

    /// <summary>Nine digits; the last is 11 minus the weighted sum (weights 9 to 2) modulo 11, or 0 when that is 10 or 11.</summary>
    private static bool PortugueseNif(string value)
    {
        if (!Regex.IsMatch(value, @"^\d{9}$")) return false;
        var sum = 0;
        for (var i = 0; i < 8; i++) sum += (value[i] - '0') * (9 - i);
        var check = 11 - sum % 11;
        return value[8] - '0' == (check >= 10 ? 0 : check);
    }

    private sealed record Reply
    {
        public bool? IsValid { get; init; }
        public string? Name { get; init; }
        public string? Address { get; init; }
        public string? Locality { get; init; }
        public string? Province { get; init; }
        public string? Country { get; init; }
        public string? Phone { get; init; }
        public string? Email { get; init; }
    }
}
