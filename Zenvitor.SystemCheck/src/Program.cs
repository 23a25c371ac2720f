/*
 * Writes a JSON report of environment checks to the --output file. It always checks the operating
 * system. When --mysql-host is given, it also opens a plain TCP connection, reads the server's
 * first handshake packet to get its version string, and rates that version; it never logs in.
 * Results are gathered in order into one CheckReport, and the exit code is 1 when any result is
 * Fail.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvitor.SystemCheck;

internal static class Program
{
    /// <summary>
    /// Web defaults give camelCase property names, and the enum converter writes status values by
    /// name instead of as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Exit code 0 when no check failed, 1 when one did, 2 for bad options.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        Options options;
        try
        {
            // A parse error and a missing --output both end here with exit code 2, before any
            // check runs or any file is written.
            options = Options.Parse(args);
            if (options.OutputPath is null)
                throw new ArgumentException("Indique o ficheiro do relatório com --output.");
        }
        catch (ArgumentException error)
        {
            Console.Error.WriteLine(error.Message);
            return 2;
        }

        // On a system other than Windows this is only a Warning, so on its own it never makes the
        // exit code 1.
        var results = new List<CheckResult>
        {
            OperatingSystem.IsWindows()
                ? CheckResult.Pass("Sistema operativo", RuntimeInformation.OSDescription)
                : CheckResult.Warning("Sistema operativo", "O Zenvitor ERP é executado em Windows.")
        };
        // Without a host the MySQL checks are skipped and only a Warning is recorded, so the exit
        // code can still be 0.
        if (options.MySqlHost is null)
            results.Add(CheckResult.Warning("MySQL", "Servidor não indicado (--mysql-host)."));
        else
            results.AddRange(await CheckMySqlAsync(options.MySqlHost, options.MySqlPort));

        var report = new CheckReport(DateTimeOffset.UtcNow, Environment.MachineName,
            RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture.ToString(),
            options.MySqlHost, options.MySqlPort, results);
        await File.WriteAllTextAsync(options.OutputPath, JsonSerializer.Serialize(report, Json));
        return results.Any(result => result.Status == CheckStatus.Fail) ? 1 : 0;
    }

    private static async Task<CheckResult[]> CheckMySqlAsync(string host, int port)
    {
        string version;
        try
        {
            // One 5-second budget covers both the connect and the greeting read. A server that
            // accepts the connection but never sends anything ends as OperationCanceledException
            // and is reported as not reachable.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, timeout.Token);
            version = await ReadServerVersionAsync(client.GetStream(), timeout.Token);
        }
        catch (Exception error) when (error is SocketException or IOException or OperationCanceledException)
        {
            return [CheckResult.Fail("MySQL", $"{host}:{port} não está acessível: {error.Message}")];
        }

        // Examples: "8.0.36" gives major 8, Supported; "5.7.44-log" gives 5, Unsupported (Fail);
        // an empty version from an error packet fails to parse, Unknown (Warning); any MariaDB
        // string falls to the Fail arm.
        var compatibility = Classify(version);
        var detail = $"{version} ({compatibility})";
        return
        [
            CheckResult.Pass("MySQL", $"{host}:{port} aceita ligações."),
            compatibility switch
            {
                MySqlCompatibility.Supported => CheckResult.Pass("Versão do MySQL", detail),
                MySqlCompatibility.Unknown => CheckResult.Warning("Versão do MySQL", detail),
                _ => CheckResult.Fail("Versão do MySQL", detail + ": é necessário o MySQL 8 ou posterior.")
            }
        ];
    }

    /// <summary>
    /// The server speaks first: its greeting packet (4-byte header, protocol 10) carries the
    /// version as a null-terminated string. An error packet instead leaves the version empty.
    /// </summary>
    private static async Task<string> ReadServerVersionAsync(NetworkStream stream, CancellationToken cancellation)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellation);
        // The length is the 3-byte little-endian field; header[3] is the sequence number and is
        // not used. Example: bytes 4A 00 00 give a 74-byte payload.
        var payload = new byte[header[0] | header[1] << 8 | header[2] << 16];
        await stream.ReadExactlyAsync(payload, cancellation);
        if (payload.Length == 0 || payload[0] != 10)
            return "";
        // The search starts after the protocol byte. Example: payload 0A 38 2E 30 00 gives end 4,
        // so 3 bytes are read, "8.0". With no terminator, the rest of the payload is taken.
        var end = Array.IndexOf(payload, (byte)0, 1);
        return Encoding.ASCII.GetString(payload, 1, (end < 0 ? payload.Length : end) - 1);
    }

    /// <summary>
    /// MariaDB is tested first because a version such as "10.11.6-MariaDB" would otherwise parse to
    /// major 10 and count as Supported.
    /// </summary>
    private static MySqlCompatibility Classify(string version) =>
        version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) ? MySqlCompatibility.MariaDb
        : !int.TryParse(version.Split('.')[0], out var major) ? MySqlCompatibility.Unknown
        : major >= 8 ? MySqlCompatibility.Supported
        : MySqlCompatibility.Unsupported;
}
