/*
 * Registers the current device with the server through RegisterDeviceAsync. It reads the stored
 * sign-in token, gathers the device id, screen size, public key PEM and an optional fingerprint,
 * and posts them as a RegisterDeviceRequest to api/devices/register. If reading the screen size or
 * the fingerprint fails, the error is logged and that field stays null; any other exception ends
 * in a generic connection message. Callers get a (Success, ErrorMsg) tuple instead of an
 * exception. The remaining classes are plain property shapes for device, lease and lock data.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using WelriNix.Maui.Student.Services.Hybrid;
using WelriNix.Maui.Student.Services.Offline;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelriNix.Maui.Student.Services.Api;

// Registers this device with the server (POST api/devices/register),
// sending its identity, display metrics, public key and an optional
// hardware fingerprint.
public class DeviceApiService
{
    /// <summary>
    /// Each instance owns its own HttpClient wrapped in ApiLoggingHandler, with a 15-second
    /// timeout. Relative paths such as "api/devices/register" resolve against the base address.
    /// </summary>
    public DeviceApiService()
    {
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://api.learning.example/"),
            Timeout = TimeSpan.FromSeconds(15L)
        };
    }

    private readonly HttpClient _httpClient;

    private readonly DeviceIdService _deviceId = new DeviceIdService();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. WhenWritingNull drops null
    /// properties from the request body, so a null ScreenResolution, Fingerprint or Browser is left
    /// out entirely rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Hardware/OS values that are OEM stub strings and carry no stable identity.
    private static readonly HashSet<string> OemPlaceholders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "To be filled by O.E.M.",
        "To Be Filled By O.E.M.",
        "System Product Name",
        "System manufacturer",
        "System Manufacturer",
        "Default string",
        "Not Applicable",
        "None",
        "OEM",
        "N/A"
    };

    /// <summary>
    /// Prefers the hardware model. It falls back to the user-visible device name only when Model is
    /// null, empty or whitespace.
    /// </summary>
    private static string ResolveDeviceName()
    {
        if (string.IsNullOrWhiteSpace(global::Microsoft.Maui.Devices.DeviceInfo.Current.Model))
        {
            return global::Microsoft.Maui.Devices.DeviceInfo.Current.Name;
        }
        return global::Microsoft.Maui.Devices.DeviceInfo.Current.Model;
    }
    
    /// <summary>
    /// Returns (true, null) only when the HTTP status is 2xx and the envelope parses with Success
    /// set. Every other path returns false with a user-facing message.
    /// </summary>
    public async Task<(bool Success, string ErrorMsg)> RegisterDeviceAsync()
    {
        try
        {
            // The token is checked before any device data is gathered, so a signed-out user causes
            // no network call and no key generation.
            var tokenStorage = new SecureTokenStorageService();
            string token = await tokenStorage.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                return (Success: false, ErrorMsg: "You're not signed in.");
            }

            // The header is set on DefaultRequestHeaders, so it persists on this client and is
            // reused by later calls made through the same instance.
            _httpClient.DefaultRequestHeaders.Authorization = new global::System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            string deviceId = await _deviceId.GetDeviceIdAsync();
            string? screenMetrics = null;
            try
            {
                // Display metrics are read through InvokeOnMainThreadAsync, so the call works from
                // a background thread.
                DisplayInfo displayInfo = await global::Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync<DisplayInfo>(() => global::Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo);
                // The casts truncate toward zero. A display of 1080.0 by 2400.7 becomes
                // "1080x2400".
                screenMetrics = $"{(int)displayInfo.Width}x{(int)displayInfo.Height}";
            }
            catch (global::System.Exception ex)
            {
                CrashLogger.Log(ex, "DeviceApiService.RegisterDeviceAsync.MainDisplayInfo");
            }
            // This call sits outside any inner try. If it throws, the outer catch reports a
            // connection error even though no request was sent.
            string publicKeyPem = await DeviceKeyService.EnsurePublicKeyPemAsync();
            DeviceFingerprintDto? fingerprint = null;
            try
            {
                // The fingerprint is optional. A collector failure is logged and registration
                // continues with Fingerprint null, which is then omitted from the JSON.
                fingerprint = await DeviceFingerprintCollector.GetAsync();
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "DeviceApiService.Fingerprint");
            }

            // AppVersion is a fixed "7.0", and Browser is never set, so it stays null and is not
            // serialized.
            var request = new RegisterDeviceRequest
            {
                DeviceId = deviceId,
                DeviceName = ResolveDeviceName(),
                DeviceType = MauiDeviceCoordinator.ResolveDeviceType(),
                Platform = MauiDeviceCoordinator.ResolvePlatformToken(),
                PlatformVersion = global::Microsoft.Maui.Devices.DeviceInfo.Current.VersionString,
                AppVersion = "7.0",
                ScreenResolution = screenMetrics,
                PublicKeyPem = publicKeyPem,
                Fingerprint = fingerprint,
            };
            // Writes a trace line through the crash logger by wrapping a message in an Exception.
            // Nothing is thrown.
            CrashLogger.Log(new Exception(
                $"RegisterDeviceAsync sending — DeviceId={request.DeviceId}, DeviceType={request.DeviceType}, Platform={request.Platform}"),
                "DeviceApiService.RegisterDeviceAsync");
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync("api/devices/register", request, JsonOptions);
            // A 403 is handled before the body is read, so any Forbidden response yields the
            // device-limit message whatever the server's own message says.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                return (Success: false, ErrorMsg: "This account has reached its device limit. Please contact your admin or faculty to remove a device and continue on this one.");
            }
            ApiResponse<DeviceRegistrationResultDto>? body = null;
            // A body that is empty or not the expected JSON is ignored. body stays null and the
            // status check below decides the outcome.
            try
            {
                body = await response.Content.ReadFromJsonAsync<ApiResponse<DeviceRegistrationResultDto>>(JsonOptions);
            }
            catch (Exception)
            {
            }
            // Fails on a non-2xx status, an unreadable body or Success false. The server's Message
            // wins when present. For example, a 500 with an HTML body becomes "Couldn't register
            // this device (500)."
            if (!response.IsSuccessStatusCode || body == null || !body.Success)
            {
                return (Success: false, ErrorMsg: body?.Message ?? $"Couldn't register this device ({(int)response.StatusCode}).");
            }
            return (Success: true, ErrorMsg: null);
        }
        catch (global::System.Exception)
        {
            // Any other exception, including the 15-second timeout surfacing as a cancellation,
            // maps to the same connection message.
            return (Success: false, ErrorMsg: "Couldn't reach the server. Check your connection.");
        }
    }
}

public class MyDevicesDto
{
    public int TotalRegistered { get; set; }

    public int MaxDevices { get; set; }

    /// <summary>
    /// Starts as an empty list, so a payload without a devices property leaves it empty rather than
    /// null.
    /// </summary>
    public List<UserDeviceDto> Devices { get; set; } = new List<UserDeviceDto>();
}

public class UserDeviceDto
{
    public long Id { get; set; }

    public string DeviceId { get; set; }

    public string DeviceName { get; set; }

    public string DeviceType { get; set; }

    public string Platform { get; set; }

    public string PlatformVersion { get; set; }

    public string AppVersion { get; set; }

    public string Browser { get; set; }

    public bool IsActive { get; set; }

    public bool IsCurrentDevice { get; set; }

    public DateTimeOffset? FirstSeenAt { get; set; }

    public DateTimeOffset? LastActiveAt { get; set; }

    public bool HasActiveLease { get; set; }

    public long? ActiveLeaseUserCourseAccessId { get; set; }
}

public class DeviceLockStatusDto
{
    public long UserCourseAccessId { get; set; }

    public string DeviceLockingType { get; set; }

    public int MaxDevices { get; set; }

    public int BoundDeviceCount { get; set; }

    public int GlobalDeviceCount { get; set; }

    /// <summary>
    /// A reference-typed member with no initializer, so it is null whenever the payload has no
    /// lease object.
    /// </summary>
    public PlaybackLeaseDto ActiveLease { get; set; }

    public bool IsCurrentDeviceBound { get; set; }

    public bool CanCurrentDevicePlay { get; set; }

    public bool CanForceRelease { get; set; }

    public string TimeSinceLastHeartbeat { get; set; }

    /// <summary>
    /// Initialized empty for the same reason as MyDevicesDto.Devices.
    /// </summary>
    public List<BoundDeviceDto> BoundDevices { get; set; } = new List<BoundDeviceDto>();
}

public class BoundDeviceDto
{
    public string DeviceId { get; set; }

    public string DeviceName { get; set; }

    public string Platform { get; set; }

    public DateTimeOffset FirstPlayedAt { get; set; }

    public DateTimeOffset? LastPlayedAt { get; set; }

    public bool HasActiveLease { get; set; }
}

public class PlaybackLeaseDto
{
    public long Id { get; set; }

    public long UserCourseAccessId { get; set; }

    public string DeviceId { get; set; }

    public string Status { get; set; }

    public DateTimeOffset AcquiredAt { get; set; }

    public DateTimeOffset LastEventAt { get; set; }

    public DateTimeOffset? ReleasedAt { get; set; }

    public string ReleaseReason { get; set; }
}

public class LeaseAcquireResultDto
{
    public bool Granted { get; set; }

    public string Reason { get; set; }

    public string Message { get; set; }

    public PlaybackLeaseDto Lease { get; set; }

    public BlockingLeaseInfo BlockingLease { get; set; }

    public int RegisteredDevices { get; set; }

    public int MaxDevices { get; set; }

    public int BoundDevices { get; set; }

    public bool CanForceRelease { get; set; }
}

public class BlockingLeaseInfo
{
    public string DeviceId { get; set; }

    public string DeviceName { get; set; }

    public string Platform { get; set; }

    public DateTimeOffset? AcquiredAt { get; set; }

    public DateTimeOffset? LastEventAt { get; set; }

    public string TimeSinceLastEvent { get; set; }
}

// ---------------------------------------------------------------
// Request bodies.
// ---------------------------------------------------------------

public class RegisterDeviceRequest
{
    /// <summary>
    /// Defaults to an empty string rather than null, so WhenWritingNull still writes it.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;

    public string DeviceName { get; set; }

    public string DeviceType { get; set; }

    public string Platform { get; set; }

    public string PlatformVersion { get; set; }

    public string AppVersion { get; set; }

    public string Browser { get; set; }

    public string ScreenResolution { get; set; }

    // PEM public key of this device's keypair.
    public string PublicKeyPem { get; set; }

    // Optional hardware fingerprint.
    public DeviceFingerprintDto Fingerprint { get; set; }
}

public class DeviceFingerprintDto
{
    /// <summary>
    /// Defaults to 1 unless the caller sets another value.
    /// </summary>
    public int Version { get; set; } = 1;

    public string PrimaryId { get; set; }

    public Dictionary<string, string> SecondaryIds { get; set; }

    public DeviceHardwareInfoDto Hardware { get; set; }
}

public class DeviceHardwareInfoDto
{
    public string Manufacturer { get; set; }

    public string Model { get; set; }

    public string CpuSignature { get; set; }

    public string OsVersion { get; set; }

    public string ScreenResolution { get; set; }

    public int? TotalRamMb { get; set; }
}

public class HeartbeatRequest
{
    public long LeaseId { get; set; }
}

public class CheckinRequest
{
    public long LeaseId { get; set; }
}

public class ForceReleaseRequest
{
    public long UserCourseAccessId { get; set; }
}

// POST api/devices/register response.
public class DeviceRegistrationResultDto
{
    public bool IsNew { get; set; }

    public UserDeviceDto Device { get; set; }

    public int TotalRegistered { get; set; }

    public int MaxDevices { get; set; }
}
