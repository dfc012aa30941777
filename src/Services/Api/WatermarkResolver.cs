using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Resolves watermark tokens against the signed-in student's cached profile.
/// </summary>
public static class WatermarkResolver
{
    /// <summary>
    /// Resolves the stored watermark setting against the signed-in student's
    /// cached profile. Returns null when the watermark is off, no token is
    /// present, or the cached value is blank. Tokens: email, phone,
    /// username/fullname/name.
    /// Offline-safe: the cache path needs no network.
    /// </summary>
    public static async Task<string?> ResolveAsync(bool watermarkEnabled, string? watermarkText)
    {
        if (!watermarkEnabled || string.IsNullOrWhiteSpace(watermarkText))
            return null;

        string? email = null;
        string? userName = null;
        string? phone = null;
        try
        {
            var cached = await Offline.AuthUserCache.LoadAsync();
            if (cached is not null)
            {
                email = cached.Email;
                // Full name takes priority; the user name is the fallback only when the full name
                // is blank.
                userName = string.IsNullOrWhiteSpace(cached.FullName) ? cached.UserName : cached.FullName;
                phone = cached.PhoneNumber;
            }
        }
        catch
        {
            // Tokens resolve empty when the cache cannot be read.
        }

        // Empty entries from input like "email,,phone" are skipped before matching.
        var parts = watermarkText.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var resolved = new List<string>();
        foreach (var part in parts)
        {
            // Tokens that are unknown or resolve blank are left out, so "email, foo" with a cached
            // email yields just the email.
            var value = ResolveToken(part.Trim(), email, userName, phone);
            if (!string.IsNullOrWhiteSpace(value))
                resolved.Add(value!);
        }

        return resolved.Count > 0 ? string.Join(" + ", resolved) : null;
    }

    private static string? ResolveToken(string token, string? email, string? userName, string? phone)
    {
        // Matching ignores case and inner spaces, so "Phone Number" and "PHONENUMBER" both map to
        // phone.
        return token.ToLowerInvariant().Replace(" ", string.Empty) switch
        {
            "email" => email,
            "phone" or "phonenumber" or "mobilenumber" or "mobile" => phone,
            "username" or "fullname" or "name" => userName,
            _ => null,
        };
    }
}
