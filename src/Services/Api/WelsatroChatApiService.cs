using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>WelsatroChat session ticket.</summary>
public class WelsatroChatSessionDto
{
    public string ChatToken { get; set; } = "";
    public string RoomId { get; set; } = "";
    public string WsUrl { get; set; } = "";
    public string EmbedUrl { get; set; } = "";
    public string TenantSlug { get; set; } = "";
    public long ExpiresAt { get; set; }

    /// <summary>
    /// Builds the URL of the chat-host page (chat-host.html) for the given origin,
    /// passing token + tenant slug + session in the fragment.
    /// </summary>
    public string BuildChatHostUrl(string welsatro10Origin, string sessionId)
        => $"{welsatro10Origin.TrimEnd('/')}/chat-host.html"
           + $"#token={Uri.EscapeDataString(ChatToken ?? "")}"
           + $"&t={Uri.EscapeDataString(TenantSlug ?? "")}"
           + $"&session={Uri.EscapeDataString(sessionId ?? "")}"
           + "&theme=auto&height=100%";
}

/// <summary>Standard API envelope.</summary>
public class WelsatroChatSessionEnvelope
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public WelsatroChatSessionDto? Data { get; set; }
    public List<string>? Errors { get; set; }
}

/// <summary>
/// Fetches the native WelsatroChat ticket during session start. Uses the raw HttpClient +
/// Bearer pattern. NEVER throws at the transport level — every failure returns
/// (false, friendlyMessage); callers degrade silently.
/// </summary>
public class WelsatroChatApiService
{
    private readonly HttpClient _httpClient;

    public WelsatroChatApiService()
    {
        // Logging handler — every request shows in the in-app API Log.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public async Task<(bool Success, string? ErrorMessage, WelsatroChatSessionDto? Data)> GetChatSessionAsync(
        Guid liveSessionId, string? sessionTitle = null)
    {
        try
        {
            var token = await new SecureTokenStorageService().GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.", null);

            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            using var response = await _httpClient.PostAsJsonAsync("api/riochat/session", new
            {
                liveSessionId,
                sessionTitle,
                source = "native"
            });

            WelsatroChatSessionEnvelope? body = null;
            // Uses the default JSON options, which match property names case-insensitively.
            try { body = await response.Content.ReadFromJsonAsync<WelsatroChatSessionEnvelope>(); }
            catch { /* non-JSON body (502 gateway etc.) — fall through to bad-status message */ }

            // A successful envelope with no Data is still a failure.
            if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
            {
                // The first entry of Errors is preferred over Message, then a status fallback such
                // as "Chat unavailable (503)."
                var message = body?.Errors is { Count: > 0 }
                    ? body.Errors[0]
                    : body?.Message ?? $"Chat unavailable ({(int)response.StatusCode}).";
                return (false, message, null);
            }

            return (true, null, body.Data);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "WelsatroChatApiService.GetChatSession");
            return (false, "Couldn't reach the chat service.", null);
        }
    }
}
