/*
 * Wraps the video-interaction endpoints that the student app uses to upload playback-session
 * statistics and read them back, along with the request and response shapes they exchange. Each
 * public request method first loads the stored token into the shared client's default
 * Authorization header. It then posts or gets JSON and hands the response to ReadResponseAsync,
 * which turns the server envelope into an (ok, message, data) tuple. The request methods catch
 * their own exceptions, so being signed out, server errors and transport failures all come back as
 * ok false with a user-facing message. GetContentWatchedSecondsAsync and GetContentOpenCountAsync
 * are built on the two read calls and reduce their rows to one number per content item.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

// === DTOs ===

public class VideoInteractionSyncRequest
{
    /// <summary>
    /// One playback session as sent by SyncAsync, SyncBatchAsync and BulkInsertAsync. Only
    /// CourseContentId and CourseId are non-nullable, so any other metric left unset goes out as a
    /// JSON null.
    /// </summary>
    public int CourseContentId { get; set; }
    public string CourseId { get; set; } = string.Empty;
    public long? UserCourseAccessId { get; set; }
    public Guid? UserSessionId { get; set; }
    public string? DeviceInfo { get; set; }
    public Guid? VideoContentId { get; set; }
    public DateTimeOffset? SessionStartedAt { get; set; }
    public DateTimeOffset? SessionEndedAt { get; set; }
    public int? VideoDuration { get; set; }
    public int? WatchedDuration { get; set; }
    public int? TotalWatchedDuration { get; set; }
    public int? UniqueWatchedDuration { get; set; }
    public decimal? WatchPercentage { get; set; }
    public int? StartPosition { get; set; }
    public int? EndPosition { get; set; }
    public int? FurthestPosition { get; set; }
    public decimal? AveragePlaybackSpeed { get; set; }
    public int? PlayCount { get; set; }
    public int? OpenCount { get; set; }
    public int? PauseCount { get; set; }
    public int? SeekCount { get; set; }
    public int? SeekForwardCount { get; set; }
    public int? SeekBackwardCount { get; set; }
    public int? BufferCount { get; set; }
    public int? TotalBufferTime { get; set; }
    public int? QualityChanges { get; set; }
    public string? FinalQuality { get; set; }
    public decimal? VolumeLevel { get; set; }
    public bool? IsMuted { get; set; }
    public bool? IsFullScreen { get; set; }
    public bool? CaptionsEnabled { get; set; }
    public string? CaptionLanguage { get; set; }
    public bool? IsCompleted { get; set; }
    public decimal? CompletionThreshold { get; set; }
    public string? NetworkType { get; set; }
    public string? PlayerVersion { get; set; }
    public int? ErrorCount { get; set; }
    public string? LastError { get; set; }
}

public class VideoInteractionBatchSyncRequest
{
    /// <summary>
    /// The batch endpoint receives the list under a Sessions property, while the bulk request uses
    /// Items. With the Web JSON defaults these go out as camelCase names.
    /// </summary>
    public List<VideoInteractionSyncRequest> Sessions { get; set; } = [];
}

public class VideoInteractionBulkInsertRequest
{
    public List<VideoInteractionSyncRequest> Items { get; set; } = [];
}

public class VideoInteractionSyncResult
{
    /// <summary>
    /// The ok flag from SyncAsync reflects only the envelope's Success value, so per-session
    /// outcomes have to be read from these counts and lists.
    /// </summary>
    public int TotalSynced { get; set; }
    public int TotalFailed { get; set; }
    public List<long>? SyncedIds { get; set; }
    public List<string>? Errors { get; set; }
}

public class VideoInteractionBulkInsertResult
{
    public int TotalInserted { get; set; }
    public int TotalFailed { get; set; }
    public List<long>? InsertedIds { get; set; }
    public List<string>? Errors { get; set; }
}

public class VideoInteractionListDto
{
    /// <summary>
    /// One stored row as returned page by page from GetMyInteractionsAsync.
    /// GetContentWatchedSecondsAsync reads only TotalWatchedDuration and WatchedDuration from it.
    /// </summary>
    public long Id { get; set; }
    public int CourseContentId { get; set; }
    public string? CourseId { get; set; }
    public long? UserCourseAccessId { get; set; }
    public Guid? UserSessionId { get; set; }
    public Guid? VideoContentId { get; set; }
    public DateTimeOffset? SessionStartedAt { get; set; }
    public DateTimeOffset? SessionEndedAt { get; set; }
    public int? VideoDuration { get; set; }
    public int? WatchedDuration { get; set; }
    public int? TotalWatchedDuration { get; set; }
    public int? UniqueWatchedDuration { get; set; }
    public double? WatchPercentage { get; set; }
    public int? StartPosition { get; set; }
    public int? EndPosition { get; set; }
    public int? FurthestPosition { get; set; }
    public double? AveragePlaybackSpeed { get; set; }
    public int? PlayCount { get; set; }
    public int? OpenCount { get; set; }
    public int? PauseCount { get; set; }
    public int? SeekCount { get; set; }
    public int? BufferCount { get; set; }
    public int? TotalBufferTime { get; set; }
    public string? FinalQuality { get; set; }
    public bool? IsCompleted { get; set; }
    public string? NetworkType { get; set; }
    public string? DeviceInfo { get; set; }
    public int? ErrorCount { get; set; }
    public string? LastError { get; set; }
}

/// <summary>
/// Per-content aggregate returned by <c>GET api/video-interactions/my/summary</c>.
/// </summary>
public class VideoInteractionSummaryDto
{
    /// <summary>
    /// GetContentOpenCountAsync matches rows by CourseContentId and reads OpenCount. OpenCount is
    /// non-nullable here, so a row whose JSON lacks it deserializes to 0.
    /// </summary>
    public long UserCourseAccessId { get; set; }
    public string? CourseId { get; set; }
    public int CourseContentId { get; set; }
    public Guid? VideoContentId { get; set; }
    public int OpenCount { get; set; }
    public int WatchedDuration { get; set; }
    public int? TotalWatchedDuration { get; set; }
    public int FurthestPosition { get; set; }
    public int? EndPosition { get; set; }
    public decimal? BestWatchPercentage { get; set; }
    public bool IsCompleted { get; set; }
    public int? VideoDuration { get; set; }
    public DateTimeOffset? LastSessionStartedAt { get; set; }
    public DateTimeOffset? LastSessionEndedAt { get; set; }
}

public class VideoInteractionApiService
{
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read. The
    /// same options serve both the request bodies and ReadResponseAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // HttpClient routed through ApiLoggingHandler.
    private readonly HttpClient _httpClient;

    public VideoInteractionApiService()
    {
        // Each service instance owns its own client with a 20 second timeout. A request that runs
        // longer ends in an exception, which the callers' catch blocks turn into the connection
        // message.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://learn.example/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// Attaches the current bearer token, or returns false when the student
    /// isn't signed in (no token to send).
    /// </summary>
    private async Task<bool> ApplyAuthAsync()
    {
        // A new storage service is created on every call, so the token is read fresh each time and
        // a sign-in between calls is picked up.
        var token = await new SecureTokenStorageService().GetTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // The header is set on the client's DefaultRequestHeaders, so it applies to every later
        // request from this instance until the next call overwrites it.
        _httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        return true;
    }

    /// <summary>
    /// Sends one finished playback session to <c>POST api/video-interactions/sync</c>.
    /// </summary>
    public async Task<(bool ok, string message, VideoInteractionSyncResult? result)> SyncAsync(VideoInteractionSyncRequest session)
    {
        try
        {
            // The auth check sits inside the try, so an exception from token storage is also
            // reported as the connection message.
            if (!await ApplyAuthAsync())
            {
                return (false, "You're not signed in.", null);
            }

            // The using disposes the response only after ReadResponseAsync has read its body.
            using var response = await _httpClient.PostAsJsonAsync("api/video-interactions/sync", session, JsonOptions);
            return await ReadResponseAsync<VideoInteractionSyncResult>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Sends finished sessions to <c>POST api/video-interactions/sync/batch</c>.
    /// </summary>
    public async Task<(bool ok, string message, VideoInteractionSyncResult? result)> SyncBatchAsync(List<VideoInteractionSyncRequest> sessions)
    {
        try
        {
            if (!await ApplyAuthAsync())
            {
                return (false, "You're not signed in.", null);
            }

            // The list is wrapped rather than sent bare, so the server receives an object holding
            // a sessions array.
            var batch = new VideoInteractionBatchSyncRequest { Sessions = sessions };
            using var response = await _httpClient.PostAsJsonAsync("api/video-interactions/sync/batch", batch, JsonOptions);
            return await ReadResponseAsync<VideoInteractionSyncResult>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Sends up to 100 interactions in a single bulk insert.
    /// </summary>
    public async Task<(bool ok, string message, VideoInteractionBulkInsertResult? result)> BulkInsertAsync(List<VideoInteractionSyncRequest> items)
    {
        try
        {
            // The limit is checked before any token lookup or network call: 100 items pass, and
            // 101 are rejected at once with ok false.
            if (items.Count > 100)
            {
                return (false, "Cannot sync more than 100 items in a single bulk request.", null);
            }

            if (!await ApplyAuthAsync())
            {
                return (false, "You're not signed in.", null);
            }

            var request = new VideoInteractionBulkInsertRequest { Items = items };
            using var response = await _httpClient.PostAsJsonAsync("api/video-interactions/bulk", request, JsonOptions);
            return await ReadResponseAsync<VideoInteractionBulkInsertResult>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Fetches the signed-in student's own video interactions for a course
    /// access. Returns false when the student isn't signed in.
    /// </summary>
    public async Task<(bool ok, string message, PagedResult<VideoInteractionListDto>? result)> GetMyInteractionsAsync(
        long userCourseAccessId, int? courseContentId = null, int page = 1, int pageSize = 50)
    {
        try
        {
            if (!await ApplyAuthAsync())
            {
                return (false, "You're not signed in.", null);
            }

            // page and pageSize are passed through unchanged; the defaults ask for page 1 with 50
            // rows.
            var url = $"api/video-interactions/my?userCourseAccessId={userCourseAccessId}&page={page}&pageSize={pageSize}";
            // A null, zero or negative content id leaves the filter off, so the server is asked
            // for rows across all content under the course access.
            if (courseContentId.HasValue && courseContentId.Value > 0)
            {
                url += $"&courseContentId={courseContentId}";
            }

            using var response = await _httpClient.GetAsync(url);
            return await ReadResponseAsync<PagedResult<VideoInteractionListDto>>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Fetches the aggregated rows for the signed-in student via
    /// <c>GET api/video-interactions/my/summary</c>. Returns false when the
    /// student isn't signed in.
    /// </summary>
    public async Task<(bool ok, string message, List<VideoInteractionSummaryDto>? result)> GetMyInteractionsSummaryAsync(
        long userCourseAccessId)
    {
        try
        {
            if (!await ApplyAuthAsync())
            {
                return (false, "You're not signed in.", null);
            }

            var url = $"api/video-interactions/my/summary?userCourseAccessId={userCourseAccessId}";

            using var response = await _httpClient.GetAsync(url);
            return await ReadResponseAsync<List<VideoInteractionSummaryDto>>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Sums the signed-in student's stored watched seconds for one content item,
    /// across all of their playback sessions for it. Returns null when a page
    /// can't be fetched.
    /// </summary>
    public async Task<(bool ok, string message, double? totalWatchedSeconds)> GetContentWatchedSecondsAsync(
        long userCourseAccessId, int courseContentId)
    {
        // Walks every page, 200 rows at a time, adding each row's seconds. Example: TotalPages 2,
        // with rows of 120, null/45 and null/null on page 1 and 30 on page 2, gives 120 + 45 + 0 +
        // 30 = 195.
        var total = 0.0;
        var page = 1;
        while (true)
        {
            var (fetched, message, result) =
                await GetMyInteractionsAsync(userCourseAccessId, courseContentId, page, 200);
            // Any failed page abandons the whole sum, so a partial total is never returned.
            if (!fetched)
            {
                return (false, message, null);
            }

            var items = result?.Items;
            if (items is { Count: > 0 })
            {
                // For each row, TotalWatchedDuration is preferred, WatchedDuration is the
                // fallback, and a row with neither counts as 0.
                total += items.Sum(i => i.TotalWatchedDuration ?? i.WatchedDuration ?? 0);
            }

            // Stops once page reaches TotalPages. A null result counts as one page, and TotalPages
            // 0 also stops after the first request, so the loop ends even on an empty history.
            if (page >= (result?.TotalPages ?? 1))
            {
                break;
            }
            page++;
        }

        return (true, null, total);
    }

    /// <summary>
    /// Total open count for one content item, read from the
    /// <c>/my/summary</c> endpoint. Returns null on failure.
    /// </summary>
    public async Task<(bool ok, string message, int? totalOpens)> GetContentOpenCountAsync(
        long userCourseAccessId, int courseContentId)
    {
        var (fetched, message, result) =
            await GetMyInteractionsSummaryAsync(userCourseAccessId);
        if (!fetched)
        {
            return (false, message, null);
        }

        // Only the first row for the content id is used. If the summary has no such row, the open
        // count comes back as 0 with ok true rather than as a failure.
        var match = result?.FirstOrDefault(s => s.CourseContentId == courseContentId);
        return (true, null, match?.OpenCount ?? 0);
    }

    /// <summary>
    /// Turns the server's ApiResponse envelope into the tuple that every request method returns.
    /// </summary>
    private static async Task<(bool ok, string message, T? data)> ReadResponseAsync<T>(HttpResponseMessage response)
    {
        ApiResponse<T>? body = null;
        try
        {
            // An empty or non-JSON body leaves body null instead of throwing, so an error status
            // still yields a message.
            body = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions);
        }
        catch (Exception)
        {
        }

        // Success needs both a 2xx status and Success true in the body. Example: a 404 with no
        // readable body gives "Request failed (404).", while a 200 whose body says Success false
        // gives the body's own Message. Data may still be null when ok is true.
        if (!response.IsSuccessStatusCode || body is not { Success: true })
        {
            return (false, body?.Message ?? $"Request failed ({(int)response.StatusCode}).", default);
        }

        return (true, body.Message, body.Data);
    }
}
