using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace Zenvitor.Erp.Infrastructure.Configuration;

/// <summary>What a start of the local instance did.</summary>
public enum LocalMySqlStartOutcome
{
    Started,
    NotConfigured,
    Denied,
    Failed
}

/// <summary>
/// The workstation's local MySQL instance that the installer sets up in %ProgramData%\Zenvitor\MySQL8
/// (instance.json and my.ini, as the migration wizard reads them); the desktop and the administrator
/// both start it here.
/// </summary>
public static class LocalMySqlInstance
{
    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvitor", "MySQL8");

    private static string Config => Path.Combine(Root, "my.ini");

    /// <summary>The bin\mysqld.exe of the basedir that the instance's my.ini names; null without one.</summary>
    public static string? Mysqld()
    {
        if (!File.Exists(Config)) return null;
        var basedir = File.ReadLines(Config).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2 &&
            pair[0].Trim().Equals("basedir", StringComparison.OrdinalIgnoreCase)).Select(pair => pair[1].Trim().Trim('"')).FirstOrDefault();
        return basedir is null ? null : Path.Combine(basedir, "bin", "mysqld.exe");
    }

    /// <summary>
    /// Only a finished install for this port is started: its my.ini names the basedir whose
    /// bin\mysqld.exe runs with that file.
    /// </summary>
    public static LocalMySqlStartOutcome Start(int port)
    {
        var instance = Path.Combine(Root, "instance.json");
        if (!File.Exists(instance) || !File.Exists(Config)) return LocalMySqlStartOutcome.NotConfigured;
        using (var document = JsonDocument.Parse(File.ReadAllText(instance)))
        {
            var data = document.RootElement;
            if (!data.TryGetProperty("status", out var status) || status.GetString() != "Complete" ||
                !data.TryGetProperty("port", out var configured) || configured.GetInt32() != port)
                return LocalMySqlStartOutcome.NotConfigured;
        }
        var mysqld = Mysqld();
        if (mysqld is null || !File.Exists(mysqld)) return LocalMySqlStartOutcome.NotConfigured;
        try
        {
            var start = new ProcessStartInfo(mysqld) { UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add("--defaults-file=" + Config);
            Process.Start(start)?.Dispose();
            return LocalMySqlStartOutcome.Started;
        }
        catch (Win32Exception exception)
        {
            // 5: access denied.
            return exception.NativeErrorCode == 5 ? LocalMySqlStartOutcome.Denied : LocalMySqlStartOutcome.Failed;
        }
    }
}
