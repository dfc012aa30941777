namespace WelriNix.Maui.Student.Services.Zoom;

/// <summary>
/// Result of an <see cref="IZoomService"/> call. Message, when set, is shown instead of the
/// outcome's default text.
/// </summary>
public class ZoomResult
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    public ZoomJoinOutcome Outcome { get; set; }

    /// <summary>The text shown to the student for an outcome.</summary>
    public static string DescribeFor(ZoomJoinOutcome outcome) => outcome switch
    {
        ZoomJoinOutcome.Success => "You've joined the live session.",
        ZoomJoinOutcome.NotSupportedOnPlatform => "Zoom can't be opened in the app on this device.",
        ZoomJoinOutcome.MissingMeetingNumber => "This Zoom session doesn't have a meeting number yet. Please contact the admin.",
        ZoomJoinOutcome.MissingCredentials => "This Zoom session isn't set up for joining in the app yet. Please contact the admin.",
        ZoomJoinOutcome.InitFailed => "Couldn't start Zoom. Please try again.",
        ZoomJoinOutcome.AuthFailed => "Zoom didn't accept this session's credentials. Please contact the admin.",
        ZoomJoinOutcome.NetworkError => "Couldn't reach Zoom. Check your connection and try again.",
        _ => "Couldn't join the Zoom meeting. Please try again.",
    };
}
