/*
 * Calls the backend's proctoring endpoints to save and read the enrollment identity, upload exam
 * snapshots and sync session history, and downloads the stored reference photo and face signature.
 * The four authenticated calls follow one pattern: read the token from secure storage, set it as
 * the Bearer header on the shared client, send, try to parse an ApiResponse envelope, and turn
 * each failure into a (false, message, null) tuple. The two downloads use their own short-lived
 * client without that header. Every method catches all exceptions, so callers check Success and
 * show Message rather than handling throws.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WelriNix.Maui.Student.Services.Hybrid;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Services.Api;

public class ProctoringApiService
{
    /// <summary>
    /// Web defaults write camelCase property names and match properties case-insensitively on read;
    /// used for every request and response body here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One client per service instance; the authenticated methods overwrite its default
    /// Authorization header before each request, so the header stays set for later calls on this
    /// instance.
    /// </summary>
    private readonly HttpClient _httpClient;

    public ProctoringApiService()
    {
        // Relative paths such as api/proctoring/sync resolve against BaseAddress; a request that
        // runs past 30 seconds is cancelled and ends in the outer catch with the connection
        // message.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://app.example/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>Authenticated caller saves their own enrollment signature + photo.</summary>
    public async Task<(bool Success, string Message, ProctoringIdentityDto? Data)> SaveProctoringIdentityAsync(
        string signatureBase64, string photoBase64)
    {
        try
        {
            var tokenStorage = new SecureTokenStorageService();
            // A null or whitespace token counts as signed out and returns before any request is
            // sent.
            var token = await tokenStorage.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.", null);

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var request = new SaveProctoringIdentityRequest
            {
                SignatureBase64 = signatureBase64,
                PhotoBase64 = photoBase64
            };

            using var response = await _httpClient.PostAsJsonAsync("api/auth/me/proctoring-identity", request, JsonOptions);

            ApiResponse<ProctoringIdentityDto>? body = null;
            // Parsing is isolated so a body that is empty or not JSON, such as an error page, just
            // leaves body null and falls through to the status-code message below.
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<ProctoringIdentityDto>>(JsonOptions); } catch { }

            // All three checks must pass: HTTP success, a parsed envelope, and its Success flag.
            // The server's Message wins when present; otherwise a 500 with no usable body reads
            // "Couldn't save proctoring identity (500)."
            if (!response.IsSuccessStatusCode || body == null || !body.Success)
                return (false, body?.Message ?? $"Couldn't save proctoring identity ({(int)response.StatusCode}).", null);

            return (true, body.Message, body.Data);
        }
        catch (Exception)
        {
            // Any thrown error, whether DNS, TLS, a timeout or an exception from token storage,
            // ends here with the same generic connection message.
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>Authenticated caller reads back their own enrollment record (null data = not enrolled yet).</summary>
    public async Task<(bool Success, string Message, ProctoringIdentityDto? Data)> GetProctoringIdentityAsync()
    {
        try
        {
            var tokenStorage = new SecureTokenStorageService();
            var token = await tokenStorage.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.", null);

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await _httpClient.GetAsync("api/auth/me/proctoring-identity");

            ApiResponse<ProctoringIdentityDto>? body = null;
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<ProctoringIdentityDto>>(JsonOptions); } catch { }

            if (!response.IsSuccessStatusCode || body == null || !body.Success)
                return (false, body?.Message ?? $"Couldn't load proctoring identity ({(int)response.StatusCode}).", null);

            // On success Data may still be null, which this method passes through for the caller
            // to treat as not yet enrolled.
            return (true, null, body.Data);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Uploads one periodic exam snapshot for the given client session and returns the stored image URL.
    /// </summary>
    public async Task<(bool Success, string Message, string? SnapshotUrl)> UploadSnapshotAsync(
        string imageBase64,
        Guid clientSessionId)
    {
        try
        {
            var tokenStorage = new SecureTokenStorageService();
            var token = await tokenStorage.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.", null);

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var request = new ProctoringSnapshotRequest
            {
                ImageBase64 = imageBase64,
                ClientSessionId = clientSessionId
            };

            using var response = await _httpClient.PostAsJsonAsync("api/proctoring/snapshot", request, JsonOptions);

            ApiResponse<ProctoringSnapshotResponse>? body = null;
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<ProctoringSnapshotResponse>>(JsonOptions); } catch { }

            if (!response.IsSuccessStatusCode || body == null || !body.Success)
                return (false, body?.Message ?? $"Snapshot upload failed ({(int)response.StatusCode}).", null);

            // A successful upload can still yield a null URL when the envelope carries no data or
            // no Url.
            return (true, null, body.Data?.Url);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Pushes this device's full local proctoring history for one attempt (sessions + every
    /// event, identified by stable client-generated GUIDs so it's safe to retry/dedupe).
    /// </summary>
    public async Task<(bool Success, string Message, ProctoringSyncResponse? Data)> SyncSessionAsync(
        ProctoringSessionSyncDto session)
    {
        try
        {
            var tokenStorage = new SecureTokenStorageService();
            var token = await tokenStorage.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.", null);

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // The endpoint takes a list, so the single session is sent as a one-item batch.
            var request = new ProctoringSyncRequest
            {
                Sessions = new List<ProctoringSessionSyncDto> { session }
            };

            using var response = await _httpClient.PostAsJsonAsync("api/proctoring/sync", request, JsonOptions);

            ApiResponse<ProctoringSyncResponse>? body = null;
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<ProctoringSyncResponse>>(JsonOptions); } catch { }

            if (!response.IsSuccessStatusCode || body == null || !body.Success)
                return (false, body?.Message ?? $"Sync failed ({(int)response.StatusCode}).", null);

            return (true, null, body.Data);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Downloads a photo URL directly with a separate client, without a Bearer token, and saves it
    /// to the cache directory. Returns the saved local file path.
    /// </summary>
    public async Task<(bool Success, string Message, string? LocalPath)> DownloadReferencePhotoAsync(string photoUrl)
    {
        try
        {
            // A fresh client with no BaseAddress and no Authorization header, so photoUrl must be
            // absolute; a relative URL throws and lands in the catch below.
            using var downloadClient = new HttpClient(new ApiLoggingHandler());
            using var response = await downloadClient.GetAsync(photoUrl);

            if (!response.IsSuccessStatusCode)
                return (false, $"Couldn't download your reference photo ({(int)response.StatusCode}).", null);

            var bytes = await response.Content.ReadAsByteArrayAsync();

            // The N format gives 32 hex digits with no dashes, so each call writes a new, uniquely
            // named file rather than overwriting an earlier download.
            var localPath = Path.Combine(FileSystem.CacheDirectory, $"proctoring_ref_{Guid.NewGuid():N}.jpg");
            await File.WriteAllBytesAsync(localPath, bytes);

            return (true, null, localPath);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server to download your reference photo.", null);
        }
    }

    /// <summary>
    /// Fetches the stored reference signature file (base64-encoded JSON) and deserializes it
    /// into a FaceSignature. No Bearer token needed.
    /// </summary>
    public async Task<(bool Success, string Message, FaceSignature? Data)> DownloadReferenceSignatureAsync(string signatureUrl)
    {
        try
        {
            using var downloadClient = new HttpClient(new ApiLoggingHandler());
            using var response = await downloadClient.GetAsync(signatureUrl);

            if (!response.IsSuccessStatusCode)
                return (false, $"Couldn't download your reference signature ({(int)response.StatusCode}).", null);

            // Trimmed so leading whitespace cannot hide a leading '<' from the check below.
            var fileText = (await response.Content.ReadAsStringAsync()).Trim();

            // A bad/corrupted stored URL can resolve to an HTML error page instead of JSON — catch
            // that up front rather than failing as a misleading "malformed JSON" further down.
            if (fileText.StartsWith("<", StringComparison.Ordinal))
                return (false, "The server returned an invalid reference signature URL (looks like a broken storage link, not your data). This needs to be fixed on the server side.", null);

            try
            {
                // Two layers: the text is base64, decoded to bytes that are then parsed as UTF-8
                // JSON. Bad base64 or bad JSON both throw into the inner catch, and a JSON literal
                // null deserializes to null and gets the invalid-data message.
                var signature = JsonSerializer.Deserialize<FaceSignature>(System.Convert.FromBase64String(fileText), JsonOptions);
                return signature == null
                    ? (false, "Your reference signature data is invalid. Please re-enroll in Settings > Security.", null)
                    : (true, null, signature);
            }
            catch (Exception)
            {
                // Kept apart from the outer catch so a decoding problem reads as bad stored data,
                // not as a network failure.
                return (false, "Your reference signature data is in an unexpected format — likely from an older enrollment. Please re-enroll in Settings > Security.", null);
            }
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server to download your reference signature.", null);
        }
    }
}
