namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Which tab of the Student Courses page a given course belongs
/// under, derived from the access-tier flags.
/// </summary>
public enum CourseBucket
{
    /// <summary>
    /// Each course falls under exactly one tab.
    /// </summary>
    Active,
    NotActivated,
    Expired,
    Suspended,
    Revoked,
}
