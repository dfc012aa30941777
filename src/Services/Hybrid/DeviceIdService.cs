namespace WelriNix.Maui.Student.Services.Hybrid;

/// <summary>
/// DeviceIdService — Mac build only.
/// Generates a stable GUID in Preferences and reuses it for device registration.
/// </summary>
public class DeviceIdService
{
    private const string StorageKey = "welrinix_device_id";
    /// <summary>
    /// Cached per instance; separate instances share only the Preferences value.
    /// </summary>
    private string? _cachedId;

    public async Task<string> GetDeviceIdAsync()
    {
        if (_cachedId is not null) return _cachedId;
        // Never throws. If the new ID cannot be persisted it is still returned, and a different ID
        // may appear next launch.
        _cachedId = GetOrCreatePreferencesId();
        return _cachedId;
    }

    private static string GetOrCreatePreferencesId()
    {
        try
        {
            var existing = Microsoft.Maui.Storage.Preferences.Default.Get(StorageKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(existing)) return existing;
        }
        catch (Exception) { /* fall through to generate fresh ID */ }

        // Default format keeps the hyphens, unlike the keychain GUID in the fingerprint.
        var fresh = Guid.NewGuid().ToString();
        try { Microsoft.Maui.Storage.Preferences.Default.Set(StorageKey, fresh); }
        catch (Exception) { }
        return fresh;
    }
}
