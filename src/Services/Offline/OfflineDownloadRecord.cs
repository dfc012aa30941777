namespace WelriNix.Maui.Student.Services.Offline;

using SQLite;

/// <summary>
/// The position cache uses the same "userId|courseContentId" key form, so a download row and its
/// position can be matched by key.
/// </summary>
[Table("OfflineDownloads")]
public class OfflineDownloadRecord
{
    /// <summary>Composite "userId|courseContentId" key.</summary>
    [PrimaryKey]
    public string Key { get; set; } = string.Empty;

    [Indexed]
    public Guid UserId { get; set; }

    [Indexed]
    public int CourseContentId { get; set; }

    public string ContentType { get; set; } = string.Empty;

    public string CourseId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    /// <summary>Server-assigned license id, stored as a string.</summary>
    public string LicenseId { get; set; } = string.Empty;

    public string LocalPath { get; set; } = string.Empty;

    public string? WrappedKey { get; set; }

    public string? IvHex { get; set; }

    public int SegmentCount { get; set; }

    public DateTimeOffset ExpiresAt { get; set; }

    public DateTimeOffset RevalidateBy { get; set; }

    public DateTimeOffset DownloadedAt { get; set; }

    /// <summary>Watermark captured at download time so offline playback can show it.</summary>
    public bool WatermarkEnabled { get; set; }

    public string? WatermarkText { get; set; }

    /// <summary>
    /// Per-rendition encryption metadata. Keyed by quality label (e.g. "720p", "480p").
    /// JSON: <c>{"720p":{"IvHex":"...","SegmentCount":42},"480p":{...}}</c>.
    /// <para>
    /// May be empty/null on old rows, in which case the single-quality
    /// fields (LocalPath / SegmentCount) are used.
    /// </para>
    /// </summary>
    public string? QualitiesJson { get; set; }

    /// <summary>Label of the quality chosen at download (e.g. "720p").</summary>
    public string? DefaultQuality { get; set; }

    /*
     * ----------------------------------------------------------------------
     * Policy snapshot (null on rows that don't carry it).
     * ----------------------------------------------------------------------
     */
    /// <summary>Server watchtime type ("timebased" / "factor").</summary>
    public string? WatchtimeType { get; set; }

    /// <summary>Allowed offline watching hours (time-based downloads).</summary>
    public double? TotalAllowedDurationHours { get; set; }

    /// <summary>Formatted allowed duration (display fallback).</summary>
    public string? TotalAllowedDurationFormatted { get; set; }

    /// <summary>Watch-time multiplier (factor-based downloads).</summary>
    public double? WatchTimeFactor { get; set; }

    /// <summary>"unlimited" / "limited".</summary>
    public string? OpensType { get; set; }

    /// <summary>Permitted plays for limited-opens downloads.</summary>
    public int? Opens { get; set; }

    /// <summary>Server enrollment id at download time.</summary>
    public long? UserCourseAccessId { get; set; }
}
