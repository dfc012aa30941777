namespace WelriNix.Maui.Student.Services.Offline;

using WelriNix.Maui.Student.Services.Api;

/// <summary>Last fetched detail of one course, so the player still opens when the server can't be reached.</summary>
public static class CourseDetailCache
{
    public static Task<StudentCourseDto?> LoadAsync(Guid userId, string courseId) =>
        LocalDatabase.LoadJsonAsync<StudentCourseDto>(BuildKey(userId, courseId));

    public static Task SaveAsync(Guid userId, string courseId, StudentCourseDto course) =>
        LocalDatabase.SaveJsonAsync(BuildKey(userId, courseId), course);

    /// <summary>Course ids are GUID strings; case is folded so "ABC" and "abc" share a row.</summary>
    private static string BuildKey(Guid userId, string courseId) => $"course-detail|{userId}|{courseId.ToLowerInvariant()}";
}
