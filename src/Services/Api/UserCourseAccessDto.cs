/*
 * One grant of course access to a student. It covers the validity window, watch-time and device
 * limits, download and playback rules, progress, and suspension or revocation state.
 * DownloadLockRequest is the request shape for locking downloads to a device. Both types only hold
 * values, and nothing here computes expiry or enforces a limit.
 */
using System.Text.Json.Serialization;
namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// The lifetime, expiry, suspension and revocation flags sit beside the date fields but are set
/// independently. Nothing here derives IsExpired from ValidUntil or IsLifetime, so flags and dates
/// can disagree.
/// </summary>
public class UserCourseAccessDto
{
    public long Id { get; set; }
    public string? CourseId { get; set; }
    public Guid? ProductId { get; set; }
    public string? CourseTitle { get; set; }
    public string? CourseThumbnail { get; set; }
    public double? CourseDurationHours { get; set; }
    public int? TotalModulesCount { get; set; }
    public int? TotalContentsCount { get; set; }
    /// <summary>
    /// CourseLevelIds and CourseLevelNames are parallel lists, and nothing here keeps their length
    /// or order matched.
    /// </summary>
    public List<Guid> CourseLevelIds { get; set; } = new();
    public List<string> CourseLevelNames { get; set; } = new();
    public string? AccessType { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset? GrantedAt { get; set; }
    public DateTimeOffset? ValidFrom { get; set; }
    public DateTimeOffset? ValidUntil { get; set; }
    public bool IsLifetime { get; set; }
    public int? ValidityDays { get; set; }
    public double? WatchTime { get; set; }
    public string? OpensType { get; set; }
    public int? Opens { get; set; }
    public string? WatchtimeType { get; set; }
    public double? TotalAllowedDurationHours { get; set; }
    public string? TotalAllowedDurationFormatted { get; set; }
    public double? WatchTimeFactor { get; set; }
    public string? AllowedDevices { get; set; }
    public string? DeviceLockingType { get; set; }
    public string? ValidityType { get; set; }
    public DateTimeOffset? ValidityFixedDate { get; set; }
    public DateTimeOffset? LastAccessedAt { get; set; }
    public long? TotalAccessTime { get; set; }
    public int? AccessCount { get; set; }
    public int? DeviceLimit { get; set; }
    public int? ActiveDevices { get; set; }
    /// <summary>
    /// DownloadEnabled, AllowScreenRecord, AllowCasting and WatermarkEnabled are plain bools, so
    /// each reads false when not set.
    /// </summary>
    public bool DownloadEnabled { get; set; }
    public int? DownloadLimit { get; set; }
    public double? PlaybackSpeedLimit { get; set; }
    public bool AllowScreenRecord { get; set; }
    public bool AllowCasting { get; set; }
    public bool WatermarkEnabled { get; set; }
    public string? WatermarkText { get; set; }
    public string? DownloadLockDeviceId { get; set; }
    public string? DownloadLockDeviceName { get; set; }
    public string? DownloadLockStatus { get; set; }
    public string? QualityLimit { get; set; }
    public string? ProductAttributes { get; set; }
    public double? CourseCompletionPercentage { get; set; }
    public bool EnableCertificate { get; set; }
    public string? CertificateUrl { get; set; }
    public bool IsSuspended { get; set; }
    public DateTimeOffset? SuspendedAt { get; set; }
    public string? SuspendedReason { get; set; }
    public bool IsRevoked { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public string? RevokedReason { get; set; }
    public bool IsExpired { get; set; }
    public bool EnableProctoring { get; set; }
}

/// <summary>
/// CourseId, DeviceId and Action start as empty strings rather than null, while DeviceName may stay
/// null. Action is free text, and no set of allowed values is defined here.
/// </summary>
public class DownloadLockRequest
{
    public string? DeviceName { get; set; }
    
    public string CourseId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;

}
