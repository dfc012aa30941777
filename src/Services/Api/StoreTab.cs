namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Store tabs available on the Student Store page.
/// </summary>
public enum StoreTab
{
    /// <summary>
    /// Each value is one tab on the Store page.
    /// </summary>
    Individual,
    Combo,
    Demo,
    Webinars,
}
