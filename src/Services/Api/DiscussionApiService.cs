/*
 * Reads, posts and deletes course discussion comments through /api/product-discussions. Each call
 * first copies the stored token into the client's Authorization header via SetAuthAsync. Results
 * come back as null, false or an error tuple rather than as exceptions, and any exception is
 * logged through CrashLogger. Responses use a JSON envelope whose payload sits under "data" and
 * whose error text sits under "message". That payload is deserialized case-insensitively into the
 * DTOs at the top.
 */
using WelriNix.Maui.Student.Services.Hybrid;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelriNix.Maui.Student.Services.Api;

// ============================================================================
// DTOs for the server's ApiResponse<T>.Data payload; read case-insensitively.
// ============================================================================
public class ProductDiscussionDto
{
    public long Id { get; set; }

    public Guid ProductId { get; set; }

    public Guid StudentId { get; set; }

    public string StudentName { get; set; }

    public DateTimeOffset StudentCommentedAt { get; set; }

    public string StudentsComment { get; set; } = "";

    public string RepliedByName { get; set; }

    public string Reply { get; set; }

    public DateTimeOffset? RepliedAt { get; set; }

    public int? CourseContentId { get; set; }

    public string LectureName { get; set; }

    public int? VideoTimeSeconds { get; set; }

    /// <summary>
    /// True for any non-empty Reply, including one made only of whitespace.
    /// </summary>
    public bool HasReply => !string.IsNullOrEmpty(Reply);
}

public class ProductDiscussionListDto
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Starts empty, so a payload without items still gives a usable list.
    /// </summary>
    public List<ProductDiscussionDto> Items { get; set; } = new();
}

// ============================================================================
// Service — /api/product-discussions.
//  GET    /api/product-discussions/{productId}?page=&pageSize=&courseContentId=  -> ProductDiscussionListDto
//  POST   /api/product-discussions { productId, comment, courseContentId, videoTimeSeconds }
//  DELETE /api/product-discussions/{id}
// ============================================================================
public class DiscussionApiService
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Same pattern as the other API services: a private client, ApiLoggingHandler and a 20-second
    /// timeout.
    /// </summary>
    public DiscussionApiService()
    {
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://api.learning.example/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// A blank token leaves the existing header untouched. A header from an earlier call on this
    /// instance is reused, and on a fresh instance the request goes out without one.
    /// </summary>
    private async Task SetAuthAsync()
    {
        var token = await new SecureTokenStorageService().GetTokenAsync();
        if (!string.IsNullOrWhiteSpace(token))
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Returns null on a non-2xx status, a missing or null "data", or any exception. An example URL
    /// with page 2, pageSize 20 and courseContentId 15 is
    /// "api/product-discussions/{productId}?page=2&amp;pageSize=20&amp;courseContentId=15".
    /// </summary>
    public async Task<ProductDiscussionListDto?> GetDiscussionsAsync(Guid productId, int page = 1, int pageSize = 20, int? courseContentId = null)
    {
        try
        {
            await SetAuthAsync();
            var url = $"api/product-discussions/{productId}?page={page}&pageSize={pageSize}";
            if (courseContentId.HasValue) url += $"&courseContentId={courseContentId.Value}";
            using var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode) return null;
            var content = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(content);
            // TryGetProperty is case-sensitive, so the envelope key must be exactly "data". Only
            // the inner payload is read case-insensitively.
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind == JsonValueKind.Null)
                return null;

            return JsonSerializer.Deserialize<ProductDiscussionListDto>(
                data.GetRawText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "DiscussionApiService.GetDiscussions");
            return null;
        }
    }

    /// <summary>
    /// Validation runs before any network call. Whitespace-only text is rejected, and the
    /// 2000-character limit counts the untrimmed text.
    /// </summary>
    public async Task<(bool ok, ProductDiscussionDto? created, string error)> AddCommentAsync(Guid productId, string comment, int? courseContentId = null, int? videoTimeSeconds = null)
    {
        if (string.IsNullOrWhiteSpace(comment))
            return (false, null, "Comment cannot be empty.");
        if (comment.Length > 2000)
            return (false, null, "Comment must be 2000 characters or less.");
        try
        {
            await SetAuthAsync();
            // Without explicit options, PostAsJsonAsync uses web defaults, so null courseContentId
            // and videoTimeSeconds are sent as JSON nulls.
            var body = new
            {
                productId,
                comment = comment.Trim(),
                courseContentId,
                videoTimeSeconds,
            };
            using var response = await _httpClient.PostAsJsonAsync("api/product-discussions", body);
            var content = await response.Content.ReadAsStringAsync();
            // The body is parsed before the status check. A non-JSON error body throws here and
            // ends as the "Network error" result.
            using var doc = JsonDocument.Parse(content);
            if (!response.IsSuccessStatusCode)
            {
                var msg = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : "Couldn't post comment.";
                return (false, null, msg);
            }

            ProductDiscussionDto? createdDto = null;
            // A successful post with no object under "data" still returns ok, with created left
            // null.
            if (doc.RootElement.TryGetProperty("data", out var dataProp) && dataProp.ValueKind == JsonValueKind.Object)
            {
                createdDto = JsonSerializer.Deserialize<ProductDiscussionDto>(
                    dataProp.GetRawText(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            return (true, createdDto, null);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "DiscussionApiService.AddComment");
            return (false, null, "Network error. Please try again.");
        }
    }

    /// <summary>
    /// True only for a 2xx response. Failures and exceptions return false, and exceptions are also
    /// logged.
    /// </summary>
    public async Task<bool> DeleteCommentAsync(long id)
    {
        try
        {
            await SetAuthAsync();
            using var response = await _httpClient.DeleteAsync($"api/product-discussions/{id}");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "DiscussionApiService.DeleteComment");
            return false;
        }
    }
}
