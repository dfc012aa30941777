namespace WelriNix.Maui.Student.Services.Vision;

/// <summary>
/// Decides whether the current display setup may show protected content.
/// </summary>
public static class DisplayConfigurationCheck
{
    /// <summary>
    /// Null when the setup is allowed; otherwise the reason shown to the student. A second
    /// display is refused unless the course allows it.
    /// </summary>
    public static string? GetDisplayRestrictionReason(bool allowSecondScreen)
    {
        if (!allowSecondScreen && SecondScreenDetection.IsSecondScreenActive())
            return "This content can't be shown while an extended or mirrored screen is connected. Disconnect the second display to continue.";
        return null;
    }
}
