using Microsoft.Maui.Storage;

namespace WelriNix.Maui.Student.Services.Hybrid;

/// <summary>
/// The "remember me" e-mail and password, in SecureStorage (the Keychain on Mac Catalyst).
/// Unlike the tokens there is no Preferences fallback: a password is never stored in the clear,
/// so when the Keychain fails nothing is remembered.
/// </summary>
public class CredentialStorageService
{
    private const string EmailKey = "welrinix_saved_email";
    private const string PasswordKey = "welrinix_saved_password";

    /// <summary>The saved pair, or null when none is saved or the Keychain can't be read.</summary>
    public async Task<SavedCredentials?> GetSavedCredentialsAsync()
    {
        try
        {
            var email = await SecureStorage.Default.GetAsync(EmailKey);
            var password = await SecureStorage.Default.GetAsync(PasswordKey);
            return string.IsNullOrEmpty(email) || password is null ? null : new SavedCredentials(email, password);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task SaveCredentialsAsync(string email, string password)
    {
        try
        {
            await SecureStorage.Default.SetAsync(EmailKey, email);
            await SecureStorage.Default.SetAsync(PasswordKey, password);
        }
        catch (Exception)
        {
            // Remembering is best effort; the sign-in itself already succeeded.
        }
    }

    public Task ClearCredentialsAsync()
    {
        try
        {
            SecureStorage.Default.Remove(EmailKey);
            SecureStorage.Default.Remove(PasswordKey);
        }
        catch (Exception)
        {
        }

        return Task.CompletedTask;
    }
}
