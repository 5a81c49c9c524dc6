/*
 * Turns the machine GUID from the 64-bit registry view into a device ID. The value is trimmed,
 * upper-cased, UTF-8 encoded and SHA-256 hashed, giving 64 lowercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace InvisibleNotesDemo;

public sealed class DeviceIdService
{
    public string GetDeviceId()
    {
        using var baseKey = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);

        using var cryptographyKey = baseKey.OpenSubKey(
            @"SOFTWARE\Microsoft\Cryptography");

        if (cryptographyKey?.GetValue("MachineGuid") is not string machineGuid)
        {
            throw new InvalidOperationException(
                "Impossibile identificare questo dispositivo.");
        }

        // Normalizing first makes GUID values that differ only in letter case or surrounding
        // whitespace yield the same ID.
        var normalized = machineGuid.Trim().ToUpperInvariant();
        var bytes = Encoding.UTF8.GetBytes(normalized);

        var hash = SHA256.HashData(bytes);

        return Convert
            .ToHexString(hash)
            .ToLowerInvariant();
    }
}
