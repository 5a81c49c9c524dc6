/*
 * Saves, reads and deletes a license token through CredentialStore, always under one fixed target
 * name, so every call addresses the same entry.
 */
namespace InvisibleNotesDemo;

public sealed class LicenseCredentialService
{
    private const string Target = "InvisibleNotes.LicenseToken";

    public void SaveToken(string token)
    {
        CredentialStore.SaveCredential(Target, token);
    }

    public string? GetToken()
    {
        return CredentialStore.ReadCredential(Target);
    }

    public void DeleteToken()
    {
        CredentialStore.DeleteCredential(Target);
    }
}
