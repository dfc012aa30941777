/*
 * Stores the auth and refresh tokens in SecureStorage, falling back to Preferences when
 * SecureStorage throws. Reads try SecureStorage first and then Preferences, treating empty values
 * as missing, so a token saved by either path is found. ClearTokenAsync removes both keys from
 * both stores.
 */
using Microsoft.Maui.Storage;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Services.Hybrid;

/// <summary>
/// SecureTokenStorageService — Mac build only.
/// SecureStorage on Mac Catalyst writes to the macOS Keychain.
/// </summary>
public class SecureTokenStorageService
{
    private const string TokenKey = "welrinix_auth_token";
    private const string RefreshTokenKey = "welrinix_refresh_token";

    public Task<string?> GetTokenAsync() => GetAsync(TokenKey);

    public Task SetTokenAsync(string token) => SetAsync(TokenKey, token);

    public Task<string?> GetRefreshTokenAsync() => GetAsync(RefreshTokenKey);

    public Task SetRefreshTokenAsync(string refreshToken) => SetAsync(RefreshTokenKey, refreshToken);

    /// <summary>
    /// Runs synchronously and returns a completed task; SecureStorage errors are ignored, while the
    /// Preferences removals are not guarded.
    /// </summary>
    public Task ClearTokenAsync()
    {
        try
        {
            SecureStorage.Default.Remove(TokenKey);
            SecureStorage.Default.Remove(RefreshTokenKey);
        }
        catch (Exception)
        {
        }

        Microsoft.Maui.Storage.Preferences.Default.Remove(TokenKey);
        Microsoft.Maui.Storage.Preferences.Default.Remove(RefreshTokenKey);

        return Task.CompletedTask;
    }

    private static async Task<string?> GetAsync(string key)
    {
        try
        {
            var fromSecure = await SecureStorage.Default.GetAsync(key);
            // An empty secure value counts as absent, so the Preferences copy is tried next.
            if (!string.IsNullOrEmpty(fromSecure)) return fromSecure;
        }
        catch (Exception)
        {
        }

        var fromPrefs = Preferences.Default.Get(key, string.Empty);
        return string.IsNullOrEmpty(fromPrefs) ? null : fromPrefs;
    }

    private static async Task SetAsync(string key, string? value)
    {
        try
        {
            await SecureStorage.Default.SetAsync(key, value);
            // After a successful secure write the Preferences copy is removed, so a value saved
            // earlier through the fallback does not linger there.
            Microsoft.Maui.Storage.Preferences.Default.Remove(key);
        }
        catch (Exception)
        {
            // On Mac Catalyst SecureStorage -> Keychain; fallback to Preferences if Keychain unavailable.
            Preferences.Default.Set(key, value);
        }
    }
}
