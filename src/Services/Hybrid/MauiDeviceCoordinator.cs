namespace WelriNix.Maui.Student.Services.Hybrid;

/// <summary>
/// Fixed values for this build; no platform detection happens at runtime.
/// </summary>
public static class MauiDeviceCoordinator
{
    // Mac build: always "Mac".
    public static string ResolveDeviceType() => "Mac";

    // Mac build: always "maccatalyst".
    public static string ResolvePlatformToken() => "maccatalyst";
}
