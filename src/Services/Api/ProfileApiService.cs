using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Profile edit — PUT api/auth/me with the stored JWT attached directly.
/// Never throws.
/// </summary>
public class ProfileApiService
{
    private readonly HttpClient _httpClient;

    public ProfileApiService()
    {
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Update the signed-in user's profile. PUT api/auth/me wraps the changed
    /// user in the standard ApiResponse envelope — on success Data is the
    /// updated user.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, AuthenticatedUser? User)>
        UpdateProfileAsync(UpdateProfileRequest request)
    {
        try
        {
            // Unlike the store calls, a missing token stops here before any request is sent.
            var token = await new SecureTokenStorageService().GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.", null);
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.PutAsJsonAsync("api/auth/me", request, JsonOptions);
            try
            {
                ApiResponse<AuthenticatedUser>? body = null;
                // A non-JSON body leaves body null, which the check below turns into a status-code
                // message such as "Couldn't save changes (500)."
                try { body = await response.Content.ReadFromJsonAsync<ApiResponse<AuthenticatedUser>>(JsonOptions); }
                catch { /* non-JSON body */ }

                // Success needs all three: a 2xx status, a parsed envelope, and Success true in
                // it.
                if (!response.IsSuccessStatusCode || body is null || !body.Success)
                    return (false, body?.Message ?? $"Couldn't save changes ({(int)response.StatusCode}).", null);

                // On success the server's Message is passed back in the ErrorMessage slot and may
                // be non-null.
                return (true, body.Message, body.Data);
            }
            finally
            {
                // Disposed in finally so every return path releases the response.
                response.Dispose();
            }
        }
        catch (Exception)
        {
            // Expected offline / timeout — silent, shown inline by the page.
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }
}

/// <summary>
/// PUT api/auth/me body.
/// </summary>
public class UpdateProfileRequest
{
    public string? FullName { get; set; }
    public string? PhoneNumber { get; set; }
    public int? Gender { get; set; }
    public DateTimeOffset? BirthDate { get; set; }
    public string? Bio { get; set; }
}
