using System.Windows;
using Zenvitor.Erp.Desktop.Controls;
using Zenvitor.Erp.Desktop.ViewModels;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop;

/// <summary>
/// Loads the workstation's companies, signs the operator in and opens the main window. The app
/// ends with the main window; until it is shown, only an explicit shutdown ends it, so closing the
/// login dialog that comes first does not.
/// </summary>
public partial class App : System.Windows.Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        WindowPlacement.Initialize();
        DesktopShortcuts.Initialize();
        try
        {
            var companies = await OperationalCompanyCatalog.LoadAsync();
            var opened = await OperatorStartupRouting.RunAsync(
                () => Task.FromResult(OperatorStartupRouting.ShowLogin(companies)),
                async session =>
                {
                    var viewModel = new MainWindowViewModel();
                    var window = new MainWindow(viewModel);
                    await viewModel.SwitchContextAsync(session.Connection.Reader, session.Company.DisplayName,
                        session.Company.Profile.DataNotice, session.Summary);
                    // After the switch, which clears the operator shown by the view model.
                    await window.ConfigureOperatorAsync(session.Companies, session.Company, session.Connection, session.Profile);
                    MainWindow = window;
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    window.Show();
                });
            if (!opened) Shutdown();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ZenvitorMessageBox.Show(OperatorConnectionFactory.Message(exception), "Zenvitor ERP");
            Shutdown();
        }
    }
}
