namespace Zenvitor.MigrationAssistant;

/// <summary>
/// Entry point: App.OnStartup reads the command line (--host=, --port=, --database=) and shows the wizard.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main() => new App().Run();
}
