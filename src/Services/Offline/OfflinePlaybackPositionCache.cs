namespace WelriNix.Maui.Student.Services.Offline;

using SQLite;

/// <summary>
/// Read/write the last playback position for locally persisted rows, so it is
/// durable across app restarts.
/// </summary>
public static class OfflinePlaybackPositionCache
{
    private static readonly SemaphoreSlim Lock = new(1, 1);

    /// <summary>Persist the position for one download row.</summary>
    public static async Task SaveAsync(Guid userId, int courseContentId, int positionSeconds)
    {
        // Negative positions are clamped to 0 so a bad player value can't be stored.
        if (positionSeconds < 0)
        {
            positionSeconds = 0;
        }

        // Writes are serialised; reads below skip the lock and may see the value from just before
        // a concurrent save.
        await Lock.WaitAsync();
        try
        {
            SQLiteAsyncConnection db = await LocalDatabase.GetConnectionAsync();
            // InsertOrReplace overwrites the single row per key, so only the latest position is
            // kept.
            await db.InsertOrReplaceAsync(new OfflinePlaybackPositionEntity
            {
                Key = BuildKey(userId, courseContentId),
                UserId = userId.ToString(),
                CourseContentId = courseContentId,
                PositionSeconds = positionSeconds,
            });
        }
        catch (Exception)
        {
            /* ignore cache I/O failures */
        }
        finally
        {
            Lock.Release();
        }
    }


    /// <summary>Retrieve the persisted position for a download row, or null when absent.</summary>
    public static async Task<int?> LoadForContentAsync(Guid userId, int courseContentId)
    {
        try
        {
            SQLiteAsyncConnection db = await LocalDatabase.GetConnectionAsync();
            OfflinePlaybackPositionEntity? row = await db.FindAsync<OfflinePlaybackPositionEntity>(BuildKey(userId, courseContentId));
            return row?.PositionSeconds;
        }
        catch (Exception)
        {
            // Failures look the same as "no saved position", so playback starts from the
            // beginning.
            return null;
        }
    }

    /// <summary>Build the composite primary key for position-persistence rows.</summary>
    private static string BuildKey(Guid userId, int courseContentId)
    {
        // Guid's default "D" format is fixed, so the key is stable across runs.
        return $"{userId}|{courseContentId}";
    }
}
