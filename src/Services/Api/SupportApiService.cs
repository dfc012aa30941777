/*
 * Submits help and support tickets, uploads their attachments and lists the student's own tickets.
 * Each call builds its own HttpRequestMessage and adds a bearer token to that request only when
 * one is stored. It then sends the request and passes the response to ReadResultAsync, which folds
 * the server envelope into a SupportApiResult. Signed-out users still reach the server, because a
 * missing or unreadable token only means the request goes without an Authorization header.
 * Transport errors come back as Success false with a fixed message instead of being thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Result of a support endpoint call: a simple <see cref="Success"/> +
/// <see cref="Message"/> pair with the unwrapped data.
/// </summary>
public class SupportApiResult<T>
{
    /// <summary>
    /// Set only through init. On failure Data stays default and Message explains why; on success
    /// ReadResultAsync leaves Message null.
    /// </summary>
    public bool Success { get; init; }
    public string? Message { get; init; }
    public T? Data { get; init; }
}

public class CreateSupportTicketRequest
{
    /// <summary>
    /// Name, Email, Category, Message and CaptchaToken default to empty strings rather than null,
    /// so they are present in the JSON body even when unset.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Nothing in this class fills these fields. The FileUploadResult from UploadAttachmentAsync
    /// carries the matching Url, FileName and SizeBytes values.
    /// </summary>
    public string? AttachmentUrl { get; set; }
    public string? AttachmentFileName { get; set; }
    public long? AttachmentSizeBytes { get; set; }
    public string CaptchaToken { get; set; } = string.Empty;
}

public class SupportTicketDto
{
    public long Id { get; set; }
    public string? TicketNumber { get; set; }
    public Guid? UserId { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Category { get; set; }
    public string? Message { get; set; }
    public string? AttachmentUrl { get; set; }
    public string? AttachmentFileName { get; set; }
    public long? AttachmentSizeBytes { get; set; }
    public string? Status { get; set; }
    public string? AdminNotes { get; set; }
    public Guid? AssignedTo { get; set; }
    public string? AssignedToName { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
}

public class MySupportTicketDto
{
    public long Id { get; set; }
    public string? TicketNumber { get; set; }
    public string? Category { get; set; }
    public string? Message { get; set; }
    public string? AttachmentUrl { get; set; }
    public string? AttachmentFileName { get; set; }
    public string? Status { get; set; }
    public string? ClosingRemarks { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
}

public class FileUploadResult
{
    public string? FileName { get; set; }
    public string? Key { get; set; }
    public string? Url { get; set; }
    public long? SizeBytes { get; set; }
    public string? Provider { get; set; }
    public bool? IsPublic { get; set; }
}

/// <summary>
/// Talks to the public Help &amp; Support endpoints:
/// <c>POST api/support/upload-attachment</c> (ticket attachment upload),
/// <c>POST api/support/tickets</c> (ticket submission) and
/// <c>GET api/support/my-tickets</c>.
/// </summary>
public class SupportApiService
{
    /// <summary>
    /// Used both for the ticket request body and for reading every response envelope.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // HttpClient routed through ApiLoggingHandler.
    private readonly HttpClient _httpClient;

    public SupportApiService()
    {
        // 30 second timeout, longer than the video service's 20 seconds. Exceeding it throws, and
        // each method's catch turns that into its message.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://learn.example/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Uploads a ticket attachment as multipart form data.
    /// </summary>
    public async Task<SupportApiResult<FileUploadResult>> UploadAttachmentAsync(string fileName, Stream fileStream, string contentType)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            using var fileContent = new StreamContent(fileStream);
            // A blank or whitespace content type falls back to application/octet-stream, so the
            // part always carries a media type header.
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
            // The server receives the file under the form field name file, with fileName as its
            // filename parameter.
            content.Add(fileContent, "file", fileName);

            using var request = new HttpRequestMessage(HttpMethod.Post, "api/support/upload-attachment")
            {
                Content = content
            };
            // The token goes on this request only, never on the client's default headers, so no
            // header state is kept on the client between calls.
            await AttachBearerAsync(request);

            using var response = await _httpClient.SendAsync(request);
            return await ReadResultAsync<FileUploadResult>(response, "Couldn't upload the attachment.");
        }
        catch (Exception)
        {
            // Also catches failures raised while the caller's stream is being read during the
            // send, not only network errors.
            return new SupportApiResult<FileUploadResult> { Success = false, Message = "Couldn't upload the attachment. Check your connection." };
        }
    }

    /// <summary>
    /// Submits a support ticket, attaching the signed-in student's bearer token
    /// if there is one.
    /// </summary>
    public async Task<SupportApiResult<SupportTicketDto>> SubmitTicketAsync(CreateSupportTicketRequest request)
    {
        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "api/support/tickets")
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            // Without a stored token the ticket goes out with no Authorization header, so
            // anonymous submission still reaches the server.
            await AttachBearerAsync(httpRequest);

            using var response = await _httpClient.SendAsync(httpRequest);
            return await ReadResultAsync<SupportTicketDto>(response, "Couldn't submit the ticket.");
        }
        catch (Exception)
        {
            return new SupportApiResult<SupportTicketDto> { Success = false, Message = "Couldn't reach the server. Check your connection and try again." };
        }
    }

    /// <summary>Lists the signed-in student's own tickets.</summary>
    public async Task<SupportApiResult<List<MySupportTicketDto>>> GetMyTicketsAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/support/my-tickets");
            // Without a token the server receives an unauthenticated request. The caller then sees
            // the server's error message, or the fallback message with the status code.
            await AttachBearerAsync(request);

            using var response = await _httpClient.SendAsync(request);
            return await ReadResultAsync<List<MySupportTicketDto>>(response, "Couldn't load your tickets.");
        }
        catch (Exception)
        {
            return new SupportApiResult<List<MySupportTicketDto>> { Success = false, Message = "Couldn't reach the server. Check your connection and try again." };
        }
    }

    /// <summary>
    /// Reads the stored token fresh for every request and, when it is non-blank, sets it as a
    /// Bearer header on that request only.
    /// </summary>
    private static async Task AttachBearerAsync(HttpRequestMessage request)
    {
        try
        {
            var token = await new SecureTokenStorageService().GetTokenAsync();
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }
        catch
        {
            // Token retrieval failures are non-fatal.
        }
    }

    private static async Task<SupportApiResult<T>> ReadResultAsync<T>(HttpResponseMessage response, string fallbackMessage)
    {
        ApiResponse<T>? body = null;
        try
        {
            // An unreadable body leaves body null, so the fallback message with the status code is
            // used.
            body = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions);
        }
        catch (Exception)
        {
        }

        // Stricter than the video service's check, because Success true with null Data also counts
        // as failure. Example: a 201 whose body has Success true but no data gives "Couldn't
        // submit the ticket. (201)".
        if (!response.IsSuccessStatusCode || body is not { Success: true, Data: not null })
        {
            var message = body?.Message ?? $"{fallbackMessage} ({(int)response.StatusCode})";
            return new SupportApiResult<T> { Success = false, Message = message };
        }

        // The body's Message is dropped on success; only Data is passed on.
        return new SupportApiResult<T> { Success = true, Data = body.Data };
    }
}
