using System.Net.Http;
using System.Net.Http.Json;

namespace InvisibleNotesDemo;

/// <summary>
/// Activates, validates and releases this device's licence on the licence server named by
/// INVISIBLE_NOTES_LICENSE_SERVER. Every call returns a LicenseResult and never throws.
/// </summary>
public sealed class LicenseService
{
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly DeviceIdService _deviceIdService = new();
    private readonly LicenseCredentialService _credentialService = new();

    /// <summary>
    /// The last successful activation or validation; null until one succeeds.
    /// </summary>
    public LicenseResult? LastVerified { get; private set; }

    public async Task<LicenseResult> ActivateAsync(string licenseKey)
    {
        try
        {
            var reply = await PostAsync(
                "activate",
                new LicenseActivationRequest(licenseKey.Trim(), _deviceIdService.GetDeviceId()));

            if (!reply.Success)
            {
                return LicenseResult.Fail(reply.Message ?? "Attivazione della licenza rifiutata.");
            }

            if (string.IsNullOrWhiteSpace(reply.Token))
            {
                return LicenseResult.Fail("Il server delle licenze non ha restituito alcun token.");
            }

            _credentialService.SaveToken(reply.Token);
            return LastVerified = LicenseResult.Ok(reply.Message ?? "Licenza attivata.", reply.License);
        }
        catch (Exception exception)
        {
            return LicenseResult.Fail(exception.Message);
        }
    }

    public async Task<LicenseResult> ValidateAsync()
    {
        try
        {
            var reply = await PostTokenAsync("validate");

            if (!reply.Success)
            {
                return LicenseResult.Fail(reply.Message ?? "Licenza non valida.");
            }

            return LastVerified = LicenseResult.Ok(reply.Message ?? "Licenza valida.", reply.License);
        }
        catch (Exception exception)
        {
            return LicenseResult.Fail(exception.Message);
        }
    }

    public async Task<LicenseResult> DeactivateAsync()
    {
        try
        {
            var reply = await PostTokenAsync("deactivate");

            if (!reply.Success)
            {
                return LicenseResult.Fail(reply.Message ?? "Disattivazione della licenza rifiutata.");
            }

            _credentialService.DeleteToken();
            return LicenseResult.Ok(reply.Message ?? "Licenza disattivata.");
        }
        catch (Exception exception)
        {
            return LicenseResult.Fail(exception.Message);
        }
    }

    private async Task<LicenseServerResponse> PostTokenAsync(string action)
    {
        var token = _credentialService.GetToken();

        // Without a stored token there is nothing to send to the server.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Nessuna licenza attivata su questo dispositivo.");
        }

        return await PostAsync(
            action,
            new LicenseValidationRequest(token, _deviceIdService.GetDeviceId()));
    }

    private async Task<LicenseServerResponse> PostAsync(string action, object request)
    {
        var server = Environment.GetEnvironmentVariable("INVISIBLE_NOTES_LICENSE_SERVER");

        if (string.IsNullOrWhiteSpace(server))
        {
            throw new InvalidOperationException("Server delle licenze non configurato.");
        }

        // The reply is read whatever the status, since a refusal carries its reason in the body;
        // the web defaults give the camelCase names that the server uses.
        using var response = await _httpClient.PostAsJsonAsync(
            server.TrimEnd('/') + "/" + action,
            request);

        return await response.Content.ReadFromJsonAsync<LicenseServerResponse>()
            ?? throw new InvalidOperationException("Risposta del server delle licenze non valida.");
    }
}
