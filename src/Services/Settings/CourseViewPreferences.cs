namespace WelriNix.Maui.Student.Services.Settings;

/// <summary>
/// The course player's view choices, kept in Preferences so they survive restarts. Both start at
/// their enum's first value (<see cref="ContentViewMode.Section"/>, <see cref="ContentLayoutMode.List"/>).
/// </summary>
public static class CourseViewPreferences
{
    private const string ContentViewKey = "welrinix_course_content_view";
    private const string LayoutKey = "welrinix_course_content_layout";

    public static ContentViewMode ContentView
    {
        get => (ContentViewMode)Preferences.Default.Get(ContentViewKey, (int)ContentViewMode.Section);
        set => Preferences.Default.Set(ContentViewKey, (int)value);
    }

    public static ContentLayoutMode Layout
    {
        get => (ContentLayoutMode)Preferences.Default.Get(LayoutKey, (int)ContentLayoutMode.List);
        set => Preferences.Default.Set(LayoutKey, (int)value);
    }
}
