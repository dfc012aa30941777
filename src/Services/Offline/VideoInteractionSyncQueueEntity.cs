namespace WelriNix.Maui.Student.Services.Offline;

using SQLite;

/// <summary>One queued video interaction event; Id gives the order the events were queued in.</summary>
public class VideoInteractionSyncQueueEntity
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    public string Json { get; set; } = string.Empty;
}
