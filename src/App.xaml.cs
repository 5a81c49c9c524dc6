using System.Windows;

namespace InvisibleNotesDemo;

public partial class App : Application
{
    /// <summary>
    /// The program goes past this point only with a licence that the server accepted and a stored
    /// API key. ShutdownMode stays explicit until the main window exists, so closing the setup
    /// dialog doesn't end the program early.
    /// </summary>
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        var licenseService = new LicenseService();
        var licence = await licenseService.ValidateAsync();

        if (!licence.IsSuccess || string.IsNullOrWhiteSpace(CredentialStore.ReadApiKey()))
        {
            // The licence key is asked for only when the licence check failed.
            var setup = new SetupWindow(licence.IsSuccess ? null : licenseService);
            if (setup.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        MainWindow = new MainWindow(licenseService);
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}
