/*
 * Prepares course content for offline use in per-user, per-content folders under the app data
 * directory. For HLS video it fetches the manifest (switching to the first variant when given a
 * master playlist), settles on an IV, downloads each segment's bytes unchanged with at most six
 * fetches at a time, and writes a rewritten playlist that names local segments. PDFs are streamed
 * to disk with byte-level progress. The directory helpers create folders on demand, and
 * DeleteLocalContent removes the offline folder and a separate scorm_offline folder for the
 * content.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace WelriNix.Maui.Student.Services.Offline;

public static class OfflineContentDownloader
{
    /// <summary>
    /// Size of the SemaphoreSlim that caps simultaneous segment downloads in
    /// DownloadEncryptedHlsAsync.
    /// </summary>
    private const int MaxSegmentConcurrency = 6;

    /// <summary>
    /// Builds offline/{userId}/{courseContentId} under app data and creates it if missing;
    /// CreateDirectory does nothing when the folder already exists.
    /// </summary>
    internal static string ContentDirectory(Guid userId, int courseContentId)
    {
        var dir = Path.Combine(FileSystem.AppDataDirectory, "offline", userId.ToString(), courseContentId.ToString());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// With the default 3 attempts: attempt 1 fails, wait 600 ms; attempt 2 fails, wait 1200 ms;
    /// attempt 3 fails, and the filter is false, so that exception reaches the caller.
    /// </summary>
    private static async Task<string> GetStringWithRetryAsync(HttpClient client, Uri uri, int attempts = 3)
    {
        var attempt = 1;
        while (true)
        {
            try
            {
                return await client.GetStringAsync(uri);
            }
            catch (Exception) when (attempt < attempts)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(600 * attempt));
                attempt += 1;
            }
        }
    }

    /// <summary>
    /// Same retry schedule as GetStringWithRetryAsync, returning the body as bytes.
    /// </summary>
    private static async Task<byte[]> GetBytesWithRetryAsync(HttpClient client, Uri uri, int attempts = 3)
    {
        var attempt = 1;
        while (true)
        {
            try
            {
                return await client.GetByteArrayAsync(uri);
            }
            catch (Exception) when (attempt < attempts)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(600 * attempt));
                attempt += 1;
            }
        }
    }

    /// <summary>
    /// Adds a quality subfolder under the content folder, creating both levels as needed.
    /// </summary>
    internal static string ContentDirectory(Guid userId, int courseContentId, string quality)
    {
        var dir = Path.Combine(ContentDirectory(userId, courseContentId), quality);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Removes a leading "0x" or "0X"; any other string is returned unchanged.
    /// </summary>
    internal static string NormalizeHex(string hex)
    {
        return hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex.Substring(2) : hex;
    }

    /// <summary>
    /// Returns null when a master playlist has no variant line or no IV can be found; otherwise
    /// returns the segment count and the IV without a 0x prefix. Network and file errors are not
    /// caught here.
    /// </summary>
    public static async Task<(int segments, string ivHex)?> DownloadEncryptedHlsAsync(
        string streamUrl,
        string licenseIvHex,
        Guid userId,
        int courseContentId,
        string quality,
        Action<int, int>? onSegmentProgress = null)
    {
        using var httpClient = new HttpClient();

        var manifestText = await GetStringWithRetryAsync(httpClient, new Uri(streamUrl));
        var effectiveManifestUri = new Uri(streamUrl);
        // A master playlist lists variants under #EXT-X-STREAM-INF; only the first is downloaded,
        // whatever the quality argument says.
        if (manifestText.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
        {
            var variantUri = ExtractFirstVariantUri(manifestText, effectiveManifestUri);
            if (variantUri is null)
            {
                return null;
            }

            effectiveManifestUri = variantUri;
            manifestText = await GetStringWithRetryAsync(httpClient, variantUri);
        }

        // The IV passed in takes precedence; the manifest is searched only when it is blank.
        var ivHex = licenseIvHex;
        if (string.IsNullOrWhiteSpace(ivHex))
        {
            // Takes the first IV=0x... attribute found anywhere in the manifest and keeps only the
            // hex digits.
            var ivMatch = Regex.Match(manifestText, @"IV=0x([0-9A-Fa-f]+)");
            if (ivMatch.Success)
            {
                ivHex = ivMatch.Groups[1].Value;
            }
        }

        if (string.IsNullOrWhiteSpace(ivHex))
        {
            return null;
        }

        ivHex = NormalizeHex(ivHex);
        // Relative segment paths resolve against the variant playlist's URI, not the original
        // stream URL.
        var baseUri = effectiveManifestUri;
        var contentDir = ContentDirectory(userId, courseContentId, quality);
        var manifestLines = manifestText.Split('\n');
        // Counts the lines the loop below turns into segment jobs, so the progress total matches
        // the number of callbacks.
        var totalSegments = manifestLines.Count(rawLine =>
        {
            var raw = rawLine.TrimEnd('\r');
            return !string.IsNullOrWhiteSpace(raw) && !raw.StartsWith('#');
        });

        var rewrittenLines = new List<string>();
        var segmentJobs = new List<(int index, Uri uri)>();
        int segmentIndex = 0;
        foreach (var rawLine in manifestLines)
        {
            var raw = rawLine.TrimEnd('\r');
            // #EXT-X-KEY lines are left out of the rewritten playlist; every other tag, comment
            // and blank line is copied through.
            if (raw.StartsWith("#EXT-X-KEY", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith('#'))
            {
                rewrittenLines.Add(raw);
                continue;
            }

            var segmentUri = Uri.TryCreate(raw, UriKind.Absolute, out var absoluteSegment)
                ? absoluteSegment
                : new Uri(baseUri, raw);
            segmentJobs.Add((segmentIndex, segmentUri));
            // Segments are numbered in manifest order; the playlist entry uses segment/{index}.ts,
            // while the file is stored as segment_{index}.ts.enc in the quality folder.
            rewrittenLines.Add($"segment/{segmentIndex}.ts");
            segmentIndex += 1;
        }

        var completed = 0;
        using var segmentGate = new SemaphoreSlim(MaxSegmentConcurrency);
        // If any segment still fails after its retries, WhenAll throws and the playlist below is
        // never written, though segments already saved stay on disk.
        await Task.WhenAll(segmentJobs.Select(async job =>
        {
            await segmentGate.WaitAsync();
            try
            {
                var encryptedBytes = await GetBytesWithRetryAsync(httpClient, job.uri);
                var path = Path.Combine(contentDir, $"segment_{job.index}.ts.enc");
                await File.WriteAllBytesAsync(path, encryptedBytes);
                // Jobs finish concurrently, so the counter is incremented atomically; the callback
                // can run on different threads.
                var done = Interlocked.Increment(ref completed);
                onSegmentProgress?.Invoke(done, totalSegments);
            }
            finally
            {
                segmentGate.Release();
            }
        }));

        var playlistPath = Path.Combine(contentDir, "playlist.m3u8");
        // Lines are joined with '\n' only, since carriage returns were trimmed earlier.
        await File.WriteAllTextAsync(playlistPath, string.Join('\n', rewrittenLines));

        return (segmentIndex, ivHex);
    }

    /// <summary>
    /// Finds the first #EXT-X-STREAM-INF tag and returns the next non-blank line, resolved against
    /// baseUri when not absolute; null when no tag is followed by such a line.
    /// </summary>
    private static Uri? ExtractFirstVariantUri(string masterPlaylistText, Uri baseUri)
    {
        var lines = masterPlaylistText.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (!line.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            for (var j = i + 1; j < lines.Length; j++)
            {
                var candidate = lines[j].TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                return Uri.TryCreate(candidate, UriKind.Absolute, out var absolute)
                    ? absolute
                    : new Uri(baseUri, candidate);
            }
        }

        return null;
    }

    public static async Task<string> DownloadPdfAsync(
        string pdfStreamUrl,
        Guid userId,
        int courseContentId,
        Action<long, long>? onByteProgress = null)
    {
        // Unlike the HLS path, this client has a 90-second timeout and no retries.
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        var contentDir = ContentDirectory(userId, courseContentId);
        var localPdfPath = Path.Combine(contentDir, "document.pdf");
        // ResponseHeadersRead returns once headers arrive, so the body can be copied in chunks
        // instead of buffered whole.
        using var response = await httpClient.GetAsync(pdfStreamUrl, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            string responseSnippet;
            try
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                // Keeps at most 300 characters of the error body for the exception message; a
                // failure reading it leaves the snippet empty.
                responseSnippet = responseBody.Length > 300 ? responseBody.Substring(0, 300) : responseBody;
            }
            catch (Exception)
            {
                responseSnippet = string.Empty;
            }

            throw new HttpRequestException($"pdf-stream returned {(int)response.StatusCode} {response.StatusCode}. {responseSnippet}");
        }

        // Without a Content-Length header the progress callback receives -1 as the total.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        await using var sourceStream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create overwrites any earlier document.pdf for this content.
        await using var destinationStream = new FileStream(localPdfPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        long totalRead = 0;
        int bytesRead;
        // Copies in 80 KB chunks and reports the running byte count after each write.
        while ((bytesRead = await sourceStream.ReadAsync(buffer)) > 0)
        {
            await destinationStream.WriteAsync(buffer.AsMemory(0, bytesRead));
            totalRead += bytesRead;
            onByteProgress?.Invoke(totalRead, totalBytes);
        }

        return localPdfPath;
    }

    /// <summary>
    /// Decrypts the whole buffer in one call; a wrong key or IV usually shows up as a padding
    /// error, thrown as a CryptographicException.
    /// </summary>
    internal static byte[] DecryptAes128Cbc(byte[] ciphertext, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
    }

    public static void DeleteLocalContent(Guid userId, int courseContentId)
    {
        try
        {
            // Same path as ContentDirectory but without creating it, so every quality folder and
            // the PDF go together.
            var dir = Path.Combine(FileSystem.AppDataDirectory, "offline", userId.ToString(), courseContentId.ToString());
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
            // The SCORM folder is keyed by content id only, so it is removed for all users of this
            // device.
            var scormDir = Path.Combine(FileSystem.AppDataDirectory, "scorm_offline", courseContentId.ToString());
            if (Directory.Exists(scormDir))
            {
                Directory.Delete(scormDir, recursive: true);
            }
        }
        catch (Exception)
        {
            // best-effort cleanup
        }
    }
}
