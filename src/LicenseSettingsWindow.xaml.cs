/*
 * Shows the license details and lets the user disconnect or reconnect the ChatGPT API key, or
 * deactivate the license on this PC. The ChatGPT area is redrawn by RefreshChatGptStatus, based on
 * whether a stored key exists. Each action that removes or replaces the key sets
 * OpenAiConfigurationChanged. Deactivation first calls the service and deletes the key only if
 * that succeeds, then shuts down the application.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace InvisibleNotesDemo;

public partial class LicenseSettingsWindow : Window
{
    private readonly LicenseService _service;
    /// <summary>
    /// Only ever set to true, after a key deletion or a successful setup dialog, so the owner can
    /// read it once this window closes.
    /// </summary>
    public bool OpenAiConfigurationChanged { get; private set; }

    public LicenseSettingsWindow(LicenseService service)
    {
        InitializeComponent();
        _service = service;
        // Deferred to SourceInitialized, which is raised once the window's native handle exists,
        // instead of running in the constructor.
        SourceInitialized += (_, _) => CaptureProtectionService.ProtectAllNow();
        RefreshChatGptStatus();

        var verified = service.LastVerified;
        // A null LastVerified means no verification yet; otherwise a missing plan or device count
        // shows n/d, and the time uses the culture's short "g" format.
        VerifiedText.Text = verified is null
            ? "La licenza non è ancora stata verificata."
            : $"Piano: {verified.License?.Plan ?? "n/d"}. Dispositivi consentiti: {verified.License?.MaxDevices.ToString() ?? "n/d"}. Ultima verifica: {verified.LastVerifiedAt:g}.";
    }

    private void RefreshChatGptStatus()
    {
        var key = CredentialStore.ReadApiKey();
        // A missing or whitespace-only key counts as disconnected, so exactly one of the two
        // buttons ends up visible.
        var connected = !string.IsNullOrWhiteSpace(key);
        ChatGptStatusDot.Fill = new SolidColorBrush(connected ? Color.FromRgb(69, 228, 193) : Color.FromRgb(232, 137, 137));
        ChatGptStatusText.Text = connected ? "Connesso" : "Disconnesso";
        ChatGptStatusText.Foreground = new SolidColorBrush(connected ? Color.FromRgb(119, 232, 203) : Color.FromRgb(240, 140, 154));
        ChatGptHelpText.Text = connected
            ? "Invisible Notes può inviare i tuoi appunti a ChatGPT. Disconnettendo l'account, la chiave API verrà rimossa in modo sicuro da Windows."
            : "ChatGPT non è configurato. Riconnettiti per inserire e verificare una nuova chiave API.";
        DisconnectChatGptButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        ReconnectChatGptButton.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
    }

    private void DisconnectChatGpt_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(this,
            "Vuoi disconnettere ChatGPT?\n\nLa chiave API salvata su questo PC verrà eliminata. Potrai riconnetterti in qualsiasi momento dalle impostazioni.",
            "Disconnetti ChatGPT", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            CredentialStore.DeleteApiKey();
            // Flag and redraw only after the delete returns; if it throws, the status shows the
            // error instead.
            OpenAiConfigurationChanged = true;
            StatusText.Text = "ChatGPT è stato disconnesso.";
            RefreshChatGptStatus();
        }
        catch (Exception exception)
        {
            StatusText.Text = "Impossibile disconnettere ChatGPT: " + exception.Message;
        }
    }

    private void ReconnectChatGpt_Click(object sender, RoutedEventArgs e)
    {
        var setup = new SetupWindow { Owner = this };
        // ShowDialog gives null or false on cancel; only true counts as reconnected.
        if (setup.ShowDialog() != true) return;
        OpenAiConfigurationChanged = true;
        StatusText.Text = "ChatGPT è stato riconnesso.";
        RefreshChatGptStatus();
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(this,
            "Vuoi disattivare Invisible Notes su questo PC?\n\nLa licenza potrà essere usata su un altro dispositivo e ChatGPT verrà disconnesso eliminando la chiave API salvata.",
            "Disattiva licenza", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // Disabled across the await so a second click cannot start another deactivation;
        // re-enabled on each path that keeps the window open.
        DeactivateButton.IsEnabled = false;
        var result = await _service.DeactivateAsync();
        StatusText.Text = result.Message;
        if (result.IsSuccess)
        {
            try
            {
                CredentialStore.DeleteApiKey();
                OpenAiConfigurationChanged = true;
                MessageBox.Show(this, "Dispositivo disattivato e ChatGPT disconnesso. Al prossimo avvio verrà richiesta una nuova configurazione.",
                    "Disattivazione completata", MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown();
            }
            catch (Exception exception)
            {
                // The license is already released here, so only the failed key deletion is
                // reported.
                StatusText.Text = "Licenza disattivata, ma non è stato possibile eliminare la chiave API: " + exception.Message;
                DeactivateButton.IsEnabled = true;
            }
        }
        else DeactivateButton.IsEnabled = true;
    }
}
