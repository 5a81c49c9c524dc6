using Meziantou.Framework.Win32;

namespace InvisibleNotesDemo;

/// <summary>
/// Secrets kept in Windows' Credential Manager, one per target name; saving again replaces the
/// value.
/// </summary>
public static class CredentialStore
{
    private const string ApiKeyTarget = "InvisibleNotes.OpenAiApiKey";

    public static void SaveApiKey(string apiKey)
    {
        SaveCredential(ApiKeyTarget, apiKey);
    }

    public static string? ReadApiKey()
    {
        return ReadCredential(ApiKeyTarget);
    }

    public static void DeleteApiKey()
    {
        DeleteCredential(ApiKeyTarget);
    }

    public static void SaveCredential(string target, string secret)
    {
        CredentialManager.WriteCredential(
            target,
            Environment.UserName,
            secret,
            CredentialPersistence.LocalMachine);
    }

    public static string? ReadCredential(string target)
    {
        return CredentialManager.ReadCredential(target)?.Password;
    }

    public static void DeleteCredential(string target)
    {
        // A missing target is no error: deactivation deletes the API key even when ChatGPT was
        // disconnected before.
        CredentialManager.TryDeleteCredential(target);
    }
}
