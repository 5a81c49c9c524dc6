using System;
using System.Windows;

namespace InvisibleNotesDemo;

public partial class SetupWindow : Window
{
    private LicenseService? _licenseService;

    /// <summary>
    /// With a licence service, the licence key is asked for and activated before the API key is
    /// checked; without one, only the API key is set up.
    /// </summary>
    public SetupWindow(LicenseService? licenseService = null)
    {
        InitializeComponent();
        _licenseService = licenseService;
        SourceInitialized += (_, _) => CaptureProtectionService.ProtectAllNow();
        LicensePanel.Visibility = licenseService is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled across each await, so a second click can't start another
        // activation or check while the first is pending.
        ConfirmButton.IsEnabled = false;

        if (_licenseService is not null)
        {
            StatusText.Text = "Attivazione della licenza in corso...";
            var result = await _licenseService.ActivateAsync(LicenseKeyBox.Text);
            StatusText.Text = result.Message;
            if (!result.IsSuccess)
            {
                ConfirmButton.IsEnabled = true;
                return;
            }

            // Activated once: a later failure of the API key doesn't activate the licence again.
            _licenseService = null;
            LicensePanel.Visibility = Visibility.Collapsed;
        }

        try
        {
            StatusText.Text = "Verifica della chiave API in corso...";
            await OpenAiService.TestConnectionAsync(ApiKeyBox.Password);
            CredentialStore.SaveApiKey(ApiKeyBox.Password.Trim());
            DialogResult = true;
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
            ConfirmButton.IsEnabled = true;
        }
    }
}
