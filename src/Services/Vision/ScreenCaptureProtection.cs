namespace WelriNix.Maui.Student.Services.Vision;

/// <summary>
/// Keeps the app window out of screenshots, recordings and mirroring while at least one page or
/// view that shows protected content has asked for it, and reports when the system starts or
/// stops capturing the screen.
/// Stand-in for the OS side: net10.0 has no window-sharing or capture API, so applying the
/// protection only records it in <see cref="IsProtected"/>, and the capture state is whatever the
/// platform host reports through <see cref="SetCaptureActive"/>.
/// </summary>
public static class ScreenCaptureProtection
{
    private static readonly HashSet<VisualElement> Owners = new();
    private static bool _captureActive;

    /// <summary>Raised when the system reports screen capture starting or stopping.</summary>
    public static event Action? CaptureStateChanged;

    /// <summary>True while the window is excluded from capture.</summary>
    public static bool IsProtected { get; private set; }

    /// <summary>Protection stays on until every owner that enabled it has disabled it.</summary>
    public static void Enable(VisualElement owner)
    {
        Owners.Add(owner);
        Apply();
    }

    public static void Disable(VisualElement owner)
    {
        Owners.Remove(owner);
        Apply();
    }

    /// <summary>Drops every owner, for when the content they protected has been closed.</summary>
    public static void ForceReset()
    {
        Owners.Clear();
        Apply();
    }

    /// <summary>Applies the current state again; the system can drop it when a window reappears.</summary>
    public static void Reassert() => Apply();

    /// <summary>True while the screen is being recorded or mirrored.</summary>
    public static bool IsCaptureActive() => _captureActive;

    /// <summary>Stand-in for the system's capture notification.</summary>
    public static void SetCaptureActive(bool active)
    {
        if (_captureActive == active) return;
        _captureActive = active;
        CaptureStateChanged?.Invoke();
    }

    // Stand-in for setting the window's sharing type: the state is only recorded.
    private static void Apply() => IsProtected = Owners.Count > 0;
}
