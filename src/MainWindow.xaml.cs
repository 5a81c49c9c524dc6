using System;
using System.Windows;

namespace InvisibleNotesDemo;

public partial class MainWindow : Window
{
    private readonly LicenseService _licenseService;

    /// <summary>
    /// Made from the stored API key at the first send, and again after the settings change the
    /// key; with no key stored, its constructor's own error is shown.
    /// </summary>
    private OpenAiService? _openAiService;

    public MainWindow(LicenseService licenseService)
    {
        InitializeComponent();
        _licenseService = licenseService;
        SourceInitialized += (_, _) => CaptureProtectionService.ProtectAllNow();
        Closed += (_, _) => _openAiService?.Dispose();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled across the await so that one note is sent once.
        SendButton.IsEnabled = false;
        ReplyText.Text = "In attesa di ChatGPT...";
        try
        {
            _openAiService ??= new OpenAiService(CredentialStore.ReadApiKey() ?? string.Empty);
            ReplyText.Text = await _openAiService.AskAsync(NoteBox.Text);
        }
        catch (Exception exception)
        {
            ReplyText.Text = exception.Message;
        }

        SendButton.IsEnabled = true;
    }

    private void NewConversation_Click(object sender, RoutedEventArgs e)
    {
        _openAiService?.ResetConversation();
        ReplyText.Text = "Nuova conversazione iniziata.";
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var settings = new LicenseSettingsWindow(_licenseService) { Owner = this };
        settings.ShowDialog();
        if (!settings.OpenAiConfigurationChanged) return;

        _openAiService?.Dispose();
        _openAiService = null;
    }
}
