/*
 * Records for license requests and responses. The activation and validation requests pair a key or
 * token with a device ID. The response and license records map lowercase JSON names onto their
 * properties. LicenseResult is the outcome the app uses: Ok stamps the current local time as the
 * last verification, and Fail carries only a message with no license.
 */
using System.Text.Json.Serialization;

namespace InvisibleNotesDemo;

public sealed record LicenseActivationRequest(
    string LicenseKey,
    string DeviceId);

public sealed record LicenseValidationRequest(
    string Token,
    string DeviceId);

public sealed record LicenseInfo(
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("maxDevices")] int MaxDevices);

public sealed record LicenseServerResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("license")] LicenseInfo? License);

public sealed record LicenseResult(
    bool IsSuccess,
    string Message,
    LicenseInfo? License = null,
    DateTimeOffset? LastVerifiedAt = null)
{
    public static LicenseResult Ok(
        string message,
        LicenseInfo? info = null)
    {
        return new LicenseResult(
            IsSuccess: true,
            Message: message,
            License: info,
            LastVerifiedAt: DateTimeOffset.Now);
    }

    public static LicenseResult Fail(string message)
    {
        return new LicenseResult(
            IsSuccess: false,
            Message: message);
    }
}
