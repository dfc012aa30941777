// Stand-in for the learning platform's backend (not the real service): its state, in memory,
// seeded at start (and by POST /_test/reset) from seed.json beside the program. Dates in the seed
// are day offsets from the moment it is loaded ("grantedDaysAgo", "validityDays", …) so the seed
// never goes stale. Every method takes the one lock, so endpoints may call it from any thread.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Backend;

public sealed partial class Store
{
    private readonly string _seedPath;
    private readonly Lock _gate = new();

    private Dictionary<Guid, User> _users = [];
    private Dictionary<string, Course> _courses = [];
    private List<CourseAccess> _accesses = [];
    private Dictionary<Guid, Session> _sessions = [];
    private Dictionary<string, (Guid UserId, DateTimeOffset ExpiresAt)> _refreshTokens = [];
    private Dictionary<string, List<DateTimeOffset>> _failedLogins = [];
    private long _nextDeviceId;

    public Settings Settings { get; private set; } = new();

    /// <summary>Raised after every (re)load, so state kept outside this class can reseed from <see cref="SeedPath"/>.</summary>
    public event Action? Loaded;
    public string SeedPath => _seedPath;

    public Store(string seedPath)
    {
        _seedPath = seedPath;
        Load();
    }

    /// <summary>(Re)reads the seed and drops everything that happened since.</summary>
    public void Load()
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(_seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
        }) ?? throw new InvalidDataException($"{_seedPath} is empty");
        var now = DateTimeOffset.UtcNow;

        lock (_gate)
        {
            Settings = seed.Settings;
            _nextDeviceId = 1;
            foreach (var user in seed.Users)
            {
                user.CreatedAt = now.AddDays(-user.CreatedDaysAgo);
                user.Salt = RandomNumberGenerator.GetBytes(16);
                user.PasswordHash = Hash(user.Password, user.Salt);
                user.Password = "";
                foreach (var device in user.Devices)
                {
                    device.Id = _nextDeviceId++;
                    device.FirstSeenAt = now.AddDays(-device.SeenDaysAgo);
                    device.LastActiveAt = device.FirstSeenAt;
                }
            }
            _users = seed.Users.ToDictionary(u => u.Id);
            _courses = seed.Courses.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var access in seed.Accesses)
            {
                access.UserId = seed.Users.Single(u => u.Email.Equals(access.UserEmail, StringComparison.OrdinalIgnoreCase)).Id;
                if (!_courses.ContainsKey(access.CourseId))
                    throw new InvalidDataException($"access {access.Id} names unknown course {access.CourseId}");
                access.GrantedAt = now.AddDays(-access.GrantedDaysAgo);
                access.ValidFrom = access.Activated ? now.AddDays(-(access.ActivatedDaysAgo ?? access.GrantedDaysAgo)) : null;
                access.LastAccessedAt = access.LastAccessedDaysAgo is { } d ? now.AddDays(-d) : null;
            }
            _accesses = seed.Accesses;
            _sessions = [];
            _refreshTokens = [];
            _failedLogins = [];
        }
        Loaded?.Invoke();
    }

    // ---- users and sign-in -------------------------------------------------------------------

    public User? FindUser(Guid id)
    {
        lock (_gate) return _users.GetValueOrDefault(id);
    }

    public User? FindUserByEmail(string email)
    {
        lock (_gate) return _users.Values.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The login field says "email or phone": matches the email, the user name or the phone digits.</summary>
    public User? FindUserByLogin(string identifier)
    {
        var id = identifier.Trim();
        var digits = Digits(id);
        lock (_gate)
            return _users.Values.FirstOrDefault(u =>
                u.Email.Equals(id, StringComparison.OrdinalIgnoreCase)
                || (u.UserName?.Equals(id, StringComparison.OrdinalIgnoreCase) ?? false)
                || (!id.Contains('@') && digits.Length >= 6 && u.PhoneNumber is not null && Digits(u.PhoneNumber) == digits));
    }

    public static bool CheckPassword(User user, string password) =>
        CryptographicOperations.FixedTimeEquals(Hash(password, user.Salt), user.PasswordHash);

    /// <summary>True once <see cref="Settings.LoginMaxFailures"/> failures for this identifier fall inside the lockout window.</summary>
    public bool IsLoginThrottled(string identifier)
    {
        lock (_gate) return RecentFailures(identifier).Count >= Settings.LoginMaxFailures;
    }

    public void RecordLoginFailure(string identifier)
    {
        lock (_gate) RecentFailures(identifier).Add(DateTimeOffset.UtcNow);
    }

    public void ClearLoginFailures(string identifier)
    {
        lock (_gate) _failedLogins.Remove(identifier.Trim().ToLowerInvariant());
    }

    private List<DateTimeOffset> RecentFailures(string identifier)
    {
        var key = identifier.Trim().ToLowerInvariant();
        var list = _failedLogins.TryGetValue(key, out var l) ? l : _failedLogins[key] = [];
        list.RemoveAll(t => t < DateTimeOffset.UtcNow.AddMinutes(-Settings.LoginLockoutMinutes));
        return list;
    }

    public string IssueRefreshToken(User user)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        lock (_gate) _refreshTokens[token] = (user.Id, DateTimeOffset.UtcNow.AddDays(Settings.RefreshTokenDays));
        return token;
    }

    /// <summary>Spends a refresh token (each works once) and returns its user, or null when unknown or expired.</summary>
    public User? RedeemRefreshToken(string token)
    {
        lock (_gate)
        {
            if (!_refreshTokens.Remove(token, out var entry) || entry.ExpiresAt <= DateTimeOffset.UtcNow) return null;
            return _users.GetValueOrDefault(entry.UserId);
        }
    }

    // ---- sessions ----------------------------------------------------------------------------

    public Session StartSession(User user, string? deviceInfo, int? platformType, string? appVersion, string? cultureName, string? ip)
    {
        var session = new Session
        {
            Id = Guid.NewGuid(), UserId = user.Id, Ip = ip, StartedAt = DateTimeOffset.UtcNow,
            DeviceInfo = deviceInfo, PlatformType = platformType, AppVersion = appVersion, CultureName = cultureName,
        };
        lock (_gate) _sessions[session.Id] = session;
        return session;
    }

    /// <summary>Ends one of the user's sessions; null when the user has no such session.</summary>
    public Session? EndSession(User user, Guid sessionId, string? reason, out bool alreadyEnded)
    {
        lock (_gate)
        {
            alreadyEnded = false;
            if (!_sessions.TryGetValue(sessionId, out var session) || session.UserId != user.Id) return null;
            if (session.EndedAt is not null)
            {
                alreadyEnded = true;
                return session;
            }
            session.EndedAt = DateTimeOffset.UtcNow;
            session.EndReason = reason;
            return session;
        }
    }

    public List<Session> SessionsOf(User user)
    {
        lock (_gate) return [.. _sessions.Values.Where(s => s.UserId == user.Id).OrderBy(s => s.StartedAt)];
    }

    // ---- devices -----------------------------------------------------------------------------

    public int MaxDevices(User user) => user.MaxDevices ?? Settings.DefaultMaxDevices;

    /// <summary>
    /// Registers the device for the user, or refreshes it when its id is already registered
    /// (a deactivated device stays deactivated). A new device past the user's limit is refused.
    /// </summary>
    public DeviceRegistration RegisterDevice(User user, Device incoming)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var max = MaxDevices(user);
            var existing = user.Devices.FirstOrDefault(d => d.DeviceId.Equals(incoming.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (existing is null && user.Devices.Count(d => d.IsActive) >= max)
                return new DeviceRegistration(true, false, null, user.Devices.Count(d => d.IsActive), max);

            var device = existing ?? new Device { Id = _nextDeviceId++, DeviceId = incoming.DeviceId, FirstSeenAt = now, IsActive = true };
            device.DeviceName = incoming.DeviceName;
            device.DeviceType = incoming.DeviceType;
            device.Platform = incoming.Platform;
            device.PlatformVersion = incoming.PlatformVersion;
            device.AppVersion = incoming.AppVersion;
            device.Browser = incoming.Browser;
            device.ScreenResolution = incoming.ScreenResolution;
            device.PublicKeyPem = incoming.PublicKeyPem;
            device.Fingerprint = incoming.Fingerprint;
            device.LastActiveAt = now;
            if (existing is null) user.Devices.Add(device);
            return new DeviceRegistration(false, existing is null, device, user.Devices.Count(d => d.IsActive), max);
        }
    }

    /// <summary>The user's devices (copies of the list), marking the one named by X-Device-Id as seen now.</summary>
    public List<Device> DevicesOf(User user, string? currentDeviceId)
    {
        lock (_gate)
        {
            var current = user.Devices.FirstOrDefault(d => d.DeviceId.Equals(currentDeviceId ?? "", StringComparison.OrdinalIgnoreCase));
            if (current is not null) current.LastActiveAt = DateTimeOffset.UtcNow;
            return [.. user.Devices];
        }
    }

    // ---- courses -----------------------------------------------------------------------------

    public List<(CourseAccess Access, Course Course)> AccessesOf(User user)
    {
        lock (_gate)
            return [.. _accesses.Where(a => a.UserId == user.Id).OrderBy(a => a.Id).Select(a => (a, _courses[a.CourseId]))];
    }

    /// <summary>A paid purchase: starts the user's access to the course anew (or adds one); false when it is already active.</summary>
    public bool GrantPurchasedAccess(User user, string courseId, int? validityDays)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var access = _accesses.FirstOrDefault(a => a.UserId == user.Id && a.CourseId.Equals(courseId, StringComparison.OrdinalIgnoreCase));
            if (!_courses.ContainsKey(courseId) || access?.StatusAt(now) == "Active") return false;
            if (access is null)
                _accesses.Add(access = new CourseAccess { Id = _accesses.Max(a => a.Id) + 1, UserId = user.Id, UserEmail = user.Email, CourseId = courseId });
            (access.AccessType, access.Activated, access.GrantedAt, access.ValidFrom) = ("Purchased", true, now, now);
            (access.ValidityDays, access.IsLifetime) = (validityDays, validityDays is null);
            return true;
        }
    }

    // ---- helpers -----------------------------------------------------------------------------

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10_000, HashAlgorithmName.SHA256, 32);

    private static string Digits(string s) => new([.. s.Where(char.IsAsciiDigit)]);
}

public record DeviceRegistration(bool LimitReached, bool IsNew, Device? Device, int TotalRegistered, int MaxDevices);

// ---- the seed file's shape (and the state built from it) --------------------------------------

public sealed class Seed
{
    public Settings Settings { get; set; } = new();
    public List<User> Users { get; set; } = [];
    public List<Course> Courses { get; set; } = [];
    public List<CourseAccess> Accesses { get; set; } = [];
}

public sealed class Settings
{
    /// <summary>Put in every access token as the "tenantId" claim (the app reads it for the promo banner).</summary>
    public Guid TenantId { get; set; }
    public int AccessTokenMinutes { get; set; } = 60;
    public int RefreshTokenDays { get; set; } = 30;
    public int LoginMaxFailures { get; set; } = 5;
    public int LoginLockoutMinutes { get; set; } = 15;
    public int DefaultMaxDevices { get; set; } = 3;
    public RecaptchaConfig Recaptcha { get; set; } = new();
    public List<AppVersionPolicy> AppVersions { get; set; } = [];
}

/// <summary>Same fields as the app's RecaptchaPublicDto.</summary>
public sealed class RecaptchaConfig
{
    public Guid ConfigId { get; set; }
    public string? Version { get; set; }
    public string? SiteKey { get; set; }
    public decimal? MinScore { get; set; }
    public bool EnableOnLogin { get; set; }
    public bool EnableOnRegister { get; set; }
    public bool EnableOnContactForm { get; set; }
    public bool EnableOnCheckout { get; set; }
    public bool EnableOnPasswordReset { get; set; }
}

/// <summary>Same fields as the app's AppVersionDto.</summary>
public sealed class AppVersionPolicy
{
    public string PlatformKey { get; set; } = "";
    public string PlatformName { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string MinSupportedVersion { get; set; } = "";
    public bool IsMandatoryUpdate { get; set; }
    public string? UpdateUrl { get; set; }
    public string? ReleaseNotes { get; set; }
}

public sealed class User
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    /// <summary>Plain text in the seed only; replaced by a salted PBKDF2 hash at load.</summary>
    public string Password { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? UserName { get; set; }
    public string? PhoneNumber { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool EmailConfirmed { get; set; } = true;
    public List<string> Roles { get; set; } = [];
    public int? Gender { get; set; }
    public DateTimeOffset? BirthDate { get; set; }
    public string? Bio { get; set; }
    public string? SignupMode { get; set; }
    public string? SignupOrigin { get; set; }
    public int CreatedDaysAgo { get; set; }
    /// <summary>Null: <see cref="Settings.DefaultMaxDevices"/>.</summary>
    public int? MaxDevices { get; set; }
    public List<Device> Devices { get; set; } = [];

    [JsonIgnore] public string FullName => $"{FirstName} {LastName}".Trim();
    [JsonIgnore] public DateTimeOffset CreatedAt { get; set; }
    [JsonIgnore] public byte[] Salt { get; set; } = [];
    [JsonIgnore] public byte[] PasswordHash { get; set; } = [];
}

public sealed class Device
{
    public long Id { get; set; }
    public string DeviceId { get; set; } = "";
    public string? DeviceName { get; set; }
    public string? DeviceType { get; set; }
    public string? Platform { get; set; }
    public string? PlatformVersion { get; set; }
    public string? AppVersion { get; set; }
    public string? Browser { get; set; }
    public string? ScreenResolution { get; set; }
    /// <summary>The device's RSA public key (SPKI PEM); offline licences will wrap content keys to it.</summary>
    public string? PublicKeyPem { get; set; }
    public JsonElement? Fingerprint { get; set; }
    public bool IsActive { get; set; } = true;
    public int SeenDaysAgo { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastActiveAt { get; set; }
}

public sealed class Course
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string? ThumbnailUrl { get; set; }
    public double? DurationHours { get; set; }
    public int? ModulesCount { get; set; }
    public int? ContentsCount { get; set; }
    public List<Guid> LevelIds { get; set; } = [];
    public List<string> LevelNames { get; set; } = [];
    public Guid? ProductId { get; set; }
    public bool EnableCertificate { get; set; }
    public bool EnableProctoring { get; set; }
}

/// <summary>One user's access to one course (the app's UserCourseAccessDto is built from it).</summary>
public sealed class CourseAccess
{
    public long Id { get; set; }
    public string UserEmail { get; set; } = "";
    public string CourseId { get; set; } = "";
    public string AccessType { get; set; } = "Assigned";
    /// <summary>False: assigned but not yet activated by the student (validity starts at activation).</summary>
    public bool Activated { get; set; } = true;
    public int GrantedDaysAgo { get; set; }
    public int? ActivatedDaysAgo { get; set; }
    public int? LastAccessedDaysAgo { get; set; }
    public int? ValidityDays { get; set; }
    public bool IsLifetime { get; set; }
    public string AllowedDevices { get; set; } = "all";
    public string DeviceLockingType { get; set; } = "None";
    public int? DeviceLimit { get; set; }
    public bool DownloadEnabled { get; set; }
    public int? DownloadLimit { get; set; }
    public double? PlaybackSpeedLimit { get; set; }
    public bool AllowScreenRecord { get; set; }
    public bool AllowCasting { get; set; }
    public bool WatermarkEnabled { get; set; }
    public string? WatermarkText { get; set; }
    public string? QualityLimit { get; set; }
    public double CompletionPercentage { get; set; }
    public string? CertificateUrl { get; set; }
    public bool IsSuspended { get; set; }
    public string? SuspendedReason { get; set; }
    public bool IsRevoked { get; set; }
    public string? RevokedReason { get; set; }
    /// <summary>Course player limits: "Limited" opens per content, a course watch allowance, a per-content factor.</summary>
    public string OpensType { get; set; } = "Unlimited";
    public int? Opens { get; set; }
    public string WatchtimeType { get; set; } = "Unlimited";
    public double? TotalAllowedDurationHours { get; set; }
    public double WatchTimeFactor { get; set; } = 1;
    /// <summary>The device holding the course's download lock (playback/download-lock), if any.</summary>
    public string? DownloadLockDeviceId { get; set; }
    public string? DownloadLockDeviceName { get; set; }
    /// <summary>Seconds watched, summed from the access's video interactions (Store.Player.cs).</summary>
    [JsonIgnore] public double WatchedSeconds { get; set; }

    [JsonIgnore] public Guid UserId { get; set; }
    [JsonIgnore] public DateTimeOffset GrantedAt { get; set; }
    [JsonIgnore] public DateTimeOffset? ValidFrom { get; set; }
    [JsonIgnore] public DateTimeOffset? LastAccessedAt { get; set; }

    [JsonIgnore]
    public DateTimeOffset? ValidUntil =>
        IsLifetime || ValidFrom is null || ValidityDays is null ? null : ValidFrom.Value.AddDays(ValidityDays.Value);

    public bool IsExpiredAt(DateTimeOffset now) => ValidUntil is { } until && until <= now;

    /// <summary>The status text the app buckets on ("NotActivated" → Not activated).</summary>
    public string StatusAt(DateTimeOffset now) => !Activated ? "NotActivated" : IsExpiredAt(now) ? "Expired" : "Active";
}

public sealed class Session
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string? Ip { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string? EndReason { get; set; }
    public string? DeviceInfo { get; set; }
    public int? PlatformType { get; set; }
    public string? AppVersion { get; set; }
    public string? CultureName { get; set; }
}
