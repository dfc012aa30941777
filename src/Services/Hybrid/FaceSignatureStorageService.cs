/*
 * Keeps one FaceSignature on disk as JSON encoded in base64, in a single fixed file under the app
 * data directory. SaveAsync overwrites that file, LoadAsync reads it back, and Exists and Delete
 * check or remove it; every call resolves the same path.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Services.Hybrid;

/// <summary>
/// FaceSignatureStorageService — Mac build only. Persists the face signature
/// as a base64 JSON blob in the app's data directory.
/// </summary>
public class FaceSignatureStorageService
{
    private static string FilePath =>
        Path.Combine(FileSystem.AppDataDirectory, "face_signature.b64");

    public bool Exists() => File.Exists(FilePath);

    public async Task SaveAsync(FaceSignature signature)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(signature);
        var b64 = Convert.ToBase64String(json);
        await File.WriteAllTextAsync(FilePath, b64);
        // Records the saved path in the crash log by wrapping it in an Exception; nothing is
        // thrown.
        CrashLogger.Log(new Exception("Signature saved to: " + FilePath), "FaceSignatureStorage");
    }

    public async Task<FaceSignature?> LoadAsync()
    {
        if (!File.Exists(FilePath)) return null;
        // Errors reading the file propagate, while bad base64 or JSON below is turned into null.
        var b64 = await File.ReadAllTextAsync(FilePath);
        try
        {
            var json = Convert.FromBase64String(b64);
            return JsonSerializer.Deserialize<FaceSignature>(json);
        }
        catch (Exception) { return null; }
    }

    public void Delete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
