namespace WelriNix.Maui.Student.Services.Vision;

/// <summary>
/// Tells whether the screen is being shared (a meeting or remote-desktop app capturing it).
/// Stand-in for the OS query: net10.0 cannot see other apps' capture sessions, so the state is
/// the one the platform host reports through <see cref="SharingActive"/>.
/// </summary>
public static class ScreenShareDetection
{
    public static bool SharingActive { get; set; }

    public static bool IsScreenSharingActive() => SharingActive;
}
