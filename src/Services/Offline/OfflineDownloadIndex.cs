/*
 * Keeps a per-user index of offline download records in the local database, keyed by user and
 * content item. Every operation waits on one shared semaphore before opening the connection, so
 * this class runs its reads and writes one at a time. Reads swallow errors and return empty
 * results, while saves and removals let errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelriNix.Maui.Student.Services.Offline
{
    public static class OfflineDownloadIndex
    {
        /// <summary>
        /// One permit, so a second caller waits until the current one leaves; each method releases
        /// it in finally, even when a call throws.
        /// </summary>
        private static readonly SemaphoreSlim Lock = new(1, 1);

        /// <summary>
        /// For content 42 this yields the Guid's hyphenated text, a bar, then 42, so a user has at
        /// most one row per content item.
        /// </summary>
        private static string BuildKey(Guid userId, int courseContentId)
        {
            return $"{userId}|{courseContentId}";
        }

        public static async Task<List<OfflineDownloadRecord>> LoadAllForUserAsync(Guid userId)
        {
            await Lock.WaitAsync();
            try
            {
                var conn = await LocalDatabase.GetConnectionAsync();
                return await conn.Table<OfflineDownloadRecord>()
                    .Where(r => r.UserId == userId)
                    .ToListAsync();
            }
            catch
            {
                // Any failure, including opening the connection, gives an empty list instead of an
                // exception.
                return new List<OfflineDownloadRecord>();
            }
            finally
            {
                Lock.Release();
            }
        }

        public static async Task<OfflineDownloadRecord> FindAsync(Guid userId, int courseContentId)
        {
            await Lock.WaitAsync();
            try
            {
                var conn = await LocalDatabase.GetConnectionAsync();
                return await conn.FindAsync<OfflineDownloadRecord>(BuildKey(userId, courseContentId));
            }
            catch
            {
                // A missing row and an error both return null, so callers can't tell them apart.
                return null;
            }
            finally
            {
                Lock.Release();
            }
        }

        public static async Task SaveOrUpdateAsync(OfflineDownloadRecord record)
        {
            await Lock.WaitAsync();
            try
            {
                // Recomputed here, so any Key the caller set is overwritten and a repeat save
                // replaces the earlier row.
                record.Key = BuildKey(record.UserId, record.CourseContentId);
                var conn = await LocalDatabase.GetConnectionAsync();
                await conn.InsertOrReplaceAsync(record);
            }
            finally
            {
                Lock.Release();
            }
        }

        public static async Task RemoveAsync(Guid userId, int courseContentId)
        {
            await Lock.WaitAsync();
            try
            {
                var conn = await LocalDatabase.GetConnectionAsync();
                await conn.DeleteAsync<OfflineDownloadRecord>(BuildKey(userId, courseContentId));
            }
            finally
            {
                Lock.Release();
            }
        }
    }
}
