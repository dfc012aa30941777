namespace WelriNix.Maui.Student.Services.Offline;

/// <summary>
/// Seconds left on a timed exam attempt, kept in Preferences so a relaunch mid-exam resumes the
/// countdown instead of restarting it.
/// </summary>
public static class ExamTimerStateCache
{
    public static void SaveRemaining(Guid attemptId, double seconds) => Preferences.Default.Set(BuildKey(attemptId), seconds);

    public static double? LoadRemaining(Guid attemptId) =>
        Preferences.Default.ContainsKey(BuildKey(attemptId)) ? Preferences.Default.Get(BuildKey(attemptId), 0d) : null;

    public static void Clear(Guid attemptId) => Preferences.Default.Remove(BuildKey(attemptId));

    private static string BuildKey(Guid attemptId) => $"welrinix_exam_remaining_{attemptId}";
}
