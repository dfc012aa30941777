// Stand-in for the learning platform's backend (not the real service): the main shell's screens: the student dashboard (active courses and continue-learning from the
// accesses, upcoming live classes, exam results from the attempts, watch hours and active days from
// seed.json's "learnerStats"), the promo banners of the token's tenant ("promoBanners"), course
// activation, the profile edit, and what an admin does to a student's devices (stand-in only).

using System.Text.Json;
using System.Text.RegularExpressions;

namespace Backend;

public static class ShellEndpoints
{
    public static void MapShellEndpoints(this WebApplication app)
    {
        var shell = new ShellStore(app.Services.GetRequiredService<Store>());

        app.MapGroup("api/dashboard").RequireBearer().MapGet("student", (HttpContext ctx, Store store, LiveStore live) =>
        {
            var user = ctx.CurrentUser();
            var now = DateTimeOffset.UtcNow;
            var active = store.AccessesOf(user).Where(x => x.Access.StatusAt(now) == "Active" && !x.Access.IsSuspended && !x.Access.IsRevoked).ToList();
            var newThisMonth = active.Count(x => x.Access.ValidFrom > now.AddDays(-30));
            var stats = shell.StatsOf(user);
            var streak = 0;
            while (stats?.ActiveDaysAgo.Contains(streak) == true) streak++;

            var attempts = store.AttemptsOf(user).Where(a => a.Result is not null && a.SubmittedAt is not null).ToList();
            var best = attempts.GroupBy(a => a.ExamId).Select(g => g.MaxBy(a => a.Result!.Percentage)!).ToList();
            var exams = attempts.OrderByDescending(a => a.SubmittedAt).Take(5)
                .Select(a => new DashboardExamDto(store.FindExam(a.ExamId)?.Name, (int)Math.Round(a.Result!.Percentage), a.Result.IsPassed ? "Passed" : "Failed", a.SubmittedAt)).ToList();
            var sessions = live.Visible(store, user).Where(s => s.Status is "Scheduled" or "Live" or "Postponed").OrderBy(s => s.ScheduledStartAt).Take(5)
                .Select(s => new DashboardLiveDto(s.Id, s.Platform, store.CourseTitle(s.CourseId), s.Title, s.ScheduledStartAt, s.DurationMinutes,
                    s.Status, s.Status, s.Status == "Live" ? "Live now" : $"Starts {s.ScheduledStartAt:dd MMM, HH:mm} UTC", s.JoinUrl)).ToList();
            var continueLearning = active.Where(x => x.Access.LastAccessedAt is not null).OrderByDescending(x => x.Access.LastAccessedAt)
                .Select(x => new DashboardCourseDto(x.Course.Id, x.Course.Title, x.Course.ThumbnailUrl, (int)Math.Round(x.Access.CompletionPercentage),
                    string.Join(", ", x.Course.LevelNames), x.Access.LastAccessedAt)).ToList();
            var activity = continueLearning.Select(c => new DashboardActivityDto("course", $"Continued {c.CourseTitle}", c.LastAccessedAt))
                .Concat(exams.Select(e => new DashboardActivityDto("exam", $"Scored {e.ScorePct}% in {e.Name}", e.SubmittedAt)))
                .OrderByDescending(a => a.At).ToList();

            return Api.Ok(new DashboardDto(
                active.Count, newThisMonth > 0 ? $"+{newThisMonth} this month" : null,
                stats?.WatchHours ?? 0, null, streak, null,
                best.Count > 0 ? (int)Math.Round(best.Average(a => a.Result!.Percentage)) : 0, null,
                sessions, continueLearning, activity, exams, best.Count, best.Count(a => a.Result!.IsPassed)));
        });

        // JWT-authorized: only the token's own tenant; active banners, highest priority first.
        app.MapGroup("api/client").RequireBearer().MapGet("promo-banners", (string? tenantId, string? location, Store store) =>
        {
            if (!Guid.TryParse(tenantId, out var tenant)) return Api.Fail(400, "tenantId is required.");
            if (tenant != store.Settings.TenantId) return Api.Fail(403, "You can't read another tenant's banners.");
            return Api.Ok(shell.Banners(tenant, location).Select(b => new { b.Id, b.Location, b.HtmlContent, b.DisplayPriority }).ToList());
        });

        // Only an assigned, not yet activated access of the caller; its validity starts now.
        app.MapGroup("api/UserAccess").RequireBearer().MapPost("activate/{id:long}", (long id, HttpContext ctx, Store store) =>
        {
            var (access, course, status, error) = store.Activate(ctx.CurrentUser(), id);
            return error is null ? Api.Ok(StartEndpoints.ToDto(access!, course!, DateTimeOffset.UtcNow), "Course activated.") : Api.Fail(status, error);
        });

        app.MapGroup("api/auth/me").RequireBearer().MapPut("", (ProfileRequest body, HttpContext ctx, Store store) =>
        {
            var phone = body.PhoneNumber?.Trim();
            if (string.IsNullOrWhiteSpace(body.FullName)) return Api.Fail(400, "Full name is required.");
            if (phone is not null && !Regex.IsMatch(phone, @"^\+?[0-9]{7,15}$")) return Api.Fail(400, "Enter a valid phone number, e.g. +919876543210.");
            if (body.Gender is < 0 or > 3) return Api.Fail(400, "Choose a valid gender.");
            if (body.BirthDate > DateTimeOffset.UtcNow) return Api.Fail(400, "Date of birth can't be in the future.");
            if (body.Bio?.Length > 200) return Api.Fail(400, "Bio can't be longer than 200 characters.");
            return Api.Ok(StartEndpoints.ToDto(store.UpdateProfile(ctx.CurrentUser(), body.FullName.Trim(), phone, body.Gender, body.BirthDate, body.Bio?.Trim())));
        });

        var test = app.MapGroup("_test/users/{email}");
        test.MapPost("devices/{deviceId}/deactivate", (string email, string deviceId, Store store) =>
            store.FindUserByEmail(email) is { } user && store.DeactivateDevice(user, deviceId) ? Api.Ok(true) : Api.Fail(404, "No such device."));
        test.MapPost("max-devices/{max:int}", (string email, int max, Store store) =>
            store.FindUserByEmail(email) is { } user ? Api.Ok(store.SetMaxDevices(user, max)) : Api.Fail(404, $"No user {email}."));
    }
}

public sealed partial class Store
{
    public (CourseAccess? Access, Course? Course, int Status, string? Error) Activate(User user, long accessId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var a = _accesses.FirstOrDefault(x => x.Id == accessId && x.UserId == user.Id);
            if (a is null) return (null, null, 404, "Course access not found.");
            if (a.IsRevoked) return (a, null, 403, "This course's access has been revoked.");
            if (a.IsSuspended) return (a, null, 403, "This course's access is suspended.");
            if (a.Activated) return (a, null, 409, a.IsExpiredAt(now) ? "This course's validity period has expired." : "This course is already active.");
            (a.Activated, a.ValidFrom) = (true, now);
            return (a, _courses[a.CourseId], 200, null);
        }
    }

    /// <summary>A changed phone number has to be confirmed again.</summary>
    public User UpdateProfile(User user, string fullName, string? phone, int? gender, DateTimeOffset? birthDate, string? bio)
    {
        var names = fullName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        lock (_gate)
        {
            if (phone != user.PhoneNumber) user.PhoneNumberConfirmed = false;
            (user.FirstName, user.LastName, user.PhoneNumber) = (names[0], names.Length > 1 ? names[1] : "", phone);
            (user.Gender, user.BirthDate, user.Bio) = (gender, birthDate, string.IsNullOrEmpty(bio) ? null : bio);
            return user;
        }
    }

    public bool DeactivateDevice(User user, string deviceId)
    {
        lock (_gate)
        {
            if (user.Devices.FirstOrDefault(d => d.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase)) is not { } device) return false;
            device.IsActive = false;
            return true;
        }
    }

    public int SetMaxDevices(User user, int max)
    {
        lock (_gate) user.MaxDevices = max;
        return max;
    }
}

/// <summary>The seed's learner stats and promo banners, read again whenever the store reloads.</summary>
public sealed class ShellStore
{
    private readonly Lock _gate = new();
    private ShellSeed _seed = new();

    public ShellStore(Store store)
    {
        store.Loaded += () => Load(store.SeedPath);
        Load(store.SeedPath);
    }

    private void Load(string seedPath)
    {
        var seed = JsonSerializer.Deserialize<ShellSeed>(File.ReadAllText(seedPath),
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;
        lock (_gate) _seed = seed;
    }

    public LearnerStats? StatsOf(User user)
    {
        lock (_gate) return _seed.LearnerStats.FirstOrDefault(s => s.UserEmail.Equals(user.Email, StringComparison.OrdinalIgnoreCase));
    }

    public List<PromoBanner> Banners(Guid tenantId, string? location)
    {
        lock (_gate)
            return [.. _seed.PromoBanners.Where(b => b.IsActive && b.TenantId == tenantId
                && (string.IsNullOrWhiteSpace(location) || b.Location.Equals(location, StringComparison.OrdinalIgnoreCase))).OrderBy(b => b.DisplayPriority)];
    }
}

public sealed class ShellSeed
{
    public List<LearnerStats> LearnerStats { get; set; } = [];
    public List<PromoBanner> PromoBanners { get; set; } = [];
}

public sealed record LearnerStats(string UserEmail, double WatchHours, List<int> ActiveDaysAgo);
public sealed record PromoBanner(Guid Id, Guid TenantId, string Location, string HtmlContent, int DisplayPriority, bool IsActive);
public record ProfileRequest(string? FullName, string? PhoneNumber, int? Gender, DateTimeOffset? BirthDate, string? Bio);

/// <summary>The app's StudentDashboardDto and its parts.</summary>
public record DashboardDto(int ActiveCourses, string? ActiveCoursesTrend, double TotalWatchHours, string? WatchTimeTrend, int StreakDays,
    string? StreakTrend, int AvgExamScorePct, string? ExamScoreTrend, List<DashboardLiveDto> UpcomingLiveSessions,
    List<DashboardCourseDto> ContinueLearning, List<DashboardActivityDto> RecentActivity, List<DashboardExamDto> RecentExams,
    int ExamsTaken, int ExamsPassed);
public record DashboardLiveDto(Guid LiveSessionId, string Platform, string? CourseName, string Title, DateTimeOffset ScheduledStartAt,
    int DurationMinutes, string Status, string State, string TimeLabel, string? JoinUrl);
public record DashboardCourseDto(string CourseId, string CourseTitle, string? ThumbnailUrl, int ProgressPercent, string Subtitle, DateTimeOffset? LastAccessedAt);
public record DashboardActivityDto(string Type, string Text, DateTimeOffset? At, string? TimeLabel = null);
public record DashboardExamDto(string? Name, int ScorePct, string ScoreTier, DateTimeOffset? SubmittedAt);
