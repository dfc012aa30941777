namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Everything needed to play a SCORM package natively: where to download the
/// encrypted package (DownloadUrl), the key for it (KeyHex), the launch page inside the
/// package (EntryPoint), the SCORM API version the player should expose (ScormVersion —
/// 1.2 or 2004), and the watermark settings (WatermarkEnabled false → no overlay).
/// </summary>
public class ScormPlaybackDto
{
    public int CourseContentId { get; set; }
    public string? ContentId { get; set; }
    public string? Title { get; set; }
    public string? DownloadUrl { get; set; }
    public string? KeyHex { get; set; }
    /// <summary>
    /// Defaults apply when the server omits the fields: launch page index.html, SCORM 1.2.
    /// </summary>
    public string EntryPoint { get; set; } = "index.html";
    public string ScormVersion { get; set; } = "1.2";
    public bool WatermarkEnabled { get; set; }
    public string? WatermarkText { get; set; }
    /// <summary>
    /// FileSizeBytes is a long so packages over 2 GB fit.
    /// </summary>
    public long FileSizeBytes { get; set; }
}
