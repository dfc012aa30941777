namespace WelriNix.Maui.Student.Services.Offline;

using WelriNix.Maui.Student.Services.Api;

/// <summary>
/// End-to-end offline download for one piece of content:
/// <list type="number">
///   <item><description>
///     <b>Video / audio</b> — acquire a license, then pull the selected HLS
///     rendition into the per-user content folder and keep the wrapped key.
///     Each rendition has its own IV; we store one
///     <c>OfflineDownloadRecord</c> per content with a quality→IV/segment-count map.
///   </description></item>
///   <item><description>
///     <b>PDF / document</b> — fetch the playback token and pull the raw document
///     bytes; nothing to decrypt.
///   </description></item>
/// </list>
/// </summary>
public class OfflineDownloadManager
{
    /// <summary>
    /// Lower-case quality labels in preferred display order. Anything not in this
    /// list is appended after these (so unusual renditions still show up).
    /// </summary>
    private static readonly string[] KnownQualityRank = { "1080p", "720p", "480p", "360p", "240p", "144p" };

    /// <summary>
    /// Gets the available quality labels for a content source.
    /// Order: 1080p → 720p → 480p → 360p → 240p → 144p. Renditions not in the
    /// known list are appended in server-defined order so unexpected labels
    /// still appear. Each entry is a short label like "1080p" / "720p".
    /// </summary>
    public async Task<List<string>> GetAvailableQualitiesAsync(int courseContentId)
    {
        (bool ok, _, ContentPlaybackDto? playback) = await _coursesApi.GetContentPlaybackAsync(courseContentId);
        // A failed call and a missing or empty map both give an empty list, so callers can't tell
        // "no qualities" from "couldn't load".
        Dictionary<string, string>? qualityUrls = playback?.QualityUrls;
        if (!ok || qualityUrls is null || qualityUrls.Count == 0)
        {
            return new List<string>();
        }

        List<string> ordered = new();
        foreach (string name in KnownQualityRank)
        {
            // Known labels are matched exactly; "1080P" misses here and is only added later in map
            // order.
            if (qualityUrls.TryGetValue(name, out string? url) && !string.IsNullOrWhiteSpace(url))
            {
                ordered.Add(name);
            }
        }

        foreach (KeyValuePair<string, string> pair in qualityUrls)
        {
            // The "index" entry is never offered as a choice, and Contains stops a known label
            // from appearing twice.
            if (pair.Key == "index" || ordered.Contains(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)) continue;
            ordered.Add(pair.Key);
        }

        return ordered;
    }
    /// <summary>
    /// Whether a download is currently running on this device. Only one download
    /// may run at a time.
    /// </summary>
    public static bool IsDownloadRunning => _downloadGate.CurrentCount == 0;

    /// <summary>Downloads a content for offline use; reports progress via <paramref name="onProgress"/>.</summary>
    public async Task<(bool Success, string? ErrorMessage)> DownloadAsync(
        Guid userId,
        int courseContentId,
        string contentType,
        string courseId,
        string title,
        Action<string>? onProgress = null,
        bool? watermarkEnabled = null,
        string? watermarkText = null,
        string? preferredQuality = null)
    {
        /*
         * Only one download runs at a time. If another one holds the gate,
         * tell the user and wait for it to finish.
         */
        if (!await _downloadGate.WaitAsync(0))
        {
            // Progress is reported before blocking, so the caller sees why nothing moves while the
            // other download holds the gate.
            onProgress?.Invoke("Waiting for the current download to finish…");
            await _downloadGate.WaitAsync();
        }

        // Every path past this point, early returns included, releases the gate in finally;
        // returns placed before the try would leave it held forever.
        try
        {
            // Normalising here means "PDF" and " Video " match the branches below and are stored
            // in this form.
            string type = contentType.Trim().ToLowerInvariant();
            string? localPath = null, wrappedKeyBase64 = null, primaryIvHex = null, qualitiesJson = null, defaultQuality = null;
            int primarySegmentCount = 0;
            /*
             * License is acquired inside the video/audio branch. PDFs never need
             * a license (no key).
             */
            OfflineLicenseDto? acquiredLicense = null;

            // Documents take no license, so the record's license id is empty and its expiry and
            // revalidation fall back to the 30 and 7 day defaults.
            if (type == "pdf")
            {
                onProgress?.Invoke("Downloading document…");
                (bool ok, string? message, ContentPlaybackDto? playback) = await _coursesApi.GetContentPlaybackAsync(courseContentId);
                if (!ok || playback is null || string.IsNullOrWhiteSpace(playback.PdfViewToken))
                {
                    return (false, message ?? "Couldn't load this document for download.");
                }

                /*
                 * The view token is escaped into the backend's PDF stream URL.
                 */
                string viewUrl = "https://app.example/api/playback/pdf-stream/" + Uri.EscapeDataString(playback.PdfViewToken);

                localPath = await OfflineContentDownloader.DownloadPdfAsync(viewUrl, userId, courseContentId,
                    (b, t) => onProgress?.Invoke($"Downloading document…{(t > 0 ? $" {(int)(100.0 * b / t)}%" : string.Empty)} ({FormatBytes(b)}{(t > 0 ? " / " + FormatBytes(t) : string.Empty)})"));
            }
            else if (type == "video" || type == "audio")
            {
                onProgress?.Invoke("Requesting license…");
                (bool licenseOk, string? licenseMessage, OfflineLicenseDto? license) = await _drmApi.AcquireLicenseAsync(courseContentId);
                if (!licenseOk || license is null)
                {
                    return (false, licenseMessage ?? "Couldn't get a download license for this content.");
                }
                // Kept before the key check so the record fields read from the license the server
                // actually returned.
                acquiredLicense = license;
                if (string.IsNullOrWhiteSpace(license.WrappedKey))
                {
                    return (false, "This content can't be downloaded (no encryption key available).");
                }

                onProgress?.Invoke("Preparing download…");
                (bool playbackOk, string? playbackMessage, ContentPlaybackDto? playback) = await _coursesApi.GetContentPlaybackAsync(courseContentId);
                if (!playbackOk || playback is null || string.IsNullOrWhiteSpace(playback.StreamUrl))
                {
                    return (false, playbackMessage ?? "Couldn't load this content for download.");
                }

                /*
                 * Pick the rendition to download:
                 *  - Caller supplied a quality (e.g. "720p") → pull that one only.
                 *  - No quality supplied (or not found) → 720p when it's available,
                 *    else the first usable rendition.
                 */
                Dictionary<string, string>? qualityUrls = playback.QualityUrls;
                // Starts as the single stream URL under "default"; it is replaced only when the
                // quality map has a non-blank URL.
                string? masterUrl = playback.StreamUrl, selectedQuality = "default";
                if (qualityUrls is not null && qualityUrls.Count > 0)
                {
                    List<KeyValuePair<string, string>> usableQualities = qualityUrls
                        .Where(pair => !string.IsNullOrWhiteSpace(pair.Value)).ToList();
                    if (usableQualities.Count > 0)
                    {
                        KeyValuePair<string, string> chosen;
                        if (!string.IsNullOrWhiteSpace(preferredQuality))
                        {
                            // An unknown preferred label leaves chosen as default, whose Value is
                            // null, so the 720p fallback below takes over silently.
                            chosen = usableQualities.FirstOrDefault(pair => pair.Key == preferredQuality);
                        }
                        else
                        {
                            chosen = default;
                        }

                        // A KeyValuePair is a struct, so "not found" shows up as a null Value
                        // rather than a null pair.
                        if (string.IsNullOrWhiteSpace(chosen.Value))
                        {
                            chosen = usableQualities.FirstOrDefault(pair => pair.Key == "720p");
                        }

                        if (string.IsNullOrWhiteSpace(chosen.Value))
                        {
                            // Map order decides the last resort, so it is not guaranteed to be the
                            // best quality.
                            chosen = usableQualities[0];
                        }
                        selectedQuality = chosen.Key;
                        masterUrl = chosen.Value;
                    }
                    /*
                     * else: qualityUrls produced nothing usable — fall back to the
                     * single stream URL under the "default" label.
                     */
                }

                (int segmentCount, string ivHex)? result = await OfflineContentDownloader.DownloadEncryptedHlsAsync(
                    masterUrl, license.Iv, userId, courseContentId, selectedQuality,
                    (completed, total) => onProgress?.Invoke($"Downloading… {(total > 0 ? (int)(100.0 * completed / total) : 0)}% ({completed}/{total} segments)"));
                // A null result means the IV couldn't be resolved; nothing is recorded and the
                // user sees the IV message.
                if (result is null)
                {
                    return (false, "Download failed — couldn't determine the decryption IV for this content.");
                }

                // This stores the content folder, not the rendition folder; LocalContentExists
                // looks per quality through QualitiesJson.
                localPath = OfflineContentDownloader.ContentDirectory(userId, courseContentId);
                wrappedKeyBase64 = license.WrappedKey;
                primarySegmentCount = result.Value.segmentCount;
                primaryIvHex = result.Value.ivHex;
                defaultQuality = selectedQuality;
                // Only the downloaded rendition goes into the map, so a record always lists
                // exactly one quality after this method.
                Dictionary<string, OfflineQualityInfo> qualitiesMap = new()
                {
                    [selectedQuality ?? "default"] = new OfflineQualityInfo
                    {
                        IvHex = result.Value.ivHex,
                        SegmentCount = result.Value.segmentCount,
                    },
                };
                qualitiesJson = OfflineQualityInfoJson.Serialize(qualitiesMap);
            }
            else
            {
                return (false, "This content type can't be downloaded.");
            }

            // Guards the PDF branch, where the downloader may return null or empty without
            // throwing.
            if (string.IsNullOrWhiteSpace(localPath))
            {
                return (false, "Download failed — couldn't save this content locally.");
            }

            // The record is written only after the files exist, so a failed download leaves no
            // index row claiming content.
            await OfflineDownloadIndex.SaveOrUpdateAsync(new OfflineDownloadRecord
            {
                UserId = userId,
                CourseContentId = courseContentId,
                ContentType = type,
                CourseId = courseId,
                Title = title,
                LicenseId = acquiredLicense?.LicenseId?.ToString() ?? string.Empty,
                LocalPath = localPath,
                WrappedKey = wrappedKeyBase64,
                IvHex = primaryIvHex,
                SegmentCount = primarySegmentCount,
                QualitiesJson = qualitiesJson,
                DefaultQuality = defaultQuality,
                ExpiresAt = acquiredLicense?.ExpiresAt ?? DateTimeOffset.Now.AddDays(30),
                RevalidateBy = acquiredLicense?.RevalidateBy ?? DateTimeOffset.Now.AddDays(7),
                DownloadedAt = DateTimeOffset.Now,
                WatermarkEnabled = watermarkEnabled ?? acquiredLicense?.WatermarkEnabled ?? false,
                WatermarkText = watermarkText ?? acquiredLicense?.WatermarkText,
            });

            return (true, null);
        }
        catch (Exception ex)
        {
            // TaskCanceledException is what HttpClient throws on timeout, so it gets a connection
            // hint; other errors pass their own message through.
            return (false, $"Couldn’t download this content. {(ex is TaskCanceledException ? "The download timed out. Please check your connection and try again." : ex.Message)}");
        }
        finally
        {
            // Static gate, so the one-at-a-time rule holds across every instance of this class.
            _downloadGate.Release();
        }
    }

    private readonly OfflineDrmApiService _drmApi = new();
    private readonly CoursesApiService _coursesApi = new();
    /// <summary>
    /// Capacity 1 with one permit: CurrentCount of 0 is what IsDownloadRunning reads as "busy".
    /// </summary>
    private static readonly SemaphoreSlim _downloadGate = new(1, 1);

    /// <summary>Whether a downloaded item still has its content on disk.</summary>
    public async Task<bool> IsDownloadedAsync(Guid userId, int courseContentId)
    {
        OfflineDownloadRecord? record = await OfflineDownloadIndex.FindAsync(userId, courseContentId);
        // An expired row counts as not downloaded even when its files are still on disk.
        return record is not null && LocalContentExists(record) && record.ExpiresAt > DateTimeOffset.Now;
    }

    public static bool LocalContentExists(OfflineDownloadRecord record)
    {
        if (record.ContentType.Trim().ToLowerInvariant() is "pdf" or "scorm")
        {
            return File.Exists(record.LocalPath);
        }

        // Rows with a quality map are checked per rendition; rows without one use LocalPath and
        // SegmentCount directly.
        if (!string.IsNullOrWhiteSpace(record.QualitiesJson))
        {
            Dictionary<string, OfflineQualityInfo> qualities = OfflineQualityInfoJson.Deserialize(record.QualitiesJson);
            // One rendition with its first segment on disk is enough; later segments are not
            // checked.
            return qualities.Count > 0
                && qualities.Any(pair => pair.Value.SegmentCount > 0 && File.Exists(Path.Combine(OfflineContentDownloader.ContentDirectory(record.UserId, record.CourseContentId, pair.Key), "segment_0.ts.enc")));
        }

        return record.SegmentCount > 0
            && File.Exists(Path.Combine(record.LocalPath, "segment_0.ts.enc"));
    }

    /// <summary>
    /// Whether a video/audio stream is <i>playable</i> on this device: the device
    /// key must be able to unwrap the stored content key.
    /// <para>
    /// PDFs, SCORM rows (whose WrappedKey holds the package key as plain hex) and rows without a
    /// wrapped key carry no device-wrapped key, so they count as playable.
    /// </para>
    /// </summary>
    public static async Task<bool> CanPlayOnThisDeviceAsync(OfflineDownloadRecord record)
    {
        // The key only has to unwrap here; whether it decrypts the content isn't tested.
        if (record.ContentType.Trim().ToLowerInvariant() is "pdf" or "scorm" || string.IsNullOrWhiteSpace(record.WrappedKey))
        {
            return true;
        }

        return (await DeviceKeyService.UnwrapKeyAsync(record.WrappedKey)) is not null;
    }

    public Task<OfflineDownloadRecord?> GetRecordAsync(Guid userId, int courseContentId)
    {
        return OfflineDownloadIndex.FindAsync(userId, courseContentId);
    }

    /// <summary>Removes the downloaded content and its index record.</summary>
    public async Task DeleteAsync(Guid userId, int courseContentId)
    {
        // Files are removed before the row, so a failure between the two leaves a row that
        // LocalContentExists reports as missing.
        OfflineContentDownloader.DeleteLocalContent(userId, courseContentId);
        await OfflineDownloadIndex.RemoveAsync(userId, courseContentId);
    }

    /// <summary>Human-readable byte count for progress text ("1.4 MB" / "560 KB").</summary>
    private static string FormatBytes(long bytes)
    {
        // One decimal at most: 1,468,006 bytes gives "1.4 MB", 573,440 gives "560 KB".
        if (bytes >= 1024L * 1024L) return $"{bytes / (1024.0 * 1024.0):0.#} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes} B";
    }
}
