namespace WelriNix.Maui.Student.Services.Offline;

using SQLite;

/// <summary>One cached value, stored as JSON under a key such as "dashboard|userId".</summary>
[Table("CacheEntries")]
public class CacheEntryEntity
{
    [PrimaryKey]
    public string Key { get; set; } = string.Empty;

    public string Json { get; set; } = string.Empty;
}
