/*
 * Shapes for playing course video. CoursePlaylistDto lists sections of playable items along with
 * progress totals. VodUrlsDto carries streaming and quality URLs together with lease, expiry and
 * playback-rule fields. VodAcquireResult reports whether getting those URLs succeeded or was
 * blocked by another lease, and VodLeaseErrorDto holds the same blocking details without the URLs.
 */
namespace WelriNix.Maui.Student.Services.Api;

public class CoursePlaylistDto
{
    public string? CourseId { get; set; }
    public string? CourseTitle { get; set; }
    public List<PlaylistSectionDto>? Sections { get; set; }

    /// <summary>
    /// These progress values are stored as given, and ProgressPercentage is not computed from the
    /// two counts here. A consumer should not assume the three agree.
    /// </summary>
    public int? ProgressTotalCount { get; set; }
    public int? ProgressCompletedCount { get; set; }
    public double? ProgressPercentage { get; set; }
}

public class PlaylistSectionDto
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public int? SortOrder { get; set; }
    public List<PlaylistContentDto>? Items { get; set; }
}

public class PlaylistContentDto
{
    /// <summary>
    /// CourseContentId is an int and ContentId is a separate string, the same pair of identifiers
    /// that StudentCourseContentDto carries.
    /// </summary>
    public int CourseContentId { get; set; }
    public string? ContentId { get; set; }
    public string? Title { get; set; }
    public string? ContentType { get; set; }
    public int? DurationSeconds { get; set; }
    public int? SortOrder { get; set; }

    public double? WatchPercentage { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsCurrent { get; set; }
    public string? RestrictionType { get; set; }
    public bool? IncludeInProgress { get; set; }
    public bool? IsUnlisted { get; set; }
    public bool IsActive { get; set; }
    public string? Url { get; set; }
}

public class VodUrlsDto
{
    public string? StreamingUrl { get; set; }

    public string? Resolutions { get; set; }
    public string? PreviewImageUrl { get; set; }
    public string? ThumbnailUrl { get; set; }
    /// <summary>
    /// QualityUrls maps a quality key to a URL. The keys are whatever strings were supplied, with
    /// no fixed set defined here.
    /// </summary>
    public Dictionary<string, string>? QualityUrls { get; set; }
    public List<VodSubtitleDto>? SubtitleUrls { get; set; }
    public string? ContentType { get; set; }
    public int? DurationSeconds { get; set; }
    public string? Format { get; set; }
    public string? Title { get; set; }
    public int? CourseContentId { get; set; }
    public string? ContentId { get; set; }
    public string? CourseId { get; set; }
    public string? CourseTitle { get; set; }
    public int? StartPosition { get; set; }
    public double? WatchPercentage { get; set; }
    public bool? IsCompleted { get; set; }

    /// <summary>
    /// The lease and expiry fields travel with the URLs. ExpiresAt and ExpiresInSeconds are
    /// independent values, and nothing here converts one to the other.
    /// </summary>
    public long? AccessId { get; set; }
    public long? LeaseId { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public int? ExpiresInSeconds { get; set; }
    public bool? WatermarkEnabled { get; set; }
    public string? WatermarkText { get; set; }
    public bool? AllowScreenRecord { get; set; }
    public double? PlaybackSpeedLimit { get; set; }
    public bool? AllowDownload { get; set; }
    public string? QualityLimit { get; set; }
}

public class VodSubtitleDto
{
    public string? LanguageId { get; set; }
    public string? LanguageName { get; set; }
    public string? Url { get; set; }
}

public class VodLeaseErrorDto
{
    public string? Reason { get; set; }
    public BlockingLeaseInfo? BlockingLease { get; set; }
    public bool CanForceRelease { get; set; }
}

/// <summary>
/// Init-only properties make a result fixed once built. Success does not force Vod or BlockingLease
/// to be set, so a caller should null-check whichever one it reads.
/// </summary>
public class VodAcquireResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? Reason { get; init; }
    public BlockingLeaseInfo? BlockingLease { get; init; }
    public bool CanForceRelease { get; init; }
    public VodUrlsDto? Vod { get; init; }
}
