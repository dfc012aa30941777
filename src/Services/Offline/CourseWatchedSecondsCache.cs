namespace WelriNix.Maui.Student.Services.Offline;

/// <summary>
/// Seconds watched across one course on this device, for the course's total watch-time limit.
/// Server figures only ever raise it (<see cref="SeedIfHigherAsync"/>).
/// </summary>
public static class CourseWatchedSecondsCache
{
    public static Task<double?> LoadForCourseAsync(Guid userId, string courseId) =>
        LocalDatabase.LoadJsonAsync<double?>(BuildKey(userId, courseId));

    /// <summary>Store <paramref name="seconds"/> when it is more than the stored total.</summary>
    public static Task SeedIfHigherAsync(Guid userId, string courseId, double seconds) =>
        LocalDatabase.UpdateJsonAsync<double?>(BuildKey(userId, courseId), stored => Math.Max(stored ?? 0, seconds));

    /// <summary>Add one session's watched seconds; negative amounts count as 0.</summary>
    public static Task AddWatchedSecondsAsync(Guid userId, string courseId, double seconds) =>
        LocalDatabase.UpdateJsonAsync<double?>(BuildKey(userId, courseId), stored => (stored ?? 0) + Math.Max(0, seconds));

    /// <summary>Course ids are GUID strings; case is folded so "ABC" and "abc" share a row.</summary>
    private static string BuildKey(Guid userId, string courseId) => $"course-watched|{userId}|{courseId.ToLowerInvariant()}";
}
