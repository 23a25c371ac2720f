using System.Diagnostics;
using System.Windows;
using Zenvitor.Erp.Desktop.Controls;

namespace Zenvitor.Erp.Desktop;

/// <summary>Starts the Administrator installed beside the program, in its Administrator folder.</summary>
public static class AdministratorLauncher
{
    public static string ExecutablePath =>
        Path.Combine(AppContext.BaseDirectory, "Administrator", "Zenvitor.Erp.Administrator.exe");

    /// <summary>
    /// When the Administrator cannot be started, the operator is told so, after the reason that
    /// led here, if any.
    /// </summary>
    public static void OpenOrNotify(Window owner, string? reason = null)
    {
        try
        {
            if (File.Exists(ExecutablePath))
            {
                Process.Start(new ProcessStartInfo(ExecutablePath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(ExecutablePath)!
                });
                return;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
        ZenvitorMessageBox.Show(owner,
            (reason is null ? "" : reason + "\n\n") +
            "Não foi possível abrir o Administrador Zenvitor C#. Confirme a instalação deste posto.",
            "Administrador");
    }
}
