/*
 * Fetches the student dashboard and live-session lists from the backend, returning success flags
 * and messages instead of throwing. Both calls put the stored token on the instance's shared
 * default Authorization header and send a GET, and they ignore bodies that fail to parse so the
 * status code drives the fallback message. The dashboard path hands its response to
 * ReadResponseAsync. The live-session path unpacks a paged envelope itself and always returns a
 * list, which is empty on any failure.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

public class DashboardApiService
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// A request that runs past 20 seconds throws, and the methods' outer catch blocks turn that
    /// into the connection message.
    /// </summary>
    public DashboardApiService()
    {
        // Pin every request to the backend with an explicit BaseAddress.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://learning-api.example/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>Loads the student's personalized dashboard feed (GET api/dashboard/student).</summary>
    public async Task<(bool Success, string? ErrorMessage, StudentDashboardDto? Dashboard)> GetStudentDashboardAsync()
    {
        try
        {
            var tokenService = new SecureTokenStorageService();
            var token = await tokenService.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                return (false, "You're not signed in.", null);
            }

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await _httpClient.GetAsync("api/dashboard/student");

            // Awaited here rather than returned as a task, so the body is read before the using
            // declaration disposes the response when the method exits.
            return await ReadResponseAsync<StudentDashboardDto>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>Loads upcoming live sessions (GET api/student/live-sessions?pageSize=5).</summary>
    public Task<(bool Success, string? ErrorMessage, List<StudentLiveSessionDto> Items)> GetUpcomingLiveSessionsAsync()
        => GetLiveSessionsAsync(includeAllStatuses: false, pageSize: 5);

    /// <summary>
    /// Loads the student's live sessions. When <paramref name="includeAllStatuses"/> is true the
    /// query asks for Scheduled, Live, Ended, Cancelled and Postponed sessions.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, List<StudentLiveSessionDto> Items)> GetLiveSessionsAsync(
        bool includeAllStatuses, int pageSize)
    {
        try
        {
            var tokenService = new SecureTokenStorageService();
            var token = await tokenService.GetTokenAsync();
            // With no token, the request is still sent. Any Authorization value an earlier call set
            // is cleared first, and the server's rejection surfaces as a status-code message.
            if (!string.IsNullOrWhiteSpace(token))
            {
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            else
            {
                _httpClient.DefaultRequestHeaders.Authorization = null;
            }

            // Example: pageSize 5 without all statuses gives api/student/live-sessions?pageSize=5;
            // with all statuses the same URL gets the five-status filter appended.
            var url = includeAllStatuses
                ? $"api/student/live-sessions?pageSize={pageSize}&status=Scheduled,Live,Ended,Cancelled,Postponed"
                : $"api/student/live-sessions?pageSize={pageSize}";

            using var response = await _httpClient.GetAsync(url);

            ApiResponse<PagedResult<StudentLiveSessionDto>>? body = null;
            try
            {
                body = await response.Content.ReadFromJsonAsync<ApiResponse<PagedResult<StudentLiveSessionDto>>>(JsonOptions);
            }
            catch (Exception)
            {
            }

            if (!response.IsSuccessStatusCode || body == null || !body.Success)
            {
                return (false, body?.Message ?? $"Couldn't load live sessions ({(int)response.StatusCode}).", new List<StudentLiveSessionDto>());
            }

            // A success with null Data or null Items yields an empty list rather than null.
            return (true, null, body.Data?.Items ?? new List<StudentLiveSessionDto>());
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", new List<StudentLiveSessionDto>());
        }
    }

    /// <summary>
    /// Web defaults read camelCase JSON case-insensitively. Being static, it is shared by every
    /// call and instance even though it is declared after the methods.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Unlike the loaders in CoursesApiService, success returns the server's Message too and
    /// doesn't check Data, so the value can be null on success.
    /// </summary>
    private static async Task<(bool, string?, T?)> ReadResponseAsync<T>(HttpResponseMessage response)
    {
        ApiResponse<T>? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions);
        }
        catch (Exception)
        {
        }

        if (!response.IsSuccessStatusCode || body == null || !body.Success)
        {
            // default is null for the reference type the dashboard call uses.
            return (false, body?.Message ?? $"Request failed ({(int)response.StatusCode}).", default);
        }

        return (true, body.Message, body.Data);
    }
}
