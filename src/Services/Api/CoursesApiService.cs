/*
 * Wraps the learning backend's student endpoints for course access, course content, playlists,
 * playback and level trees, and reports every outcome as a tuple or result object instead of
 * throwing. Each network method reads the token from SecureTokenStorageService and returns a
 * sign-in message at once when it is blank. Otherwise it writes the token as a Bearer header on
 * the shared HttpClient, and the playlist, playback, SCORM and level-tree calls also refresh the
 * device headers first. Bodies that fail to parse are ignored so the HTTP status code drives the
 * fallback message, and any other exception becomes a connection message. Bucket and
 * GetAccessBlockedReason are pure helpers that classify a course from its revoke, suspend and
 * expiry flags in that order.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Devices;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

public class CoursesApiService
{
    /// <summary>
    /// One client per service instance. Its DefaultRequestHeaders act as shared state, so the
    /// Authorization and device headers set by one call stay on every later request from this
    /// instance until they are overwritten.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Web defaults read camelCase JSON case-insensitively, so fields such as success, message and
    /// data fill the envelope's Success, Message and Data properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Source of the X-Device-Id value, awaited again on every call that applies the device
    /// headers.
    /// </summary>
    private readonly DeviceIdService _deviceId = new();

    // Placeholder model strings that some OEM builds leave in place.
    // Useless as a display name, so skip them when falling back.
    private static readonly HashSet<string> OemPlaceholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "To be filled by O.E.M.",
        "To Be Filled By O.E.M.",
        "System Product Name",
        "System manufacturer",
        "System Manufacturer",
        "Default string",
        "Not Applicable",
        "None",
        "OEM",
        "N/A",
    };

    /// <summary>
    /// Requests pass through ApiLoggingHandler. A call that runs past the 20-second timeout throws,
    /// and each method's outer catch turns that into the connection message.
    /// </summary>
    public CoursesApiService()
    {
        // Pin every request to the backend with an explicit BaseAddress.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://learning-api.example/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// Attaches the device id, device name and platform headers to playback requests.
    /// </summary>
    private async Task ApplyDeviceIdHeaderAsync()
    {
        // Must run before the request is sent, because default headers are copied onto each
        // request as it goes out.
        var deviceId = await _deviceId.GetDeviceIdAsync();
        // Each Remove comes before its Add because Add on a header that already exists appends
        // another value rather than replacing it, so repeated calls would stack values.
        _httpClient.DefaultRequestHeaders.Remove("X-Device-Id");
        _httpClient.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
        _httpClient.DefaultRequestHeaders.Remove("X-Device-Name");
        _httpClient.DefaultRequestHeaders.Add("X-Device-Name", ResolveDeviceName());
        _httpClient.DefaultRequestHeaders.Remove("X-Platform");
        _httpClient.DefaultRequestHeaders.Add("X-Platform", MauiDeviceCoordinator.ResolvePlatformToken());
    }

    // Fall back to the device name when Model is empty or a known
    // OEM placeholder.
    private static string ResolveDeviceName()
    {
        // Trimming applies only to the placeholder lookup, and a returned Model keeps its original
        // spacing. Example: Model " System Product Name " trims to a listed placeholder, so Name
        // is returned; Model "XR-20" is returned as is; a blank Model also falls back to Name.
        if (!string.IsNullOrWhiteSpace(DeviceInfo.Current.Model) && !OemPlaceholders.Contains(DeviceInfo.Current.Model.Trim()))
        {
            return DeviceInfo.Current.Model;
        }
        return DeviceInfo.Current.Name;
    }

    /// <summary>Lists the courses available to the signed-in student (GET api/UserAccess/my-courses).</summary>
    public async Task<(bool Success, string? ErrorMessage, List<UserCourseAccessDto> Items)> GetMyCoursesAsync()
    {
        try
        {
            // A new token store is created on each call. A blank or missing token returns before
            // any header is changed or any request is sent.
            var tokenService = new SecureTokenStorageService();
            var token = await tokenService.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                return (false, "You're not signed in.", new List<UserCourseAccessDto>());
            }

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await _httpClient.GetAsync("api/UserAccess/my-courses");

            ApiResponse<List<UserCourseAccessDto>>? body = null;
            try
            {
                // A body that isn't valid JSON for the envelope, such as an HTML error page or an
                // empty 500 response, throws here and is ignored. That leaves body null so the
                // status-code message below is used.
                body = await response.Content.ReadFromJsonAsync<ApiResponse<List<UserCourseAccessDto>>>(JsonOptions);
            }
            catch (Exception)
            {
            }

            if (!response.IsSuccessStatusCode || body == null || !body.Success)
            {
                // The server's Message wins whenever the envelope parsed, even with a success
                // status. Example: a 200 with success false and no message gives "Couldn't load
                // your courses (200).", and a 502 with an HTML body gives the same text ending in
                // (502).
                return (false, body?.Message ?? $"Couldn't load your courses ({(int)response.StatusCode}).", new List<UserCourseAccessDto>());
            }

            // A successful envelope with null Data still counts as success here and yields an
            // empty list.
            return (true, null, body.Data ?? new List<UserCourseAccessDto>());
        }
        catch (Exception)
        {
            // Catches any exception from reading the token, sending the request or timing out.
            return (false, "Couldn't reach the server. Check your connection.", new List<UserCourseAccessDto>());
        }
    }

    /// <summary>
    /// Loads the content of a course the student is enrolled in
    /// (GET api/courses/student/{idOrSlug}).
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, StudentCourseDto? Course)> GetCourseDetailAsync(string idOrSlug)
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

            // EscapeDataString keeps idOrSlug as one path segment, so a '/' or '?' inside it
            // becomes %2F or %3F. A null idOrSlug makes it throw, which the outer catch reports as
            // the connection message.
            using var response = await _httpClient.GetAsync("api/courses/student/" + Uri.EscapeDataString(idOrSlug));

            ApiResponse<StudentCourseDto>? body = null;
            try
            {
                body = await response.Content.ReadFromJsonAsync<ApiResponse<StudentCourseDto>>(JsonOptions);
            }
            catch (Exception)
            {
            }

            // Null Data counts as failure here, so a successful result always carries a course.
            if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
            {
                return (false, body?.Message ?? $"Couldn't load this course ({(int)response.StatusCode}).", null);
            }

            return (true, null, body.Data);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>Loads a course's playlist (GET api/playback/playlist/{courseId}).</summary>
    public async Task<(bool Success, string? ErrorMessage, CoursePlaylistDto? Playlist)> GetCoursePlaylistAsync(string courseId)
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
            // Playback-related routes add the device id, name and platform; course listing, detail
            // and activation skip this step.
            await ApplyDeviceIdHeaderAsync();

            using var response = await _httpClient.GetAsync("api/playback/playlist/" + Uri.EscapeDataString(courseId));

            ApiResponse<CoursePlaylistDto>? body = null;
            try
            {
                body = await response.Content.ReadFromJsonAsync<ApiResponse<CoursePlaylistDto>>(JsonOptions);
            }
            catch (Exception)
            {
            }

            if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
            {
                return (false, body?.Message ?? $"Couldn't load the playlist ({(int)response.StatusCode}).", null);
            }

            return (true, null, body.Data);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>Metadata-only view of one content (GET api/playback/content/{courseContentId}).</summary>
    public async Task<(bool Success, string? ErrorMessage, ContentPlaybackDto? Content)> GetContentPlaybackAsync(int courseContentId)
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
            await ApplyDeviceIdHeaderAsync();

            // The int id is interpolated directly, since digits and a minus sign need no escaping.
            using var response = await _httpClient.GetAsync($"api/playback/content/{courseContentId}");

            ApiResponse<ContentPlaybackDto>? body = null;
            try
            {
                body = await response.Content.ReadFromJsonAsync<ApiResponse<ContentPlaybackDto>>(JsonOptions);
            }
            catch (Exception)
            {
            }

            if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
            {
                return (false, body?.Message ?? $"Couldn't load this content ({(int)response.StatusCode}).", null);
            }

            return (true, null, body.Data);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Acquires a playback lease on a Video content and returns its streaming URLs
    /// (POST api/playback/vod/{courseContentId}). A 403 is surfaced as a friendly
    /// message together with the blocking lease details instead of a raw status code.
    /// </summary>
    public async Task<VodAcquireResult> AcquireVodLeaseAsync(int courseContentId)
    {
        try
        {
            var tokenService = new SecureTokenStorageService();
            var token = await tokenService.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                return new VodAcquireResult { Success = false, Message = "You're not signed in." };
            }

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            await ApplyDeviceIdHeaderAsync();

            // A POST with no body, so the content id in the path is all that asks for the lease.
            using var response = await _httpClient.PostAsync($"api/playback/vod/{courseContentId}", null);

            // 403 is checked before the generic success test because its envelope carries
            // VodLeaseErrorDto rather than VodUrlsDto. Every other failure code falls through to
            // the generic path below.
            if ((int)response.StatusCode == 403)
            {
                ApiResponse<VodLeaseErrorDto>? conflict = null;
                try
                {
                    conflict = await response.Content.ReadFromJsonAsync<ApiResponse<VodLeaseErrorDto>>(JsonOptions);
                }
                catch (Exception)
                {
                }

                // Each lease detail is null when the 403 body didn't parse, and == true turns a
                // missing CanForceRelease into false. Example: a 403 with an HTML body yields only
                // the generic device message, no reason and no blocking lease.
                return new VodAcquireResult
                {
                    Success = false,
                    Message = conflict?.Message ?? "This content can't be played on this device right now.",
                    Reason = conflict?.Data?.Reason,
                    CanForceRelease = conflict?.Data?.CanForceRelease == true,
                    BlockingLease = conflict?.Data?.BlockingLease,
                };
            }

            ApiResponse<VodUrlsDto>? body = null;
            try
            {
                // The content is read once on this path, because the 403 branch has already
                // returned before it.
                body = await response.Content.ReadFromJsonAsync<ApiResponse<VodUrlsDto>>(JsonOptions);
            }
            catch (Exception)
            {
            }

            if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
            {
                return new VodAcquireResult { Success = false, Message = body?.Message ?? $"Couldn't load the video stream ({(int)response.StatusCode})." };
            }

            // On success Message stays unset and Vod holds the streaming URLs.
            return new VodAcquireResult { Success = true, Vod = body.Data };
        }
        catch (Exception)
        {
            return new VodAcquireResult { Success = false, Message = "Couldn't reach the server. Check your connection." };
        }
    }

    /// <summary>Client-side bucket for a course, derived from its access flags and status.</summary>
    public static CourseBucket Bucket(UserCourseAccessDto course)
    {
        // Server access flags win regardless of Status.
        if (course.IsRevoked)
            return CourseBucket.Revoked;
        // The checks run in order, so the first true flag decides. Example: with IsSuspended and
        // IsExpired both true the result is Suspended.
        if (course.IsSuspended)
            return CourseBucket.Suspended;
        if (course.IsExpired)
            return CourseBucket.Expired;

        // Status is trimmed and lowercased before matching, so " Pending " gives NotActivated. A
        // null Status or any unlisted value, such as "completed", falls through to Active.
        var status = course.Status?.Trim().ToLowerInvariant();
        if (status == "notactivated" || status == "not activated" || status == "pending" || status == "assigned")
            return CourseBucket.NotActivated;
        return CourseBucket.Active;
    }

    /// <summary>
    /// Maps the server access-block flags (revoke / suspend / expiry) to a friendly
    /// reason that can be shown to the student, or null when none applies.
    /// </summary>
    public static string? GetAccessBlockedReason(UserCourseAccessDto course)
    {
        // Uses the same order as Bucket, so the message matches the bucket chosen for revoked,
        // suspended or expired courses, and NotActivated or Active courses get null.
        if (course.IsRevoked)
        {
            // A blank reason gives the sentence without the colon and reason suffix.
            return string.IsNullOrWhiteSpace(course.RevokedReason)
                ? "This course's access has been revoked."
                : "This course's access has been revoked: " + course.RevokedReason;
        }
        if (course.IsSuspended)
        {
            return string.IsNullOrWhiteSpace(course.SuspendedReason)
                ? "This course's access is currently suspended."
                : "This course's access is currently suspended: " + course.SuspendedReason;
        }
        if (course.IsExpired)
        {
            return "This course's validity period has expired.";
        }
        return null;
    }

    public async Task<(bool Success, string? ErrorMessage, UserCourseAccessDto? Course)> ActivateCourseAsync(long id)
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

            // The long id is interpolated into the path and the POST carries no body.
            using var response = await _httpClient.PostAsync($"api/UserAccess/activate/{id}", null);

            ApiResponse<UserCourseAccessDto>? body = null;
            try
            {
                body = await response.Content.ReadFromJsonAsync<ApiResponse<UserCourseAccessDto>>(JsonOptions);
            }
            catch (Exception)
            {
            }

            if (!response.IsSuccessStatusCode || body == null || !body.Success)
            {
                return (false, body?.Message ?? $"Couldn't activate this course ({(int)response.StatusCode}).", null);
            }

            // Success depends on the envelope alone and Data is not checked, so Course can be null
            // on a successful activation.
            return (true, null, body.Data);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Loads the SCORM playback information for a content (GET api/playback/scorm/{courseContentId}).
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, ScormPlaybackDto? Playback)> GetScormPlaybackAsync(int courseContentId)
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
            await ApplyDeviceIdHeaderAsync();

            using var response = await _httpClient.GetAsync($"api/playback/scorm/{courseContentId}");

            ApiResponse<ScormPlaybackDto>? body = null;
            try
            {
                body = await response.Content.ReadFromJsonAsync<ApiResponse<ScormPlaybackDto>>(JsonOptions);
            }
            catch
            {
            }

            if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
            {
                return (false, body?.Message ?? $"Couldn't load SCORM content ({(int)response.StatusCode}).", null);
            }

            return (true, null, body.Data);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Full level tree for a course level (GET /api/CourseLevels/tree?courseLevelId=...&amp;includeContents=true).
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, List<CourseLevelTreeDto>? Tree)> GetCourseLevelsTreeAsync(Guid courseLevelId)
    {
        try
        {
            var tokenService = new SecureTokenStorageService();
            var token = await tokenService.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                return (false, "Not signed in.", null);
            }

            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
            await ApplyDeviceIdHeaderAsync();

            // A Guid formats with hyphens and hex digits only, so the query needs no escaping;
            // contents are always requested with the tree.
            using var response = await _httpClient.GetAsync(
                $"api/CourseLevels/tree?courseLevelId={courseLevelId}&includeContents=true");

            // This route uses CourseLevelTreeEnvelope rather than ApiResponse, and its Data is
            // read as a list of trees.
            CourseLevelTreeEnvelope? body = null;
            try
            {
                body = await response.Content.ReadFromJsonAsync<CourseLevelTreeEnvelope>(JsonOptions);
            }
            catch { }

            if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
            {
                return (false, body?.Message ?? $"Tree load failed ({(int)response.StatusCode}).", null);
            }

            return (true, null, body.Data);
        }
        catch (Exception ex)
        {
            // Unlike the other methods here, the exception is passed to CrashLogger.Log with a
            // method tag, and the messages are shorter.
            CrashLogger.Log(ex, "CoursesApiService.GetCourseLevelsTree");
            return (false, "Couldn't reach the server.", null);
        }
    }
}
