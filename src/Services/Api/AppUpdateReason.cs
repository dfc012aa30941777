namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Backend signal that discriminates why a login / authenticate attempt failed.
/// </summary>
public enum AppUpdateReason
{
    /// <summary>No recognised discriminator — treat as an ordinary access failure.</summary>
    None,
    /// <summary>Backend has decided to deprecate this exact build.</summary>
    Mandatory,
    /// <summary>Backend has a min-version support window and this build is too old.</summary>
    MinSupport,
}
