using System.Security.Cryptography;

namespace WelriNix.Maui.Student.Services.Vision;

/// <summary>
/// Analyses still photos for proctoring: checks that a photo shows a face and computes the
/// embedding that identifies it, and compares two embeddings.
/// Stand-in for the face-analysis model, which does not exist on net10.0: a photo counts as
/// showing a face when the file is a JPEG or PNG image, and its embedding is derived from the
/// file's own bytes (SHA-256 expanded to 128 values in [-1, 1]). The same photo therefore matches
/// itself at 100% and any other photo scores near 0%; the requested angle is not checked.
/// </summary>
public sealed class FaceVisionService : IDisposable
{
    private const int EmbeddingLength = 128;

    public bool IsSupported => true;

    public async Task<FaceQualityResult> AnalyzeAsync(string imagePath, FaceCaptureAngle angle = FaceCaptureAngle.Center)
    {
        byte[] image = await File.ReadAllBytesAsync(imagePath);
        if (!IsJpegOrPng(image))
        {
            return new FaceQualityResult
            {
                FailureReason = "No face was found in that photo. Make sure your face is clearly visible, then try again."
            };
        }

        byte[] seed = SHA256.HashData(image);
        var embedding = new float[EmbeddingLength];
        for (int block = 0; block * 32 < EmbeddingLength; block++)
        {
            byte[] chunk = SHA256.HashData([.. seed, (byte)block]);
            for (int i = 0; i < 32; i++)
                embedding[block * 32 + i] = chunk[i] / 127.5f - 1f;
        }
        return new FaceQualityResult { Success = true, Embedding = embedding };
    }

    /// <summary>
    /// Cosine similarity as a percentage (0–100, negative similarity counts as 0). Embeddings of
    /// different lengths do not match at all.
    /// </summary>
    public static double CompareEmbeddings(float[] a, float[] b)
    {
        if (a.Length == 0 || a.Length != b.Length) return 0;
        double dot = 0, normA = 0, normB = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        if (normA == 0 || normB == 0) return 0;
        return Math.Max(0, dot / Math.Sqrt(normA * normB)) * 100;
    }

    private static bool IsJpegOrPng(byte[] image) =>
        image is [0xFF, 0xD8, 0xFF, ..] or [0x89, 0x50, 0x4E, 0x47, ..];

    /// <summary>The stand-in holds no model, so there is nothing to release.</summary>
    public void Dispose()
    {
    }
}
