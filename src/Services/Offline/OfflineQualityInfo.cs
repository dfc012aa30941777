namespace WelriNix.Maui.Student.Services.Offline;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Per-rendition encryption metadata. Each HLS rendition has its own IV, so a
/// download record keeps a map of quality → this metadata.
/// </summary>
public class OfflineQualityInfo
{
    public string IvHex { get; set; } = string.Empty;
    public int SegmentCount { get; set; }
}

public static class OfflineQualityInfoJson
{
    /// <summary>Serialize the quality map to the JSON blob we persist alongside the index row.</summary>
    public static string Serialize(Dictionary<string, OfflineQualityInfo> qualities)
    {
        return JsonSerializer.Serialize(qualities);
    }

    /// <summary>Deserialize the quality map; an empty map is returned for empty/invalid input.</summary>
    public static Dictionary<string, OfflineQualityInfo> Deserialize(string? json)
    {
        // Rows without a map give an empty dictionary, which callers treat as "use the
        // single-quality fields".
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, OfflineQualityInfo>();
        try
        {
            // Malformed JSON is swallowed into an empty map rather than failing the existence
            // check.
            return JsonSerializer.Deserialize<Dictionary<string, OfflineQualityInfo>>(json) ?? new();
        }
        catch (Exception)
        {
            return new Dictionary<string, OfflineQualityInfo>();
        }
    }
}
