namespace WelriNix.Maui.Student.Services.Offline;

using WelriNix.Maui.Student.Services.Api;

/// <summary>The user's last fetched course list, shown when the server can't be reached.</summary>
public static class MyCoursesCache
{
    public static Task<List<UserCourseAccessDto>?> LoadAsync(Guid userId) =>
        LocalDatabase.LoadJsonAsync<List<UserCourseAccessDto>>(BuildKey(userId));

    public static Task SaveAsync(Guid userId, List<UserCourseAccessDto> courses) =>
        LocalDatabase.SaveJsonAsync(BuildKey(userId), courses);

    private static string BuildKey(Guid userId) => $"my-courses|{userId}";
}
