/*
 * Loads a license file and turns it into a LocalLicense: ReadAsync caps the file size and hands
 * the text to Parse. Parse splits the text into header fields and per-module field lists. It
 * rebuilds a canonical string from the header, compares its SHA-256 with the stored Hash, and
 * checks that today falls within the validity window. Only then does it build and deduplicate the
 * module records.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace Zenvitor.Erp.Administrator;

/// <summary>
/// Immutable local software license envelope. It reads the UTF-8 file, checks the SHA-256 of the
/// canonical header fields and exposes the module records listed in the license.
/// </summary>
internal sealed record LocalLicense(
    string Hash,
    int IdSol,
    int ClientId,
    string ClientName,
    string TaxPayer,
    int NumberOfUsers,
    int NumberOfModules,
    DateTime LicenseStartDate,
    DateTime LicenseEndDate,
    string ClientAddress,
    string ClientCity,
    string ClientCountry,
    string Partner,
    int ParentId,
    IReadOnlyList<LicenseModule> Modules) {
    internal static async Task<LocalLicense> ReadAsync(string path) {
        using FileStream input = File.OpenRead(path);
        // The 1,048,576-byte cap is checked on the stream length before anything is read.
        if (input.Length > 1_048_576) throw new InvalidOperationException("Ficheiro de licença demasiado grande.");
        using StreamReader reader = new(input);
        return Parse(await reader.ReadToEndAsync());
    }

    internal static LocalLicense Parse(string text) {
        // Parse applies the same cap to the UTF-8 byte count, so callers that skip ReadAsync are
        // bounded too.
        if (text.Length == 0 || Encoding.UTF8.GetByteCount(text) > 1_048_576)
            throw new InvalidOperationException("Conteúdo de licença vazio ou demasiado grande.");
        Dictionary<string, string> header = new(StringComparer.OrdinalIgnoreCase);
        List<List<KeyValuePair<string, string>>> raw = [];
        List<KeyValuePair<string, string>>? current = null;
        foreach (string sourceLine in text.Split('\n')) {
            // Trim removes the '\r' left by CRLF endings. The byte-order mark is stripped only
            // when it leads the line.
            string line = sourceLine.Trim().TrimStart('\uFEFF');
            // Lines before the first [Module- marker go to the header. Each marker opens a new
            // module field list.
            if (line.StartsWith("[Module-", StringComparison.OrdinalIgnoreCase)) { current = []; raw.Add(current); continue; }
            int separator = line.IndexOf(':');
            // The separator is the first colon, so "Name: a:b" yields the key Name and the value
            // "a:b". A value of -1 (no colon) or 0 (empty key) skips the line.
            if (separator < 1) continue;
            string key = line[..separator].Trim();
            // UserId lines are dropped before they reach any module list, so they do not shift the
            // positional fallback used for ModuleId.
            if (key.Equals("UserId", StringComparison.OrdinalIgnoreCase)) continue;
            string value = line[(separator + 1)..].Trim();
            // The header keeps the first value for a repeated key. Module lists keep every pair
            // until deduplication below.
            if (current is null) header.TryAdd(key, value); else current.Add(new(key, value));
        }

        string Hash = Text("Hash", 64);
        int IdSol = Integer(Text("SolicitacaoId"));
        int ClientId = Integer(Text("ClientId"));
        int NumberOfUsers = Integer(Text("NumberOfUsers"));
        int NumberOfModules = Integer(Text("NumberOfMolules"));
        string TaxPayer = Text("TaxPayer");
        DateTime LicenseStartDate = Date(Text("LicenseStartDate")), LicenseEndDate = Date(Text("LicenseEndDate"));
        // With IdSol 7, ClientId 12, 5 users, 2 modules and TaxPayer PT1, the string is
        // "<start>,7,12,5,2,PT1,<end>". Any time part of the dates is left out.
        string canonical = FormattableString.Invariant($"{LicenseStartDate:yyyy-MM-dd},{IdSol},{ClientId},{NumberOfUsers},{NumberOfModules},{TaxPayer},{LicenseEndDate:yyyy-MM-dd}");
        string computed = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        // Both date bounds are inclusive. The declared module count must equal the number of
        // [Module- sections.
        if (!computed.Equals(Hash, StringComparison.OrdinalIgnoreCase) || DateTime.Today < LicenseStartDate.Date || DateTime.Today > LicenseEndDate.Date || NumberOfUsers < 1 || NumberOfModules != raw.Count)
            throw new InvalidOperationException("O ficheiro de licença está inconsistente ou fora do prazo.");

        List<LicenseModule> Modules = new(raw.Count);
        foreach (List<KeyValuePair<string, string>> entry in raw) {
            Dictionary<string, string> item = entry.DistinctBy(x => x.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
            // Without a ModuleId key, the sixth pair's value is used. Fewer than six pairs gives
            // "", which Integer rejects.
            string id = item.GetValueOrDefault("ModuleId", entry.Count >= 6 ? entry[5].Value : "");
            string moduleHash = item.GetValueOrDefault("ModuleHash", item.GetValueOrDefault("Hash", ""));
            Modules.Add(new(Integer(id), OperatorAdministration.CheckText(moduleHash, 255, "hash do módulo", true)));
        }
        if (Modules.DistinctBy(x => x.Id).Count() != Modules.Count) throw new InvalidOperationException("A licença contém módulos repetidos.");
        // A missing or empty ClientName falls back to cliente_nome.
        string ClientName = header.TryGetValue("ClientName", out string? nameValue) && nameValue.Length != 0 ? Text("ClientName") : Text("cliente_nome");
        return new(Hash, IdSol, ClientId, ClientName, TaxPayer, NumberOfUsers, NumberOfModules,
            LicenseStartDate, LicenseEndDate, OptionalText("Address"), OptionalText("City", 50), OptionalText("Country", 10), OptionalText("Parceiro"),
            header.TryGetValue("PaternId", out string? partner) ? Integer(partner) : 0, Modules);
        string Text(string name, int limit = 255) => OperatorAdministration.CheckText(header.GetValueOrDefault(name, ""), limit, name, true);
        string OptionalText(string name, int limit = 255) => OperatorAdministration.CheckText(header.GetValueOrDefault(name, ""), limit, name, false);
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, uppercased: "pt 12-3" becomes "PT123".
    /// </summary>
    internal static string TaxId(string value) => string.Concat(value.Where(char.IsAsciiLetterOrDigit)).ToUpperInvariant();

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "-1" and " 5" throw, as does
    /// overflow.
    /// </summary>
    private static int Integer(string value) => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int result) ? result : throw new InvalidOperationException("A licença contém um identificador ou contagem inválida.");

    private static DateTime Date(string value) => DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy", "dd-MM-yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result)
        ? result : throw new InvalidOperationException("A licença contém uma data inválida.");
}

/// <summary>A licensed module: its id and the hash the licence gives it.</summary>
internal sealed record LicenseModule(int Id, string Hash);
