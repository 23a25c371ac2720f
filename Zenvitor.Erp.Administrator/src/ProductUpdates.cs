/*
 * Finds installed products through Windows uninstall registry keys and fixed folders, reads a JSON
 * update catalogue from the updates address, and installs a selected package. ApplyAsync needs the
 * product's Package set and the installer already in the cache, so DownloadAsync must run before
 * it. ApplyAsync then re-detects, re-checks availability and reopens the cached file through
 * OpenVerified before starting it. An installer file is accepted only when its size, leading MZ
 * bytes and SHA-256 match the catalogue. After the installer exits, detection runs again to
 * confirm that the new version is in the folder.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zenvitor.Erp.Administrator;

internal static class ProductUpdates
{
    internal const string Native = "zenvitor-erp-csharp";
    internal const string Erp = "zenvitor-erp-update";
    internal const string Suite = "zenvitor-pos-suite";
    internal const string Gourmet = "zenvitor-pos-gourmet";
    internal const string Mini = "zenvitor-pos-mini";
    internal const string Pharmacy = "zenvitor-pos-farmacia";
    internal const string Admin = "zenvitor-administrador";
    internal const string Sync = "zenvitor-erp-web-sync";
    internal const string Setting = "ZENVITOR_UPDATES_URL";
    /// <summary>The catalogue's folder: a placeholder address, unless the setting (an environment variable) names one.</summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable(Setting) is { Length: > 0 } configured
        ? configured.TrimEnd('/') + "/" : "https://updates.example/downloads/produtos/";
    private const string AdminExe = "Zenvitor.SystemAdmin.exe";
    private const string KdsExe = "KDS\\Zenvitor KDS.exe";
    private const string MiniExe = "Zenvitor POS Mini.exe";
    private const string GourmetExe = "Zenvitor POS Gourmet.exe";

    /// <summary>
    /// For each slug, index 0 is the uninstall key id (matched with "_is1" appended) and index 1
    /// the display name. The remaining entries are executable paths relative to the install folder,
    /// tried in order.
    /// </summary>
    private static readonly Dictionary<string, string[]> Definitions = new()
    {
        [Native] = ["{B905B21F-EA70-44C0-BEC1-62ED52511E8B}", "Zenvitor ERP C#", "Zenvitor.Erp.Desktop.exe"],
        [ProductUpdates.Erp] = ["{4C3A93B0-7ACA-40F2-816C-12C050BD35D7}", "Zenvitor ERP", "Zenvitor.exe"],
        [Suite] = ["{7E263D78-A46F-4E7C-89AE-D3F0F7DA2389}", "Zenvitor POS Suite", GourmetExe, KdsExe, "POS Mini\\Zenvitor POS Mini.exe"],
        [Gourmet] = ["{7BE4C18C-4269-4205-8C60-EFD1EB170A9D}", "Zenvitor POS Gourmet", GourmetExe, KdsExe],
        [Mini] = ["{F7147092-DB3D-44EA-9969-A31CA926C083}", "Zenvitor POS Mini", MiniExe],
        [Pharmacy] = ["{84B7B8EA-5061-4A69-AE22-FF164A8D9116}", "Zenvitor POS Farmácia", "Zenvitor POS Farmacia.exe"],
        [Admin] = ["{B8504B25-2652-44C8-8103-434F21054838}", "Zenvitor Administrador", AdminExe],
        [Sync] = ["{9A76A76F-6A2F-4A8F-8B5E-7D941AEB1E15}", "Zenvitor ERP WEB Sync", "Sync\\Zenvitor.SyncAgent.exe"]
    };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static string? FileVersion(string path)
    {
        if (!File.Exists(path)) return null;
        var info = FileVersionInfo.GetVersionInfo(path);
        return string.IsNullOrWhiteSpace(info.FileVersion) ? null : info.FileVersion.Trim();
    }

    /// <summary>
    /// Returns the product version with any "+" suffix cut off, e.g. "1.2.3+abc" becomes "1.2.3";
    /// returns null when the file is missing.
    /// </summary>
    internal static string? NativeVersion(string path)
    {
        return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim().Split('+')[0] : null;
    }
    /// <summary>
    /// Normalizes versions to four parts so that they compare across formats. Returns null when a
    /// value is unparseable or has fewer than three parts.
    /// </summary>
    internal static Version? ParseVersion(string slug, string? value)
    {
        if (slug == Native)
        {
            // For Native, "1.2.3" becomes 1.2.3.2147483647 so that a release outranks every test
            // build, while "1.2.3-test.4" becomes 1.2.3.4. More than one "-test." marker, or a
            // test number with a sign or spaces, gives null.
            var parts = (value ?? "").Trim().Split("-test.", StringSplitOptions.None);
            if (parts.Length > 2 || !Version.TryParse(parts[0], out var baseVersion) || baseVersion.Build < 0) return null;
            if (parts.Length == 1) return new Version(baseVersion.Major, baseVersion.Minor, baseVersion.Build, int.MaxValue);
            return int.TryParse(parts[1], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var rc)
                ? new Version(baseVersion.Major, baseVersion.Minor, baseVersion.Build, rc) : null;
        }
        if (!Version.TryParse(value?.Trim(), out var version) || version.Build < 0) return null;
        // ERP versions of the form 8.0.B.R with B of at least 2000 are shifted left, e.g.
        // "8.0.2026.301" becomes 8.2026.301.0. A three-part "8.0.2026" takes the general path, and
        // a missing revision there counts as 0.
        if (slug == ProductUpdates.Erp && version.Major == 8 && version.Minor == 0 && version.Build >= 2000 && version.Revision >= 0)
            return new Version(version.Major, version.Build, version.Revision, 0);
        return new Version(version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));
    }

    internal static bool ErpWouldReplaceNewerAdmin(InstalledProduct product)
        => ParseVersion(ProductUpdates.Erp, product.Package!.version) == new Version(8, 2026, 301, 0)
           && ParseVersion(Admin, FileVersion(Path.Combine(product.Directory, AdminExe)))
           > new Version(0, 6, 15, 0);

    /// <summary>
    /// Executable is the first listed path that exists, or null. Components names which gourmet,
    /// KDS and Mini executables are present, for Gourmet and Suite only, and is empty otherwise.
    /// The method never returns null.
    /// </summary>
    private static InstalledProduct? Create(string slug, string directory, string? registeredVersion = null)
    {
        var definition = Definitions[slug];
        var paths = definition.Skip(2).Select(file => Path.Combine(directory, file)).ToArray();
        var components = new List<string>();
        if (slug == Gourmet || slug == Suite)
        {
            if (File.Exists(Path.Combine(directory, GourmetExe))) components.Add("gourmet");
            if (File.Exists(Path.Combine(directory, KdsExe))) components.Add("kds");
            if (slug == Suite && File.Exists(Path.Combine(directory, "POS Mini", MiniExe))) components.Add("mini");
        }
        return new() { Slug = slug, Name = definition[1], Directory = directory, Executable = paths.FirstOrDefault(File.Exists),
            RegisteredVersion = registeredVersion, Components = string.Join(",", components) };
    }

    internal static List<InstalledProduct> Detect(string erpRoot)
    {
        var found = new List<InstalledProduct>();
        // Both hives are scanned, and on 64-bit Windows both registry views as well, so one
        // installation can be seen more than once. The grouping after the loops keeps the first
        // entry seen.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry32, RegistryView.Registry64 } : new[] { RegistryView.Registry32 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null) continue;
                foreach (var id in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(id);
                    if (key == null) continue;
                    var displayName = key.GetValue("DisplayName") as string;
                    // Uninstall keys are matched by the first definition entry followed by "_is1";
                    // unmatched keys still pass when DisplayName contains "Zenvitor".
                    var slug = Definitions.FirstOrDefault(p => string.Equals(p.Value[0] + "_is1", id, StringComparison.OrdinalIgnoreCase)).Key;
                    if (slug == null && (displayName == null || displayName.IndexOf("Zenvitor", StringComparison.OrdinalIgnoreCase) < 0)) continue;
                    var version = key.GetValue("DisplayVersion") as string;
                    // The install folder must be an absolute path. It is normalized and stripped
                    // of trailing separators so that later case-insensitive path comparisons line
                    // up, and an invalid path counts as no folder.
                    var location = (key.GetValue("InstallLocation") as string ?? key.GetValue("Inno Setup: App Path") as string)?.Trim();
                    if (string.IsNullOrWhiteSpace(location) || !Path.IsPathRooted(location)) location = null;
                    else try { location = Path.GetFullPath(location).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                    catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { location = null; }
                    // Without a slug or a usable folder, a Zenvitor entry is only listed by name,
                    // with no executable.
                    if (slug != null && location != null)
                    {
                        var product = Create(slug, location, version);
                        product!.CurrentUser = hive == RegistryHive.CurrentUser;
                        found.Add(product!);
                    }
                    else if (displayName?.IndexOf("Zenvitor", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        found.Add(new() { Name = displayName, Directory = location, RegisteredVersion = version });
                    }
                }
            }

        // Native is probed in erpRoot; ERP and Sync both in "Zenvitor ERP" on the system drive. A
        // probe counts only when one of its executables exists.
        foreach (var folder in new[] { Native, ProductUpdates.Erp, Sync })
        {
            var root = folder == Native ? erpRoot : Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "Zenvitor ERP");
            var product = Create(folder, root.TrimEnd(Path.DirectorySeparatorChar));
            if (product!.Executable != null) found.Add(product);
        }
        // Entries with the same slug (or name, when there is no slug) and the same folder collapse
        // to the first one added. Registry entries therefore win over the folder probes, and
        // LocalMachine wins over CurrentUser.
        found = found.GroupBy(p => (p.Slug ?? p.Name) + "|" + p.Directory, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
        // A suite marked here is one whose folder holds a standalone Gourmet install, or whose POS
        // Mini subfolder is a standalone Mini install. Availability then reports the conflict
        // instead of offering an update, and its KDS and Mini are not listed as components.
        foreach (var suite in found.Where(p => p.Slug == Suite))
            if (found.Any(p => p.Slug == Gourmet && SamePath(p.Directory, suite.Directory))
                || found.Any(p => p.Slug == Mini && SamePath(p.Directory, Path.Combine(suite.Directory, "POS Mini")))) suite.Conflict = "Partilha a pasta com um POS autónomo";

        var components = new List<InstalledProduct>();
        // Bundled executables become separate entries with IncludedIn set, unless a detected
        // product already has that exact executable. For the ERP package, the Administrator check
        // looks only at registered Administrator products.
        foreach (var parent in found.Where(p => p.Executable != null))
        {
            if (parent.Slug == Native) AddComponent(components, parent, @"Administrator\Zenvitor.Erp.Administrator.exe", "Zenvitor Administrador do ERP C#", found);
            if (parent.Slug == ProductUpdates.Erp)
            {
                AddComponent(components, parent, AdminExe, "Zenvitor Administrador", found.Where(p => p.Slug == Admin));
                AddComponent(components, parent, "Zenvitor.DbUpdater.exe", "Zenvitor DbUpdater", found);
            }
            if ((parent.Slug == Gourmet || parent.Slug == Suite) && parent.Conflict == null) AddComponent(components, parent, KdsExe, "Zenvitor KDS", found);
            if (parent.Slug == Suite && parent.Conflict == null) AddComponent(components, parent, @"POS Mini\Zenvitor POS Mini.exe", "Zenvitor POS Mini", found);
        }
        found.AddRange(components);
        return found.OrderBy(p => p.Name).ThenBy(p => p.Directory).ToList();
    }

    private static void AddComponent(List<InstalledProduct> list, InstalledProduct parent, string file, string name, IEnumerable<InstalledProduct> registered)
    {
        var path = Path.Combine(parent.Directory, file);
        if (File.Exists(path) && !registered.Any(p => SamePath(p.Executable, path)))
            list.Add(new() { Name = name, Directory = Path.GetDirectoryName(path)!,
                IncludedIn = parent.Name, Executable = path });
    }

    /// <summary>
    /// This is a plain case-insensitive string comparison with no normalization; two nulls compare
    /// equal.
    /// </summary>
    private static bool SamePath(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Redirects are not followed, so a redirect response fails EnsureSuccessStatusCode. No-cache
    /// asks caches for a fresh copy. Each call builds its own client, which the caller disposes.
    /// </summary>
    private static HttpClient Http(TimeSpan timeout) => new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = timeout, DefaultRequestHeaders = { CacheControl = new CacheControlHeaderValue { NoCache = true } } };

    /// <summary>
    /// Requires schema 1 and a packages array. Entries with an unknown or missing slug are skipped,
    /// known ones must pass ValidatePackage, and a slug that appears twice rejects the whole
    /// catalogue.
    /// </summary>
    internal static Dictionary<string, ProductPackage> ParseCatalog(string json)
    {
        var catalog = JsonSerializer.Deserialize<ProductCatalog>(json, Json);
        if (catalog?.schema != 1 || catalog.packages == null) throw new InvalidDataException("Catálogo de atualizações inválido.");
        var result = new Dictionary<string, ProductPackage>(StringComparer.Ordinal);
        foreach (var package in catalog.packages)
        {
            if (!Definitions.ContainsKey(package?.slug ?? "")) continue;
            ValidatePackage(package!);
            if (result.ContainsKey(package!.slug)) throw new InvalidDataException("Produto repetido no catálogo: " + package.slug);
            result.Add(package.slug, package);
        }
        return result;
    }
    /// <summary>
    /// The filename must start with a letter or digit and have at most 175 characters before
    /// ".exe". It may use only letters, digits, dot, underscore and hyphen, so it cannot name
    /// another folder. The hash must be exactly 64 hex digits, the size between 1 byte and 4 GiB,
    /// and the channel stable or homologacao.
    /// </summary>
    private static void ValidatePackage(ProductPackage package)
    {
        if (package == null || !Definitions.ContainsKey(package.slug ?? "") || ParseVersion(package.slug, package.version) == null
            || !Regex.IsMatch(package.filename ?? "", "\\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,174}\\.exe\\z", RegexOptions.IgnoreCase)
            || !Regex.IsMatch(package.sha256 ?? "", "\\A[0-9a-fA-F]{64}\\z") || package.size <= 0 || package.size > 4L * 1024 * 1024 * 1024
            || package.channel is not ("stable" or "homologacao"))
            throw new InvalidDataException("Metadados inválidos para o pacote " + package?.slug + ".");
    }
    internal static async Task<Dictionary<string, ProductPackage>> FetchAsync(CancellationToken token)
    {
        // A catalogue response above 1 MiB (1,048,576 bytes) makes the read throw, and the whole
        // request has 30 seconds.
        using var http = Http(TimeSpan.FromSeconds(30)); http.MaxResponseContentBufferSize = 1 << 20;
        using var response = await http.GetAsync(BaseUrl + "updates.json", token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return ParseCatalog(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    internal static string CacheDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "Atualizacoes");
    /// <summary>
    /// Name from slug and the first 16 hash characters, e.g.
    /// "zenvitor-pos-mini-0123456789abcdef.exe", so a new hash never reuses an old file.
    /// </summary>
    private static string PackagePath(string directory, ProductPackage package)
        => Path.Combine(directory, package.slug + "-" + package.sha256[..16].ToLowerInvariant() + ".exe");

    /// <summary>
    /// Leaves a verified installer at PackagePath in the cache. A cached file that verifies is
    /// reused; one that fails is deleted and downloaded again.
    /// </summary>
    internal static async Task DownloadAsync(ProductPackage package, IProgress<string>? progress, CancellationToken token)
    {
        ValidatePackage(package);
        Directory.CreateDirectory(CacheDirectory);
        var target = PackagePath(CacheDirectory, package);
        if (File.Exists(target))
        {
            try { using var cached = OpenVerified(target, package); return; }
            catch (InvalidDataException) { File.Delete(target); }
        }
        // Each download goes to its own uniquely named .part file, so the final name only ever
        // receives a file that has passed verification.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using (var http = Http(TimeSpan.FromMinutes(3)))
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked token caps the whole transfer at 40 minutes, in addition to the
                // caller's token and the client's 3-minute timeout.
                cancellation.CancelAfter(TimeSpan.FromMinutes(40));
                using var response = await http.GetAsync(BaseUrl + package.slug + "/" + package.filename, HttpCompletionOption.ResponseHeadersRead, cancellation.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // A declared length must equal the catalogue size; without one, the running total
                // below still enforces the limit.
                if (response.Content.Headers.ContentLength is { } announced && announced != package.size)
                    throw new InvalidDataException("O tamanho anunciado do instalador diverge.");
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
                {
                    var buffer = new byte[128 * 1024]; long total = 0; var reported = Stopwatch.StartNew();
                    for (int read; (read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation.Token).ConfigureAwait(false)) != 0;)
                    {
                        total += read; if (total > package.size) throw new InvalidDataException("O instalador recebido excede o tamanho publicado.");
                        await output.WriteAsync(buffer, 0, read, cancellation.Token).ConfigureAwait(false);
                        // Progress is reported at most once every 300 ms; e.g. 50 MiB of a 200 MiB
                        // package reports 25%.
                        if (reported.ElapsedMilliseconds >= 300) { progress?.Report("A descarregar " + package.slug + " · " + (total * 100 / package.size) + "%"); reported.Restart(); }
                    }
                }
            }
            using (var verified = OpenVerified(temporary, package)) { }
            // If another download already created the target, the move fails and that existing
            // file is verified instead of overwritten.
            try { File.Move(temporary, target); } catch (IOException) when (File.Exists(target)) { using var cached = OpenVerified(target, package); }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Rejects a file whose length differs from the catalogue, that does not start with the MZ
    /// executable header, or whose SHA-256 differs (hex compared ignoring case). On success it
    /// returns the stream rewound to 0, still open with FileShare.Read, so no writer can change the
    /// file while the caller holds it. On failure the stream is disposed before rethrowing.
    /// </summary>
    private static FileStream OpenVerified(string path, ProductPackage package)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (stream.Length != package.size || stream.ReadByte() != 'M' || stream.ReadByte() != 'Z')
                throw new InvalidDataException("Formato ou tamanho inesperado no instalador.");
            stream.Position = 0;
            using var sha = SHA256.Create();
            if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), package.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O SHA-256 do instalador difere do catálogo.");
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// True when the product is the Native install in root, the folder that ApplyAsync also passes
    /// to Detect. ApplyAsync then closes the administrator instead of waiting for the installer.
    /// </summary>
    internal static bool UpdatesCurrentAdministrator(InstalledProduct product, string root)
        => product.Slug == Native && SamePath(product.Directory, root);

    internal static async Task<string> ApplyAsync(InstalledProduct selected, string root, bool allowPreview, string logDirectory, Action closeAdministrator, CancellationToken token)
    {
        var package = selected.Package ?? throw new InvalidOperationException("O produto não tem um instalador publicado.");
        ValidatePackage(package);
        // Rechecks everything against a fresh Detect: the product must still be a standalone
        // install in the same folder, with the same executable as the selected entry.
        var fresh = Detect(root).SingleOrDefault(product => product.Slug == selected.Slug && product.IncludedIn == null && SamePath(product.Directory, selected.Directory));
        if (fresh == null) throw new InvalidOperationException("A instalação do produto mudou. Consulte novamente as versões.");
        if (package.slug != fresh.Slug || !SamePath(fresh.Executable, selected.Executable))
            throw new InvalidOperationException("O instalador não corresponde ao produto seleccionado.");
        fresh.Package = package;
        // An up-to-date product returns its text. Any other state except "Disponível" is thrown as
        // the message, for example no version, a conflict, a preview without allowPreview, or an
        // older Administrator inside the ERP package.
        var availability = fresh.Availability(allowPreview);
        if (availability is "Actualizado" or "Atualizado") return availability;
        if (availability != "Disponível") throw new InvalidOperationException(availability);
        var replacesAdmin = UpdatesCurrentAdministrator(fresh, root);
        var path = PackagePath(CacheDirectory, package);
        var start = new ProcessStartInfo(path) { UseShellExecute = true };
        // The installer switches request no restart, install into the existing folder, and write a
        // uniquely named log in logDirectory. They also pass the components found at detection,
        // plus /CURRENTUSER for a per-user self-update.
        start.ArgumentList.Add("/NORESTART"); start.ArgumentList.Add("/DIR=" + fresh.Directory);
        start.ArgumentList.Add("/LOG=" + Path.Combine(logDirectory, package.slug + "-" + Guid.NewGuid().ToString("N") + ".log"));
        if (fresh.Components.Length > 0) start.ArgumentList.Add("/COMPONENTS=" + fresh.Components);
        if (replacesAdmin && fresh.CurrentUser) start.ArgumentList.Add("/CURRENTUSER");
        // Verifies the cached installer again and keeps it open with read sharing until the method
        // ends, so it cannot be swapped between the hash check and the launch. A missing cache
        // file throws here.
        using var verified = OpenVerified(path, package);
        token.ThrowIfCancellationRequested();
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Não foi possível abrir o instalador.");
        // For a self-update, the method calls the close callback and returns without waiting for
        // the installer.
        if (replacesAdmin) { closeAdministrator(); return "Instalador do ERP C# iniciado."; }
        // Cancellation ends this wait with an exception; the installer process keeps running.
        await process.WaitForExitAsync(token);
        if (process.ExitCode != 0) throw new InvalidOperationException("O instalador terminou com código " + process.ExitCode + ".");
        // Success also needs a fresh detection showing at least the package version. For example,
        // package 1.5.0 with 1.4.9 still on disk throws even after a clean exit.
        var after = Detect(root).FirstOrDefault(product => product.Slug == fresh.Slug && product.IncludedIn == null && SamePath(product.Directory, fresh.Directory));
        var installed = ParseVersion(fresh.Slug, after?.VersionText); var intended = ParseVersion(fresh.Slug, package.version);
        if (installed == null || intended == null || installed < intended) throw new InvalidOperationException("O instalador concluiu. A nova versão ainda não foi confirmada na pasta.");
        return "Instalado · " + after!.VersionText;
    }
}
