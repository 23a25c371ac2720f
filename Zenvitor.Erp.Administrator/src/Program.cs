using System.Windows;

namespace Zenvitor.Erp.Administrator;

/// <summary>Entry point: the desktop's AdministratorLauncher starts this program without arguments.</summary>
internal static class Program
{
    [STAThread]
    private static int Main() => new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new MainWindow());
}
