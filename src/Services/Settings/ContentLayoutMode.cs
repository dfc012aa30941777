namespace WelriNix.Maui.Student.Services.Settings;

/// <summary>
/// How the section content page presents items.
/// </summary>
public enum ContentLayoutMode
{
    /// <summary>Flat list — one row per section item (default).</summary>
    List,
    /// <summary>Folder tree derived from the section's course level map.</summary>
    Folders,
}
