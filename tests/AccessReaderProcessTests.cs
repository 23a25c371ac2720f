/*
 * Runs the reader as a separate dotnet process, loaded from the test output folder, and checks its
 * command-line contract. --capabilities must print protocol-1 JSON that names export and reports
 * no registered provider, and any other set of arguments must exit with code 2.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Zenvitor.Tests;

public class AccessReaderProcessTests
{
    internal static (int Exit, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Zenvitor.Legacy.AccessReader.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Closing stdin at once gives the child an empty, ended input, so a read from it cannot
        // block the test.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void Capabilities_answer_protocol_one_without_the_provider_here()
    {
        var (exit, output) = Run("--capabilities");
        Assert.Equal(0, exit);
        using var json = JsonDocument.Parse(output);
        Assert.Equal(1, json.RootElement.GetProperty("protocolVersion").GetInt32());
        Assert.Equal("export", json.RootElement.GetProperty("implementedOperations")[0].GetString());
        Assert.False(json.RootElement.GetProperty("providerRegistered").GetBoolean());
    }

    /// <summary>
    /// Both cases must exit with 2: an unknown flag on its own, and a valid flag joined by another
    /// one.
    /// </summary>
    [Theory]
    [InlineData("--import")]
    [InlineData("--capabilities", "--export")]
    public void Any_other_argument_exits_with_two(params string[] args) => Assert.Equal(2, Run(args).Exit);
}
