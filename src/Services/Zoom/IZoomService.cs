namespace WelriNix.Maui.Student.Services.Zoom;

/// <summary>
/// Success is the only non-failure value; the others name why a join did not happen.
/// </summary>
public enum ZoomJoinOutcome
{
    Success,
    NotSupportedOnPlatform,
    MissingMeetingNumber,
    MissingCredentials,
    InitFailed,
    AuthFailed,
    NetworkError,
    JoinFailed,
}

/// <summary>
/// Abstraction over the native Zoom meeting SDK wrapped per platform.
/// </summary>
public interface IZoomService
{
    bool IsInitialized { get; }

    /// <summary>Invoked after the Zoom UI has been dismissed for any reason (user left,
    /// meeting ended for everyone, network error).</summary>
    event Action MeetingEnded;

    /// <summary>
    /// Call before JoinMeetingAsync; IsInitialized reports whether this has run.
    /// </summary>
    Task<ZoomResult> InitAsync(string sdkKey, string sdkJwt);

    Task<ZoomResult> JoinMeetingAsync(
        string meetingNumber,
        string? password,
        string displayName,
        string? joinUrl,
        bool allowSecondScreen);

    void StopMeeting();

    /// <summary>Tears the Zoom UI down where needed and then calls <paramref name="navigate"/>
    /// with <paramref name="url"/>.</summary>
    void NavigateAfterMeeting(string url, Action<string> navigate);
}
