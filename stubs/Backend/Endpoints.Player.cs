// Stand-in for the learning platform's backend (not the real service): the course player and its
// analytics, grouped by the app service calling them: CoursesApiService
// (course detail, playlist, playback, VOD lease, SCORM, course-level tree), the media it points at
// (HLS playlists, AES-128 key and segments, PDF stream, SCORM package; no Bearer, a signed token in
// the URL instead, tied to the lease for VOD), PlaybackLeaseService, OfflineDrmApiService's download
// lock, VideoInteractionApiService and DiscussionApiService. State is in Store.Player.cs.

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Backend;

public static class PlayerEndpoints
{
    private const string MediaBase = "https://media.example/";
    private static readonly string[] VideoQualities = ["720p", "480p"];

    public static void MapPlayerEndpoints(this WebApplication app)
    {
        var loaded = app.Services.GetRequiredService<Store>();
        loaded.LoadPlayer();
        loaded.Loaded += loaded.LoadPlayer;

        MapCourses(app);
        MapMedia(app);
        MapLeases(app);
        MapInteractions(app);
        MapDiscussions(app);
    }

    // ---- CoursesApiService ---------------------------------------------------------------------

    private static void MapCourses(WebApplication app)
    {
        var api = app.MapGroup("api").RequireBearer();

        api.MapGet("courses/student/{idOrSlug}", (string idOrSlug, HttpContext ctx, Store store) =>
        {
            if (store.AccessToCourse(ctx.CurrentUser(), idOrSlug) is not { Course: var c }) return Api.Fail(404, "Course not found.");
            var sections = store.SectionsOf(c.Id).Select((s, i) => new SectionDto(s.Id, s.Title, i + 1, s.ParentId,
                [.. s.Contents.Select((x, j) => ToDto(x, s, j))], s.Contents.Count)).ToList();
            var total = TimeSpan.FromSeconds(sections.SelectMany(s => s.Contents).Sum(x => TimeSpan.TryParse(x.Duration, out var d) ? d.TotalSeconds : 0));
            return Api.Ok(new CourseDetailDto(c.Id, c.Title, c.Slug, c.ThumbnailUrl, sections, sections.Sum(s => s.ContentsCount),
                sections.Sum(s => s.ContentsCount), sections.Count, total, Math.Round(total.TotalHours, 2), c.EnableCertificate, c.ProductId is not null, "Published")
            { Extra = store.InfoOf(c.Id)?.Extra });
        });

        api.MapGet("playback/playlist/{courseId}", (string courseId, HttpContext ctx, Store store) =>
        {
            if (store.AccessToCourse(ctx.CurrentUser(), courseId) is not { Access: var a, Course: var c }) return Api.Fail(404, "Course not found.");
            if (Store.NotPlayableReason(a, DateTimeOffset.UtcNow) is { } why) return Api.Fail(403, why);
            var watched = store.InteractionsOf(a.Id).GroupBy(i => i.CourseContentId).ToDictionary(g => g.Key, g => g.ToList());
            var sections = store.SectionsOf(c.Id).Select((s, i) => new PlaylistSectionDto(s.Id, s.Title, i + 1, [.. s.Contents.Select((x, j) =>
            {
                var mine = watched.GetValueOrDefault(x.Id) ?? [];
                return new PlaylistItemDto(x.Id, x.ContentId, x.Title, x.ContentType, x.DurationSeconds, j + 1,
                    mine.Select(m => m.WatchPercentage ?? 0).DefaultIfEmpty(0).Max(), mine.Any(m => m.IsCompleted == true), true);
            })])).ToList();
            var items = sections.SelectMany(s => s.Items).ToList();
            var done = items.Count(x => x.IsCompleted);
            return Api.Ok(new PlaylistDto(c.Id, c.Title, sections, items.Count, done, items.Count == 0 ? 0 : Math.Round(100.0 * done / items.Count, 1)));
        });

        api.MapGet("playback/content/{ccid:int}", (int ccid, HttpContext ctx, Store store) => Playable(ctx, store, ccid, (x, a, c) =>
        {
            var kind = x.Content.ContentType.ToLowerInvariant();
            var token = store.MediaToken(ccid, 0);
            Dictionary<string, string>? qualities = kind == "video" ? QualityUrls(ccid, token) : null;
            return Api.Ok(new ContentPlaybackDto(Capitalize(kind), ccid, x.Content.ContentId, x.Content.Title, c.Id, c.Title, x.Section.Title,
                a.WatermarkEnabled, a.WatermarkText, kind switch { "video" => qualities!["index"], "audio" => $"{MediaBase}hls/{ccid}/audio.m3u8?t={token}", _ => null },
                kind is "video" or "audio" ? "application/vnd.apple.mpegurl" : kind == "pdf" ? "application/pdf" : null, x.Content.DurationSeconds,
                a.PlaybackSpeedLimit, a.QualityLimit, qualities, a.AllowScreenRecord, kind == "pdf" ? token : null, false,
                kind == "pdf" ? 1 : null, kind == "pdf" ? Store.MakePdf(x.Content.Title).Length : null));
        }));

        api.MapPost("playback/vod/{ccid:int}", (int ccid, HttpContext ctx, Store store) => Playable(ctx, store, ccid, (x, a, c) =>
        {
            if (!x.Content.ContentType.Equals("video", StringComparison.OrdinalIgnoreCase)) return Api.Fail(400, "This content is not a video.");
            var deviceId = ctx.DeviceId();
            if (deviceId is null) return Api.Fail(400, "X-Device-Id is required.");
            var (lease, reason, blocking) = store.AcquireLease(a, deviceId, ctx.Request.Headers["X-Device-Name"].FirstOrDefault(), ctx.Request.Headers["X-Platform"].FirstOrDefault());
            if (lease is null)
            {
                var single = a.DeviceLockingType.Equals("Single", StringComparison.OrdinalIgnoreCase);
                var info = blocking is null ? null : new BlockingLeaseDto(blocking.DeviceId, blocking.DeviceName, blocking.Platform, blocking.AcquiredAt, blocking.LastEventAt, Ago(blocking.LastEventAt));
                return Results.Json(new Envelope<VodLeaseErrorDto>(false, reason == "device_limit_reached"
                    ? $"This course is linked to {a.DeviceLimit} device(s). Please contact your admin or faculty to remove one."
                    : $"This course is playing on {blocking!.DeviceName ?? "another device"}.", new VodLeaseErrorDto(reason!, info, info is not null && !single)), statusCode: 403);
            }
            var token = store.MediaToken(ccid, lease.Id);
            var urls = QualityUrls(ccid, token);
            var mine = store.InteractionsOf(a.Id, ccid);
            var completed = mine.Any(i => i.IsCompleted == true);
            return Api.Ok(new VodUrlsDto(urls["index"], string.Join(",", VideoQualities), urls, "application/vnd.apple.mpegurl", x.Content.DurationSeconds,
                x.Content.Title, ccid, x.Content.ContentId, c.Id, c.Title, completed ? 0 : mine.LastOrDefault()?.EndPosition ?? 0,
                mine.Select(i => i.WatchPercentage ?? 0).DefaultIfEmpty(0).Max(), completed, a.Id, lease.Id, lease.LastEventAt + Store.LeaseTimeout,
                (int)Store.LeaseTimeout.TotalSeconds, a.WatermarkEnabled, a.WatermarkText, a.AllowScreenRecord, a.PlaybackSpeedLimit, a.DownloadEnabled, a.QualityLimit));
        }));

        api.MapGet("playback/scorm/{ccid:int}", (int ccid, HttpContext ctx, Store store) => Playable(ctx, store, ccid, (x, a, _) =>
            !x.Content.ContentType.Equals("scorm", StringComparison.OrdinalIgnoreCase)
                ? Api.Fail(400, "This content is not a SCORM package.")
                : Api.Ok(new ScormPlaybackDto(ccid, x.Content.ContentId, x.Content.Title, $"{MediaBase}api/playback/scorm-package/{ccid}?t={store.MediaToken(ccid, 0)}",
                    Convert.ToHexString(store.ContentKey(ccid)), "index.html", "1.2", a.WatermarkEnabled, Watermark(a.WatermarkText, ctx.CurrentUser()), store.ScormPackage(x.Content).Length))));

        // The tree of one course level, with the contents (of the user's courses) tagged to it.
        api.MapGet("CourseLevels/tree", (Guid courseLevelId, bool? includeContents, HttpContext ctx, Store store) =>
        {
            if (store.FindLevel(courseLevelId) is not { } level) return Api.Fail(404, "Course level not found.");
            var contents = includeContents == true ? store.ContentsOf(ctx.CurrentUser()) : [];
            List<TreeContentDto> Tagged(Func<SeedContent, bool> where) => [.. contents.Where(where).Select(x => new TreeContentDto(x.ContentId, x.Title,
                Array.IndexOf(Kinds, x.ContentType.ToLowerInvariant()) + 1, TimeSpan.FromSeconds(x.DurationSeconds), "Ready",
                x.LevelId is { } l ? [l] : [], x.SubjectId is { } s ? [s] : [], x.TopicId is { } t ? [t] : []))];
            LevelDto Build(SeedLevel l, Guid? parent) => new(l.Id, parent, l.Name, true,
                [.. l.Children.Select(ch => Build(ch, l.Id))],
                [.. l.Subjects.Select((s, i) => new SubjectDto(s.Id, s.Name, i + 1, s.Topics.Count,
                    [.. s.Topics.Select((t, j) => new TopicDto(t.Id, t.Name, j + 1, true, Tagged(x => x.TopicId == t.Id)))],
                    Tagged(x => x.SubjectId == s.Id && x.TopicId is null)))],
                Tagged(x => x.LevelId == l.Id && x.SubjectId is null));
            return Api.Ok(new List<LevelDto> { Build(level, null) });
        });
    }

    private static readonly string[] Kinds = ["video", "audio", "pdf", "scorm", "exam", "livesession", "opencontent"];

    /// <summary>Runs the handler for a content the user may play now: 404 unknown or not theirs, 403 access not playable.</summary>
    private static IResult Playable(HttpContext ctx, Store store, int ccid, Func<(SeedSection Section, SeedContent Content), CourseAccess, Course, IResult> handler)
    {
        if (store.FindContent(ctx.CurrentUser(), ccid) is not { Access: { } a } found) return Api.Fail(404, "Content not found.");
        return Store.NotPlayableReason(a, DateTimeOffset.UtcNow) is { } why ? Api.Fail(403, why) : handler((found.Section, found.Content), a, found.Course);
    }

    private static ContentDto ToDto(SeedContent x, SeedSection s, int index) => new(x.Id, x.ContentId, x.Title, x.ContentType, x.Duration, true, "Ready",
        index + 1, s.Id, s.Title, x.EnableProctoring, x.ContentType is "video" or "audio") { Extra = x.Extra };

    private static Dictionary<string, string> QualityUrls(int ccid, string token) =>
        new[] { "index" }.Concat(VideoQualities).ToDictionary(q => q, q => $"{MediaBase}hls/{ccid}/{(q == "index" ? "master" : q)}.m3u8?t={token}");

    /// <summary>The SCORM answer carries the watermark resolved for the user: each token (email, phone, name) replaced by its value.</summary>
    private static string? Watermark(string? tokens, User u) => tokens is null ? null : string.Join(" + ", tokens
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(t => t.ToLowerInvariant() switch { "email" => u.Email, "phone" => u.PhoneNumber, "name" => u.FullName, _ => null })
        .Where(v => !string.IsNullOrWhiteSpace(v)));

    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string Ago(DateTimeOffset at) => (DateTimeOffset.UtcNow - at) switch
    {
        { TotalMinutes: < 1 } => "just now",
        var t => $"{(int)t.TotalMinutes} min ago",
    };

    // ---- media (no Bearer: the signed token in the URL) -----------------------------------------

    private static void MapMedia(WebApplication app)
    {
        // Master playlist, one playlist per quality ("audio" for audio) and the AES-128 key.
        app.MapGet("hls/{ccid:int}/{name}", (int ccid, string name, string? t, Store store) =>
        {
            if (!store.CheckMediaToken(t, ccid) || store.FindContentAnywhere(ccid) is not { } x) return Api.Fail(403, "This stream link has expired.");
            var qualities = x.ContentType.Equals("audio", StringComparison.OrdinalIgnoreCase) ? ["audio"] : VideoQualities;
            if (name == "key") return Results.Bytes(store.ContentKey(ccid), "application/octet-stream");
            if (name == "master.m3u8" && qualities.Length > 1)
                return Playlist("#EXTM3U\n#EXT-X-VERSION:3\n" + string.Concat(qualities.Select(q =>
                    $"#EXT-X-STREAM-INF:BANDWIDTH={(q == "720p" ? 2_500_000 : 1_000_000)},RESOLUTION={(q == "720p" ? "1280x720" : "854x480")}\n{q}.m3u8?t={t}\n")));
            var quality = name.EndsWith(".m3u8") ? name[..^5] : "";
            if (!qualities.Contains(quality)) return Api.Fail(404, "No such playlist.");
            var count = Store.SegmentCount(x);
            var body = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:6\n#EXT-X-MEDIA-SEQUENCE:0\n#EXT-X-PLAYLIST-TYPE:VOD\n"
                + $"#EXT-X-KEY:METHOD=AES-128,URI=\"key?t={t}\"{store.IvAttribute(ccid, quality)}\n");
            for (var i = 0; i < count; i++)
                body.Append($"#EXTINF:{Math.Min(6, x.DurationSeconds - i * 6.0):0.000},\n{quality}/{i}.ts?t={t}\n");
            return Playlist(body.Append("#EXT-X-ENDLIST\n").ToString());
        });

        app.MapGet("hls/{ccid:int}/{quality}/{segment}", (int ccid, string quality, string segment, string? t, Store store) =>
            !store.CheckMediaToken(t, ccid) || store.FindContentAnywhere(ccid) is not { } x ? Api.Fail(403, "This stream link has expired.")
            : !segment.EndsWith(".ts") || !int.TryParse(segment[..^3], out var n) || n < 0 || n >= Store.SegmentCount(x) ? Api.Fail(404, "No such segment.")
            : Results.Bytes(store.EncryptedSegment(ccid, quality, n), "video/mp2t"));

        app.MapGet("api/playback/pdf-stream/{token}", (string token, Store store) =>
            Store.TokenContent(token) is { } ccid && store.CheckMediaToken(token, ccid) && store.FindContentAnywhere(ccid) is { ContentType: "pdf" } x
                ? Results.Bytes(Store.MakePdf(x.Title), "application/pdf")
                : Api.Fail(404, "This document link has expired."));

        app.MapGet("api/playback/scorm-package/{ccid:int}", (int ccid, string? t, Store store) =>
            store.CheckMediaToken(t, ccid) && store.FindContentAnywhere(ccid) is { ContentType: "scorm" } x
                ? Results.Bytes(store.ScormPackage(x), "application/octet-stream")
                : Api.Fail(404, "This package link has expired."));
    }

    private static IResult Playlist(string text) => Results.Text(text, "application/vnd.apple.mpegurl");

    // ---- PlaybackLeaseService and the download lock ---------------------------------------------

    private static void MapLeases(WebApplication app)
    {
        var lease = app.MapGroup("api/playback-lease").RequireBearer();

        lease.MapGet("status/{accessId:long}", (long accessId, HttpContext ctx, Store store) =>
            store.AccessOf(ctx.CurrentUser(), accessId) is { } a ? Api.Ok(ToDto(store.LeaseView(a, ctx.DeviceId()), ctx.DeviceId())) : Api.Fail(404, "Course access not found."));

        // Alive: 200 true; a lease that ended (checked in, taken over, timed out): 409.
        lease.MapPost("heartbeat", (LeaseRequest body, HttpContext ctx, Store store) => store.Heartbeat(ctx.CurrentUser(), body.LeaseId) switch
        {
            null => Api.Fail(404, "Lease not found."),
            false => Api.Fail(409, "This lease has ended."),
            true => Api.Ok(true),
        });

        lease.MapPost("checkin", (LeaseRequest body, HttpContext ctx, Store store) => store.Checkin(ctx.CurrentUser(), body.LeaseId) switch
        {
            null => Api.Fail(404, "Lease not found."),
            false => Api.Fail(409, "This lease has already ended."),
            true => Api.Ok(true, "Checked in."),
        });

        // "Yes, watch here": ends the other devices' lease; a single-device course can't be taken over.
        lease.MapPost("force-release", (ForceReleaseRequest body, HttpContext ctx, Store store) =>
        {
            if (store.AccessOf(ctx.CurrentUser(), body.UserCourseAccessId) is not { } a) return Api.Fail(404, "Course access not found.");
            if (a.DeviceLockingType.Equals("Single", StringComparison.OrdinalIgnoreCase))
                return Api.Fail(403, "This course can only be used on one device at a time.");
            var released = store.ForceRelease(a, ctx.DeviceId());
            var view = store.LeaseView(a, ctx.DeviceId());
            return Api.Ok(new LeaseAcquireResultDto(true, released > 0 ? "released" : "nothing_to_release",
                released > 0 ? "The other device's session was ended." : "No other device was playing.", view.GlobalDeviceCount, view.MaxDevices, view.Bound.Count, true));
        });

        app.MapGroup("api/playback").RequireBearer().MapPost("download-lock", (DownloadLockRequest body, HttpContext ctx, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(body.DeviceId) || body.Action is not ("lock" or "unlock")) return Api.Fail(400, "deviceId and action (lock or unlock) are required.");
            if (store.AccessToCourse(ctx.CurrentUser(), body.CourseId ?? "") is not { Access: var a }) return Api.Fail(404, "Course not found.");
            return store.SetDownloadLock(a, body.DeviceId, body.DeviceName, body.Action == "lock") is { } holder
                ? Results.Json(new Envelope<bool>(false, $"This course is locked to {holder}. Delete the download there first.", false), statusCode: 403)
                : Api.Ok(true, body.Action == "lock" ? "Downloads are locked to this device." : "Download lock released.");
        });
    }

    private static DeviceLockStatusDto ToDto(LeaseView v, string? deviceId)
    {
        var other = v.Live is { } l && l.DeviceId != deviceId ? l : null;
        var blocked = !v.IsCurrentDeviceBound && ((v.MaxDevices > 0 && v.Bound.Count >= v.MaxDevices) || other is not null);
        return new(v.Access.Id, v.Access.DeviceLockingType, v.MaxDevices, v.Bound.Count, v.GlobalDeviceCount, v.Live, v.IsCurrentDeviceBound, !blocked,
            other is not null && !v.Access.DeviceLockingType.Equals("Single", StringComparison.OrdinalIgnoreCase), other is null ? null : Ago(other.LastEventAt),
            [.. v.Bound.Select(b => new BoundDeviceDto(b.DeviceId, b.DeviceName, b.Platform, b.FirstPlayedAt, b.LastPlayedAt, v.Live?.DeviceId == b.DeviceId))]);
    }

    // ---- VideoInteractionApiService ---------------------------------------------------------------

    private static void MapInteractions(WebApplication app)
    {
        var vi = app.MapGroup("api/video-interactions").RequireBearer();

        vi.MapPost("sync", (Interaction body, HttpContext ctx, Store store) => store.AddInteraction(ctx.CurrentUser(), body) is { } error
            ? Api.Fail(400, error, error)
            : Api.Ok(new SyncResultDto(1, 0, [body.Id], [])));

        vi.MapPost("bulk", (BulkRequest body, HttpContext ctx, Store store) =>
        {
            if (body.Items.Count > 100) return Api.Fail(400, "Cannot sync more than 100 items in a single bulk request.");
            var errors = body.Items.Select(i => store.AddInteraction(ctx.CurrentUser(), i)).ToList();
            return Api.Ok(new BulkResultDto(errors.Count(e => e is null), errors.Count(e => e is not null),
                [.. body.Items.Where((_, i) => errors[i] is null).Select(i => i.Id)], [.. errors.OfType<string>()]));
        });

        vi.MapGet("my", (long userCourseAccessId, int? page, int? pageSize, int? courseContentId, HttpContext ctx, Store store) =>
        {
            if (store.AccessOf(ctx.CurrentUser(), userCourseAccessId) is null) return Api.Fail(404, "Course access not found.");
            var all = store.InteractionsOf(userCourseAccessId, courseContentId).OrderByDescending(i => i.SessionStartedAt).ToList();
            var (p, size) = (Math.Max(1, page ?? 1), Math.Clamp(pageSize ?? 50, 1, 200));
            return Api.Ok(new PageDto<Interaction>([.. all.Skip((p - 1) * size).Take(size)], all.Count, p, size, Math.Max(1, (all.Count + size - 1) / size)));
        });

        vi.MapGet("my/summary", (long userCourseAccessId, HttpContext ctx, Store store) =>
            store.AccessOf(ctx.CurrentUser(), userCourseAccessId) is not { } a ? Api.Fail(404, "Course access not found.")
            : Api.Ok(store.InteractionsOf(a.Id).GroupBy(i => i.CourseContentId).Select(g => new SummaryDto(a.Id, a.CourseId, g.Key, g.Last().VideoContentId,
                g.Max(i => i.OpenCount ?? 0), g.Sum(i => i.WatchedDuration ?? 0), g.Sum(i => i.TotalWatchedDuration ?? i.WatchedDuration ?? 0),
                g.Max(i => i.FurthestPosition ?? 0), g.Last().EndPosition, g.Max(i => i.WatchPercentage ?? 0), g.Any(i => i.IsCompleted == true),
                g.Max(i => i.VideoDuration), g.Max(i => i.SessionStartedAt), g.Max(i => i.SessionEndedAt))).ToList()));
    }

    // ---- DiscussionApiService ---------------------------------------------------------------------

    private static void MapDiscussions(WebApplication app)
    {
        app.MapGet("api/product-discussions/{productId:guid}", (Guid productId, int? page, int? pageSize, int? courseContentId, Store store) =>
        {
            if (!store.ProductExists(productId)) return Api.Fail(404, "Product not found.");
            var all = store.DiscussionsOf(productId, courseContentId);
            var (p, size) = (Math.Max(1, page ?? 1), Math.Clamp(pageSize ?? 20, 1, 100));
            return Api.Ok(new DiscussionPageDto(all.Count, p, size, [.. all.Skip((p - 1) * size).Take(size)]));
        });

        var d = app.MapGroup("api/product-discussions").RequireBearer();

        d.MapPost("", (CommentRequest body, HttpContext ctx, Store store) =>
        {
            var user = ctx.CurrentUser();
            var text = body.Comment?.Trim() ?? "";
            if (text.Length == 0) return Api.Fail(400, "Comment cannot be empty.");
            if (text.Length > 2000) return Api.Fail(400, "Comment must be 2000 characters or less.");
            if (store.EnrolledProductCourse(user, body.ProductId) is not { } course)
                return Api.Fail(403, "You can only join the discussion of a course you're enrolled in.");
            if (body.CourseContentId is { } ccid && store.FindContent(user, ccid)?.Course.Id != course.Id)
                return Api.Fail(400, "That lecture is not part of this course.");
            return Api.Ok(store.AddDiscussion(user, body.ProductId, text, body.CourseContentId, body.VideoTimeSeconds), "Comment posted.");
        });

        d.MapDelete("{id:long}", (long id, HttpContext ctx, Store store) =>
            store.DeleteDiscussion(ctx.CurrentUser(), id) is { } refused ? Api.Fail(refused.Status, refused.Message) : Api.Ok(true, "Comment deleted."));
    }
}

// ---- request bodies (as the app sends them) ---------------------------------------------------

public record LeaseRequest(long LeaseId);
public record ForceReleaseRequest(long UserCourseAccessId);
public record DownloadLockRequest(string? DeviceName, string? CourseId, string? DeviceId, string? Action);
public record BulkRequest(List<Interaction> Items);
public record CommentRequest(Guid ProductId, string? Comment, int? CourseContentId, int? VideoTimeSeconds);

// ---- response data (field names of the app's DTOs) --------------------------------------------

public record CourseDetailDto(string Id, string Title, string Slug, string? ThumbnailUrl, List<SectionDto> Sections, int TotalLessons, int TotalContents,
    int TotalSections, TimeSpan TotalDuration, double TotalDurationHours, bool EnableCertificate, bool EnableDiscussion, string Status)
{
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
}
public record SectionDto(int Id, string Title, int SortOrder, int? ParentId, List<ContentDto> Contents, int ContentsCount);
public record ContentDto(int Id, Guid ContentId, string Title, string ContentType, string? Duration, bool IsActive, string ProcessingStatus, int SortOrder,
    int CourseSectionId, string SectionName, bool EnableProctoring, bool IncludeInProgress)
{
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
}
public record PlaylistDto(string CourseId, string CourseTitle, List<PlaylistSectionDto> Sections, int ProgressTotalCount, int ProgressCompletedCount, double ProgressPercentage);
public record PlaylistSectionDto(int Id, string Title, int SortOrder, List<PlaylistItemDto> Items);
public record PlaylistItemDto(int CourseContentId, Guid ContentId, string Title, string ContentType, int DurationSeconds, int SortOrder,
    decimal WatchPercentage, bool IsCompleted, bool IsActive);
public record ContentPlaybackDto(string MediaType, int CourseContentId, Guid ContentId, string Title, string CourseId, string CourseTitle, string SectionTitle,
    bool WatermarkEnabled, string? WatermarkText, string? StreamUrl, string? MimeType, int DurationSeconds, double? PlaybackSpeedLimit, string? QualityLimit,
    Dictionary<string, string>? QualityUrls, bool AllowScreenRecord, string? PdfViewToken, bool IsEncrypted, int? PageCount, long? FileSizeBytes);
public record VodUrlsDto(string StreamingUrl, string Resolutions, Dictionary<string, string> QualityUrls, string ContentType, int DurationSeconds, string Title,
    int CourseContentId, Guid ContentId, string CourseId, string CourseTitle, int StartPosition, decimal WatchPercentage, bool IsCompleted, long AccessId,
    long LeaseId, DateTimeOffset ExpiresAt, int ExpiresInSeconds, bool WatermarkEnabled, string? WatermarkText, bool AllowScreenRecord,
    double? PlaybackSpeedLimit, bool AllowDownload, string? QualityLimit);
public record BlockingLeaseDto(string DeviceId, string? DeviceName, string? Platform, DateTimeOffset AcquiredAt, DateTimeOffset LastEventAt, string TimeSinceLastEvent);
public record VodLeaseErrorDto(string Reason, BlockingLeaseDto? BlockingLease, bool CanForceRelease);
public record ScormPlaybackDto(int CourseContentId, Guid ContentId, string Title, string DownloadUrl, string KeyHex, string EntryPoint, string ScormVersion,
    bool WatermarkEnabled, string? WatermarkText, long FileSizeBytes);
public record LevelDto(Guid Id, Guid? ParentId, string Name, bool IsActive, List<LevelDto> Children, List<SubjectDto> Subjects, List<TreeContentDto> Contents);
public record SubjectDto(Guid Id, string Name, int SortOrder, int TopicCount, List<TopicDto> Topics, List<TreeContentDto> Contents);
public record TopicDto(Guid Id, string Name, int SortOrder, bool IsActive, List<TreeContentDto> Contents);
public record TreeContentDto(Guid Id, string Title, int ContentType, TimeSpan Duration, string ProcessingStatus, List<Guid> CourseLevelIds, List<Guid> SubjectIds, List<Guid> TopicIds);
public record DeviceLockStatusDto(long UserCourseAccessId, string DeviceLockingType, int MaxDevices, int BoundDeviceCount, int GlobalDeviceCount, Lease? ActiveLease,
    bool IsCurrentDeviceBound, bool CanCurrentDevicePlay, bool CanForceRelease, string? TimeSinceLastHeartbeat, List<BoundDeviceDto> BoundDevices);
public record BoundDeviceDto(string DeviceId, string? DeviceName, string? Platform, DateTimeOffset FirstPlayedAt, DateTimeOffset? LastPlayedAt, bool HasActiveLease);
public record LeaseAcquireResultDto(bool Granted, string Reason, string Message, int RegisteredDevices, int MaxDevices, int BoundDevices, bool CanForceRelease);
public record SyncResultDto(int TotalSynced, int TotalFailed, List<long> SyncedIds, List<string> Errors);
public record BulkResultDto(int TotalInserted, int TotalFailed, List<long> InsertedIds, List<string> Errors);
public record PageDto<T>(List<T> Items, int TotalCount, int Page, int PageSize, int TotalPages);
public record SummaryDto(long UserCourseAccessId, string CourseId, int CourseContentId, Guid? VideoContentId, int OpenCount, int WatchedDuration,
    int TotalWatchedDuration, int FurthestPosition, int? EndPosition, decimal BestWatchPercentage, bool IsCompleted, int? VideoDuration,
    DateTimeOffset? LastSessionStartedAt, DateTimeOffset? LastSessionEndedAt);
public record DiscussionPageDto(int Total, int Page, int PageSize, List<Discussion> Items);
