namespace WelriNix.Maui.Student.Services.Offline;

/// <summary>
/// Seconds watched of one content on this device, the ledger the watch-time limits read offline.
/// Server figures only ever raise it (<see cref="SeedIfHigherAsync"/>), so offline watching isn't lost.
/// </summary>
public static class ContentWatchedSecondsCache
{
    public static Task<double?> LoadForContentAsync(Guid userId, int courseContentId) =>
        LocalDatabase.LoadJsonAsync<double?>(BuildKey(userId, courseContentId));

    /// <summary>Store <paramref name="seconds"/> when it is more than the stored total.</summary>
    public static Task SeedIfHigherAsync(Guid userId, int courseContentId, double seconds) =>
        LocalDatabase.UpdateJsonAsync<double?>(BuildKey(userId, courseContentId), stored => Math.Max(stored ?? 0, seconds));

    /// <summary>Add one session's watched seconds; negative amounts count as 0.</summary>
    public static Task AddWatchedSecondsAsync(Guid userId, int courseContentId, double seconds) =>
        LocalDatabase.UpdateJsonAsync<double?>(BuildKey(userId, courseContentId), stored => (stored ?? 0) + Math.Max(0, seconds));

    private static string BuildKey(Guid userId, int courseContentId) => $"content-watched|{userId}|{courseContentId}";
}
