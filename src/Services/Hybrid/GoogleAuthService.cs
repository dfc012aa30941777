/*
 * Signs in with Google through WebAuthenticator: it opens the server's mobile Google start URL for
 * the configured tenant, waits for the app callback, and returns the token and refresh token found
 * in the callback properties. A cancelled sign-in returns both values as null; other exceptions
 * reach the caller.
 */
using Microsoft.Maui.Authentication;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Services.Hybrid
{
    /// <summary>
    /// Either value is null when it was missing or blank in the callback.
    /// </summary>
    public record GoogleSignInResult(string? Token, string? RefreshToken);

    /// <summary>
    /// Drives the Google OAuth flow on .NET MAUI / Mac Catalyst through
    /// WebAuthenticator and reads the tokens from the callback properties.
    /// </summary>
    public class GoogleAuthService
    {
        private const string CallbackScheme = "welrinixapp";
        private const string CallbackUrl = "welrinixapp://auth";

        public async Task<GoogleSignInResult> SignInAsync()
        {
            // The path is appended straight after BaseUrl, so BaseUrl must end with a slash.
            var signInUrl =
                $"{ApiConfig.BaseUrl}api/Auth/google/start?origin=mobile&tenantId={ApiConfig.TenantId}";

            try
            {
                var authResult = await WebAuthenticator.Default.AuthenticateAsync(
                    new WebAuthenticatorOptions
                    {
                        Url = new Uri(signInUrl),
                        CallbackUrl = new Uri(CallbackUrl),
                    });

                return ExtractTokens(authResult);
            }
            catch (TaskCanceledException)
            {
                return new GoogleSignInResult(null, null);
            }
        }

        private static GoogleSignInResult ExtractTokens(WebAuthenticatorResult? authResult)
        {
            if (authResult is null) return new GoogleSignInResult(null, null);

            // Missing keys leave the out values null, and blank values are turned into null below.
            authResult.Properties.TryGetValue("token", out var token);
            authResult.Properties.TryGetValue("refreshToken", out var refreshToken);

            return new GoogleSignInResult(
                string.IsNullOrWhiteSpace(token) ? null : token,
                string.IsNullOrWhiteSpace(refreshToken) ? null : refreshToken);
        }
    }
}
