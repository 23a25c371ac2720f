/*
 * Defines what a check run produces: a report holding machine, platform and database endpoint
 * details, plus a collection of named results, each marked pass, warning or fail with detail text.
 */
namespace Zenvitor.SystemCheck;

internal enum CheckStatus
{
    Pass,
    Warning,
    Fail
}

internal sealed record CheckReport(
    DateTimeOffset GeneratedAtUtc,
    string MachineName,
    string OperatingSystem,
    string Architecture,
    string? MySqlHost,
    int MySqlPort,
    IReadOnlyCollection<CheckResult> Results);

internal sealed record CheckResult(string Name, CheckStatus Status, string Detail)
{
    /// <summary>
    /// These helpers fix the status, so callers supply only the name and the detail.
    /// </summary>
    public static CheckResult Pass(string name, string detail) => new(name, CheckStatus.Pass, detail);
    public static CheckResult Warning(string name, string detail) => new(name, CheckStatus.Warning, detail);
    public static CheckResult Fail(string name, string detail) => new(name, CheckStatus.Fail, detail);
}
