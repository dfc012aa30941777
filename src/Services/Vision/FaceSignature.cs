namespace WelriNix.Maui.Student.Services.Vision;

/// <summary>
/// The enrolled face: one embedding per capture angle. Stored and uploaded as JSON with the
/// default (PascalCase) names.
/// </summary>
public class FaceSignature
{
    public DateTimeOffset CreatedAt { get; set; }

    public float[] CenterEmbedding { get; set; } = [];

    public float[] LeftEmbedding { get; set; } = [];

    public float[] RightEmbedding { get; set; } = [];
}
