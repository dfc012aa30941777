namespace WelriNix.Maui.Student.Services.Settings;

/// <summary>
/// How the section content page resolves clicks on course‑level folders — by showing the
/// section's own items (default) or by walking down the
/// shared <c>ui_course_level_map</c> tree to render items at that level.
/// </summary>
public enum ContentViewMode
{
    /// <summary>Level map never consulted when a folder is opened — the page simply filters the
    /// section's own items by the clicked folder path.</summary>
    Section,
    /// <summary>Every level of the <c>ui_course_level_map</c> tree is rendered with the
    /// section's items filtered down to that path.</summary>
    CourseLevelTree,
}
