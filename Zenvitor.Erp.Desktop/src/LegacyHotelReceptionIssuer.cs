/*
 * Launches an external issuing executable for a reviewed hotel folio, but only after a chain of
 * checks. OpenAsync validates the preview, the operator and the connection profile. It then needs
 * exactly one engine binding from the JSON settings file that matches the profile's host, port and
 * database. The executable's own registry settings must point at that same target, and its SHA-256
 * must equal the configured digest. Only then is the process started with positional arguments,
 * and the method returns without waiting for it to exit.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop;

internal sealed class LegacyHotelReceptionIssuer
{
    private const string SettingsFile = "legacy-reception-issuer.json";
    /// <summary>
    /// Database names may hold only letters, digits and underscores, from 1 to 64 characters.
    /// </summary>
    private static readonly Regex DatabaseName = new("^[A-Za-z0-9_]{1,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Host names may hold only letters, digits, dots and hyphens, up to 253 characters.
    /// </summary>
    private static readonly Regex HostName = new("^[A-Za-z0-9.-]{1,253}$", RegexOptions.CultureInvariant);
    private readonly OperationalConnectionProfile _profile;
    /// <summary>
    /// One entry of the JSON settings array. Sha256 must be 64 characters and is compared
    /// case-insensitively.
    /// </summary>
    private sealed record EngineBinding(string Host, uint Port, string Database, int CompanyAlias, string Executable, string Sha256);
    public LegacyHotelReceptionIssuer(OperationalConnectionProfile profile) => _profile = profile;

    public async Task OpenAsync(Zenvitor.Erp.Application.Operations.HotelReceptionPreview reviewed, int operatorId, CancellationToken token)
    {
        // DocumentTypeId only has to be nonzero, while the other ids must be positive. Any failed
        // condition throws before the file is read.
        if (!_profile.AllowEntityEditing || !reviewed.CanPrepare || reviewed.DocumentTypeId == 0 || reviewed.BillingEntityId <= 0 || reviewed.Stay.Id <= 0 || operatorId <= 0 || !DatabaseName.IsMatch(_profile.Database) || !HostName.IsMatch(_profile.Host))
            throw new Zenvitor.Erp.Application.Operations.HotelOperationException("O fólio, o operador e o destino da emissão têm de estar validados.");
        // The total must lie strictly between 0 and 900000000000 in AKZ, and a single unconfirmed
        // advance entry blocks issuing.
        if (reviewed.Currency != "AKZ" || reviewed.InvoiceTotal <= 0 || reviewed.InvoiceTotal >= 900000000000m || reviewed.Entries.Any(entry => entry.Category == "Adiantamento por validar"))
            throw new Zenvitor.Erp.Application.Operations.HotelOperationException("Reveja a moeda, o total e os adiantamentos antes de abrir a emissão.");
        // Take(2) is enough to tell no match, one match and an ambiguous duplicate apart. The host
        // is compared case-insensitively and the database case-sensitively.
        var matches = (await LoadAsync(token)).Where(item => string.Equals(item.Host, _profile.Host, StringComparison.OrdinalIgnoreCase)
            && item.Port == _profile.Port && string.Equals(item.Database, _profile.Database, StringComparison.Ordinal)).Take(2).ToArray();
        if (matches.Length != 1) throw new Zenvitor.Erp.Application.Operations.HotelOperationException("Configure um perfil VB6 exclusivo para esta base antes de emitir.");
        var engine = matches[0];
        // The executable must be an existing absolute path whose file name is Zenvitor.exe.
        if (engine.CompanyAlias <= 0 || string.IsNullOrWhiteSpace(engine.Executable) || !Path.IsPathFullyQualified(engine.Executable)
            || !string.Equals(Path.GetFileName(engine.Executable), "Zenvitor.exe", StringComparison.OrdinalIgnoreCase) || engine.Sha256 is not { Length: 64 } || !File.Exists(engine.Executable))
            throw new Zenvitor.Erp.Application.Operations.HotelOperationException("Instale o executável VB6 com a integração de recepção e confirme a sua configuração.");
        // The alias selects the registry section; for example, alias 3 reads "ZenvitorERP - 3".
        var settingsSection = $"ZenvitorERP - {engine.CompanyAlias}";
        // A missing DBPort reads as "3306", so that port passes by default.
        if (!string.Equals(Microsoft.VisualBasic.Interaction.GetSetting(settingsSection, "DBCONFIG", "ServerName"), _profile.Host, StringComparison.OrdinalIgnoreCase)
            || Microsoft.VisualBasic.Interaction.GetSetting(settingsSection, "DBCONFIG", "DBPort", "3306") != _profile.Port.ToString(CultureInfo.InvariantCulture)
            || !string.Equals(Microsoft.VisualBasic.Interaction.GetSetting(settingsSection, "DBCONFIG", "DatabaseName"), _profile.Database, StringComparison.Ordinal))
            throw new Zenvitor.Erp.Application.Operations.HotelOperationException("O perfil VB6 aponta para outro destino. A emissão foi interrompida.");
        // FileShare.Read keeps other processes from writing while the stream is open. The stream
        // stays open until the method returns, which covers the launch.
        await using var executable = new FileStream(engine.Executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        // ToHexString yields uppercase hex, hence the case-insensitive comparison.
        var digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(executable, token));
        if (!digest.Equals(engine.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new Zenvitor.Erp.Application.Operations.HotelOperationException("O executável VB6 difere da compilação configurada para a recepção.");
        token.ThrowIfCancellationRequested();
        var startInfo = new System.Diagnostics.ProcessStartInfo(engine.Executable)
        {
            WorkingDirectory = Path.GetDirectoryName(engine.Executable)!, UseShellExecute = false
        };
        // The arguments are positional, so their order matters. For example, alias 7 gives "/E7",
        // and amounts use two decimals in the invariant culture, so 1234.5 becomes "1234.50".
        startInfo.ArgumentList.Add(FormattableString.Invariant($"/E{engine.CompanyAlias}"));
        startInfo.ArgumentList.Add("/HOTELFR");
        startInfo.ArgumentList.Add(_profile.Host);
        startInfo.ArgumentList.Add(_profile.Port.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(_profile.Database);
        startInfo.ArgumentList.Add(reviewed.Stay.Id.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(reviewed.BillingEntityId.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(reviewed.DocumentTypeId.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(operatorId.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(FormattableString.Invariant($"{reviewed.InvoiceTotal:0.00}"));
        startInfo.ArgumentList.Add(FormattableString.Invariant($"{reviewed.Advances:0.00}"));
        // Start returning null is reported as a failure. Disposing the Process object releases the
        // handle but does not end the program.
        using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new Zenvitor.Erp.Application.Operations.HotelOperationException("Não foi possível abrir a emissão no VB6.");
    }

    /// <summary>
    /// Reads the whole binding list on every call. A JSON null yields an empty list, which then
    /// fails the single-match check. Malformed JSON becomes a HotelOperationException, while I/O
    /// errors propagate unchanged.
    /// </summary>
    private static async Task<IReadOnlyList<EngineBinding>> LoadAsync(CancellationToken token)
    {
        var path = Path.Combine(OperationalConnectionProfile.ProfileDirectory, SettingsFile);
        if (!File.Exists(path)) throw new Zenvitor.Erp.Application.Operations.HotelOperationException("A ligação ao motor VB6 para esta base ainda não está configurada.");
        try
        {
            await using var stream = File.OpenRead(path);
            var bindings = await JsonSerializer.DeserializeAsync<EngineBinding[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, token);
            return bindings ?? Array.Empty<EngineBinding>();
        }
        catch (JsonException) { throw new Zenvitor.Erp.Application.Operations.HotelOperationException("A configuração de emissão da recepção não é válida."); }
    }
}
