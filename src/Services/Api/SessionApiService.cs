using System.Net.Http.Json;
using System.Text.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Live-session lifecycle over HTTP:
///   POST api/session/start  → SessionDto
///   POST api/session/end    → SessionDto
///
/// Uses the raw-JSON-DTO pattern. NEVER throws at the transport level: every failure
/// returns (false, "ErrorMessage") so callers can degrade silently.
/// </summary>
public class SessionApiService
{
    private readonly HttpClient _httpClient;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public SessionApiService()
    {
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    /// <summary>
    /// Start + register a live session for the authenticated student. On success the
    /// returned session id is recorded in ActiveSessionTracker.
    /// The client sends device info, platform type, AppVersion and culture.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, SessionDto? Data)> StartSessionAsync()
    {
        try
        {
            var token = await new SecureTokenStorageService().GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.", null);

            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // Device identification — OS incl. OS version plus model, no person details.
            // PlatformType: 4 = AndroidApp, 2 = IosApp (Mac Catalyst counts as the iOS flavor).
            var deviceInfo = $"{{\"os\":\"{Hybrid.MauiDeviceCoordinator.ResolvePlatformToken()} {Microsoft.Maui.Devices.DeviceInfo.Current.VersionString}\"," +
                             $"\"model\":\"{Microsoft.Maui.Devices.DeviceInfo.Current.Model}\"}}";
            // Any platform other than iOS or Mac Catalyst, Windows included, is reported as 4.
            int platformType = Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS
                               || Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst
                ? 2  // SessionPlatformType.IosApp
                : 4; // SessionPlatformType.AndroidApp

            var request = new SessionStartRequest
            {
                DeviceInfo    = deviceInfo,
                PlatformType  = platformType,
                AppVersion    = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString,
                CultureName   = System.Globalization.CultureInfo.CurrentCulture.Name,
            };

            using var response = await _httpClient.PostAsJsonAsync("api/session/start", request, JsonOptions);
            var result = await ReadResponseAsync<SessionDto>(response);
            // Only a successful start with Data marks a session active; failures leave the tracker
            // as it was.
            if (result.Success && result.Data is not null)
                ActiveSessionTracker.SetActive(result.Data.Id);
            return result;
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>Mark the active session ended on the server.</summary>
    public async Task<(bool Success, string? ErrorMessage)> EndSessionAsync(Guid sessionId, string? endReason = null)
    {
        try
        {
            var token = await new SecureTokenStorageService().GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.");

            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // Once the end request has been attempted, tracking is cleared on both the
            // success and the failure path.
            var request = new SessionEndRequest { SessionId = sessionId, EndReason = endReason };

            using var response = await _httpClient.PostAsJsonAsync("api/session/end", request, JsonOptions);
            var (ok, msg, _) = await ReadResponseAsync<SessionDto>(response);
            // Cleared even when the server rejects the end, so the client never keeps retrying a
            // stale id.
            ActiveSessionTracker.ClearActive();
            return (ok, msg);
        }
        catch (Exception)
        {
            // Also cleared on transport failure, which may leave the session open on the server.
            ActiveSessionTracker.ClearActive();
            return (false, "Couldn't reach the server. Check your connection.");
        }
    }

    private static async Task<(bool Success, string? ErrorMessage, T? Data)> ReadResponseAsync<T>(HttpResponseMessage response)
    {
        // A 500 with a non-JSON body must not throw — fall through to the
        // status-aware message below.
        ApiResponse<T>? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions);
        }
        catch (Exception)
        {
            // Expected on non-JSON/empty error bodies — falls through to null body.
        }

        // Same rule as RegisterApiService: a 2xx with Success false is still a failure.
        if (!response.IsSuccessStatusCode || body is null || !body.Success)
            return (false, body?.Message ?? $"Request failed ({(int)response.StatusCode}).", default);

        return (true, body.Message, body.Data);
    }
}
