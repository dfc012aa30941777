// Stand-in for the learning platform's backend (not the real service): the course player's state. Course contents, course-level trees, past video interactions and
// product discussions come from seed.json ("courseSections", "courseInfo", "courseLevels",
// "videoInteractions", "productDiscussions") and are reseeded with the store; leases, bound devices,
// new interactions and comments live in memory. HLS keys and segments, PDFs and SCORM packages are
// made from the stand-in's own content key, fixed for the life of the process.

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Backend;

public sealed partial class Store
{
    public static readonly TimeSpan LeaseTimeout = TimeSpan.FromMinutes(3);
    private const int SegmentSeconds = 6;
    private readonly byte[] _contentMaster = RandomNumberGenerator.GetBytes(32);
    private PlayerSeed _player = new();
    private List<Interaction> _interactions = [];
    private List<Lease> _leases = [];
    private Dictionary<long, List<BoundDevice>> _bound = [];
    private List<Discussion> _discussions = [];
    private long _nextPlayerId;

    public void LoadPlayer()
    {
        var seed = JsonSerializer.Deserialize<PlayerSeed>(File.ReadAllText(_seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
        })!;
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            _player = seed;
            _nextPlayerId = 1;
            _leases = [];
            _bound = [];
            _interactions = [];
            foreach (var s in seed.VideoInteractions)
            {
                var access = _accesses.Single(a => a.Id == s.UserCourseAccessId);
                var at = now.AddDays(-s.DaysAgo);
                AddInteractionLocked(access, new Interaction
                {
                    CourseContentId = s.CourseContentId, CourseId = access.CourseId, UserCourseAccessId = access.Id,
                    SessionStartedAt = at, SessionEndedAt = at.AddSeconds(s.WatchedDuration), WatchedDuration = s.WatchedDuration,
                    TotalWatchedDuration = s.WatchedDuration, EndPosition = s.WatchedDuration, FurthestPosition = s.WatchedDuration,
                    PlayCount = 1, OpenCount = s.OpenCount, IsCompleted = s.IsCompleted,
                });
            }
            _discussions = [.. seed.ProductDiscussions.Select(d =>
            {
                var user = _users.Values.Single(u => u.Email.Equals(d.UserEmail, StringComparison.OrdinalIgnoreCase));
                return new Discussion
                {
                    Id = _nextPlayerId++, ProductId = d.ProductId, StudentId = user.Id, StudentName = user.FullName,
                    StudentCommentedAt = now.AddDays(-d.DaysAgo), StudentsComment = d.Comment, CourseContentId = d.CourseContentId,
                    LectureName = d.CourseContentId is { } id ? FindContentLocked(id)?.Content.Title : null,
                    Reply = d.Reply, RepliedByName = d.RepliedByName, RepliedAt = d.Reply is null ? null : now.AddDays(-d.DaysAgo + 1),
                };
            })];
        }
    }

    // ---- courses and contents ----------------------------------------------------------------

    public List<SeedSection> SectionsOf(string courseId)
    {
        lock (_gate) return [.. _player.CourseSections.Where(s => s.CourseId.Equals(courseId, StringComparison.OrdinalIgnoreCase))];
    }

    public CourseInfo? InfoOf(string courseId)
    {
        lock (_gate) return _player.CourseInfo.FirstOrDefault(i => i.CourseId.Equals(courseId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The user's access to a course named by id or slug.</summary>
    public (CourseAccess Access, Course Course)? AccessToCourse(User user, string idOrSlug)
    {
        lock (_gate)
            foreach (var a in _accesses.Where(a => a.UserId == user.Id))
                if (_courses[a.CourseId] is var c && (c.Id.Equals(idOrSlug, StringComparison.OrdinalIgnoreCase) || c.Slug.Equals(idOrSlug, StringComparison.OrdinalIgnoreCase)))
                    return (a, c);
        return null;
    }

    public CourseAccess? AccessOf(User user, long accessId)
    {
        lock (_gate) return _accesses.FirstOrDefault(a => a.Id == accessId && a.UserId == user.Id);
    }

    /// <summary>A content with its section, and the user's access to its course (null when they have none).</summary>
    public (SeedSection Section, SeedContent Content, CourseAccess? Access, Course Course)? FindContent(User user, int courseContentId)
    {
        lock (_gate)
        {
            if (FindContentLocked(courseContentId) is not { } found) return null;
            var access = _accesses.FirstOrDefault(a => a.UserId == user.Id && a.CourseId.Equals(found.Section.CourseId, StringComparison.OrdinalIgnoreCase));
            return (found.Section, found.Content, access, _courses[found.Section.CourseId]);
        }
    }

    public SeedContent? FindContentAnywhere(int courseContentId)
    {
        lock (_gate) return FindContentLocked(courseContentId)?.Content;
    }

    private (SeedSection Section, SeedContent Content)? FindContentLocked(int courseContentId)
    {
        foreach (var s in _player.CourseSections)
            foreach (var c in s.Contents)
                if (c.Id == courseContentId) return (s, c);
        return null;
    }

    /// <summary>Why the access can't play now, or null when it can.</summary>
    public static string? NotPlayableReason(CourseAccess a, DateTimeOffset now) =>
        a.IsRevoked ? "Your access to this course has been revoked."
        : a.IsSuspended ? "Your access to this course is suspended."
        : a.StatusAt(now) switch { "NotActivated" => "Activate this course to start learning.", "Expired" => "Your access to this course has expired.", _ => null };

    /// <summary>The level (searched through every level's children) with the user's tagged contents.</summary>
    public SeedLevel? FindLevel(Guid id)
    {
        lock (_gate) return Flatten(_player.CourseLevels).FirstOrDefault(l => l.Id == id);
        static IEnumerable<SeedLevel> Flatten(List<SeedLevel> levels) => levels.SelectMany(l => Flatten(l.Children).Prepend(l));
    }

    public List<SeedContent> ContentsOf(User user)
    {
        lock (_gate)
        {
            var courses = _accesses.Where(a => a.UserId == user.Id).Select(a => a.CourseId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return [.. _player.CourseSections.Where(s => courses.Contains(s.CourseId)).SelectMany(s => s.Contents)];
        }
    }

    // ---- video interactions (watch time, opens) ----------------------------------------------

    /// <summary>Records one session; null when accepted, else why not.</summary>
    public string? AddInteraction(User user, Interaction i)
    {
        lock (_gate)
        {
            var access = _accesses.FirstOrDefault(a => a.Id == i.UserCourseAccessId && a.UserId == user.Id);
            if (access is null) return $"Course access {i.UserCourseAccessId} is not yours.";
            if (FindContentLocked(i.CourseContentId) is not { } found || !found.Section.CourseId.Equals(access.CourseId, StringComparison.OrdinalIgnoreCase))
                return $"Content {i.CourseContentId} is not part of this course.";
            AddInteractionLocked(access, i);
            return null;
        }
    }

    private void AddInteractionLocked(CourseAccess access, Interaction i)
    {
        i.Id = _nextPlayerId++;
        i.UserId = access.UserId;
        _interactions.Add(i);
        access.WatchedSeconds += Math.Max(0, i.TotalWatchedDuration ?? i.WatchedDuration ?? 0);
    }

    public List<Interaction> InteractionsOf(long accessId, int? courseContentId = null)
    {
        lock (_gate) return [.. _interactions.Where(i => i.UserCourseAccessId == accessId && (courseContentId is null || i.CourseContentId == courseContentId))];
    }

    // ---- playback leases ----------------------------------------------------------------------

    private Lease? LiveLeaseLocked(long accessId, DateTimeOffset now) =>
        _leases.LastOrDefault(l => l.UserCourseAccessId == accessId && l.IsLive(now));

    /// <summary>Whether the lease a stream was handed out for still plays.</summary>
    public bool IsLeaseLive(long leaseId)
    {
        lock (_gate) return _leases.FirstOrDefault(l => l.Id == leaseId)?.IsLive(DateTimeOffset.UtcNow) == true;
    }

    public LeaseView LeaseView(CourseAccess access, string? deviceId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var bound = _bound.GetValueOrDefault(access.Id) ?? [];
            var live = LiveLeaseLocked(access.Id, now);
            var user = _users[access.UserId];
            return new LeaseView(access, live, [.. bound], bound.Any(b => b.DeviceId == deviceId), access.DeviceLimit ?? 0,
                user.Devices.Count(d => d.IsActive));
        }
    }

    /// <summary>A new lease for this device (its own earlier one ends), or why not.</summary>
    public (Lease? Lease, string? Reason, Lease? Blocking) AcquireLease(CourseAccess access, string deviceId, string? deviceName, string? platform)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var bound = _bound.TryGetValue(access.Id, out var list) ? list : _bound[access.Id] = [];
            var mine = bound.FirstOrDefault(b => b.DeviceId == deviceId);
            if (mine is null && access.DeviceLimit is > 0 && bound.Count >= access.DeviceLimit) return (null, "device_limit_reached", null);
            var live = LiveLeaseLocked(access.Id, now);
            if (live is not null && live.DeviceId != deviceId) return (null, "parallel_play_not_allowed", live);
            if (live is not null) Release(live, "reacquired", now);
            if (mine is null) bound.Add(mine = new BoundDevice { DeviceId = deviceId, DeviceName = deviceName, Platform = platform, FirstPlayedAt = now });
            mine.LastPlayedAt = now;
            var lease = new Lease
            {
                Id = _nextPlayerId++, UserCourseAccessId = access.Id, DeviceId = deviceId, DeviceName = deviceName ?? mine.DeviceName,
                Platform = platform, Status = "Active", AcquiredAt = now, LastEventAt = now,
            };
            _leases.Add(lease);
            return (lease, null, null);
        }
    }

    /// <summary>Heartbeat: true alive, false ended, null not this user's lease.</summary>
    public bool? Heartbeat(User user, long leaseId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var lease = UserLease(user, leaseId);
            if (lease is null) return null;
            if (!lease.IsLive(now)) return false;
            lease.LastEventAt = now;
            return true;
        }
    }

    /// <summary>Check-in ends the lease: true ended now, false already over, null not this user's lease.</summary>
    public bool? Checkin(User user, long leaseId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var lease = UserLease(user, leaseId);
            if (lease is null) return null;
            if (lease.Status != "Active") return false;
            Release(lease, "checkin", now);
            return true;
        }
    }

    /// <summary>Ends the other devices' live lease on the access ("Yes, watch here"); the count ended.</summary>
    public int ForceRelease(CourseAccess access, string? deviceId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var others = _leases.Where(l => l.UserCourseAccessId == access.Id && l.Status == "Active" && l.DeviceId != deviceId).ToList();
            foreach (var l in others) Release(l, "force_released", now);
            return others.Count;
        }
    }

    private Lease? UserLease(User user, long leaseId) =>
        _leases.FirstOrDefault(l => l.Id == leaseId && _accesses.Any(a => a.Id == l.UserCourseAccessId && a.UserId == user.Id));

    private static void Release(Lease lease, string reason, DateTimeOffset now) =>
        (lease.Status, lease.ReleasedAt, lease.ReleaseReason) = ("Released", now, reason);

    /// <summary>Takes or gives back the course's download lock for a device; null on success, else the holder's name.</summary>
    public string? SetDownloadLock(CourseAccess access, string deviceId, string? deviceName, bool take)
    {
        lock (_gate)
        {
            if (access.DownloadLockDeviceId is { } holder && holder != deviceId)
                return access.DownloadLockDeviceName ?? "another device";
            (access.DownloadLockDeviceId, access.DownloadLockDeviceName) = take ? (deviceId, deviceName) : (null, null);
            return null;
        }
    }

    // ---- product discussions ------------------------------------------------------------------

    public bool ProductExists(Guid productId)
    {
        lock (_gate) return _courses.Values.Any(c => c.ProductId == productId);
    }

    /// <summary>The course of the product that the user has a playable access to, if any.</summary>
    public Course? EnrolledProductCourse(User user, Guid productId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
            return _accesses.Where(a => a.UserId == user.Id && NotPlayableReason(a, now) is null)
                .Select(a => _courses[a.CourseId]).FirstOrDefault(c => c.ProductId == productId);
    }

    public List<Discussion> DiscussionsOf(Guid productId, int? courseContentId)
    {
        lock (_gate)
            return [.. _discussions.Where(d => d.ProductId == productId && (courseContentId is null || d.CourseContentId == courseContentId))
                .OrderByDescending(d => d.StudentCommentedAt)];
    }

    public Discussion AddDiscussion(User user, Guid productId, string comment, int? courseContentId, int? videoTimeSeconds)
    {
        lock (_gate)
        {
            var d = new Discussion
            {
                Id = _nextPlayerId++, ProductId = productId, StudentId = user.Id, StudentName = user.FullName, StudentCommentedAt = DateTimeOffset.UtcNow,
                StudentsComment = comment, CourseContentId = courseContentId, VideoTimeSeconds = videoTimeSeconds,
                LectureName = courseContentId is { } id ? FindContentLocked(id)?.Content.Title : null,
            };
            _discussions.Add(d);
            return d;
        }
    }

    /// <summary>Deletes one's own unanswered comment: null done, else the status and message refusing it.</summary>
    public (int Status, string Message)? DeleteDiscussion(User user, long id)
    {
        lock (_gate)
        {
            var d = _discussions.FirstOrDefault(x => x.Id == id);
            if (d is null) return (404, "Comment not found.");
            if (d.StudentId != user.Id) return (403, "You can only delete your own comments.");
            if (d.Reply is not null) return (409, "This comment has a reply and can't be deleted.");
            _discussions.Remove(d);
            return null;
        }
    }

    // ---- media made from the content key -------------------------------------------------------

    private byte[] Derive(string what, int length) => HMACSHA256.HashData(_contentMaster, Encoding.UTF8.GetBytes(what))[..length];

    /// <summary>The AES-128 key of a content's stream (and of its SCORM package).</summary>
    public byte[] ContentKey(int courseContentId) => Derive($"key:{courseContentId}", 16);

    public byte[] StreamIv(int courseContentId, string quality) => Derive($"iv:{courseContentId}:{quality}", 16);

    public static int SegmentCount(SeedContent content) =>
        Math.Max(1, (int)Math.Ceiling(content.DurationSeconds / (double)SegmentSeconds));

    /// <summary>A segment's plain bytes: MPEG-TS-sized packets (sync byte 0x47, 188 bytes each).</summary>
    public byte[] PlainSegment(int courseContentId, string quality, int index)
    {
        var fill = Derive($"seg:{courseContentId}:{quality}:{index}", 32);
        var bytes = new byte[188 * 8];
        for (var i = 0; i < bytes.Length; i++) bytes[i] = i % 188 == 0 ? (byte)0x47 : fill[i % fill.Length];
        return bytes;
    }

    public byte[] EncryptedSegment(int courseContentId, string quality, int index)
    {
        using var aes = Aes.Create();
        aes.Key = ContentKey(courseContentId);
        return aes.EncryptCbc(PlainSegment(courseContentId, quality, index), StreamIv(courseContentId, quality), PaddingMode.PKCS7);
    }

    /// <summary>A signed media token: content, lease (0: none) and expiry.</summary>
    public string MediaToken(int courseContentId, long leaseId)
    {
        var body = $"{courseContentId}.{leaseId}.{DateTimeOffset.UtcNow.AddHours(6).ToUnixTimeSeconds()}";
        return $"{body}.{Sign(body)}";
    }

    /// <summary>Whether a media token is ours, for this content, unexpired and (when it names one) its lease still live.</summary>
    public bool CheckMediaToken(string? token, int courseContentId)
    {
        var parts = (token ?? "").Split('.');
        if (parts.Length != 4 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(string.Join('.', parts[..3]))), Encoding.ASCII.GetBytes(parts[3])))
            return false;
        return parts[0] == courseContentId.ToString() && long.Parse(parts[2]) > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            && (long.Parse(parts[1]) is var lease && (lease == 0 || IsLeaseLive(lease)));
    }

    public static int? TokenContent(string token) => int.TryParse(token.Split('.')[0], out var id) ? id : null;

    private string Sign(string body) =>
        Convert.ToBase64String(HMACSHA256.HashData(_contentMaster, Encoding.ASCII.GetBytes(body))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A one-page PDF that shows the title.</summary>
    public static byte[] MakePdf(string title)
    {
        var text = title.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var stream = $"BT /F1 24 Tf 72 720 Td ({text}) Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>A SCORM 1.2 package as a .riopack: 16-byte IV, then the zip under AES-CBC/PKCS7 with the content key.</summary>
    public byte[] ScormPackage(SeedContent content)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
            Add("imsmanifest.xml", $"""
                <?xml version="1.0"?>
                <manifest identifier="c{content.Id}" version="1.0" xmlns="http://www.imsproject.org/xsd/imscp_rootv1p1p2" xmlns:adlcp="http://www.adlnet.org/xsd/adlcp_rootv1p2">
                  <metadata><schema>ADL SCORM</schema><schemaversion>1.2</schemaversion></metadata>
                  <organizations default="o1"><organization identifier="o1"><title>{content.Title}</title><item identifier="i1" identifierref="r1"><title>{content.Title}</title></item></organization></organizations>
                  <resources><resource identifier="r1" type="webcontent" adlcp:scormtype="sco" href="index.html"><file href="index.html"/><file href="lesson.js"/></resource></resources>
                </manifest>
                """);
            Add("index.html", $"<!DOCTYPE html><html><head><title>{content.Title}</title><script src=\"lesson.js\"></script></head>"
                + $"<body onload=\"start()\" onunload=\"finish()\"><h1>{content.Title}</h1><button onclick=\"complete()\">I'm done</button></body></html>");
            Add("lesson.js", "function start(){API.LMSInitialize('');API.LMSSetValue('cmi.core.lesson_status','incomplete');}"
                + "function complete(){API.LMSSetValue('cmi.core.score.raw','100');API.LMSSetValue('cmi.core.lesson_status','completed');API.LMSCommit('');}"
                + "function finish(){API.LMSFinish('');}");
        }
        using var aes = Aes.Create();
        aes.Key = ContentKey(content.Id);
        var iv = RandomNumberGenerator.GetBytes(16);
        return [.. iv, .. aes.EncryptCbc(zip.ToArray(), iv, PaddingMode.PKCS7)];
    }
}

// ---- the seed's player lists, and the state built from them -----------------------------------

public sealed class PlayerSeed
{
    public List<SeedSection> CourseSections { get; set; } = [];
    public List<CourseInfo> CourseInfo { get; set; } = [];
    public List<SeedLevel> CourseLevels { get; set; } = [];
    public List<SeedInteraction> VideoInteractions { get; set; } = [];
    public List<SeedDiscussion> ProductDiscussions { get; set; } = [];
}

public sealed class SeedSection
{
    public string CourseId { get; set; } = "";
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public int? ParentId { get; set; }
    public List<SeedContent> Contents { get; set; } = [];
}

/// <summary>A course content. Fields the stand-in doesn't use (openContentDetails, examDetails, liveSessionDetails,
/// descriptionText, …) pass through to the app as they are in the seed.</summary>
public sealed class SeedContent
{
    public int Id { get; set; }
    public Guid ContentId { get; set; }
    public string Title { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string? Duration { get; set; }
    public bool EnableProctoring { get; set; }
    /// <summary>Its place in the course-level tree (CourseLevels/tree).</summary>
    public Guid? LevelId { get; set; }
    public Guid? SubjectId { get; set; }
    public Guid? TopicId { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore] public int DurationSeconds => TimeSpan.TryParse(Duration, out var d) ? (int)d.TotalSeconds : 0;
}

/// <summary>Overview fields of a course's detail (description, language, level, instructors, …), passed through.</summary>
public sealed class CourseInfo
{
    public string CourseId { get; set; } = "";
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class SeedLevel
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public List<SeedSubject> Subjects { get; set; } = [];
    public List<SeedLevel> Children { get; set; } = [];
}

public sealed class SeedSubject
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public List<SeedTopic> Topics { get; set; } = [];
}

public sealed class SeedTopic
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class SeedInteraction
{
    public long UserCourseAccessId { get; set; }
    public int CourseContentId { get; set; }
    public int WatchedDuration { get; set; }
    public int OpenCount { get; set; }
    public bool IsCompleted { get; set; }
    public int DaysAgo { get; set; }
}

public sealed class SeedDiscussion
{
    public Guid ProductId { get; set; }
    public string UserEmail { get; set; } = "";
    public string Comment { get; set; } = "";
    public int? CourseContentId { get; set; }
    public int DaysAgo { get; set; }
    public string? Reply { get; set; }
    public string? RepliedByName { get; set; }
}

/// <summary>One playback session as the app sends it (VideoInteractionSyncRequest), and as it lists it back.</summary>
public sealed class Interaction
{
    public long Id { get; set; }
    [JsonIgnore] public Guid UserId { get; set; }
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
    public decimal? WatchPercentage { get; set; }
    public int? StartPosition { get; set; }
    public int? EndPosition { get; set; }
    public int? FurthestPosition { get; set; }
    public decimal? AveragePlaybackSpeed { get; set; }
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

public sealed class Lease
{
    public long Id { get; set; }
    public long UserCourseAccessId { get; set; }
    public string DeviceId { get; set; } = "";
    [JsonIgnore] public string? DeviceName { get; set; }
    [JsonIgnore] public string? Platform { get; set; }
    public string Status { get; set; } = "Active";
    public DateTimeOffset AcquiredAt { get; set; }
    public DateTimeOffset LastEventAt { get; set; }
    public DateTimeOffset? ReleasedAt { get; set; }
    public string? ReleaseReason { get; set; }

    /// <summary>Active and heard from within <see cref="Store.LeaseTimeout"/>.</summary>
    public bool IsLive(DateTimeOffset now) => Status == "Active" && now - LastEventAt < Store.LeaseTimeout;
}

public sealed class BoundDevice
{
    public string DeviceId { get; set; } = "";
    public string? DeviceName { get; set; }
    public string? Platform { get; set; }
    public DateTimeOffset FirstPlayedAt { get; set; }
    public DateTimeOffset? LastPlayedAt { get; set; }
}

public record LeaseView(CourseAccess Access, Lease? Live, List<BoundDevice> Bound, bool IsCurrentDeviceBound, int MaxDevices, int GlobalDeviceCount);

public sealed class Discussion
{
    public long Id { get; set; }
    public Guid ProductId { get; set; }
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public DateTimeOffset StudentCommentedAt { get; set; }
    public string StudentsComment { get; set; } = "";
    public string? RepliedByName { get; set; }
    public string? Reply { get; set; }
    public DateTimeOffset? RepliedAt { get; set; }
    public int? CourseContentId { get; set; }
    public string? LectureName { get; set; }
    public int? VideoTimeSeconds { get; set; }
}
