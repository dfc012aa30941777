namespace WelriNix.Maui.Student.Services.Offline;

using WelriNix.Maui.Student.Services.Api;

/// <summary>The user's last fetched dashboard, shown under the offline banner when a refresh fails.</summary>
public static class DashboardCache
{
    public static Task<StudentDashboardDto?> LoadAsync(Guid userId) =>
        LocalDatabase.LoadJsonAsync<StudentDashboardDto>(BuildKey(userId));

    public static Task SaveAsync(Guid userId, StudentDashboardDto dashboard) =>
        LocalDatabase.SaveJsonAsync(BuildKey(userId), dashboard);

    private static string BuildKey(Guid userId) => $"dashboard|{userId}";
}
