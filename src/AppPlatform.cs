namespace WelriNix.Maui.Student;

/// <summary>
/// Platform family of the running device, read from DeviceInfo on each access.
/// </summary>
public static class AppPlatform
{
    /// <summary>
    /// True on iOS, iPadOS, Mac Catalyst, macOS, tvOS and watchOS.
    /// </summary>
    public static bool IsApple
    {
        get
        {
            var platform = DeviceInfo.Current.Platform;
            return platform == DevicePlatform.iOS || platform == DevicePlatform.MacCatalyst
                || platform == DevicePlatform.macOS || platform == DevicePlatform.tvOS
                || platform == DevicePlatform.watchOS;
        }
    }
}
