// Stand-in for the learning platform's backend (not the real service): live classes, also
// the course player's live item. The sessions come from seed.json's "liveSessions" (start times are minute
// offsets from load time) and are listed to students with an active access to their course.
// DashboardApiService lists them; LiveSessionApiService seats the student (Zoom seats are counted
// against maxAttendees, a full session answers isJoinable false with its linked session) and reads
// the status; WelsatroChatApiService gets a chat ticket whose embed page is served here too.

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Backend;

public static class LiveEndpoints
{
    /// <summary>Join opens this long before the start (the app's "Starting Soon").</summary>
    private const int EarlyJoinMinutes = 15;

    public static void MapLiveEndpoints(this WebApplication app)
    {
        var live = app.Services.GetRequiredService<LiveStore>();
        app.Services.GetRequiredService<Store>().Loaded += live.Load;

        var sessions = app.MapGroup("api/student/live-sessions").RequireBearer();

        // Without status: the upcoming ones (Scheduled, Live, Postponed); status= a comma list.
        sessions.MapGet("", (HttpContext ctx, Store store, string? status, int? page, int? pageSize) =>
        {
            var wanted = (status ?? "Scheduled,Live,Postponed").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var now = DateTimeOffset.UtcNow;
            var all = live.Visible(store, ctx.CurrentUser())
                .Where(s => wanted.Contains(s.Status, StringComparer.OrdinalIgnoreCase))
                .OrderBy(s => s.ScheduledStartAt).ToList();
            int size = Math.Clamp(pageSize ?? 20, 1, 100), p = Math.Max(page ?? 1, 1);
            return Api.Ok(new
            {
                items = all.Skip((p - 1) * size).Take(size).Select(s => ToDto(s, now, withCredentials: false)).ToList(),
                totalCount = all.Count, page = p, pageSize = size, totalPages = (all.Count + size - 1) / size,
            });
        });

        sessions.MapGet("{id:guid}/status", (Guid id, HttpContext ctx, Store store) =>
            live.Find(store, ctx.CurrentUser(), id) is { } s ? Api.Ok(s.Status) : NotFound());

        sessions.MapPost("{id:guid}/zoom/join", (Guid id, HttpContext ctx, Store store) =>
        {
            var user = ctx.CurrentUser();
            if (live.Find(store, user, id) is not { } s) return NotFound();
            if (!s.Platform.Contains("zoom", StringComparison.OrdinalIgnoreCase)) return Api.Fail(400, "This isn't a Zoom session.");
            var now = DateTimeOffset.UtcNow;
            if (ClosedReason(s, now) is { } reason) return Api.Fail(409, reason);
            var (seated, current) = live.TakeSeat(s, user.Id);
            if (!seated)
            {
                var linked = s.LinkSessionId is { } linkId ? live.Find(store, user, linkId) : null;
                return Api.Ok(new ZoomJoinResultDto(false, null, null, s.JoinUrl, s.MaxAttendees, current,
                    linked is null ? null : ToDto(linked, now, withCredentials: true)), "This session is full.");
            }
            return Api.Ok(new ZoomJoinResultDto(true, s.SdkKey, s.SdkJwt, s.JoinUrl, s.MaxAttendees, current, null));
        });

        sessions.MapPost("{id:guid}/zoom/leave", (Guid id, HttpContext ctx, Store store) =>
            live.Find(store, ctx.CurrentUser(), id) is { } s ? Api.Ok(live.Leave(s, ctx.CurrentUser().Id, zoom: true)) : NotFound());

        sessions.MapPost("{id:guid}/youtube/join", (Guid id, YouTubeJoinRequest body, HttpContext ctx, Store store) =>
        {
            if (live.Find(store, ctx.CurrentUser(), id) is not { } s) return NotFound();
            if (!s.Platform.Contains("youtube", StringComparison.OrdinalIgnoreCase)) return Api.Fail(400, "This isn't a YouTube session.");
            if (ClosedReason(s, DateTimeOffset.UtcNow) is { } reason) return Api.Fail(409, reason);
            live.Watch(s, ctx.CurrentUser().Id, body.DeviceInfo);
            return Api.Ok(true);
        });

        sessions.MapPost("{id:guid}/youtube/leave", (Guid id, HttpContext ctx, Store store) =>
            live.Find(store, ctx.CurrentUser(), id) is { } s ? Api.Ok(live.Leave(s, ctx.CurrentUser().Id, zoom: false)) : NotFound());

        // Errors carry the reason first (the app prefers errors[0]).
        app.MapGroup("api/riochat").RequireBearer().MapPost("session", (ChatSessionRequest body, HttpContext ctx, Store store) =>
        {
            var user = ctx.CurrentUser();
            if (live.Find(store, user, body.LiveSessionId) is not { } s) return Api.Fail(404, "Live session not found.", "Live session not found.");
            if (!s.ChatEnabled) return Api.Fail(403, "Chat is off.", "Chat isn't enabled for this session.");
            if (s.Status is "Ended" or "Cancelled") return Api.Fail(409, "Chat is closed.", "This session's chat is closed.");
            var (token, expiresAt) = live.IssueChatToken(s, user.Id);
            var room = $"live-{s.Id:N}";
            return Api.Ok(new
            {
                chatToken = token, roomId = room, wsUrl = "wss://app.example/riochat/ws",
                embedUrl = $"https://app.example/riochat/embed/{room}?token={Uri.EscapeDataString(token)}",
                tenantSlug = "welrinix", expiresAt = expiresAt.ToUnixTimeSeconds(),
            });
        });

        app.MapGet("riochat/embed/{room}", (string room, string? token) =>
            live.ChatRoomOf(token) == room
                ? Results.Content($"<!DOCTYPE html><html><body><div id=\"chat\" data-room=\"{room}\"></div><script>var chatToken={JsonSerializer.Serialize(token)};function welsatroChatSetToken(t){{chatToken=t;}}</script></body></html>", "text/html")
                : Results.Text("Chat token invalid or expired.", statusCode: 401));

        var test = app.MapGroup("_test/live-sessions");
        // What a host does from the console: start, end, cancel or postpone a session.
        test.MapPost("{id:guid}/status", (Guid id, StatusRequest body) =>
            live.SetStatus(id, body.Status) is { } s ? Api.Ok(ToDto(s, DateTimeOffset.UtcNow, false)) : Api.Fail(404, "No such session."));
        test.MapGet("{id:guid}", (Guid id, Store store) => live.Get(id) is { } s
            ? Api.Ok(new
            {
                s.Status, zoom = s.ZoomAttendees.Select(u => store.FindUser(u)?.Email).ToList(),
                youTube = s.YouTubeViewers.Select(v => new { email = store.FindUser(v.Key)?.Email, deviceInfo = v.Value }).ToList(),
            })
            : Api.Fail(404, "No such session."));
    }

    private static IResult NotFound() => Api.Fail(404, "Live session not found.");

    /// <summary>Why a join is refused now: over, or not open yet; null when it may be joined.</summary>
    private static string? ClosedReason(LiveSession s, DateTimeOffset now) => s.Status switch
    {
        "Ended" => "This session has ended.",
        "Cancelled" => "This session was cancelled.",
        "Live" => null,
        _ when s.ScheduledStartAt > now.AddMinutes(EarlyJoinMinutes) => "This session hasn't started yet.",
        _ => null,
    };

    private static LiveSessionDto ToDto(LiveSession s, DateTimeOffset now, bool withCredentials)
    {
        bool zoom = s.Platform.Contains("zoom", StringComparison.OrdinalIgnoreCase);
        bool youTube = s.Platform.Contains("youtube", StringComparison.OrdinalIgnoreCase);
        bool full = s.MaxAttendees is { } max && s.SeatsTaken + s.ZoomAttendees.Count >= max;
        return new LiveSessionDto(
            s.CourseContentId, s.Id, s.CourseId, s.SectionName, s.Title, s.ScheduledStartAt, s.Status,
            s.ScheduledStartAt.AddMinutes(s.DurationMinutes), s.DurationMinutes, s.Platform, s.Status, s.JoinUrl,
            IsJoinable: s.Status == "Live" && !full, zoom ? s.ZoomMeetingId : null, zoom ? s.ZoomMeetingPassword : null,
            zoom ? s.JoinUrl : null, zoom ? s.ZoomMeetingPassword : null, s.LinkSessionId, s.MaxAttendees, s.Description,
            ThumbnailUrl: null, TimeZone: "Asia/Kolkata", s.ActualStartAt, s.ActualEndAt, EmbedCode: null,
            youTube ? s.JoinUrl : null, YouTubeChatUrl: null, PlaybackHlsUrl: null,
            withCredentials ? s.SdkKey : null, withCredentials ? s.SdkJwt : null, s.RecordingUrl is not null, s.RecordingUrl,
            s.ChatEnabled, QandAEnabled: false,
            s.Status is "Scheduled" or "Postponed" ? (int)Math.Ceiling((s.ScheduledStartAt - now).TotalMinutes) : null);
    }
}

/// <summary>Live sessions and who attends them; reloaded from the seed with the main store.</summary>
public sealed class LiveStore
{
    private readonly string _seedPath;
    private readonly Lock _gate = new();
    private Dictionary<Guid, LiveSession> _sessions = [];
    private Dictionary<string, (Guid UserId, string Room, DateTimeOffset ExpiresAt)> _chatTokens = [];
    private int _chatTokenMinutes;

    public LiveStore(string seedPath)
    {
        _seedPath = seedPath;
        Load();
    }

    public void Load()
    {
        var seed = JsonSerializer.Deserialize<LiveSeed>(File.ReadAllText(_seedPath),
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            foreach (var s in seed.LiveSessions)
            {
                s.ScheduledStartAt = now.AddMinutes(s.StartsInMinutes);
                s.ActualStartAt = s.Status is "Live" or "Ended" ? s.ScheduledStartAt : null;
                s.ActualEndAt = s.Status == "Ended" ? s.ScheduledStartAt.AddMinutes(s.DurationMinutes) : null;
            }
            _sessions = seed.LiveSessions.ToDictionary(s => s.Id);
            _chatTokens = [];
            _chatTokenMinutes = seed.LiveChatTokenMinutes;
        }
    }

    /// <summary>The sessions of the courses the user may use now (active, not suspended or revoked).</summary>
    public List<LiveSession> Visible(Store store, User user)
    {
        var now = DateTimeOffset.UtcNow;
        var courses = store.AccessesOf(user).Where(x => x.Access.StatusAt(now) == "Active" && !x.Access.IsSuspended && !x.Access.IsRevoked)
            .Select(x => x.Course.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (_gate) return [.. _sessions.Values.Where(s => courses.Contains(s.CourseId))];
    }

    public LiveSession? Find(Store store, User user, Guid id) => Visible(store, user).FirstOrDefault(s => s.Id == id);

    public LiveSession? Get(Guid id)
    {
        lock (_gate) return _sessions.GetValueOrDefault(id);
    }

    /// <summary>Seats the user unless the session is full; a user already seated keeps the seat.</summary>
    public (bool Seated, int Current) TakeSeat(LiveSession s, Guid userId)
    {
        lock (_gate)
        {
            if (!s.ZoomAttendees.Contains(userId) && s.MaxAttendees is { } max && s.SeatsTaken + s.ZoomAttendees.Count >= max)
                return (false, s.SeatsTaken + s.ZoomAttendees.Count);
            s.ZoomAttendees.Add(userId);
            return (true, s.SeatsTaken + s.ZoomAttendees.Count);
        }
    }

    public void Watch(LiveSession s, Guid userId, string? deviceInfo)
    {
        lock (_gate) s.YouTubeViewers[userId] = deviceInfo;
    }

    /// <summary>Frees the user's Zoom seat, or ends their YouTube viewing; false when there was none.</summary>
    public bool Leave(LiveSession s, Guid userId, bool zoom)
    {
        lock (_gate) return zoom ? s.ZoomAttendees.Remove(userId) : s.YouTubeViewers.Remove(userId);
    }

    public LiveSession? SetStatus(Guid id, string status)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(id, out var s)) return null;
            s.Status = status;
            if (status == "Live") s.ActualStartAt ??= DateTimeOffset.UtcNow;
            if (status is "Ended" or "Cancelled")
            {
                s.ActualEndAt = DateTimeOffset.UtcNow;
                s.ZoomAttendees.Clear();
                s.YouTubeViewers.Clear();
            }
            return s;
        }
    }

    public (string Token, DateTimeOffset ExpiresAt) IssueChatToken(LiveSession s, Guid userId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(_chatTokenMinutes);
        lock (_gate) _chatTokens[token] = (userId, $"live-{s.Id:N}", expiresAt);
        return (token, expiresAt);
    }

    /// <summary>The room an unexpired chat token opens, or null.</summary>
    public string? ChatRoomOf(string? token)
    {
        lock (_gate)
            return token is not null && _chatTokens.TryGetValue(token, out var t) && t.ExpiresAt > DateTimeOffset.UtcNow ? t.Room : null;
    }
}

public sealed class LiveSeed
{
    public List<LiveSession> LiveSessions { get; set; } = [];
    public int LiveChatTokenMinutes { get; set; } = 60;
}

public sealed class LiveSession
{
    public Guid Id { get; set; }
    public string CourseId { get; set; } = "";
    public int CourseContentId { get; set; }
    public string? SectionName { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>Free text as the app reads it: contains "zoom" or "youtube", or names another platform.</summary>
    public string Platform { get; set; } = "";
    /// <summary>Scheduled, Live, Ended, Cancelled or Postponed.</summary>
    public string Status { get; set; } = "Scheduled";
    public int StartsInMinutes { get; set; }
    public int DurationMinutes { get; set; }
    public string? JoinUrl { get; set; }
    public string? ZoomMeetingId { get; set; }
    public string? ZoomMeetingPassword { get; set; }
    public string? SdkKey { get; set; }
    public string? SdkJwt { get; set; }
    public int? MaxAttendees { get; set; }
    /// <summary>Zoom seats held by other students.</summary>
    public int SeatsTaken { get; set; }
    public Guid? LinkSessionId { get; set; }
    public bool ChatEnabled { get; set; }
    public string? RecordingUrl { get; set; }

    [JsonIgnore] public DateTimeOffset ScheduledStartAt { get; set; }
    [JsonIgnore] public DateTimeOffset? ActualStartAt { get; set; }
    [JsonIgnore] public DateTimeOffset? ActualEndAt { get; set; }
    [JsonIgnore] public HashSet<Guid> ZoomAttendees { get; } = [];
    [JsonIgnore] public Dictionary<Guid, string?> YouTubeViewers { get; } = [];
}

public record YouTubeJoinRequest(string? DeviceInfo);
public record ChatSessionRequest(Guid LiveSessionId, string? SessionTitle, string? Source);
public record StatusRequest(string Status);

public record ZoomJoinResultDto(bool IsJoinable, string? SdkKey, string? SdkJwt, string? JoinUrl, int? MaxAttendees,
    int? CurrentAttendees, LiveSessionDto? LinkedSession);

/// <summary>The app's StudentLiveSessionDto.</summary>
public record LiveSessionDto(
    int CourseContentId, Guid LiveSessionId, string CourseId, string? SectionName, string Title, DateTimeOffset ScheduledStartAt,
    string Status, DateTimeOffset ScheduledEndAt, int DurationMinutes, string Platform, string State, string? JoinUrl,
    bool IsJoinable, string? ZoomMeetingId, string? ZoomMeetingPassword, string? ZoomJoinUrl, string? JoinPasscode,
    Guid? LinkSessionId, int? MaxAttendees, string? Description, string? ThumbnailUrl, string? TimeZone,
    DateTimeOffset? ActualStartAt, DateTimeOffset? ActualEndAt, string? EmbedCode, string? YouTubeWatchUrl,
    string? YouTubeChatUrl, string? PlaybackHlsUrl, string? SdkKey, string? SdkJwt, bool IsRecorded, string? RecordingUrl,
    bool ChatEnabled, bool QandAEnabled, int? MinutesUntilStart);
