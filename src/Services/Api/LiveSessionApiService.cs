using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Answer to a Zoom join: whether the student may enter now, with the SDK credentials, or, when
/// the session is full, its attendee counts and the linked alternative session.
/// </summary>
public class ZoomJoinResult
{
    public bool IsJoinable { get; set; }

    public string? SdkKey { get; set; }

    public string? SdkJwt { get; set; }

    public string? JoinUrl { get; set; }

    public int? MaxAttendees { get; set; }

    public int? CurrentAttendees { get; set; }

    public StudentLiveSessionDto? LinkedSession { get; set; }
}

/// <summary>
/// Attendance for live sessions, beside the listing in DashboardApiService (same host). Every call
/// needs the Bearer token and carries X-Device-Id; each answers in the ApiResponse envelope:
/// <list type="bullet">
/// <item>POST api/student/live-sessions/{id}/zoom/join (no body) → ZoomJoinResult; a full session
/// is a success whose data has isJoinable false.</item>
/// <item>POST api/student/live-sessions/{id}/zoom/leave (no body).</item>
/// <item>POST api/student/live-sessions/{id}/youtube/join <c>{deviceInfo}</c>.</item>
/// <item>POST api/student/live-sessions/{id}/youtube/leave (no body).</item>
/// <item>GET api/student/live-sessions/{id}/status → data is the status string ("Scheduled",
/// "Live", "Ended", "Cancelled", …).</item>
/// </list>
/// Failures are not reported: attendance is best-effort, a failed join gives null and a failed
/// status read gives an empty string.
/// </summary>
public class LiveSessionApiService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly DeviceIdService _deviceId = new();

    public LiveSessionApiService()
    {
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://learning-api.example/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    public Task<ZoomJoinResult?> ZoomJoinAsync(Guid liveSessionId) =>
        SendAsync<ZoomJoinResult>(HttpMethod.Post, $"api/student/live-sessions/{liveSessionId}/zoom/join", null);

    public Task ZoomLeaveAsync(Guid liveSessionId) =>
        SendAsync<object>(HttpMethod.Post, $"api/student/live-sessions/{liveSessionId}/zoom/leave", null);

    public Task YouTubeJoinAsync(Guid liveSessionId, string? deviceInfo) =>
        SendAsync<object>(HttpMethod.Post, $"api/student/live-sessions/{liveSessionId}/youtube/join", new { deviceInfo });

    public Task YouTubeLeaveAsync(Guid liveSessionId) =>
        SendAsync<object>(HttpMethod.Post, $"api/student/live-sessions/{liveSessionId}/youtube/leave", null);

    public async Task<string> GetLiveSessionStatusAsync(Guid liveSessionId) =>
        await SendAsync<string>(HttpMethod.Get, $"api/student/live-sessions/{liveSessionId}/status", null) ?? string.Empty;

    /// <summary>
    /// The device-info JSON the app reports elsewhere: <c>{"os":…,"model":…,"appVersion":…}</c>.
    /// Falls back to the platform alone when the device can't be read.
    /// </summary>
    public static string BuildDeviceInfo()
    {
        string os = MauiDeviceCoordinator.ResolvePlatformToken();
        try
        {
            return JsonSerializer.Serialize(new { os = $"{os} {DeviceInfo.Current.VersionString}", model = DeviceInfo.Current.Model, appVersion = ApiConfig.AppVersion });
        }
        catch (Exception)
        {
            return JsonSerializer.Serialize(new { os, appVersion = ApiConfig.AppVersion });
        }
    }

    /// <summary>
    /// Sends nothing without a stored token. Data comes back only on a 2xx status with Success
    /// true; every other outcome, exceptions included, gives null.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body)
    {
        try
        {
            var token = await new SecureTokenStorageService().GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token)) return default;
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            _httpClient.DefaultRequestHeaders.Remove("X-Device-Id");
            _httpClient.DefaultRequestHeaders.Add("X-Device-Id", await _deviceId.GetDeviceIdAsync());

            using var request = new HttpRequestMessage(method, path)
            {
                Content = body == null ? null : JsonContent.Create(body, options: JsonOptions)
            };
            using var response = await _httpClient.SendAsync(request);
            ApiResponse<T>? envelope = null;
            try { envelope = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions); } catch { }
            return response.IsSuccessStatusCode && envelope is { Success: true } ? envelope.Data : default;
        }
        catch (Exception)
        {
            return default;
        }
    }
}
