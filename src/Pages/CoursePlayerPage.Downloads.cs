/*
 * Handles a lesson row's download glyph and local playback in the course player page. A tap on the
 * glyph either removes the local copy (trash glyph) or runs a gated download: watch-time check,
 * device-block check, optional quality pick, then a server-side course lock, and only then the
 * download manager. The lock is handed back through ReleaseCourseLockIfNoDownloadsAsync after a
 * delete or a failed download. TryPlayFromOfflineDownloadAsync opens a downloaded PDF, video or
 * audio item after similar gates, and returns false to let the caller stream. SetSelectedRow keeps
 * the page's _selectedRow and _currentContent in step, and BuildContentTypeIcon draws each row's
 * small type glyph.
 */
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using Microsoft.Maui.Controls.Shapes;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage
{
    /// <summary>
    /// Swaps a row's download arrow to the trash glyph on a successful INLINE
    /// download.
    /// </summary>
    private void MarkRowDownloaded(int courseContentId)
    {
        // _downloadGlyphs is keyed by course content id; an id with no registered glyph is
        // ignored, so calling this for an unknown row does nothing.
        if (_downloadGlyphs.TryGetValue(courseContentId, out var glyph))
        {
            // This exact text is what OnDownloadTappedAsync compares against to choose delete over
            // download, so the two must stay identical.
            glyph.Text = "🗑";
            glyph.TextColor = (Color)Application.Current!.Resources["WelsatroRedText"];
            // Re-enabled because OnDownloadTappedAsync disables the label while a download is
            // running.
            glyph.IsEnabled = true;
        }
    }

    private async Task OnDownloadTappedAsync(StudentCourseContentDto content, Label downloadLabel)
    {
        // The type is trimmed and lowercased, so " SCORM " also takes the package path; a null
        // type becomes empty and falls through to the normal flow.
        if ((content.ContentType ?? string.Empty).Trim().ToLowerInvariant() == "scorm")
        {
            await OnScormDownloadTappedAsync(content, downloadLabel);
            return;
        }
        // Tapping the trash deletes the downloaded copy; the arrow downloads.
        if (downloadLabel.Text == "🗑")
        {
            // The confirmation is shown on the first window's page; with no page the removal is
            // skipped without any message.
            var confirmPage = Application.Current?.Windows[0].Page;
            if (confirmPage == null) return;
            var ok = await confirmPage.DisplayAlert(
                "Remove download?",
                $"Remove the downloaded copy of \"{content.Title}\"?",
                "Remove", "Cancel");
            if (!ok) return;

            // With no signed-in user, Guid.Empty is used as the owner id for the delete and the
            // lock check.
            var removeUserId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
            await _offlineManager.DeleteAsync(removeUserId, content.Id);
            // Back to the gray download arrow, so the next tap starts a download again.
            downloadLabel.Text = "↓";
            downloadLabel.TextColor = (Color)Application.Current!.Resources["WelsatroGray500"];
            // Called after DeleteAsync, so anything it inspects already sees this copy gone.
            await ReleaseCourseLockIfNoDownloadsAsync(removeUserId);
            return;
        }

        // Downloading content is a watching activity — refuse it once the
        // course's watch time is over.
        if (IsCourseWatchTimeOver())
        {
            // The glyph is left unchanged and no lock is requested.
            await ShowCourseWatchTimeOverPopupAsync();
            return;
        }

        // Offline access is device-bound; checked before the lock so nothing
        // is locked by a download we can't use.
        if (await IsDeviceBlockedForCourseAsync())
            return;

        // The alert only informs: the flow continues into DownloadAsync, which the message says
        // waits for the running download to finish.
        if (OfflineDownloadManager.IsDownloadRunning)
        {
            await DisplayAlert(
                "Download queued",
                $"A download is already in progress. “{content.Title}” will start automatically once it finishes.",
                "OK");
        }
        // Quality pick for video/audio when more than one quality is
        // available. Other content types skip the pick entirely.
        string? selectedQuality = null;
        // Same normalization as the SCORM check above, so casing and padding don't change which
        // types get a quality pick.
        var downloadContentType = (content.ContentType ?? string.Empty).Trim().ToLowerInvariant();
        if (downloadContentType is "video" or "audio")
        {
            var qualities = await _offlineManager.GetAvailableQualitiesAsync(content.Id);
            // With zero or one quality nothing is asked and selectedQuality stays null, so no
            // preference is passed to DownloadAsync.
            if (qualities.Count > 1)
            {
                var sheetPage = Application.Current?.Windows[0].Page;
                var picked = sheetPage == null
                    ? null
                    : await sheetPage.DisplayActionSheet("Download quality", "Cancel", null, qualities.ToArray());
                // A missing page gives a null pick, and a null, blank or "Cancel" pick all abort
                // here, before the lock request, so nothing is locked for a download that never
                // starts.
                if (string.IsNullOrWhiteSpace(picked) || picked == "Cancel")
                    return;
                selectedQuality = picked;
            }
        }

        // The first offline download locks the course to this device.
        var (lockOk, lockLocked, lockMessage) = await _drmApi.SetDownloadLockAsync(_courseId, "lock");
        // lockLocked means the server reports the course as held by another device; the download
        // is abandoned, showing the server's message or a default.
        if (lockLocked)
        {
            await DisplayAlert(
                "Course locked to another device",
                lockMessage ?? "This course is locked to another device. Delete the download there first.",
                "OK");
            return;
        }
        // Mirror the server's "Locked" state locally.
        if (lockOk)
            _downloadLockStatus = "Locked";

        // The ellipsis and the disabled label stop a second tap from starting a parallel download;
        // the finally block re-enables the label.
        downloadLabel.Text = "…";
        downloadLabel.IsEnabled = false;
        var downloadUserId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        try
        {
            // Progress callbacks are pushed through Dispatcher.Dispatch before they touch the
            // status area, so the status is updated on the UI thread.
            var (ok, message) = await _offlineManager.DownloadAsync(
            downloadUserId,
            content.Id,
            content.ContentType ?? string.Empty,
            _courseId,
            content.Title ?? "Untitled lesson",
            progressText => Dispatcher.Dispatch(() =>
            {
                // The "next download starts" notice is overridden by this
                // download's own progress toast unless we suppress it.
                if (!progressText.StartsWith("Waiting for the current download", StringComparison.OrdinalIgnoreCase))
                    ShowRightStatus(progressText);
            }),
            watermarkEnabled: _watermarkEnabled,
            watermarkText: _watermarkToken,
            preferredQuality: selectedQuality);
            // On success the glyph becomes the trash icon, so the next tap offers removal.
            if (ok)
            {
                downloadLabel.Text = "🗑";
                downloadLabel.TextColor = (Color)Application.Current!.Resources["WelsatroRedText"];
            }
            else
            {
                // A failed download goes through the same lock release as a delete, so a lock
                // taken above for a download that produced nothing can be handed back.
                await ReleaseCourseLockIfNoDownloadsAsync(downloadUserId);
                downloadLabel.Text = "↓";
                ShowRightError(message ?? "Download failed.");
            }
        }
        finally
        {
            // Runs on success, failure and exception alike, so the label is always enabled again.
            downloadLabel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Every icon is drawn in the same gray resource color; the type is trimmed and lowercased, and
    /// null or unrecognized types fall to the default document glyph.
    /// </summary>
    private static View BuildContentTypeIcon(string? contentType)
    {
        var color = (Color)Application.Current!.Resources["WelsatroGray500"];

        switch (contentType?.Trim().ToLowerInvariant())
        {
            case "video":
                // ▶ play triangle
                return new Label
                {
                    Text = "▶",
                    FontSize = 13,
                    TextColor = color,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(2, 0, 0, 0)
                };
            case "audio":
                // Four thin bars of different heights, bottom-aligned, form the audio glyph.
                return new HorizontalStackLayout
                {
                    Spacing = 2,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new BoxView { WidthRequest = 3, HeightRequest = 8,  Color = color, VerticalOptions = LayoutOptions.End },
                        new BoxView { WidthRequest = 3, HeightRequest = 14, Color = color, VerticalOptions = LayoutOptions.End },
                        new BoxView { WidthRequest = 3, HeightRequest = 6,  Color = color, VerticalOptions = LayoutOptions.End },
                        new BoxView { WidthRequest = 3, HeightRequest = 11, Color = color, VerticalOptions = LayoutOptions.End },
                    }
                };
            case "scorm":
                // Unlike the other types, the SCORM icon is a remote image loaded by URI rather
                // than drawn from shapes.
                return new Image
                {
                    Source = ImageSource.FromUri(new Uri("https://cdn-icons-png.flaticon.com/128/18890/18890515.png")),
                    WidthRequest = 20,
                    HeightRequest = 20,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Aspect = Aspect.AspectFit
                };
            case "exam":
                // An outlined rectangle split by a vertical line that fills its height.
                return new Grid
                {
                    WidthRequest = 16,
                    HeightRequest = 14,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Border { StrokeShape = new RoundRectangle { CornerRadius = 2 }, Stroke = color, StrokeThickness = 1.5, BackgroundColor = Colors.Transparent, Padding = 0 },
                        new BoxView { WidthRequest = 1.5, Color = color, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Fill },
                    }
                };
            default:
                // An outlined page with three horizontal lines, the last one shorter and
                // left-aligned.
                return new Grid
                {
                    WidthRequest = 14,
                    HeightRequest = 16,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Border
                        {
                            StrokeShape = new RoundRectangle { CornerRadius = 2 },
                            Stroke = color,
                            StrokeThickness = 1.5,
                            BackgroundColor = Colors.Transparent,
                            Padding = new Thickness(3, 4),
                            Content = new VerticalStackLayout
                            {
                                Spacing = 2.5,
                                VerticalOptions = LayoutOptions.Center,
                                Children =
                                {
                                    new BoxView { HeightRequest = 1.2, Color = color },
                                    new BoxView { HeightRequest = 1.2, Color = color },
                                    new BoxView { HeightRequest = 1.2, WidthRequest = 5, Color = color, HorizontalOptions = LayoutOptions.Start }
                                }
                            }
                        },
                    }
                };
        }
    }

    /// <summary>
    /// Keeps at most one row highlighted: the previous row gets its border, thickness and white
    /// background back before the new row takes the gold border and active background.
    /// _currentContent changes only if _rowContent knows the row; otherwise it keeps its earlier
    /// value.
    /// </summary>
    private void SetSelectedRow(Border row)
    {
        if (_selectedRow != null)
        {
            _selectedRow.Stroke = (Color)Application.Current!.Resources["WelsatroBorder"];
            _selectedRow.StrokeThickness = 1;
            _selectedRow.BackgroundColor = (Color)Application.Current!.Resources["WelsatroWhite"];
        }

        row.Stroke = (Color)Application.Current!.Resources["WelsatroGold"];
        row.StrokeThickness = 2;
        row.BackgroundColor = (Color)Application.Current!.Resources["WelsatroActiveBg"];
        _selectedRow = row;
        if (_rowContent.TryGetValue(row, out var selectedContent))
            _currentContent = selectedContent;
        RevealDiscussionButtonIfPlayed();
    }

    private void RevealDiscussionButtonIfPlayed()
    {
        // Only shows the button, and only for a non-null, non-empty product id; nothing in this
        // method hides it.
        if (DiscussionButton == null)
            return;

        if (_productId != null && _productId != Guid.Empty)
            DiscussionButton.IsVisible = true;
    }

    /// <summary>Plays an item from its local copy. Returns true if handled;
    /// false to fall back to streaming.</summary>
    private async Task<bool> TryPlayFromOfflineDownloadAsync(StudentCourseContentDto content, Border row)
    {
        // SCORM opens its whole unzipped package (index.html), not one file.
        var type = (content.ContentType ?? string.Empty).Trim().ToLowerInvariant();
        // The SCORM method's result is returned unchanged, so it decides on its own whether
        // streaming is the fallback.
        if (type == "scorm")
            return await TryPlayScormOfflineAsync(content, row);
        // Any other type returns false, which sends the caller to streaming.
        if (type is not ("pdf" or "video" or "audio"))
            return false;

        var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        var record = await _offlineManager.GetRecordAsync(userId, content.Id);
        // No record, or a record whose local file is missing, also falls back to streaming.
        if (record == null || !OfflineDownloadManager.LocalContentExists(record))
            return false;

        // Device lock: a local copy that cannot play on this device falls
        // back to streaming.
        if (!await OfflineDownloadManager.CanPlayOnThisDeviceAsync(record))
            return false;

        // Opening local content is a watching activity (opens/watch-time) —
        // refuse it once the course's allowance is exhausted.
        if (IsCourseWatchTimeOver())
        {
            // From here on, a blocked item returns true: the row is still selected, a popup
            // explains why, and the caller does not try to stream instead.
            SetSelectedRow(row);
            await ShowCourseWatchTimeOverPopupAsync();
            return true;
        }

        // Content open count reached: same popup as the player UI.
        if (await IsContentOpensOverAsync(content.Id))
        {
            SetSelectedRow(row);
            await ShowContentOpensOverPopupAsync();
            return true;
        }

        // A course locked to another device must not run here.
        var (locked, lockMessage) = await IsCourseLockedByOtherDeviceAsync();
        // lockMessage from the check is passed to the popup so it can show the server's wording.
        if (locked)
        {
            SetSelectedRow(row);
            await ShowCourseDownloadLockedPopupAsync(lockMessage);
            return true;
        }

        // Offline access is device-bound: a blocked device stops here.
        if (await IsDeviceBlockedForCourseAsync())
        {
            // Here the row is selected and true is returned without showing a popup.
            SetSelectedRow(row);
            return true;
        }

        // Resolve the watermark from the download's and the course's settings.
        var offlineWatermark = await WatermarkResolver.ResolveAsync(
            record.WatermarkEnabled || _watermarkEnabled,
            string.IsNullOrWhiteSpace(record.WatermarkText) ? _watermarkToken : record.WatermarkText);

        // The watermark used here is on when either the download or the course enables it, and its
        // text comes from the download unless that is blank, in which case the course token is
        // used.
        if (type == "pdf")
        {
            SetSelectedRow(row);
            ShowMediaHost(PdfViewerHost);
            // The stored local path is turned into a file URI string for the viewer.
            PdfViewerHost.Content = new WelriNix.Maui.Student.Pages.Sections.PdfViewerView(
                new Uri(record.LocalPath!).AbsoluteUri,
                ShowThumbnail,
                _allowCasting,
                offlineWatermark);
            // Not awaited: the open is recorded in the background while the viewer is already
            // shown.
            RecordPdfOpenAsync(content.Id); // a PDF opened from the local copy still counts
            return true;
        }

        // Local files are decrypted through the loopback server, and the
        // playback position is saved locally so a restart offline resumes there.
        int? offlineResumeSeconds = await OfflinePlaybackPositionCache.LoadForContentAsync(record.UserId, content.Id);
        // Yields loopback URLs for the main stream and for each quality, so the player reads
        // decrypted data from local files.
        var (offlineStreamUrl, offlineQualityUrls) = await OfflineDecryptServer.BuildPlaybackUrlsAsync(record);
        var offlinePlayback = new ContentPlaybackDto
        {
            CourseContentId = content.Id,
            CourseId = _courseId,
            StreamUrl = offlineStreamUrl,
            QualityUrls = offlineQualityUrls,
            WatermarkEnabled = !string.IsNullOrWhiteSpace(offlineWatermark),
            WatermarkText = offlineWatermark,
            StartPosition = offlineResumeSeconds
        };

        // With a network available, seed the local watched-seconds cache from
        // the server's value when that is higher.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.None &&
            string.Equals(_watchtimeType, "Limited", StringComparison.OrdinalIgnoreCase) &&
            _watchTimeFactor is > 0)
        {
            // Only tried when online, in Limited mode and with a positive factor; a failed call or
            // a zero or missing value leaves the local cache as it was.
            var (freshOk, _, freshWatchedSeconds) = await _analyticsApi.GetContentWatchedSecondsAsync(_accessId, content.Id);
            if (freshOk && freshWatchedSeconds is > 0)
                await ContentWatchedSecondsCache.SeedIfHigherAsync(record.UserId, content.Id, freshWatchedSeconds.Value);
        }

        // May be null when nothing has been cached for this user and item.
        var consumed = await ContentWatchedSecondsCache.LoadForContentAsync(record.UserId, content.Id);
        // Watched so far: the larger of the prior value and the local cache.
        var priorWatched = GetPriorWatchedSecondsForContent(content.Id);
        // Example: prior value 120 and cache 300 give 300; if both are null the result is 0.
        var effectiveWatchedSeconds = Math.Max(priorWatched ?? 0, consumed ?? 0);

        // Watch-time limit reached → no player, error instead.
        if (string.Equals(_watchtimeType, "Limited", StringComparison.OrdinalIgnoreCase) &&
            _watchTimeFactor is > 0 &&
            TimeSpan.TryParse(content.Duration, out var limitDur) &&
            limitDur.TotalSeconds > 0)
        {
            // Example: Duration "00:10:00" is 600 s; with factor 1.5 the allowance is 900 s, so
            // 900 or more watched seconds stops playback here. A Duration that fails to parse, or
            // parses to zero, skips the limit.
            var allowedW = limitDur.TotalSeconds * _watchTimeFactor.Value;
            if (effectiveWatchedSeconds >= allowedW)
            {
                ShowRightError(
                    "You've reached the allowed watch time for this content.");
                // Returns true without selecting the row or opening a player, so the caller does
                // not stream either.
                return true;
            }
        }

        SetSelectedRow(row);
        ShowMediaHost(PlayerHost);
        // Stops any earlier player before the new view is attached to PlayerHost.
        StopAndClearActivePlayer();

        var playbackForPlayer = offlinePlayback;
        Action onCompleteOffline = ShowThumbnail;

        // Offline playback counts toward the same watch-time limit as
        // streaming — accumulated locally.
        var courseIdOffline = _courseId;
        // Page state is read into locals here and passed to the player's constructor below.
        long? localAccessIdOffline = _accessId;
        var localWatchtimeType = _watchtimeType;
        double? localAllowedHours = WatchedHours();
        double? localAllowedDuration = AllowedDurationHours();
        var localFactor = _watchTimeFactor;
        var localAllowCasting = _allowCasting;

        double? priorWatchTimeSeconds = effectiveWatchedSeconds;

        // The player starts from the effective watched seconds, gets a callback that refreshes the
        // page's watch-time limits, and gets one that stores each reported position so a later
        // offline open resumes there.
        var offlinePlayerView = new WelriNix.Maui.Student.Pages.Sections.VideoPlayerView(
            playbackForPlayer,
            onCompleteOffline,
            courseIdOffline,
            localAccessIdOffline,
            localWatchtimeType,
            localAllowedHours,
            localAllowedDuration,
            localFactor,
            localAllowCasting,
            null,
            priorWatchTimeSeconds,
            () => _ = RefreshWatchTimeLimitsAsync(),
            position => _ = OfflinePlaybackPositionCache.SaveAsync(record.UserId, content.Id, position));
        // The offline player uses the same fullscreen toggle as the streaming one.
        offlinePlayerView.OnToggleFullscreen = SetVideoFullscreen;

        PlayerHost.Content = offlinePlayerView;
        return true;
    }

}
