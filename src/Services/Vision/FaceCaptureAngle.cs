namespace WelriNix.Maui.Student.Services.Vision;

/// <summary>
/// Angle the selfie probe is asking the student to hold.
/// </summary>
public enum FaceCaptureAngle
{
    /// <summary>Face centered.</summary>
    Center,
    /// <summary>Face turned left.</summary>
    Left,
    /// <summary>Face turned right.</summary>
    Right,
}
