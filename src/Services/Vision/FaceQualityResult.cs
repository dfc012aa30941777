namespace WelriNix.Maui.Student.Services.Vision;

/// <summary>
/// Outcome of analysing one photo: the face embedding when the photo passed, otherwise the reason
/// shown to the student.
/// </summary>
public class FaceQualityResult
{
    public bool Success { get; set; }

    public float[]? Embedding { get; set; }

    public string? FailureReason { get; set; }
}
