/*
 * Builds a device fingerprint once per process: a primary id taken from the ioreg platform UUID
 * or, failing that, a GUID kept in SecureStorage, plus that GUID as a secondary id and basic
 * hardware details. GetAsync runs CollectAsync on a pool thread and caches whatever comes back,
 * including null after an exception. Each source is read inside its own try block, so one missing
 * source leaves its field null instead of failing the whole result.
 */
using System.Diagnostics;
using Microsoft.Maui.Storage;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Services.Hybrid;

/// <summary>
/// DeviceFingerprintCollector — Mac build only. Reads the hardware UUID
/// from ioreg, falls back to a SecureStorage-persisted GUID.
/// </summary>
public static class DeviceFingerprintCollector
{
    private static DeviceFingerprintDto? _cached;
    /// <summary>
    /// Guards the one-time collection; it is set before the work starts, so later calls get the
    /// cached result even when that result is null.
    /// </summary>
    private static bool _attempted;

    private const string KeychainService = "com.soldatix.obroza";
    private const string KeychainGuidKey = "welrinix_device_primary_id";

    public static async Task<DeviceFingerprintDto?> GetAsync()
    {
        if (_attempted) return _cached;
        _attempted = true;
        try
        {
            // Task.Run keeps the blocking ioreg process call off the calling thread.
            _cached = await Task.Run(CollectAsync);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "DeviceFingerprintCollector.Get");
            _cached = null;
        }
        return _cached;
    }

    private static async Task<DeviceFingerprintDto?> CollectAsync()
    {
        var secondary = new Dictionary<string, string>();
        string? primaryId = null;

        try
        {
            // The ioreg UUID wins; the keychain GUID is the fallback.
            string? ioUuid = GetMacIOPlatformUuid();
            // The stored GUID is fetched or created even when ioreg succeeds, so it is reported as
            // keychain_guid whenever storage works.
            string? keychainGuid = await GetOrCreateKeychainGuidAsync();

            primaryId = !string.IsNullOrWhiteSpace(ioUuid) ? ioUuid : keychainGuid;
            if (!string.IsNullOrWhiteSpace(keychainGuid))
                secondary["keychain_guid"] = keychainGuid!;
        }
        catch (Exception ex) { CrashLogger.Log(ex, "Fingerprint.Mac"); }

        var hardware = BuildHardware();

        // Returns null only when all three sources came up empty.
        if (string.IsNullOrWhiteSpace(primaryId) && secondary.Count == 0 && hardware == null) return null;

        return new DeviceFingerprintDto
        {
            Version = 1,
            PrimaryId = string.IsNullOrWhiteSpace(primaryId) ? null : primaryId,
            SecondaryIds = secondary.Count > 0 ? secondary : null,
            Hardware = hardware,
        };
    }

    private static DeviceHardwareInfoDto? BuildHardware()
    {
        try
        {
            string? screen = null;
            try
            {
                var d = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
                // Display size is truncated to whole numbers, so 2560.0 by 1600.0 gives
                // "2560x1600"; a zero dimension leaves it null.
                if (d.Width > 0 && d.Height > 0) screen = $"{(int)d.Width}x{(int)d.Height}";
            }
            catch { }

            string? os = NormalizeOsVersion(Microsoft.Maui.Devices.DeviceInfo.Current.VersionString);

            // CpuSignature carries only the logical processor count, and TotalRamMb is always
            // null.
            return new DeviceHardwareInfoDto
            {
                Manufacturer = Safe(Microsoft.Maui.Devices.DeviceInfo.Current.Manufacturer),
                Model = Safe(Microsoft.Maui.Devices.DeviceInfo.Current.Model),
                CpuSignature = $"{Environment.ProcessorCount}",
                OsVersion = os,
                ScreenResolution = screen,
                TotalRamMb = null,
            };
        }
        catch { return null; }
    }

    private static string? Safe(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Keeps major.minor: "14.2.1" gives "14.2", "14" stays "14", and blank input gives null.
    /// </summary>
    private static string? NormalizeOsVersion(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var parts = v.Split('.');
        return parts.Length >= 2 ? parts[0] + "." + parts[1] : parts.FirstOrDefault();
    }

    /// <summary>
    /// Returns the stored GUID, or writes a new 32-hex-digit one (format N) so later launches reuse
    /// it; any storage error gives null.
    /// </summary>
    private static async Task<string?> GetOrCreateKeychainGuidAsync()
    {
        try
        {
            var existing = await SecureStorage.Default.GetAsync(KeychainGuidKey);
            if (!string.IsNullOrWhiteSpace(existing)) return existing;

            var fresh = Guid.NewGuid().ToString("N");
            await SecureStorage.Default.SetAsync(KeychainGuidKey, fresh);
            return fresh;
        }
        catch { return null; }
    }

    /// <summary>Read IOPlatformUUID from ioreg.</summary>
    private static string? GetMacIOPlatformUuid()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "/usr/sbin/ioreg",
                Arguments = "-rd1 -c IOPlatformExpertDevice",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return null;
            string output = proc.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so the child cannot stall on a full pipe;
            // the wait is then capped at two seconds.
            proc.WaitForExit(2000);

            // Parses text shaped like "IOPlatformUUID" = "AB-CD": find the key, then the next '=',
            // then the quoted value after it, and drop the dashes, giving "ABCD".
            int idx = output.IndexOf("IOPlatformUUID", StringComparison.Ordinal);
            if (idx < 0) return null;
            int eq = output.IndexOf('=', idx);
            int start = output.IndexOf('"', eq + 1);
            int end = output.IndexOf('"', start + 1);
            if (start < 0 || end < 0) return null;
            return output.Substring(start + 1, end - start - 1).Replace("-", "");
        }
        catch { return null; }
    }
}
