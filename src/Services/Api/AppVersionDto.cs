/*
 * Version data for one platform; strings default to empty instead of null, except UpdateUrl and
 * ReleaseNotes, which may be absent.
 */
namespace WelriNix.Maui.Student.Services.Api;

public class AppVersionDto
{
    public string PlatformKey { get; set; } = "";
    public string PlatformName { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string MinSupportedVersion { get; set; } = "";
    public bool IsMandatoryUpdate { get; set; }
    public string? UpdateUrl { get; set; }
    public string? ReleaseNotes { get; set; }
}
