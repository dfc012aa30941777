namespace WelriNix.Maui.Student.Services.Offline;

using WelriNix.Maui.Student.Services.Api;

/// <summary>Last fetched tree of one course level, so the tree view can be rebuilt offline.</summary>
public static class CourseLevelsTreeCache
{
    public static Task<List<CourseLevelTreeDto>?> LoadAsync(Guid userId, Guid courseLevelId) =>
        LocalDatabase.LoadJsonAsync<List<CourseLevelTreeDto>>(BuildKey(userId, courseLevelId));

    public static Task SaveAsync(Guid userId, Guid courseLevelId, List<CourseLevelTreeDto> tree) =>
        LocalDatabase.SaveJsonAsync(BuildKey(userId, courseLevelId), tree);

    private static string BuildKey(Guid userId, Guid courseLevelId) => $"course-levels-tree|{userId}|{courseLevelId}";
}
