/*
 * Keeps video interaction sync requests in a local SQLite table so they survive offline periods
 * and are sent in bulk later. SendOrEnqueueAsync and FlushAsync both take one lock, load the whole
 * stored backlog and try a single bulk upload. On success they empty the table. On failure
 * SendOrEnqueueAsync writes the backlog back with the new request appended and capped, while
 * FlushAsync leaves the table as it was. Each persist rewrites the entire table, so the lock keeps
 * two callers from overwriting each other's rows.
 */
using System.Text.Json;
using WelriNix.Maui.Student.Services.Offline;
using SQLite;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Offline-first background queue for video interaction sync events (<see cref="VideoInteractionSyncRequest"/>), persisted via <see cref="LocalDatabase"/>.
/// Uses <see cref="VideoInteractionApiService.BulkInsertAsync"/> for sync.
/// </summary>
public static class VideoInteractionSyncQueue
{
    /// <summary>
    /// The same options both serialize and deserialize rows, so stored JSON round-trips with
    /// web-style camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Held across load, upload and persist, so each read-modify-write of the table is one unit.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);
    private const int MaxQueuedItems = 100;

    public static async Task<bool> SendOrEnqueueAsync(VideoInteractionApiService api, VideoInteractionSyncRequest request)
    {
        await Lock.WaitAsync();
        try
        {
            var backlog = await LoadInternalAsync();
            backlog.Add(request);
            // The new request goes out with every queued one, oldest first, in one call.
            var attempt = await api.BulkInsertAsync(backlog);
            if (attempt.ok)
            {
                LogPartialFailureIfAny(attempt.result);
                // The table is cleared even when the result lists failed items, which are only
                // logged.
                await PersistInternalAsync([]);
                return true;
            }

            // Only the newest items are kept: with 103 queued, the 3 oldest are skipped and 100
            // stay.
            if (backlog.Count > MaxQueuedItems)
            {
                var dropCount = backlog.Count - MaxQueuedItems;
                backlog = backlog.Skip(dropCount).ToList();
            }

            await PersistInternalAsync(backlog);
            return false;
        }
        finally
        {
            Lock.Release();
        }
    }

    public static async Task FlushAsync(VideoInteractionApiService api)
    {
        await Lock.WaitAsync();
        try
        {
            var backlog = await LoadInternalAsync();
            if (backlog.Count == 0)
                return;

            // A failed flush is not trimmed and leaves the stored rows untouched.
            var attempt = await api.BulkInsertAsync(backlog);
            if (attempt.ok)
            {
                LogPartialFailureIfAny(attempt.result);
                await PersistInternalAsync([]);
            }
        }
        finally
        {
            Lock.Release();
        }
    }

    private static void LogPartialFailureIfAny(VideoInteractionBulkInsertResult? data)
    {
        if (data is null || data.TotalFailed <= 0)
            return;
        var sample =
            data.Errors is { Count: > 0 }
                ? string.Join("; ", data.Errors)
                : "(no error detail returned)";
        CrashLogger.Log(
            new Exception($"Bulk sync partial failure: {sample}"),
            "VideoInteractionSyncQueue.PartialFailure");
    }

    private static async Task<List<VideoInteractionSyncRequest>> LoadInternalAsync()
    {
        try
        {
            var db = await LocalDatabase.GetConnectionAsync();
            // Ordering by Id gives insertion order, which lets the trim drop the oldest items
            // first.
            var rows = await db.Table<VideoInteractionSyncQueueEntity>().OrderBy(r => r.Id).ToListAsync();
            var list = new List<VideoInteractionSyncRequest>();
            foreach (var row in rows)
            {
                try
                {
                    var model = JsonSerializer.Deserialize<VideoInteractionSyncRequest>(row.Json, JsonOptions);
                    if (model is not null)
                        list.Add(model);
                }
                catch
                {
                    // Skip a corrupt row so one bad row does not block the whole queue.
                }
            }

            return list;
        }
        catch
        {
            // A read failure yields an empty backlog instead of an exception.
            return [];
        }
    }

    private static async Task PersistInternalAsync(List<VideoInteractionSyncRequest> items)
    {
        try
        {
            var db = await LocalDatabase.GetConnectionAsync();
            var newRows = items.Select(i => new VideoInteractionSyncQueueEntity { Json = JsonSerializer.Serialize(i, JsonOptions) }).ToList();
            // Delete-all and re-insert run in one transaction and replace the stored queue
            // wholesale. Errors are swallowed, so callers still get their own return value.
            await db.RunInTransactionAsync(tran =>
            {
                tran.DeleteAll<VideoInteractionSyncQueueEntity>();
                foreach (var r in newRows)
                    tran.Insert(r);
            });
        }
        catch
        {
        }
    }
}
