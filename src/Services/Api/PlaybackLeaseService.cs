/*
 * Client for device management and the playback lease. It lists and removes the user's devices,
 * reads lease status for a course access, keeps a lease alive with heartbeats, checks it in, and
 * force-releases it. Each call loads the bearer token, refreshes the X-Device-Id header on the
 * shared HttpClient, sends one request and decodes the reply through ReadResponseAsync. The
 * exception is the status-aware heartbeat, which sorts the reply into alive, dead or transient.
 * Exceptions never escape; they become a connection message or a transient result.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

public class PlaybackLeaseService
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Source of the id stamped into X-Device-Id; the lease calls carry it only as that header,
    /// never in their bodies.
    /// </summary>
    private readonly DeviceIdService _deviceId = new();

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    public PlaybackLeaseService()
    {
        // A request stalled past 20 seconds throws. It ends as the connection message or, for the
        // status-aware heartbeat, as Transient.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://api.student-app.example/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    // Stamps the current installation's X-Device-Id on every call.
    private async Task ApplyDeviceIdHeaderAsync()
    {
        var deviceId = await _deviceId.GetDeviceIdAsync();
        // Remove comes before Add because Add appends a second value instead of replacing the
        // first.
        _httpClient.DefaultRequestHeaders.Remove("X-Device-Id");
        _httpClient.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
    }

    private async Task<bool> ApplyAuthAsync()
    {
        // The token is read on each call, so a sign-out takes effect on the next request.
        var token = await new SecureTokenStorageService().GetTokenAsync();
        if (string.IsNullOrWhiteSpace(token)) return false;
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return true;
    }

    public async Task<(bool success, string message, MyDevicesDto? devices)> GetMyDevicesAsync()
    {
        try
        {
            if (!await ApplyAuthAsync())
                return (false, "You're not signed in.", null);
            await ApplyDeviceIdHeaderAsync();

            // There is no body or query; only the bearer token and the X-Device-Id header identify
            // the caller.
            using var response = await _httpClient.GetAsync("api/devices/my");
            return await ReadResponseAsync<MyDevicesDto>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    public async Task<(bool success, string message)> RemoveDeviceAsync(string deviceId)
    {
        try
        {
            if (!await ApplyAuthAsync())
                return (false, "You're not signed in.");
            await ApplyDeviceIdHeaderAsync();

            // Escaping keeps the id as one path segment: a b/c becomes a%20b%2Fc.
            using var response = await _httpClient.DeleteAsync($"api/devices/{Uri.EscapeDataString(deviceId)}");
            // Data is discarded. Success comes from a 2xx status plus the body's success flag, not
            // from whether the returned bool is true.
            var (success, message, _) = await ReadResponseAsync<bool>(response);
            return (success, message);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.");
        }
    }

    public async Task<(bool success, string message, DeviceLockStatusDto? status)> GetLeaseStatusAsync(long accessId)
    {
        try
        {
            if (!await ApplyAuthAsync())
                return (false, "You're not signed in.", null);
            await ApplyDeviceIdHeaderAsync();

            // accessId goes straight into the path, e.g. 17 requests api/playback-lease/status/17.
            using var response = await _httpClient.GetAsync($"api/playback-lease/status/{accessId}");
            return await ReadResponseAsync<DeviceLockStatusDto>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    public async Task<(bool success, string message)> SendHeartbeatAsync(long leaseId)
    {
        try
        {
            if (!await ApplyAuthAsync())
                return (false, "You're not signed in.");
            await ApplyDeviceIdHeaderAsync();

            var request = new HeartbeatRequest { LeaseId = leaseId };
            using var response = await _httpClient.PostAsJsonAsync("api/playback-lease/heartbeat", request, JsonOptions);
            // Unlike SendHeartbeatWithStatusAsync, a 2xx reply with success true counts as success
            // here even when Data is false.
            var (success, message, _) = await ReadResponseAsync<bool>(response);
            return (success, message);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.");
        }
    }

    /// <summary>
    /// Heartbeat that tells "dead — stop and re-acquire" (404/409/410) apart from "transient — keep
    /// playing" (network error, 5xx, missing sign-in, unreadable body, etc.).
    /// </summary>
    public async Task<LeaseHeartbeatResult> SendHeartbeatWithStatusAsync(long leaseId)
    {
        try
        {
            if (!await ApplyAuthAsync())
                return LeaseHeartbeatResult.Transient;
            await ApplyDeviceIdHeaderAsync();

            var request = new HeartbeatRequest { LeaseId = leaseId };
            using var response = await _httpClient.PostAsJsonAsync("api/playback-lease/heartbeat", request, JsonOptions);

            if (response.IsSuccessStatusCode)
            {
                ApiResponse<bool>? body = null;
                // A 2xx reply whose body can't be read is treated as transient, not dead.
                try { body = await response.Content.ReadFromJsonAsync<ApiResponse<bool>>(JsonOptions); }
                catch (Exception) { return LeaseHeartbeatResult.Transient; }
                // A readable 2xx reply is Alive only when success and Data are both true. E.g.
                // success true with Data false gives LeaseDead.
                return body is not null && body.Success && body.Data ? LeaseHeartbeatResult.Alive : LeaseHeartbeatResult.LeaseDead;
            }

            // 404, 409 and 410 all mean this device no longer holds a valid lease and re-acquiring is the right move.
            var status = (int)response.StatusCode;
            // Any other non-2xx status, such as 401 or 503, gives Transient.
            return status == 404 || status == 409 || status == 410
                ? LeaseHeartbeatResult.LeaseDead
                : LeaseHeartbeatResult.Transient;
        }
        catch (Exception)
        {
            // Network failures and the 20-second timeout land here.
            return LeaseHeartbeatResult.Transient;
        }
    }

    public async Task<(bool success, string message)> CheckinAsync(long leaseId)
    {
        try
        {
            if (!await ApplyAuthAsync())
                return (false, "You're not signed in.");
            await ApplyDeviceIdHeaderAsync();

            var request = new CheckinRequest { LeaseId = leaseId };
            // Check-in sends only the lease id, and its result follows ReadResponseAsync with Data
            // ignored.
            using var response = await _httpClient.PostAsJsonAsync("api/playback-lease/checkin", request, JsonOptions);
            var (success, message, _) = await ReadResponseAsync<bool>(response);
            return (success, message);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.");
        }
    }

    public async Task<(bool success, string message, LeaseAcquireResultDto? data)> ForceReleaseAsync(long userCourseAccessId)
    {
        try
        {
            if (!await ApplyAuthAsync())
                return (false, "You're not signed in.", null);
            await ApplyDeviceIdHeaderAsync();

            var request = new ForceReleaseRequest { UserCourseAccessId = userCourseAccessId };
            using var response = await _httpClient.PostAsJsonAsync("api/playback-lease/force-release", request, JsonOptions);
            // Unlike the other lease calls that post a body, this one keeps the reply's Data, a
            // LeaseAcquireResultDto.
            return await ReadResponseAsync<LeaseAcquireResultDto>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Success requires a 2xx status, a readable body and body.Success. Otherwise the server's
    /// message is used, or Request failed (N). when the body is missing or not JSON; e.g. a 502
    /// HTML page gives Request failed (502).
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
            // Non-JSON body — treat the HTTP status code alone as the result.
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
