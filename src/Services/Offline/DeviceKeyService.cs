namespace WelriNix.Maui.Student.Services.Offline;

using System.Security.Cryptography;

/// <summary>
/// The device's RSA key pair (2048 bits; the private key as PKCS#8 base64 in SecureStorage). Its
/// public key (SubjectPublicKeyInfo PEM) is registered with the device; an offline licence's
/// <c>wrappedKey</c> is the AES-128 content key encrypted to it with RSA-OAEP-SHA256
/// (<c>wrapAlg</c> "RSA-OAEP-256"), so only this device can unwrap it.
/// </summary>
public static class DeviceKeyService
{
    private const string PrivateKeyStorageKey = "welrinix_device_rsa_private_key";
    private static readonly SemaphoreSlim Lock = new(1, 1);

    /// <summary>The public key PEM, creating and storing the key pair on first use.</summary>
    public static async Task<string> EnsurePublicKeyPemAsync()
    {
        // Serialised so two first calls can't each create and store a different key pair.
        await Lock.WaitAsync();
        try
        {
            RSA? existing = await LoadAsync();
            using RSA rsa = existing ?? RSA.Create(2048);
            if (existing is null)
            {
                await SecureStorage.Default.SetAsync(PrivateKeyStorageKey, Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()));
            }
            return rsa.ExportSubjectPublicKeyInfoPem();
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>
    /// The content key wrapped to this device, or null when there is no key pair or the wrap
    /// was made for another key (the download then can't play here).
    /// </summary>
    public static async Task<byte[]?> UnwrapKeyAsync(string wrappedKeyBase64)
    {
        try
        {
            using RSA? rsa = await LoadAsync();
            return rsa?.Decrypt(Convert.FromBase64String(wrappedKeyBase64), RSAEncryptionPadding.OaepSHA256);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<RSA?> LoadAsync()
    {
        string? stored = await SecureStorage.Default.GetAsync(PrivateKeyStorageKey);
        if (string.IsNullOrEmpty(stored)) return null;
        RSA rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(stored), out _);
        return rsa;
    }
}
