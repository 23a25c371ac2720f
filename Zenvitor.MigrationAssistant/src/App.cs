/*
 * Starts the main window and pre-fills its target host, port and database from command-line
 * arguments written as key=value, matched case-insensitively by prefix.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Linq;

namespace Zenvitor.MigrationAssistant;

public class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        var value = Value("--port");
        // NumberStyles.None rejects signs and whitespace, so "--port=+80", "--port=0",
        // "--port=70000" or a missing port all pass null, while host and database are still
        // applied.
        var parsed = uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var port) &&
                     port is > 0 and <= 65535u;
        window.ApplyTargetDefaults(Value("--host"), parsed ? port : null, Value("--database"));
        MainWindow = window;
        window.Show();

        string? Value(string key)
        {
            var value = e.Args.FirstOrDefault(value => value.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
            return value is null ? null : value[(key.Length + 1)..];
        }
    }
}
