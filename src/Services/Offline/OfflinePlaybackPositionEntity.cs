namespace WelriNix.Maui.Student.Services.Offline;

using SQLite;

/// <summary>Last playback position of one downloaded content, keyed "userId|courseContentId".</summary>
public class OfflinePlaybackPositionEntity
{
    [PrimaryKey]
    public string Key { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public int CourseContentId { get; set; }

    public int PositionSeconds { get; set; }
}
