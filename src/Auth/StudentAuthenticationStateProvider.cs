using WelriNix.Maui.Student.Services.Hybrid;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Auth;

/// <summary>
/// Holds the current authentication state. Uses a stored token to decide if user is logged in.
/// </summary>
public class StudentAuthenticationStateProvider
{
    private readonly SecureTokenStorageService _tokenStorage;

    public event Action? AuthenticationStateChanged;

    public bool IsAuthenticated { get; private set; }

    public StudentAuthenticationStateProvider(SecureTokenStorageService tokenStorage)
    {
        _tokenStorage = tokenStorage;
    }

    /// <summary>
    /// Sets the flag without raising AuthenticationStateChanged, so call it before anything reads
    /// IsAuthenticated.
    /// </summary>
    public async Task InitializeAsync()
    {
        var token = await _tokenStorage.GetTokenAsync();
        // A token of only whitespace counts as signed out, the same test
        // MarkUserAsAuthenticatedAsync uses for the refresh token.
        IsAuthenticated = !string.IsNullOrWhiteSpace(token);
    }

    public async Task MarkUserAsAuthenticatedAsync(string token, string? refreshToken = null)
    {
        await _tokenStorage.SetTokenAsync(token);
        // An empty or missing refresh token leaves any previously stored refresh token in place.
        if (!string.IsNullOrWhiteSpace(refreshToken))
        {
            await _tokenStorage.SetRefreshTokenAsync(refreshToken);
        }
        // The flag flips and the event fires only after the token is stored, so listeners never
        // see authenticated state without a saved token.
        IsAuthenticated = true;
        AuthenticationStateChanged?.Invoke();
    }

    public async Task MarkUserAsLoggedOutAsync()
    {
        await _tokenStorage.ClearTokenAsync();
        // Clear the cached user profile too so the next user can't
        // see the previous account's profile in profile-dependent UI.
        await AuthUserCache.ClearAsync();
        // Both stores are cleared before the flag drops, so listeners see the logged-out state
        // with no token or profile left.
        IsAuthenticated = false;
        AuthenticationStateChanged?.Invoke();
    }
}
