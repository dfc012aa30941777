// Stand-in for the learning platform's backend (not the real service): the endpoints the app
// calls from its start to My Courses, grouped by the app service that
// calls them, plus the stand-in-only /_test routes they need. Field names follow the app's DTOs
// (src/Services/Api); JSON is camelCase.

using System.Security.Cryptography;
using System.Text.Json;

namespace Backend;

/// <summary>
/// Registers HTTP routes for sign-in, token refresh, session start and end, app version lookup,
/// device registration and listing, and the course access list, all backed by one shared Store and
/// answered through Api.Ok or Api.Fail. Routes in the groups marked with RequireBearer read the
/// caller from ctx.CurrentUser(), and the device list also reads ctx.DeviceId() to mark the current
/// device. Login and refresh both finish in IssueSession, which pairs a new access token from
/// Tokens with a new refresh token from the Store. The ToDto overloads flatten Store records into
/// the JSON shapes the app reads, and the _test group reloads the seed or shows one account's
/// devices and sessions.
/// </summary>
public static class StartEndpoints
{
    public static void MapStartEndpoints(this WebApplication app)
    {
        MapRegister(app);
        MapAuth(app);
        MapSession(app);
        MapAppVersion(app);
        MapDevices(app);
        MapCourses(app);
        MapTest(app);
    }

    // ---- RegisterApiService ------------------------------------------------------------------

    private static void MapRegister(WebApplication app)
    {
        app.MapGet("api/notification-config/recaptcha/public", (Store store) => Api.Ok(store.Settings.Recaptcha));
    }

    // ---- AuthApiService ----------------------------------------------------------------------

    private static void MapAuth(WebApplication app)
    {
        // 400 blank, 429 after too many failures, 401 wrong email/password, 403 account not verified.
        // A valid non-student signs in here too: the app is the one that refuses other roles.
        app.MapPost("api/auth/login", (LoginRequest body, Store store, Tokens tokens) =>
        {
            var identifier = body.Email?.Trim() ?? "";
            if (identifier.Length == 0 || string.IsNullOrEmpty(body.Password))
                return Api.Fail(400, "Email and password are required.");
            if (store.IsLoginThrottled(identifier))
                return Api.Fail(429, "Too many attempts. Please wait a while before trying again.");

            var user = store.FindUserByLogin(identifier);
            if (user is null || !Store.CheckPassword(user, body.Password))
            {
                store.RecordLoginFailure(identifier);
                return Api.Fail(401, "Invalid email or password.");
            }
            if (!user.EmailConfirmed)
                return Api.Fail(403, "Please verify your account before logging in.");

            store.ClearLoginFailures(identifier);
            return Api.Ok(IssueSession(user, store, tokens), "Login successful.");
        });

        // Refresh tokens work once; each answer carries a new pair.
        app.MapPost("api/auth/refresh", (RefreshRequest body, Store store, Tokens tokens) =>
            store.RedeemRefreshToken(body.RefreshToken ?? "") is { } user
                ? Api.Ok(IssueSession(user, store, tokens))
                : Api.Fail(401, "Session expired. Please log in again."));

        var me = app.MapGroup("api/auth/me").RequireBearer();
        me.MapGet("", (HttpContext ctx) => Api.Ok(ToDto(ctx.CurrentUser())));
    }

    internal static AuthResponse IssueSession(User user, Store store, Tokens tokens)
    {
        var (token, expiresAt) = tokens.IssueAccessToken(user);
        return new AuthResponse(token, store.IssueRefreshToken(user), expiresAt, ToDto(user),
            RequiresPhoneEntry: string.IsNullOrWhiteSpace(user.PhoneNumber));
    }

    internal static UserDto ToDto(User u) => new(
        u.Id, u.FullName, u.Email, u.UserName ?? u.Email, u.PhoneNumber, u.Gender, u.BirthDate, u.Bio,
        HasProfilePicture: false, u.EmailConfirmed, u.PhoneNumberConfirmed, u.CreatedAt, u.Roles,
        u.SignupMode, u.SignupOrigin, LockoutEnd: null, IsLockedOut: false, IsPermanentlyLocked: false);

    // ---- SessionApiService -------------------------------------------------------------------

    private static void MapSession(WebApplication app)
    {
        var session = app.MapGroup("api/session").RequireBearer();

        session.MapPost("start", (SessionStartRequest body, HttpContext ctx, Store store) =>
            Api.Ok(ToDto(store.StartSession(ctx.CurrentUser(), body.DeviceInfo, body.PlatformType, body.AppVersion,
                body.CultureName, ctx.Connection.RemoteIpAddress?.ToString()))));

        session.MapPost("end", (SessionEndRequest body, HttpContext ctx, Store store) =>
            store.EndSession(ctx.CurrentUser(), body.SessionId, body.EndReason, out var alreadyEnded) switch
            {
                null => Api.Fail(404, "Session not found."),
                _ when alreadyEnded => Api.Fail(409, "This session has already ended."),
                var s => Api.Ok(ToDto(s)),
            });
    }

    private static SessionDto ToDto(Session s) => new(
        s.Id, s.UserId, s.Ip, Address: null, s.StartedAt.ToUnixTimeMilliseconds(), RenewedOn: null,
        s.EndedAt?.ToUnixTimeMilliseconds(), s.EndedAt is { } end ? (int)(end - s.StartedAt).TotalSeconds : null,
        s.EndReason, s.DeviceInfo, s.PlatformType, s.AppVersion, s.CultureName);

    // ---- AppVersionApiService ----------------------------------------------------------------

    private static void MapAppVersion(WebApplication app)
    {
        app.MapGet("api/app-versions/{platform}", (string platform, Store store) =>
            store.Settings.AppVersions.FirstOrDefault(v => v.PlatformKey.Equals(platform, StringComparison.OrdinalIgnoreCase)) is { } policy
                ? Api.Ok(policy)
                : Api.Fail(404, $"No version policy for platform '{platform}'."));
    }

    // ---- DeviceApiService (register) and PlaybackLeaseService (my devices) -------------------

    private static void MapDevices(WebApplication app)
    {
        var devices = app.MapGroup("api/devices").RequireBearer();

        devices.MapPost("register", (RegisterDeviceRequest body, HttpContext ctx, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(body.DeviceId))
                return Api.Fail(400, "deviceId is required.");
            if (!IsRsaPublicKeyPem(body.PublicKeyPem))
                return Api.Fail(400, "publicKeyPem must be an RSA public key in PEM form.");

            var user = ctx.CurrentUser();
            var result = store.RegisterDevice(user, new Device
            {
                DeviceId = body.DeviceId.Trim(), DeviceName = body.DeviceName, DeviceType = body.DeviceType,
                Platform = body.Platform, PlatformVersion = body.PlatformVersion, AppVersion = body.AppVersion,
                Browser = body.Browser, ScreenResolution = body.ScreenResolution, PublicKeyPem = body.PublicKeyPem,
                Fingerprint = body.Fingerprint,
            });
            if (result.LimitReached)
                return Api.Fail(403, $"Device limit reached: {result.TotalRegistered} of {result.MaxDevices} devices are registered on this account.");

            return Api.Ok(new DeviceRegistrationResultDto(result.IsNew, ToDto(result.Device!, body.DeviceId.Trim()),
                result.TotalRegistered, result.MaxDevices), result.IsNew ? "Device registered." : "Device updated.");
        });

        // "This device" is the one named by X-Device-Id; the app needs it listed, current and active.
        devices.MapGet("my", (HttpContext ctx, Store store) =>
        {
            var user = ctx.CurrentUser();
            var current = ctx.DeviceId();
            var list = store.DevicesOf(user, current);
            return Api.Ok(new MyDevicesDto(list.Count(d => d.IsActive), store.MaxDevices(user),
                [.. list.Select(d => ToDto(d, current))]));
        });
    }

    private static bool IsRsaPublicKeyPem(string? pem)
    {
        if (string.IsNullOrWhiteSpace(pem)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static UserDeviceDto ToDto(Device d, string? currentDeviceId) => new(
        d.Id, d.DeviceId, d.DeviceName, d.DeviceType, d.Platform, d.PlatformVersion, d.AppVersion, d.Browser,
        d.IsActive, IsCurrentDevice: d.DeviceId.Equals(currentDeviceId ?? "", StringComparison.OrdinalIgnoreCase),
        d.FirstSeenAt, d.LastActiveAt, HasActiveLease: false, ActiveLeaseUserCourseAccessId: null);

    // ---- CoursesApiService -------------------------------------------------------------------

    private static void MapCourses(WebApplication app)
    {
        var access = app.MapGroup("api/UserAccess").RequireBearer();
        access.MapGet("my-courses", (HttpContext ctx, Store store) =>
        {
            var now = DateTimeOffset.UtcNow;
            return Api.Ok(store.AccessesOf(ctx.CurrentUser()).Select(x => ToDto(x.Access, x.Course, now)).ToList());
        });
    }

    internal static UserCourseAccessDto ToDto(CourseAccess a, Course c, DateTimeOffset now) => new()
    {
        Id = a.Id,
        CourseId = c.Id,
        ProductId = c.ProductId,
        CourseTitle = c.Title,
        CourseThumbnail = c.ThumbnailUrl,
        CourseDurationHours = c.DurationHours,
        TotalModulesCount = c.ModulesCount,
        TotalContentsCount = c.ContentsCount,
        CourseLevelIds = c.LevelIds,
        CourseLevelNames = c.LevelNames,
        AccessType = a.AccessType,
        Status = a.StatusAt(now),
        GrantedAt = a.GrantedAt,
        ValidFrom = a.ValidFrom,
        ValidUntil = a.ValidUntil,
        IsLifetime = a.IsLifetime,
        ValidityDays = a.ValidityDays,
        WatchTime = a.WatchedSeconds / 60,
        OpensType = a.OpensType,
        Opens = a.Opens,
        WatchtimeType = a.WatchtimeType,
        TotalAllowedDurationHours = a.TotalAllowedDurationHours,
        TotalAllowedDurationFormatted = a.TotalAllowedDurationHours is { } hours ? TimeSpan.FromHours(hours).ToString(@"hh\:mm\:ss") : null,
        WatchTimeFactor = a.WatchTimeFactor,
        DownloadLockDeviceId = a.DownloadLockDeviceId,
        DownloadLockDeviceName = a.DownloadLockDeviceName,
        DownloadLockStatus = a.DownloadLockDeviceId is null ? "Unlocked" : "Locked",
        AllowedDevices = a.AllowedDevices,
        DeviceLockingType = a.DeviceLockingType,
        ValidityType = a.IsLifetime ? "Lifetime" : "Days",
        LastAccessedAt = a.LastAccessedAt,
        TotalAccessTime = 0,
        AccessCount = a.LastAccessedAt is null ? 0 : 1,
        DeviceLimit = a.DeviceLimit,
        DownloadEnabled = a.DownloadEnabled,
        DownloadLimit = a.DownloadLimit,
        PlaybackSpeedLimit = a.PlaybackSpeedLimit,
        AllowScreenRecord = a.AllowScreenRecord,
        AllowCasting = a.AllowCasting,
        WatermarkEnabled = a.WatermarkEnabled,
        WatermarkText = a.WatermarkText,
        QualityLimit = a.QualityLimit,
        CourseCompletionPercentage = a.CompletionPercentage,
        EnableCertificate = c.EnableCertificate,
        CertificateUrl = a.CertificateUrl,
        IsSuspended = a.IsSuspended,
        SuspendedReason = a.SuspendedReason,
        IsRevoked = a.IsRevoked,
        RevokedReason = a.RevokedReason,
        IsExpired = a.IsExpiredAt(now),
        EnableProctoring = c.EnableProctoring,
    };

    // ---- stand-in only (/_test) --------------------------------------------------------------

    private static void MapTest(WebApplication app)
    {
        var test = app.MapGroup("_test");

        // Back to the seed: users, devices, sessions, refresh tokens, failed-login counters.
        // Access tokens already issued stay valid (the seed's user ids do not change).
        test.MapPost("reset", (Store store) =>
        {
            store.Load();
            return Api.Ok(true, "State reset from the seed.");
        });

        // What the stand-in holds for one account: its devices and sessions.
        test.MapGet("users/{email}", (string email, Store store) =>
            store.FindUserByEmail(email) is { } user
                ? Api.Ok(new
                {
                    user.Id, user.Email, user.Roles, maxDevices = store.MaxDevices(user),
                    devices = store.DevicesOf(user, null).Select(d => new { d.Id, d.DeviceId, d.DeviceName, d.Platform, d.IsActive, hasPublicKey = d.PublicKeyPem is not null, d.FirstSeenAt, d.LastActiveAt }),
                    sessions = store.SessionsOf(user).Select(ToDto),
                })
                : Api.Fail(404, $"No user {email}."));
    }
}

// ---- request bodies (as the app sends them) ---------------------------------------------------

public record LoginRequest(string? Email, string? Password);
public record RefreshRequest(string? RefreshToken);
public record SessionStartRequest(string? DeviceInfo, int? PlatformType, string? AppVersion, string? CultureName);
public record SessionEndRequest(Guid SessionId, string? EndReason);
public record RegisterDeviceRequest(
    string? DeviceId, string? DeviceName, string? DeviceType, string? Platform, string? PlatformVersion,
    string? AppVersion, string? Browser, string? ScreenResolution, string? PublicKeyPem, JsonElement? Fingerprint);

// ---- response data (field names of the app's DTOs) --------------------------------------------

public record AuthResponse(string Token, string RefreshToken, DateTimeOffset ExpiresAt, UserDto User, bool RequiresPhoneEntry);

/// <summary>The app's AuthenticatedUser.</summary>
public record UserDto(
    Guid Id, string FullName, string Email, string UserName, string? PhoneNumber, int? Gender, DateTimeOffset? BirthDate,
    string? Bio, bool HasProfilePicture, bool EmailConfirmed, bool PhoneNumberConfirmed, DateTimeOffset CreatedAt,
    List<string> Roles, string? SignupMode, string? SignupOrigin, DateTimeOffset? LockoutEnd, bool IsLockedOut,
    bool IsPermanentlyLocked);

/// <summary>startedOn / renewedOn / endedOn are Unix milliseconds (the app reads them as long).</summary>
public record SessionDto(
    Guid Id, Guid UserId, string? Ip, string? Address, long StartedOn, long? RenewedOn, long? EndedOn,
    int? DurationSeconds, string? EndReason, string? DeviceInfo, int? PlatformType, string? AppVersion, string? CultureName);

public record UserDeviceDto(
    long Id, string DeviceId, string? DeviceName, string? DeviceType, string? Platform, string? PlatformVersion,
    string? AppVersion, string? Browser, bool IsActive, bool IsCurrentDevice, DateTimeOffset FirstSeenAt,
    DateTimeOffset LastActiveAt, bool HasActiveLease, long? ActiveLeaseUserCourseAccessId);

public record MyDevicesDto(int TotalRegistered, int MaxDevices, List<UserDeviceDto> Devices);

public record DeviceRegistrationResultDto(bool IsNew, UserDeviceDto Device, int TotalRegistered, int MaxDevices);

public sealed class UserCourseAccessDto
{
    public long Id { get; init; }
    public string? CourseId { get; init; }
    public Guid? ProductId { get; init; }
    public string? CourseTitle { get; init; }
    public string? CourseThumbnail { get; init; }
    public double? CourseDurationHours { get; init; }
    public int? TotalModulesCount { get; init; }
    public int? TotalContentsCount { get; init; }
    public List<Guid> CourseLevelIds { get; init; } = [];
    public List<string> CourseLevelNames { get; init; } = [];
    public string? AccessType { get; init; }
    public string? Status { get; init; }
    public DateTimeOffset? GrantedAt { get; init; }
    public DateTimeOffset? ValidFrom { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
    public bool IsLifetime { get; init; }
    public int? ValidityDays { get; init; }
    public double? WatchTime { get; init; }
    public string? OpensType { get; init; }
    public int? Opens { get; init; }
    public string? WatchtimeType { get; init; }
    public double? TotalAllowedDurationHours { get; init; }
    public string? TotalAllowedDurationFormatted { get; init; }
    public double? WatchTimeFactor { get; init; }
    public string? AllowedDevices { get; init; }
    public string? DeviceLockingType { get; init; }
    public string? ValidityType { get; init; }
    public DateTimeOffset? ValidityFixedDate { get; init; }
    public DateTimeOffset? LastAccessedAt { get; init; }
    public long? TotalAccessTime { get; init; }
    public int? AccessCount { get; init; }
    public int? DeviceLimit { get; init; }
    public int? ActiveDevices { get; init; }
    public bool DownloadEnabled { get; init; }
    public int? DownloadLimit { get; init; }
    public double? PlaybackSpeedLimit { get; init; }
    public bool AllowScreenRecord { get; init; }
    public bool AllowCasting { get; init; }
    public bool WatermarkEnabled { get; init; }
    public string? WatermarkText { get; init; }
    public string? DownloadLockDeviceId { get; init; }
    public string? DownloadLockDeviceName { get; init; }
    public string? DownloadLockStatus { get; init; }
    public string? QualityLimit { get; init; }
    public string? ProductAttributes { get; init; }
    public double? CourseCompletionPercentage { get; init; }
    public bool EnableCertificate { get; init; }
    public string? CertificateUrl { get; init; }
    public bool IsSuspended { get; init; }
    public DateTimeOffset? SuspendedAt { get; init; }
    public string? SuspendedReason { get; init; }
    public bool IsRevoked { get; init; }
    public DateTimeOffset? RevokedAt { get; init; }
    public string? RevokedReason { get; init; }
    public bool IsExpired { get; init; }
    public bool EnableProctoring { get; init; }
}
