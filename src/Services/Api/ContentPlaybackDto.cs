/*
 * Holds the playback data the server returns for one course content item, covering media streams
 * with optional per-quality URLs as well as PDF documents. It has no logic. Its nullable members
 * stay null when a reply leaves them out.
 */
namespace WelriNix.Maui.Student.Services.Api;

/// <summary>Playback info for a single content item.</summary>
public class ContentPlaybackDto
{
    public string? MediaType { get; set; }
    /// <summary>
    /// CourseContentId is numeric while ContentId and CourseId are strings. All of them are kept
    /// exactly as received.
    /// </summary>
    public int CourseContentId { get; set; }
    public string? ContentId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? PreviewImageUrl { get; set; }
    public string? CourseId { get; set; }
    public string? CourseTitle { get; set; }
    public string? SectionTitle { get; set; }
    public bool WatermarkEnabled { get; set; }
    public string? WatermarkText { get; set; }
    public string? StreamUrl { get; set; }
    public string? MimeType { get; set; }
    public int? DurationSeconds { get; set; }
    public int? StartPosition { get; set; }
    public double? WatchPercentage { get; set; }
    public bool IsCompleted { get; set; }

    public string? Format { get; set; }
    public string? Resolutions { get; set; }
    public double? PlaybackSpeedLimit { get; set; }
    public string? QualityLimit { get; set; }
    public long? LeaseId { get; set; }
    public Dictionary<string, string>? QualityUrls { get; set; }
    public bool? AllowScreenRecord { get; set; }
    public string? PdfViewToken { get; set; }
    public bool IsEncrypted { get; set; }
    public int? PageCount { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? PdfKeyUrl { get; set; }
    public string? PdfIvHex { get; set; }
}
