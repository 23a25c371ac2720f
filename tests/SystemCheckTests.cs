/*
 * Runs the built system-check and KDS-setup programs as child dotnet processes and checks their
 * exit codes, JSON reports and error text: a reachable supported MySQL, a port nothing listens on,
 * bad options, and wrong setup arguments.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Zenvitor.Tests;

public class SystemCheckTests
{
    /// <summary>
    /// Starts dotnet with the program's DLL from the test output folder, adding each argument
    /// separately so one containing a space, such as LOJA 1, stays whole.
    /// </summary>
    private static (int Exit, string Error) Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is drained, so neither pipe
        // can fill up and stall the child before WaitForExit.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Result);
    }

    private static (int Exit, JsonElement[] Results) Check(string host, string port)
    {
        // The report goes to a temporary file, which is read and deleted here.
        var output = Path.GetTempFileName();
        var exit = Run("Zenvitor.SystemCheck.dll", "--mysql-host", host, "--mysql-port", port, "--output", output).Exit;
        using var report = JsonDocument.Parse(File.ReadAllText(output));
        File.Delete(output);
        // Each result is cloned because the JsonDocument is disposed when the method returns.
        return (exit, report.RootElement.GetProperty("results").EnumerateArray().Select(r => r.Clone()).ToArray());
    }

    private static string Status(JsonElement[] results, string name) =>
        results.Single(r => r.GetProperty("name").GetString() == name).GetProperty("status").GetString()!;

    [Fact]
    public void The_test_server_is_reachable_and_supported()
    {
        var server = Environment.GetEnvironmentVariable("ZENVITOR_TEST_MYSQL")!.Split(':');
        var (exit, results) = Check(server[0], server[1]);
        Assert.Equal(0, exit);
        Assert.Equal("Pass", Status(results, "MySQL"));
        Assert.Equal("Pass", Status(results, "Versão do MySQL"));
        // The last result's detail must say (Supported).
        Assert.Contains("(Supported)", results.Last().GetProperty("detail").GetString());
    }

    [Fact]
    public void A_closed_port_fails_the_check()
    {
        // Binding port 0 makes the system pick a free port; stopping the listener leaves nothing
        // listening there for the check.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var (exit, results) = Check("127.0.0.1", port.ToString());
        Assert.Equal(1, exit);
        Assert.Equal("Fail", Status(results, "MySQL"));
        // A failed connection leaves the version check out of the report.
        Assert.DoesNotContain(results, r => r.GetProperty("name").GetString() == "Versão do MySQL");
    }

    [Theory]
    [InlineData("--verbose")]
    [InlineData("--mysql-port", "70000")]
    public void Bad_options_exit_with_two(params string[] args)
    {
        // 70000 is above the largest TCP port, 65535; both cases exit 2 with text on standard
        // error.
        var (exit, error) = Run("Zenvitor.SystemCheck.dll", [.. args, "--output", "report.json"]);
        Assert.Equal(2, exit);
        Assert.NotEmpty(error);
    }

    [Theory]
    [InlineData("--prepare", "LOJA1")]
    [InlineData("--prepare", "LOJA 1", "/tmp")]
    [InlineData("--prepare", "LOJA1", "pos")]
    public void Kds_setup_rejects_wrong_arguments(params string[] args)
    {
        // A missing folder, an ID with a space and a relative folder all give exit 1 and the same
        // message.
        var (exit, error) = Run("Zenvitor.Erp.KdsSetup.dll", args);
        Assert.Equal(1, exit);
        Assert.Equal("Indique o CompanyID e a pasta absoluta utilizada pelo POS.", error.Trim());
    }
}
