namespace WelriNix.Maui.Student.Services.Zoom;

/// <summary>
/// Picks the Meeting SDK credentials a join uses.
/// </summary>
public static class ZoomCredentials
{
    /// <summary>
    /// The key and JWT when both are present; null means the session has no SDK credentials.
    /// </summary>
    public static Task<(string sdkKey, string sdkJwt)?> ResolveAsync(string? sdkKey, string? sdkJwt)
    {
        (string, string)? credentials = string.IsNullOrWhiteSpace(sdkKey) || string.IsNullOrWhiteSpace(sdkJwt)
            ? null
            : (sdkKey, sdkJwt);
        return Task.FromResult(credentials);
    }
}
