namespace WelriNix.Maui.Student.Services.Offline;

/// <summary>
/// How often one content was opened on this device, for "Limited" opens. Server counts only ever
/// raise it (<see cref="SeedIfHigherAsync"/>).
/// </summary>
public static class ContentOpenCountCache
{
    public static Task<int?> LoadForContentAsync(Guid userId, int courseContentId) =>
        LocalDatabase.LoadJsonAsync<int?>(BuildKey(userId, courseContentId));

    /// <summary>Store <paramref name="openCount"/> when it is more than the stored count.</summary>
    public static Task SeedIfHigherAsync(Guid userId, int courseContentId, int openCount) =>
        LocalDatabase.UpdateJsonAsync<int?>(BuildKey(userId, courseContentId), stored => Math.Max(stored ?? 0, openCount));

    /// <summary>Count one more open and return the new count.</summary>
    public static async Task<int> IncrementAndGetAsync(Guid userId, int courseContentId) =>
        await LocalDatabase.UpdateJsonAsync<int?>(BuildKey(userId, courseContentId), stored => (stored ?? 0) + 1) ?? 0;

    private static string BuildKey(Guid userId, int courseContentId) => $"content-opens|{userId}|{courseContentId}";
}
