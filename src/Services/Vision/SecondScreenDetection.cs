namespace WelriNix.Maui.Student.Services.Vision;

/// <summary>
/// Tells whether an extended or mirrored display is connected.
/// Stand-in for the OS display list: net10.0 cannot enumerate screens, so the count is the one
/// the platform host reports through <see cref="DisplayCount"/> (1 = the built-in display only).
/// </summary>
public static class SecondScreenDetection
{
    public static int DisplayCount { get; set; } = 1;

    public static bool IsSecondScreenActive() => DisplayCount > 1;
}
