namespace WelriNix.Maui.Student.Services.Offline;

using WelriNix.Maui.Student.Services.Api;

/// <summary>The playback payload last fetched for one content (kind "scorm": the package's <see cref="ScormPlaybackDto"/>).</summary>
public static class ContentPayloadCache
{
    public static Task SaveAsync(string courseId, int courseContentId, string kind, ScormPlaybackDto payload, string userId) =>
        LocalDatabase.SaveJsonAsync($"content-payload|{userId}|{courseId.ToLowerInvariant()}|{courseContentId}|{kind}", payload);
}
