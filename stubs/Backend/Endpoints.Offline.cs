// Stand-in for the learning platform's backend (not the real service): offline downloads,
// OfflineDrmApiService's licence, revalidation and licence list. A licence hands out the
// content's AES-128 key (Store.Player.cs) wrapped with RSA-OAEP-SHA256 to the public key its device
// registered; the playlists and segments it unlocks are the player's. Licences live in memory.

using System.Security.Cryptography;

namespace Backend;

public static class OfflineEndpoints
{
    public const int LicenceDays = 30, RevalidateDays = 7;

    public static void MapOfflineEndpoints(this WebApplication app)
    {
        var loaded = app.Services.GetRequiredService<Store>();
        loaded.Loaded += loaded.LoadOffline;
        var api = app.MapGroup("api/playback/offline").RequireBearer();

        api.MapPost("license/{ccid:int}", async (int ccid, LicenceRequest body, HttpContext ctx, Store store) =>
        {
            var user = ctx.CurrentUser();
            if (store.FindContent(user, ccid) is not { Access: { } a } x) return Api.Fail(404, "Content not found.");
            if (Store.NotPlayableReason(a, DateTimeOffset.UtcNow) is { } why) return Api.Fail(403, why);
            if (!a.DownloadEnabled) return Api.Fail(403, "Downloads aren't enabled for this course.");
            if (x.Content.ContentType.ToLowerInvariant() is not ("video" or "audio")) return Api.Fail(400, "Only video and audio take an offline licence.");
            if ((body.DeviceId ?? ctx.DeviceId()) is not { } deviceId) return Api.Fail(400, "deviceId is required.");
            await store.LicenceGate();
            var (licence, error) = store.IssueLicence(user, a, x.Content, deviceId);
            return licence is null ? Api.Fail(403, error!) : Api.Ok(new LicenceDto(licence.Id, licence.ContentId, ccid, deviceId, licence.WrappedKey,
                "RSA-OAEP-256", null, licence.IssuedAt, licence.ExpiresAt, licence.RevalidateBy, licence.DownloadNumber, a.DownloadLimit,
                a.WatermarkEnabled, a.WatermarkText, licence.Signature), "Licence issued.");
        });

        // Always 200: the status says whether the copy may still play (valid, revoked, expired, wrong_device, not_found).
        api.MapPost("revalidate", (RevalidateRequest body, HttpContext ctx, Store store) =>
        {
            var (status, l) = store.Revalidate(ctx.CurrentUser(), body.LicenseId, body.DeviceId ?? ctx.DeviceId());
            return Api.Ok(new RevalidateDto(status == "valid", status, l?.ExpiresAt, l?.RevalidateBy));
        });

        api.MapGet("my-licenses", (HttpContext ctx, Store store) => Api.Ok(store.LicencesOf(ctx.CurrentUser(), ctx.DeviceId())
            .Select(l => new LicenceSummaryDto(l.Id, l.ContentId, l.CourseContentId, l.DeviceId, l.ExpiresAt, l.RevalidateBy, l.IsRevoked, l.DownloadNumber)).ToList()));

        var test = app.MapGroup("_test");
        test.MapPost("offline/hold/{on:bool}", (bool on, Store store) => Api.Ok(store.HoldLicences(on)));
        test.MapPost("offline/contents/{ccid:int}/withhold/{what}", (int ccid, string what, Store store) =>
            what is "key" or "iv" ? Api.Ok(store.Withhold(ccid, what)) : Api.Fail(400, "Withhold key or iv."));
        test.MapPost("offline/licences/{action}", (string action, string email, int? days, Store store) =>
            store.FindUserByEmail(email) is not { } user ? Api.Fail(404, $"No user {email}.")
            : action is "revoke" or "elapse" ? Api.Ok(store.ChangeLicences(user, action == "revoke", days ?? 0)) : Api.Fail(400, "revoke or elapse."));
        test.MapPost("accesses/{id:long}/downloads/{on:bool}", (long id, bool on, Store store) => Api.Ok(store.EnableDownloads(id, on)));
        test.MapGet("hls/{ccid:int}/{quality}/{n:int}", (int ccid, string quality, int n, Store store) =>
            Results.Bytes(store.PlainSegment(ccid, quality, n), "video/mp2t"));
    }
}

public sealed partial class Store
{
    private List<OfflineLicence> _licences = [];
    private HashSet<(int, string)> _withheld = [];
    private TaskCompletionSource _licenceHold = Released();

    private static TaskCompletionSource Released()
    {
        var released = new TaskCompletionSource();
        released.SetResult();
        return released;
    }

    public void LoadOffline()
    {
        lock (_gate)
        {
            (_licences, _withheld) = ([], []);
            _licenceHold.TrySetResult();
        }
    }

    /// <summary>Licences wait while a test holds them (a download still running when the next is asked for).</summary>
    public Task LicenceGate()
    {
        lock (_gate) return _licenceHold.Task;
    }

    public bool HoldLicences(bool on)
    {
        lock (_gate)
        {
            if (!on) _licenceHold.TrySetResult();
            else if (_licenceHold.Task.IsCompleted) _licenceHold = new(TaskCreationOptions.RunContinuationsAsynchronously);
            return on;
        }
    }

    /// <summary>The content is packaged without an offline key ("key") or its playlists state no IV ("iv").</summary>
    public bool Withhold(int ccid, string what)
    {
        lock (_gate) return _withheld.Add((ccid, what));
    }

    /// <summary>The IV attribute of a content's #EXT-X-KEY line.</summary>
    public string IvAttribute(int ccid, string quality)
    {
        lock (_gate) return _withheld.Contains((ccid, "iv")) ? "" : $",IV=0x{Convert.ToHexString(StreamIv(ccid, quality))}";
    }

    /// <summary>A licence for this device (active, with a registered public key, not locked out by another device's download lock), or why not.</summary>
    public (OfflineLicence? Licence, string? Error) IssueLicence(User user, CourseAccess access, SeedContent content, string deviceId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var device = user.Devices.FirstOrDefault(d => d.IsActive && d.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
            if (device?.PublicKeyPem is null) return (null, "This device isn't registered for offline downloads. Sign in on it again.");
            if (access.DownloadLockDeviceId is { } holder && holder != deviceId)
                return (null, $"This course is locked to {access.DownloadLockDeviceName ?? "another device"}. Delete the download there first.");
            var number = _licences.Count(l => l.AccessId == access.Id && l.CourseContentId == content.Id) + 1;
            if (access.DownloadLimit is > 0 && number > access.DownloadLimit)
                return (null, $"This content has already been downloaded {access.DownloadLimit} times.");
            string? wrapped = null;
            if (!_withheld.Contains((content.Id, "key")))
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(device.PublicKeyPem);
                wrapped = Convert.ToBase64String(rsa.Encrypt(ContentKey(content.Id), RSAEncryptionPadding.OaepSHA256));
            }
            var expires = access.ValidUntil is { } until && until < now.AddDays(OfflineEndpoints.LicenceDays) ? until : now.AddDays(OfflineEndpoints.LicenceDays);
            var licence = new OfflineLicence
            {
                Id = Guid.NewGuid(), UserId = user.Id, AccessId = access.Id, CourseContentId = content.Id, ContentId = content.ContentId, DeviceId = deviceId,
                WrappedKey = wrapped, IssuedAt = now, ExpiresAt = expires, RevalidateBy = now.AddDays(OfflineEndpoints.RevalidateDays), DownloadNumber = number,
            };
            licence.Signature = Sign($"{licence.Id}.{content.Id}.{deviceId}.{expires.ToUnixTimeSeconds()}.{wrapped}");
            _licences.Add(licence);
            return (licence, null);
        }
    }

    /// <summary>Whether a licence still lets its copy play on the calling device; a valid one is good for another week offline.</summary>
    public (string Status, OfflineLicence? Licence) Revalidate(User user, Guid licenceId, string? deviceId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            if (_licences.FirstOrDefault(l => l.Id == licenceId && l.UserId == user.Id) is not { } l) return ("not_found", null);
            var access = _accesses.Single(a => a.Id == l.AccessId);
            if (l.IsRevoked || access.IsRevoked || access.IsSuspended || !user.Devices.Any(d => d.IsActive && d.DeviceId.Equals(l.DeviceId, StringComparison.OrdinalIgnoreCase)))
                return ("revoked", l);
            if (l.ExpiresAt <= now || access.IsExpiredAt(now)) return ("expired", l);
            if (!l.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase)) return ("wrong_device", l);
            l.RevalidateBy = now.AddDays(OfflineEndpoints.RevalidateDays);
            return ("valid", l);
        }
    }

    public List<OfflineLicence> LicencesOf(User user, string? deviceId)
    {
        lock (_gate) return [.. _licences.Where(l => l.UserId == user.Id && l.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>What an admin does: revokes the account's licences, or moves them <paramref name="days"/> on; the count changed.</summary>
    public int ChangeLicences(User user, bool revoke, int days)
    {
        lock (_gate)
        {
            var mine = _licences.Where(l => l.UserId == user.Id).ToList();
            foreach (var l in mine)
                if (revoke) l.IsRevoked = true;
                else (l.IssuedAt, l.ExpiresAt, l.RevalidateBy) = (l.IssuedAt.AddDays(-days), l.ExpiresAt.AddDays(-days), l.RevalidateBy.AddDays(-days));
            return mine.Count;
        }
    }

    public bool EnableDownloads(long accessId, bool on)
    {
        lock (_gate) return _accesses.Single(a => a.Id == accessId).DownloadEnabled = on;
    }
}

public sealed class OfflineLicence
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public long AccessId { get; set; }
    public int CourseContentId { get; set; }
    public Guid ContentId { get; set; }
    public string DeviceId { get; set; } = "";
    public string? WrappedKey { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset RevalidateBy { get; set; }
    public int DownloadNumber { get; set; }
    public bool IsRevoked { get; set; }
    public string Signature { get; set; } = "";
}

public record LicenceRequest(string? DeviceId);
public record RevalidateRequest(Guid LicenseId, string? DeviceId);
public record LicenceDto(Guid LicenseId, Guid ContentId, int CourseContentId, string DeviceId, string? WrappedKey, string WrapAlg, string? Iv,
    DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, DateTimeOffset RevalidateBy, int DownloadNumber, int? DownloadLimit, bool WatermarkEnabled,
    string? WatermarkText, string Signature);
public record RevalidateDto(bool Valid, string Status, DateTimeOffset? ExpiresAt, DateTimeOffset? RevalidateBy);
public record LicenceSummaryDto(Guid LicenseId, Guid ContentId, int CourseContentId, string DeviceId, DateTimeOffset ExpiresAt, DateTimeOffset RevalidateBy,
    bool IsRevoked, int DownloadNumber);
