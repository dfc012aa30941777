/*
 * Opens a downloaded course item from local storage and runs it through a chain of offline checks
 * before handing it to a player view. It first rejects a missing file, an expired record or a
 * device mismatch. It then revalidates the license when online and applies the watch-time,
 * open-count and device-lease limits, seeding local caches from the server when reachable. Limit
 * values come from the persisted download record first and the cached course access second. The
 * content type then selects a SCORM, PDF or video/audio view, placed in MediaHost. Player close
 * callbacks and the back tap pop the page; leaving it resets screen-capture protection.
 */
using System.Text.Json;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages;

/// <summary>
/// Plays a file the student has downloaded for offline use, reading it from local
/// storage. The watermark and the opens / watch-time limits come from the
/// <see cref="OfflineDownloadRecord"/> persisted at download time, falling back to
/// the cached course access. Video and audio play through the video player, PDFs
/// through the PDF viewer and SCORM packages through the SCORM player.
/// </summary>
public partial class DownloadedContentPlayerPage : ContentPage
{
    /// <summary>
    /// Source of the local path, expiry, license, user/course/content ids and the download-time
    /// limits used by every check below.
    /// </summary>
    private readonly OfflineDownloadRecord _record;

    /// <summary>
    /// Queried only when connected, to decide whether this device may use the course's access row.
    /// </summary>
    private readonly PlaybackLeaseService _leaseService = new();
    // Used to seed the open/watch-time caches from the server on open when online.
    private readonly VideoInteractionApiService _analyticsApi = new();
    // Used to revalidate the offline license at open time.
    private readonly OfflineDrmApiService _drmApi = new();

    /// <summary>
    /// Content opening starts here, before the page is shown. Failures surface through ShowError or
    /// alerts rather than the constructor.
    /// </summary>
    public DownloadedContentPlayerPage(OfflineDownloadRecord record)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);

        _record = record;
        // Blank or whitespace titles fall back to a generic label.
        TitleLabel.Text = string.IsNullOrWhiteSpace(record.Title) ? "Downloaded content" : record.Title;

        // Not awaited, so the constructor returns immediately. Exceptions inside are caught by the
        // method's outer handler and turned into an error message.
        OpenContentAsync();
    }

    /// <summary>
    /// Checks run in a fixed order and each failing check returns early. A later check never runs
    /// once an earlier one has shown an error or popped the page.
    /// </summary>
    private async Task OpenContentAsync()
    {
        try
        {
            // Verify the on-disk file is still there before trying to play it.
            if (!OfflineDownloadManager.LocalContentExists(_record))
            {
                ShowError("This downloaded file is missing from local storage. Try deleting and re-downloading it from Downloads.");
                return;
            }

            // Compared against the current local time; a record expiring exactly now already
            // counts as expired.
            if (_record.ExpiresAt <= DateTimeOffset.Now)
            {
                ShowError("This download has expired. Delete it from Downloads and download it again to keep watching offline.");
                return;
            }

            // The file is bound to the device it was downloaded on.
            if (!await OfflineDownloadManager.CanPlayOnThisDeviceAsync(_record))
            {
                ShowError("This download can't be played on this device. Downloads are tied to the device they were downloaded on — delete it from Downloads and download it again here to watch it on this device.");
                return;
            }

            // Revalidate the offline license while connected. An explicit non-valid status
            // removes the local file and shows a message; any failure keeps the local license.
            if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet &&
                !string.IsNullOrWhiteSpace(_record.LicenseId))
            {
                // Any exception here is only logged and opening continues, so a revalidation call
                // that throws does not block playback.
                try
                {
                    var (reachable, _msg, status) = await _drmApi.RevalidateAsync(_record.LicenseId);
                    // Trimmed and lower-cased so a status such as " Revoked" still matches below;
                    // a missing status yields null and matches nothing.
                    var code = status?.Status?.Trim().ToLowerInvariant();
                    // Only acts when the server was reached and returned one of four statuses; any
                    // other result leaves the local file untouched.
                    if (reachable && (code == "revoked" || code == "expired" ||
                                      code == "wrong_device" || code == "not_found"))
                    {
                        // "not_found" has no case of its own and gets the default wording.
                        var msg = code switch
                        {
                            "revoked"      => "This download is no longer authorised on this device (it was cleared or moved to another device). Delete it from Downloads and download it again here to keep watching.",
                            "expired"      => "This download has expired. Delete it from Downloads and download it again to keep watching offline.",
                            "wrong_device" => "This download belongs to another device. Delete it from Downloads and download it again here to watch it on this device.",
                            _              => "This download could not be verified. Delete it from Downloads and download it again to keep watching.",
                        };
                        // The local copy is deleted before the message is shown. A deletion
                        // failure is logged but the error is still shown.
                        try { await new OfflineDownloadManager().DeleteAsync(_record.UserId, _record.CourseContentId); }
                        catch (Exception delEx) { CrashLogger.Log(delEx, "DownloadedContentPlayerPage.RevokedCleanup"); }
                        ShowError(msg);
                        return;
                    }
                }
                catch (Exception revEx) { CrashLogger.Log(revEx, "DownloadedContentPlayerPage.Revalidate"); }
            }

            var type = _record.ContentType.Trim().ToLowerInvariant();
            var watermark = await WatermarkResolver.ResolveAsync(_record.WatermarkEnabled, _record.WatermarkText);

            // ---------- Watchtime / openings limits (offline) ----------
            // The limits come from the record persisted at download time, falling back
            // to the last-known cached course access.
            var cachedAccess = (await MyCoursesCache.LoadAsync(_record.UserId))?.FirstOrDefault(c => c.CourseId == _record.CourseId);
            // For string limits, a whitespace-only record value falls through to the cached
            // access. For nullable numbers, only null does. Example: record OpensType "" with
            // cache "Limited" gives "Limited".
            var effWatchtimeType = !string.IsNullOrWhiteSpace(_record.WatchtimeType) ? _record.WatchtimeType : cachedAccess?.WatchtimeType;
            var effWatchTimeFactor = _record.WatchTimeFactor ?? cachedAccess?.WatchTimeFactor;
            var effOpensType = !string.IsNullOrWhiteSpace(_record.OpensType) ? _record.OpensType : cachedAccess?.OpensType;
            var effOpens = _record.Opens ?? cachedAccess?.Opens;
            var effAccessId = _record.UserCourseAccessId ?? cachedAccess?.Id;
            // Casting defaults to allowed when there is no cached access row.
            var effAllowCasting = cachedAccess?.AllowCasting ?? true;

            // Parse the formatted allowed-duration string into hours.
            var dur = !string.IsNullOrWhiteSpace(_record.TotalAllowedDurationFormatted) ? _record.TotalAllowedDurationFormatted : cachedAccess?.TotalAllowedDurationFormatted;
            // A parsable positive duration string overrides this numeric value.
            var effAllowedHours = _record.TotalAllowedDurationHours ?? cachedAccess?.TotalAllowedDurationHours;
            // Example: "12:30:00" parses to 12.5 hours. Unparsable, zero or negative durations
            // keep the numeric hours from the record or cache.
            if (!string.IsNullOrWhiteSpace(dur) && TimeSpan.TryParse(dur, out var parsed) && parsed.TotalHours > 0)
                effAllowedHours = parsed.TotalHours;

            // Watched-time total for this course; seed it from the last-known access row.
            if (cachedAccess?.WatchTime is double cachedWt && cachedWt > 0)
                await CourseWatchedSecondsCache.SeedIfHigherAsync(_record.UserId, _record.CourseId, cachedWt * 60);
            // A course with no stored seconds counts as 0 hours.
            var coursePersistedHours = (await CourseWatchedSecondsCache.LoadForCourseAsync(_record.UserId, _record.CourseId)).GetValueOrDefault() / 3600.0;
            var cachedDtoHours = cachedAccess?.WatchTime is double wt ? wt / 60.0 : (double?)null;
            // Example: WatchTime 90 gives 1.5 h, stored 7200 s gives 2 h, so 2 h is used. With no
            // WatchTime and nothing stored the value is null, and the limit check below is
            // skipped.
            var effWatchedHours = cachedDtoHours.HasValue ? Math.Max(cachedDtoHours.Value, coursePersistedHours)
                                  : (coursePersistedHours > 0 ? coursePersistedHours : (double?)null);

            // Blocks only when the type is "Limited" (any case), the allowed hours are positive
            // and a watched total is known. Reaching the limit exactly counts as over.
            if (string.Equals(effWatchtimeType, "Limited", StringComparison.OrdinalIgnoreCase) && effAllowedHours is > 0 && effWatchedHours.HasValue &&
                effWatchedHours.Value >= effAllowedHours.Value)
            {
                await DisplayAlert("Watch time over", "You've reached the total allowed watch time for this course. You can no longer open or play content in this course.", "OK");
                await Navigation.PopAsync();
                return;
            }

            // Correct a stale/zero local cache from the server's per-content counters.
            if (Connectivity.Current.NetworkAccess != NetworkAccess.None && effAccessId.HasValue)
            {
                // Seeding uses any network access other than None, unlike the license
                // revalidation, which requires full Internet access.
                var seedAccessId = effAccessId.Value;
                if (string.Equals(effOpensType, "Limited", StringComparison.OrdinalIgnoreCase) && effOpens > 0)
                {
                    var (ocOk, _, ocCount) = await _analyticsApi.GetContentOpenCountAsync(seedAccessId, _record.CourseContentId);
                    // Only positive server counts are seeded, and only if higher than the local
                    // value, so the local count never decreases here.
                    if (ocOk && ocCount is int oc && oc > 0)
                        await ContentOpenCountCache.SeedIfHigherAsync(_record.UserId, _record.CourseContentId, oc);
                }
                if (string.Equals(effWatchtimeType, "Limited", StringComparison.OrdinalIgnoreCase) && effWatchTimeFactor > 0)
                {
                    var (wsOk, _, wsSec) = await _analyticsApi.GetContentWatchedSecondsAsync(seedAccessId, _record.CourseContentId);
                    if (wsOk && wsSec is double ws && ws > 0)
                        await ContentWatchedSecondsCache.SeedIfHigherAsync(_record.UserId, _record.CourseContentId, ws);
                }
            }

            // Check the local per-content open count.
            if (string.Equals(effOpensType, "Limited", StringComparison.OrdinalIgnoreCase) && effOpens is > 0)
            {
                // A content item with no recorded opens yields null and is never blocked by this
                // check.
                var openedLocal = await ContentOpenCountCache.LoadForContentAsync(_record.UserId, _record.CourseContentId);
                // The stored count is compared before this open is counted. Example: with Opens 3,
                // a stored count of 3 blocks.
                if (openedLocal.HasValue && openedLocal.Value >= effOpens.Value)
                {
                    await DisplayAlert("Views limit reached", "You've reached the allowed number of views for this content.", "OK");
                    await Navigation.PopAsync();
                    return;
                }
            }

            // Device limit — only enforced when connected; offline we attempt to play regardless.
            if (effAccessId.HasValue && Connectivity.Current.NetworkAccess != NetworkAccess.None)
            {
                // If the lease call fails or returns nothing, playback proceeds.
                var (leaseOk, _, lease) = await _leaseService.GetLeaseStatusAsync(effAccessId.Value);
                if (leaseOk && lease is not null)
                {
                    var limitReached = lease.MaxDevices > 0;
                    // && binds tighter than ||, so an unbound device is blocked either when the
                    // bound count has reached a positive MaxDevices or when any active lease
                    // exists. Example: MaxDevices 2, BoundDeviceCount 2, not bound: blocked. With
                    // MaxDevices 0, only an active lease blocks.
                    var blocked = !lease.IsCurrentDeviceBound &&
                                  (limitReached && lease.BoundDeviceCount >= lease.MaxDevices || lease.ActiveLease is not null);
                    if (blocked)
                    {
                        // Explain the standard multi-device limit; the single-device
                        // lock keeps its own explanation.
                        var msg = !string.Equals(cachedAccess?.DeviceLockingType, "Single", StringComparison.OrdinalIgnoreCase)
                            ? $"This course is linked to {(lease.MaxDevices > 0 ? lease.MaxDevices : lease.BoundDeviceCount)} device(s). Please contact your admin or faculty to remove a device to play it here."
                            : "This course can only be used on one device at a time and is already linked to another device. Please contact your admin or faculty to free a device.";
                        await DisplayAlert("Device limit reached", msg, "OK");
                        await Navigation.PopAsync();
                        return;
                    }
                }
            }

            if (type == "scorm")
            {
                if (!File.Exists(_record.LocalPath))
                {
                    await DisplayAlert("File Missing", "The SCORM package was not found. Please download it again.", "OK");
                    await Navigation.PopAsync();
                    return;
                }
                // Default version when QualitiesJson is null, lacks "scormVersion", is not valid
                // JSON or holds a non-string value; each such failure is swallowed by the empty
                // catch.
                var ver = "1.2";
                try
                {
                    if (JsonDocument.Parse(_record.QualitiesJson ?? "{}")
                        .RootElement.TryGetProperty("scormVersion", out var sv))
                        ver = sv.GetString() ?? "1.2";
                }
                catch { }

                var scormDto = new ScormPlaybackDto
                {
                    CourseContentId = _record.CourseContentId,
                    Title           = _record.Title,
                    KeyHex          = _record.WrappedKey,
                    EntryPoint      = _record.IvHex ?? "index.html",
                    ScormVersion    = ver,
                    WatermarkEnabled = _record.WatermarkEnabled,
                    WatermarkText    = _record.WatermarkText
                };

                byte[] riopackBytes;
                try
                {
                    // The whole package is read into memory and handed to the SCORM view together
                    // with its path.
                    riopackBytes = await File.ReadAllBytesAsync(_record.LocalPath);
                }
                catch
                {
                    await DisplayAlert("Error", "Could not read the SCORM package.", "OK");
                    await Navigation.PopAsync();
                    return;
                }

                // The last argument runs on exit from the SCORM player. It sends an "unlock"
                // download-lock request for the course and then pops the page, ignoring failures
                // of either step.
                MediaHost.Content = new ScormPlayerView(scormDto, riopackBytes, OnClose, false, null, _record.LocalPath,
                    async () =>
                    {
                        try { await _drmApi.SetDownloadLockAsync(_record.CourseId ?? "", "unlock"); }
                        catch { }
                        try { await Navigation.PopAsync(); }
                        catch { }
                    });
                // Fire-and-forget increment after the player is set up; this is the only branch
                // that counts an open.
                _ = ContentOpenCountCache.IncrementAndGetAsync(_record.UserId, _record.CourseContentId);
                return;
            }

            if (type == "pdf")
            {
                // The local path is converted to a file URI string for the viewer. Second-screen
                // output is disabled.
                MediaHost.Content = new PdfViewerView(new Uri(_record.LocalPath).AbsoluteUri, OnClose, allowSecondScreen: false, watermarkText: watermark);
                return;
            }

            if (type == "video" || type == "audio")
            {
                // The content's stored watched seconds go to the player as its starting total for
                // per-content watch time.
                var priorWatchedSecondsForContent = await ContentWatchedSecondsCache.LoadForContentAsync(_record.UserId, _record.CourseContentId);

                // Resume from where this download was last played (per content, per user).
                var offlineResumeSeconds = await OfflinePlaybackPositionCache.LoadForContentAsync(_record.UserId, _record.CourseContentId);

                // Build source URLs for the offline player.
                var (offlineUrl, offlineQualityUrls) = await OfflineDecryptServer.BuildPlaybackUrlsAsync(_record);

                var offlineDto = new ContentPlaybackDto
                {
                    CourseContentId  = _record.CourseContentId,
                    CourseId         = _record.CourseId,
                    StreamUrl        = offlineUrl,
                    QualityUrls      = offlineQualityUrls,
                    WatermarkEnabled = !string.IsNullOrWhiteSpace(watermark),
                    WatermarkText    = watermark,
                    StartPosition    = offlineResumeSeconds
                };
                // The computed effective limits are passed on so the player can keep enforcing
                // watch time during playback.
                MediaHost.Content = new VideoPlayerView(offlineDto, OnClose,
                    _record.CourseId, effAccessId,
                    effWatchtimeType, effWatchedHours, effAllowedHours,
                    effWatchTimeFactor, effAllowCasting,
                    null, priorWatchedSecondsForContent,
                    null, pos => OfflinePlaybackPositionCache.SaveAsync(_record.UserId, _record.CourseContentId, pos));
                return;
            }

            // Reached for any type other than scorm, pdf, video or audio.
            ShowError("This content type can't be played from Downloads.");
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "DownloadedContentPlayerPage.OpenContent");
            ShowError("Couldn't open this download. Please try again.");
        }
    }

    /// <summary>
    /// Hides the player area and shows the message but leaves the page open, so the user exits via
    /// the back control.
    /// </summary>
    private void ShowError(string message)
    {
        MediaHost.IsVisible = false;
        ErrorLabel.Text     = message;
        ErrorView.IsVisible = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Reset on every disappearance as well as on back tap, so protection does not linger after
        // leaving by other routes.
        ScreenCaptureProtection.ForceReset();
        // Only the video player gets a teardown flush; PDF and SCORM views get none here.
        if (MediaHost.Content is VideoPlayerView player)
            player.FlushAnalyticsOnTeardown();
    }

    /// <summary>
    /// Dispatched so the pop runs on the page's dispatcher whichever thread the player invokes the
    /// callback from.
    /// </summary>
    private void OnClose() => Dispatcher.Dispatch(async () => await Navigation.PopAsync());

    /// <summary>
    /// async void because it is a UI event handler; capture protection is reset before navigating
    /// away.
    /// </summary>
    private async void OnBackTapped(object sender, TappedEventArgs e)
    {
        ScreenCaptureProtection.ForceReset();
        await Navigation.PopAsync();
    }
}
