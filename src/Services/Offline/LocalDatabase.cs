namespace WelriNix.Maui.Student.Services.Offline;

using System.Text.Json;
using SQLite;

/// <summary>
/// The app's one SQLite file (<c>welrinix.db3</c> under <see cref="FileSystem.AppDataDirectory"/>),
/// shared by the download index, the playback positions, the interaction sync queue and the
/// JSON caches (<see cref="CacheEntryEntity"/>). Each cache builds its own per-user key.
/// </summary>
public static class LocalDatabase
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly SemaphoreSlim OpenLock = new(1, 1);
    private static readonly SemaphoreSlim UpdateLock = new(1, 1);
    private static SQLiteAsyncConnection? _connection;

    /// <summary>The shared connection; the file and its tables are created on first use.</summary>
    public static async Task<SQLiteAsyncConnection> GetConnectionAsync()
    {
        if (_connection is not null) return _connection;
        await OpenLock.WaitAsync();
        try
        {
            if (_connection is null)
            {
                var db = new SQLiteAsyncConnection(Path.Combine(FileSystem.AppDataDirectory, "welrinix.db3"));
                await db.CreateTablesAsync(CreateFlags.None,
                    typeof(OfflineDownloadRecord),
                    typeof(OfflinePlaybackPositionEntity),
                    typeof(VideoInteractionSyncQueueEntity),
                    typeof(CacheEntryEntity));
                _connection = db;
            }
            return _connection;
        }
        finally
        {
            OpenLock.Release();
        }
    }

    /// <summary>Read the value cached under <paramref name="key"/>; default when absent or unreadable.</summary>
    public static async Task<T?> LoadJsonAsync<T>(string key)
    {
        try
        {
            var db = await GetConnectionAsync();
            var row = await db.FindAsync<CacheEntryEntity>(key);
            return row is null ? default : JsonSerializer.Deserialize<T>(row.Json, JsonOptions);
        }
        catch (Exception)
        {
            // A failed read looks like an empty cache.
            return default;
        }
    }

    /// <summary>Cache <paramref name="value"/> under <paramref name="key"/>, replacing the old value.</summary>
    public static async Task SaveJsonAsync<T>(string key, T value)
    {
        try
        {
            var db = await GetConnectionAsync();
            await db.InsertOrReplaceAsync(new CacheEntryEntity { Key = key, Json = JsonSerializer.Serialize(value, JsonOptions) });
        }
        catch (Exception)
        {
            /* ignore cache I/O failures */
        }
    }

    /// <summary>Drop the value cached under <paramref name="key"/>.</summary>
    public static async Task RemoveJsonAsync(string key)
    {
        try
        {
            var db = await GetConnectionAsync();
            await db.DeleteAsync<CacheEntryEntity>(key);
        }
        catch (Exception)
        {
            /* ignore cache I/O failures */
        }
    }

    /// <summary>
    /// Replace the value under <paramref name="key"/> with <paramref name="update"/> of the stored one
    /// and return the new value. Updates are serialised, so two concurrent increments both count.
    /// </summary>
    public static async Task<T> UpdateJsonAsync<T>(string key, Func<T?, T> update)
    {
        await UpdateLock.WaitAsync();
        try
        {
            T value = update(await LoadJsonAsync<T>(key));
            await SaveJsonAsync(key, value);
            return value;
        }
        finally
        {
            UpdateLock.Release();
        }
    }
}
