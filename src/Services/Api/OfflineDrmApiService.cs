/*
 * Client for the offline-download endpoints: it obtains and revalidates offline playback licenses
 * for a content item, lists the user's licenses, and sends a download-lock action for a course.
 * Each public method first loads the saved bearer token and stops with a sign-in message if there
 * is none. It then sends one request and turns the reply into a success flag, a user-facing
 * message and optional data. The auth and device headers sit on the instance's shared HttpClient
 * defaults, so they are set again before each request that needs them. No public method throws;
 * any exception becomes a failure tuple with a connection message.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

public class OfflineDrmApiService
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies the id used in the X-Device-Id header and in the license, revalidate and lock
    /// request bodies.
    /// </summary>
    private readonly DeviceIdService _deviceId = new();

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching for all JSON sent
    /// and read here. One static instance lets the serializer reuse its cached type metadata.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    public OfflineDrmApiService()
    {
        // Requests pass through ApiLoggingHandler. A request stalled past 30 seconds throws, and
        // each public method turns that into the connection-failure message.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://api.student-app.example/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    private async Task<bool> ApplyAuthAsync()
    {
        // The token is read fresh on each call rather than cached, so a sign-in or sign-out
        // between calls takes effect on the next request.
        var token = await new SecureTokenStorageService().GetTokenAsync();
        // A null, empty or whitespace-only token counts as signed out. The Authorization header is
        // left untouched and callers return before sending anything.
        if (string.IsNullOrWhiteSpace(token)) return false;
        _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
        return true;
    }

    private async Task ApplyDeviceIdHeaderAsync()
    {
        var deviceId = await _deviceId.GetDeviceIdAsync();
        // Remove comes before Add because Add appends rather than replaces. Without it, repeated
        // calls on this shared client would send the header with several values.
        _httpClient.DefaultRequestHeaders.Remove("X-Device-Id");
        _httpClient.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
    }

    // ── Offline license ──────────────────────────────────────────────

    public async Task<(bool success, string message, OfflineLicenseDto? license)>
        AcquireLicenseAsync(int courseContentId)
    {
        try
        {
            // Auth is checked before the device header, so a signed-out user triggers no device-id
            // lookup and no request.
            if (!await ApplyAuthAsync())
                return (false, "You're not signed in.", null);
            await ApplyDeviceIdHeaderAsync();

            // The body carries only the device id; the content id travels in the path, e.g. 42
            // posts to api/playback/offline/license/42.
            var body = new { DeviceId = await _deviceId.GetDeviceIdAsync() };
            using var response = await _httpClient.PostAsJsonAsync(
                $"api/playback/offline/license/{courseContentId}", body, JsonOptions);
            // A 2xx reply whose body reports success yields the license. Anything else yields the
            // server's message or a status-code fallback.
            return await ReadResponseAsync<OfflineLicenseDto>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    public async Task<(bool success, string message, OfflineRevalidateResult? result)>
        RevalidateAsync(string licenseId)
    {
        try
        {
            if (!await ApplyAuthAsync())
                return (false, "You're not signed in.", null);

            // Parse defensively: a malformed license reference fails gracefully instead of throwing.
            if (!Guid.TryParse(licenseId, out var parsedLicenseId))
                return (false, "Couldn't revalidate this download — invalid license reference.", null);

            // Reached only with a parseable license id, so a value like abc never causes a
            // request.
            await ApplyDeviceIdHeaderAsync();
            var request = new OfflineRevalidateRequest
            {
                LicenseId = parsedLicenseId,
                DeviceId = await _deviceId.GetDeviceIdAsync()
            };
            using var response = await _httpClient.PostAsJsonAsync(
                "api/playback/offline/revalidate", request, JsonOptions);
            return await ReadResponseAsync<OfflineRevalidateResult>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    // List every licence this user has on this device, including revoked ones.
    public async Task<(bool success, string message, List<OfflineLicenseSummaryDto> licences)>
        GetMyLicensesAsync()
    {
        try
        {
            if (!await ApplyAuthAsync())
                return (false, "You're not signed in.", new());
            await ApplyDeviceIdHeaderAsync();

            // There is no body or query here; only the bearer token and the X-Device-Id header
            // just set identify the caller.
            using var response = await _httpClient.GetAsync("api/playback/offline/my-licenses");
            // Read in place so the failure message fits a downloads list.
            ApiResponse<List<OfflineLicenseSummaryDto>>? body = null;
            // A non-JSON body leaves body null, so the status-code branch below supplies the
            // message.
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<List<OfflineLicenseSummaryDto>>>(JsonOptions); }
            catch (Exception) { }

            if (!response.IsSuccessStatusCode || body is null || !body.Success)
            {
                // Failure still returns an empty list rather than null. E.g. a 502 HTML page gives
                // Couldn't load downloads (502).
                return (false, body?.Message ?? $"Couldn't load downloads ({(int)response.StatusCode}).", new());
            }
            // Success carries no message, and a missing Data becomes an empty list.
            return (true, null, body.Data ?? new());
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", new());
        }
    }

    // Returns (success, isLockedByOtherDevice, message).
    // When isLockedByOtherDevice is true, success is false and the caller should surface a locked message.
    public async Task<(bool success, bool isLockedByOtherDevice, string message)>
        SetDownloadLockAsync(string courseId, string action)
    {
        try
        {
            if (!await ApplyAuthAsync())
                return (false, false, "You're not signed in.");

            // Unlike the other calls here, the device id goes only in the body; this method does
            // not refresh the X-Device-Id header.
            var deviceId = await _deviceId.GetDeviceIdAsync();
            string? deviceName = null;
            // Any exception reading the device name is swallowed and DeviceName stays null, so the
            // lock request goes ahead without it.
            try { deviceName = DeviceInfo.Current.Name; } catch { /* optional */ }

            var request = new DownloadLockRequest
            {
                CourseId = courseId,
                DeviceId = deviceId,
                DeviceName = deviceName,
                Action = action
            };
            using var response = await _httpClient.PostAsJsonAsync("api/playback/download-lock", request, JsonOptions);

            ApiResponse<bool>? body = null;
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<bool>>(JsonOptions); }
            catch (Exception) { /* non-JSON body (HTML error page etc.) — fall through to status-code branch below */ }

            // 403 is tested before the general failure check, so it is reported as
            // isLockedByOtherDevice rather than an ordinary failure. The server's message is used
            // when the body parsed.
            if ((int)response.StatusCode == 403)
                return (false, true, body?.Message ?? "This course is locked to another device.");

            if (!response.IsSuccessStatusCode || body is null || !body.Success)
                return (false, false, body?.Message ?? $"Couldn't update the download lock ({(int)response.StatusCode}).");

            // The body's bool Data is not returned; only the message is.
            return (true, false, body.Message);
        }
        catch (Exception)
        {
            return (false, false, "Couldn't reach the server. Check your connection.");
        }
    }

    /// <summary>
    /// Success needs a 2xx status, a readable body and body.Success. E.g. 500 with an HTML page
    /// gives (false, Request failed (500)., default); 200 with success false and message Expired
    /// gives (false, Expired, default).
    /// </summary>
    private static async Task<(bool success, string message, T? data)> ReadResponseAsync<T>(HttpResponseMessage response)
    {
        ApiResponse<T>? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions);
        }
        catch (Exception)
        {
            // Non-JSON body — status code alone is enough to fail gracefully.
        }

        if (!response.IsSuccessStatusCode || body is null || !body.Success)
        {
            return (false,
                body?.Message ?? $"Request failed ({(int)response.StatusCode}).",
                default);
        }

        return (true, body.Message, body.Data);
    }
}

/// <summary>
/// Deserialization target for the acquire reply. Nullable members stay null when the reply omits
/// them, while CourseContentId defaults to 0.
/// </summary>
public class OfflineLicenseDto
{
    public Guid? LicenseId { get; set; }
    public Guid? ContentId { get; set; }
    public int CourseContentId { get; set; }
    public string? DeviceId { get; set; }
    public string? WrappedKey { get; set; }
    public string? WrapAlg { get; set; }
    public string? Iv { get; set; }
    public DateTimeOffset? IssuedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? RevalidateBy { get; set; }
    public int? DownloadNumber { get; set; }
    public int? DownloadLimit { get; set; }
    public bool? WatermarkEnabled { get; set; }
    public string? WatermarkText { get; set; }
    public string? Signature { get; set; }
}

/// <summary>
/// Row type for the my-licenses list; IsRevoked reads as false when the reply omits it.
/// </summary>
public class OfflineLicenseSummaryDto
{
    public Guid? LicenseId { get; set; }
    public Guid? ContentId { get; set; }
    public int CourseContentId { get; set; }
    public string? DeviceId { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? RevalidateBy { get; set; }
    public bool IsRevoked { get; set; }
    public int? DownloadNumber { get; set; }
}

/// <summary>
/// Body for revalidate; LicenseId is already a parsed Guid, so only well-formed ids are sent.
/// </summary>
public class OfflineRevalidateRequest
{
    public Guid LicenseId { get; set; }
    public string? DeviceId { get; set; }
}

/// <summary>
/// Data returned by revalidate; Valid reads as false when the reply omits it.
/// </summary>
public class OfflineRevalidateResult
{
    public bool Valid { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? RevalidateBy { get; set; }
}
