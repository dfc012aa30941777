/*
 * Runs the SCORM, media-host, fullscreen and failure-handling side of the course player's
 * right-hand pane. Offline SCORM copies are kept in two places: a per-content folder under the app
 * data directory that holds the package and a record.json, and an entry in OfflineDownloadIndex.
 * Playback reads the index entry first and falls back to record.json. Downloads take a
 * course-level lock from the DRM API before fetching anything and ask to unlock on removal or
 * failure. The status and host methods each switch the same set of right-pane views, and the
 * fullscreen fields are shared by SetVideoFullscreen, ApplyFullscreenLayout and
 * SetFullscreenDrawer.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
    /// <summary>
    /// For course content id, content id and title, the VOD value wins and the playlist item fills
    /// in only when it is null. The watermark and completion flags default to false. Every other
    /// field is copied from vod as is, so nulls stay null, and MediaType is fixed to "Video".
    /// </summary>
    private static ContentPlaybackDto MapVodToContentPlayback(VodUrlsDto vod, PlaylistContentDto playlistItem)
    {
        return new ContentPlaybackDto
        {
            MediaType = "Video",
            CourseContentId = vod.CourseContentId ?? playlistItem.CourseContentId,
            ContentId = vod.ContentId ?? playlistItem.ContentId,
            Title = vod.Title ?? playlistItem.Title,
            PreviewImageUrl = vod.PreviewImageUrl,
            CourseId = vod.CourseId,
            CourseTitle = vod.CourseTitle,
            WatermarkEnabled = vod.WatermarkEnabled ?? false,
            WatermarkText = vod.WatermarkText,
            StreamUrl = vod.StreamingUrl,
            MimeType = vod.ContentType,
            DurationSeconds = vod.DurationSeconds,
            StartPosition = vod.StartPosition,
            WatchPercentage = vod.WatchPercentage,
            IsCompleted = vod.IsCompleted ?? false,
            Format = vod.Format,
            Resolutions = vod.Resolutions,
            PlaybackSpeedLimit = vod.PlaybackSpeedLimit,
            QualityLimit = vod.QualityLimit,
            LeaseId = vod.LeaseId,
            QualityUrls = vod.QualityUrls,
            AllowScreenRecord = vod.AllowScreenRecord
        };
    }

    /// <summary>
    /// For id 42 this gives AppDataDirectory/scorm_offline/42/package.riopack. The remove branch
    /// deletes this file's directory, so the package and its record.json go together.
    /// </summary>
    private static string GetScormLocalPath(int courseContentId)
    {
        var dir = Path.Combine(FileSystem.AppDataDirectory, "scorm_offline", courseContentId.ToString());
        return Path.Combine(dir, "package.riopack");
    }

    /// <summary>
    /// Shares the package's directory, which must exist before writing; the download path creates
    /// it before either write.
    /// </summary>
    private static string GetScormRecordPath(int courseContentId)
    {
        var dir = Path.Combine(FileSystem.AppDataDirectory, "scorm_offline", courseContentId.ToString());
        return Path.Combine(dir, "record.json");
    }

    /// <summary>
    /// Null key, title and watermark text are stored as empty strings, while entry point and
    /// version are written as they are. savedAt is a UTC round-trip timestamp, and any earlier
    /// record is overwritten.
    /// </summary>
    private static async Task SaveScormOfflineRecordAsync(int courseContentId, ScormPlaybackDto dto, string localPath)
    {
        var json = new System.Text.Json.Nodes.JsonObject
        {
            ["courseContentId"] = courseContentId,
            ["localPath"] = localPath,
            ["keyHex"] = dto.KeyHex ?? "",
            ["entryPoint"] = dto.EntryPoint,
            ["scormVersion"] = dto.ScormVersion,
            ["title"] = dto.Title ?? "",
            ["fileSizeBytes"] = dto.FileSizeBytes,
            ["watermarkEnabled"] = dto.WatermarkEnabled,
            ["watermarkText"] = dto.WatermarkText ?? "",
            ["savedAt"] = DateTimeOffset.UtcNow.ToString("o")
        };
        await File.WriteAllTextAsync(GetScormRecordPath(courseContentId), json.ToJsonString());
    }

    /// <summary>
    /// Returns null when the file is missing, when the JSON is the literal null, or when reading,
    /// parsing or any value conversion throws. A missing entry point falls back to "index.html" and
    /// a missing version to "1.2". Fields not in the record, such as the download URL, stay at
    /// their defaults.
    /// </summary>
    private static async Task<ScormPlaybackDto?> LoadScormOfflineRecordAsync(int courseContentId)
    {
        var path = GetScormRecordPath(courseContentId);
        if (!File.Exists(path)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(path);
            var node = System.Text.Json.Nodes.JsonNode.Parse(json);
            if (node is null) return null;
            return new ScormPlaybackDto
            {
                CourseContentId = courseContentId,
                KeyHex = node["keyHex"]?.GetValue<string>(),
                EntryPoint = node["entryPoint"]?.GetValue<string>() ?? "index.html",
                ScormVersion = node["scormVersion"]?.GetValue<string>() ?? "1.2",
                Title = node["title"]?.GetValue<string>(),
                FileSizeBytes = node["fileSizeBytes"]?.GetValue<long>() ?? 0,
                WatermarkEnabled = node["watermarkEnabled"]?.GetValue<bool>() ?? false,
                WatermarkText = node["watermarkText"]?.GetValue<string>()
            };
        }
        catch { return null; }
    }

    private async Task OnScormDownloadTappedAsync(StudentCourseContentDto content, Label downloadLabel)
    {
        // With no tracked user, the empty Guid is used as the key for index lookups and writes.
        var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;

        // The label's glyph doubles as state: the trash glyph means a copy is on disk, so a tap
        // offers removal instead of a download.
        if (downloadLabel.Text == "🗑")
        {
            var confirm = await DisplayAlert("Remove download?", "Remove the offline copy of this SCORM package?", "Remove", "Cancel");
            if (!confirm) return;
            try
            {
                // Deletes the whole per-content folder, then the index entry, then requests an
                // unlock without awaiting it. Any exception is swallowed, and the label resets to
                // the download glyph either way.
                var dir = Path.GetDirectoryName(GetScormLocalPath(content.Id));
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
                await OfflineDownloadIndex.RemoveAsync(userId, content.Id);
                _ = _drmApi.SetDownloadLockAsync(_courseId, "unlock");
            }
            catch (Exception) { }
            downloadLabel.Text = "↓";
            downloadLabel.TextColor = (Color)Application.Current!.Resources["WelsatroGray500"];
            return;
        }

        // Disabling the label blocks a second tap while the work runs, and the finally block
        // re-enables it on every path.
        downloadLabel.Text = "…";
        downloadLabel.IsEnabled = false;
        try
        {
            ShowRightStatus("Checking download permission…");
            // An error result means the lock could not be had, and nothing is fetched. When
            // lockAcquired is false but there is no error, the download still continues and the
            // status field is left unchanged.
            var (lockAcquired, isErr, lockMsg) = await _drmApi.SetDownloadLockAsync(_courseId, "lock");
            if (isErr)
            {
                ShowRightError(lockMsg ?? "This course is downloaded on another device.");
                downloadLabel.Text = "↓";
                return;
            }
            if (lockAcquired) _downloadLockStatus = "Locked";

            ShowRightStatus("Loading SCORM content info…");
            var (ok, err, dto) = await _api.GetScormPlaybackAsync(content.Id);
            if (!ok || dto is null)
            {
                ShowRightError(err ?? "Could not get SCORM download info.");
                downloadLabel.Text = "↓";
                // Calls ReleaseCourseLockIfNoDownloadsAsync only when this call took the lock.
                if (lockAcquired) await ReleaseCourseLockIfNoDownloadsAsync(userId);
                return;
            }

            ShowRightStatus("Downloading SCORM package…");
            byte[] packageBytes;
            // The whole package is buffered in memory. HttpClient's default timeout is 100
            // seconds; this client allows 15 minutes.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            {
                var downloadTask = http.GetByteArrayAsync(dto.DownloadUrl);
                var dots = 0;
                // Polls every 700 ms to animate the status text. The dots cycle through one to
                // four, padded to at least three characters: dots=0 gives ".  " and dots=3 gives
                // "....".
                while (!downloadTask.IsCompleted)
                {
                    var dotStr = new string('.', dots % 4 + 1).PadRight(3);
                    Dispatcher.Dispatch(() => ShowRightStatus($"Downloading SCORM package{dotStr}"));
                    await Task.Delay(700);
                    dots++;
                }
                // Awaiting the finished task rethrows any download failure into the catch below.
                packageBytes = await downloadTask;
            }

            var localPath = GetScormLocalPath(content.Id);
            // Both the package and record.json live in this folder, so it must exist before either
            // write.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            await File.WriteAllBytesAsync(localPath, packageBytes);

            await SaveScormOfflineRecordAsync(content.Id, dto, localPath);

            // Offline playback reads scormVersion back from this JSON, with "1.2" as the default.
            var qualsJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                scormVersion = dto.ScormVersion ?? "1.2",
                watermarkText = dto.WatermarkText ?? "",
                watermarkEnabled = dto.WatermarkEnabled
            });
            // The index entry reuses fields named for video. WrappedKey holds the key hex and
            // IvHex holds the SCORM entry point, and TryPlayScormOfflineAsync maps both back the
            // same way. The entry expires in one year and must be revalidated within seven days.
            await OfflineDownloadIndex.SaveOrUpdateAsync(new OfflineDownloadRecord
            {
                UserId = userId,
                CourseContentId = content.Id,
                ContentType = "scorm",
                CourseId = _courseId ?? "",
                Title = content.Title ?? "",
                LicenseId = "",
                LocalPath = localPath,
                WrappedKey = dto.KeyHex,
                IvHex = dto.EntryPoint,
                QualitiesJson = qualsJson,
                WatermarkEnabled = dto.WatermarkEnabled,
                WatermarkText = dto.WatermarkText,
                DownloadedAt = DateTimeOffset.UtcNow,
                ExpiresAt = DateTimeOffset.UtcNow.AddYears(1),
                RevalidateBy = DateTimeOffset.UtcNow.AddDays(7)
            });

            downloadLabel.Text = "🗑";
            downloadLabel.TextColor = (Color)Application.Current!.Resources["WelsatroRedText"];
            ShowRightStatus("SCORM package saved for offline use.");
        }
        catch (Exception)
        {
            // Any exception from the lock call through the index write ends here. The label resets
            // and an unlock is requested without awaiting it.
            ShowRightError("Download failed. Please check your connection.");
            downloadLabel.Text = "↓";
            _ = _drmApi.SetDownloadLockAsync(_courseId, "unlock");
        }
        finally
        {
            downloadLabel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns false only when no playable offline copy is found, meaning no package file or no
    /// key. Once a copy is found it returns true, whether it opened the player, showed the
    /// opens-over popup or showed an error.
    /// </summary>
    private async Task<bool> TryPlayScormOfflineAsync(StudentCourseContentDto content, Border row)
    {
        var contentId = content.Id;
        var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        var local = await OfflineDownloadIndex.FindAsync(userId, contentId);

        string localPath;
        ScormPlaybackDto? dto;

        // Uses the index entry only when it is a "scorm" entry whose file still exists. The
        // version comes from QualitiesJson and stays "1.2" if that JSON is missing, malformed or
        // lacks the property.
        if (local is not null && local.ContentType == "scorm" && File.Exists(local.LocalPath))
        {
            localPath = local.LocalPath;
            var version = "1.2";
            try
            {
                using var qdoc = System.Text.Json.JsonDocument.Parse(local.QualitiesJson ?? "{}");
                if (qdoc.RootElement.TryGetProperty("scormVersion", out var sv))
                    version = sv.GetString() ?? "1.2";
            }
            catch { }
            dto = new ScormPlaybackDto
            {
                CourseContentId = contentId,
                Title = local.Title,
                KeyHex = local.WrappedKey,
                EntryPoint = local.IvHex ?? "index.html",
                ScormVersion = version,
                WatermarkEnabled = local.WatermarkEnabled,
                WatermarkText = local.WatermarkText
            };
        }
        else
        {
            // Falls back to the fixed per-content path and its record.json.
            localPath = GetScormLocalPath(contentId);
            if (!File.Exists(localPath))
                return false;

            dto = await LoadScormOfflineRecordAsync(contentId);
        }

        // A key is required, so a record without one counts as no offline copy.
        if (dto is null || string.IsNullOrWhiteSpace(dto.KeyHex))
            return false;

        // When IsContentOpensOverAsync returns true, the row is still selected but the popup
        // replaces the content, and the tap counts as handled.
        if (await IsContentOpensOverAsync(content.Id))
        {
            SetSelectedRow(row);
            await ShowContentOpensOverPopupAsync();
            return true;
        }

        SetSelectedRow(row);
        ShowRightStatus("Opening SCORM content…");

        byte[] packageBytes;
        try
        {
            // A read failure is reported in the pane but still returns true, so the tap counts as
            // handled.
            packageBytes = await File.ReadAllBytesAsync(localPath);
        }
        catch
        {
            ShowRightError("Could not read the downloaded SCORM package.");
            return true;
        }

        try
        {
            ShowMediaHost(ScormHost);
            // The previous SCORM view is disposed without awaiting before it is replaced.
            if (ScormHost.Content is ScormPlayerView oldScorm)
                _ = oldScorm.DisposeAsync();
            // The last callback requests an unlock and marks the lock status "Unlocked". It
            // swallows synchronous exceptions and always returns a completed task.
            ScormHost.Content = new ScormPlayerView(dto, packageBytes, ShowThumbnail, _allowCasting, ToggleScormFullscreen, localPath, () =>
            {
                try { _ = _drmApi.SetDownloadLockAsync(_courseId ?? "", "unlock"); _downloadLockStatus = "Unlocked"; } catch { }
                return Task.CompletedTask;
            });
            // Records the open for this content id without awaiting it.
            _ = RecordPdfOpenAsync(contentId);
            // Toggles only when fullscreen is off, so the package always opens in fullscreen.
            if (!_scormFullscreen)
                ToggleScormFullscreen();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "CoursePlayerPage.TryPlayScormOfflineAsync");
            ShowRightError("Couldn't open the downloaded SCORM content. Please try again.");
        }
        return true;
    }

    /// <summary>
    /// Flips the flag at once but applies the layout on the dispatcher. Column 1 becomes 0 or 740
    /// wide, and only when the grid has more than one column.
    /// </summary>
    private void ToggleScormFullscreen()
    {
        _scormFullscreen = !_scormFullscreen;
        Dispatcher.Dispatch(() =>
        {
            SidebarPane.IsVisible = !_scormFullscreen;
            if (BodyGrid.ColumnDefinitions.Count > 1)
                BodyGrid.ColumnDefinitions[1].Width = _scormFullscreen ? new GridLength(0) : new GridLength(740);
        });
    }

    /// <summary>
    /// Hides the thumbnail, loading, error and device-blocked views, then shows only the host that
    /// matches by reference.
    /// </summary>
    private void ShowMediaHost(ContentView host)
    {
        ThumbnailView.IsVisible = false;
        RightLoadingView.IsVisible = false;
        RightErrorView.IsVisible = false;
        DeviceBlockedScrollView.IsVisible = false;
        PlayerHost.IsVisible = host == PlayerHost;
        PdfViewerHost.IsVisible = host == PdfViewerHost;
        ExamHost.IsVisible = host == ExamHost;
        ScormHost.IsVisible = host == ScormHost;
    }

    /// <summary>
    /// Stops playback and flushes analytics before detaching, and only when the host holds a
    /// VideoPlayerView.
    /// </summary>
    private void StopAndClearActivePlayer()
    {
        if (PlayerHost.Content is VideoPlayerView player)
        {
            player.StopPlayback();
            player.FlushAnalyticsOnTeardown();
            PlayerHost.Content = null;
        }
    }

    /// <summary>
    /// Hides every host and the error view, then shows the loading view with the message.
    /// </summary>
    private void ShowRightStatus(string message)
    {
        ThumbnailView.IsVisible = false;
        RightErrorView.IsVisible = false;
        DeviceBlockedScrollView.IsVisible = false;
        PlayerHost.IsVisible = false;
        PdfViewerHost.IsVisible = false;
        ExamHost.IsVisible = false;
        ScormHost.IsVisible = false;
        RightStatusLabel.Text = message;
        RightLoadingView.IsVisible = true;
    }

    private async Task HandleContentLoadFailureAsync(string? message)
    {
        // Because && binds tighter than ||, this is true when the message has "device" together
        // with "linked" or "limit", or contains either error code. For example, "Device limit
        // reached" and "parallel_play_not_allowed" both match.
        var isLimit = !string.IsNullOrWhiteSpace(message)
                      && (message.Contains("device", StringComparison.OrdinalIgnoreCase)
                          && (message.Contains("linked", StringComparison.OrdinalIgnoreCase)
                              || message.Contains("limit", StringComparison.OrdinalIgnoreCase))
                          || message.Contains("parallel_play_not_allowed", StringComparison.OrdinalIgnoreCase)
                          || message.Contains("device_limit_reached", StringComparison.OrdinalIgnoreCase));
        if (isLimit)
        {
            // If the lease status call fails or returns null, this falls through to the plain
            // error.
            var (ok, _, status) = await _leaseService.GetLeaseStatusAsync(_accessId);
            if (ok && status is not null)
            {
                ShowDeviceBlockedError(status);
                return;
            }
        }

        ShowRightError(message ?? "Couldn't load this content.");
    }

    private static string? ConvertToGoogleDrivePreviewUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;
        if (!uri.Host.EndsWith("drive.google.com", StringComparison.OrdinalIgnoreCase))
            return url;

        var path = uri.AbsolutePath;
        if (path.EndsWith("/view", StringComparison.OrdinalIgnoreCase))
            return url[..url.LastIndexOf("/view", StringComparison.OrdinalIgnoreCase)] + "/preview";
        if (path.EndsWith("/edit", StringComparison.OrdinalIgnoreCase))
            return url[..url.LastIndexOf("/edit", StringComparison.OrdinalIgnoreCase)] + "/preview";

        return url;
    }

    /// <summary>
    /// Entering fullscreen always starts with the drawer closed. Leaving resets the drawer offset
    /// and reapplies the responsive layout at the last width.
    /// </summary>
    private void SetVideoFullscreen(bool on)
    {
        _isVideoFullscreen = on;
        TopBar.IsVisible = !on;
        TopBarSeparator.IsVisible = !on;
        _fullscreenDrawerOpen = false;

        if (on) ApplyFullscreenLayout();
        else
        {
            SidebarPane.TranslationX = 0;
            ApplyResponsiveLayout(_lastWidth);
        }
    }

    private void ApplyFullscreenLayout()
    {
        // Uses 1000 until a width is known. The drawer is 30% of the width, clamped to 280–420:
        // 1000 gives 300, 800 gives 280 and 2000 gives 420.
        var width = _lastWidth > 0 ? _lastWidth : 1000;
        _fullscreenDrawerWidth = Math.Clamp(width * 0.30, 280, 420);

        // Collapses the grid to one cell so the main pane, the right-aligned sidebar, the scrim
        // and the button all overlap.
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        Grid.SetRow(MainPane, 0);
        Grid.SetColumn(MainPane, 0);
        MainPane.HeightRequest = -1;

        Grid.SetRow(SidebarPane, 0);
        Grid.SetColumn(SidebarPane, 0);
        SidebarPane.HorizontalOptions = LayoutOptions.End;
        SidebarPane.WidthRequest = _fullscreenDrawerWidth;
        SidebarPane.IsVisible = _fullscreenDrawerOpen;
        SidebarDivider.IsVisible = _fullscreenDrawerOpen;

        Grid.SetRow(FullscreenDrawerScrim, 0);
        Grid.SetColumn(FullscreenDrawerScrim, 0);
        FullscreenDrawerScrim.IsVisible = _fullscreenDrawerOpen;

        Grid.SetRow(FullscreenContentsButton, 0);
        Grid.SetColumn(FullscreenContentsButton, 0);
        FullscreenContentsButton.IsVisible = true;
        // When the drawer is open, the button shifts left by the drawer's width so it sits beside
        // the drawer.
        FullscreenContentsButton.Margin = new Thickness(0, 16, _fullscreenDrawerOpen ? _fullscreenDrawerWidth + 16 : 16, 0);
        FullscreenContentsOpenGlyph.IsVisible = !_fullscreenDrawerOpen;
        FullscreenContentsCloseGlyph.IsVisible = _fullscreenDrawerOpen;
        SemanticProperties.SetDescription(FullscreenContentsButton, _fullscreenDrawerOpen ? "Close course content" : "Show course content");
    }

    private void OnFullscreenContentsTapped(object? sender, TappedEventArgs e) => SetFullscreenDrawer(!_fullscreenDrawerOpen);

    private void OnFullscreenDrawerScrimTapped(object? sender, TappedEventArgs e) => SetFullscreenDrawer(false);

    /// <summary>
    /// Does nothing outside video fullscreen. Opening starts the drawer off-screen at its own width
    /// and slides it in over 180 ms. Closing only resets the offset, because ApplyFullscreenLayout
    /// has already hidden it. If the animation throws, the offset is reset to 0.
    /// </summary>
    private async void SetFullscreenDrawer(bool open)
    {
        if (!_isVideoFullscreen) return;
        _fullscreenDrawerOpen = open;
        ApplyFullscreenLayout();
        try
        {
            if (open)
            {
                SidebarPane.TranslationX = _fullscreenDrawerWidth;
                await SidebarPane.TranslateToAsync(0, 0, 180, Easing.CubicOut);
            }
            else
            {
                SidebarPane.TranslationX = 0;
            }
        }
        catch { SidebarPane.TranslationX = 0; }
    }

    private async Task HandleLiveSessionFullAsync(ZoomJoinResult join)
    {
        var linked = join.LinkedSession;
		// With no linked session, the error shows current/max counts when a maximum is known, for
		// example "(50/50)".
		if (linked is null)
		{
			var msg = join.MaxAttendees is { } max
				? $"This session is full ({join.CurrentAttendees}/{join.MaxAttendees}). Please try again shortly."
				: "This session is full. Please try again shortly.";
			ShowRightError(msg);
			return;
		}
		// If the linked session is not joinable, the outcome depends on its status: a start time
		// for a scheduled session, the recording for an ended one, otherwise an error.
		if (linked.IsJoinable != true)
		{
			if (linked.Status == "Scheduled" && linked.MinutesUntilStart is { } mins)
			{
				ShowRightError($"This session is full and the alternative session starts in {mins} min. Please try again then.");
			}
			else if (linked.Status == "Ended" && !string.IsNullOrWhiteSpace(linked.RecordingUrl))
			{
				ShowRightStatus("This session is full. Opening the alternative session's recording…");
				try { await Launcher.OpenAsync(linked.RecordingUrl!); } catch { }
			}
			else
			{
				ShowRightError("This session and its alternative session are both full right now. Please contact the admin.");
			}
			return;
		}
		// The platform is matched by a case-insensitive substring, and Zoom is checked before
		// YouTube.
		var isZoom = !string.IsNullOrWhiteSpace(linked.Platform) && linked.Platform!.Contains("zoom", StringComparison.OrdinalIgnoreCase);
		var isYouTube = !string.IsNullOrWhiteSpace(linked.Platform) && linked.Platform!.Contains("youtube", StringComparison.OrdinalIgnoreCase);
		if (isZoom)
		{
			ShowRightStatus("This session is full — opening the alternative Zoom session…");
			await JoinLinkedZoomFromCourseAsync(linked);
		}
		else if (isYouTube)
		{
			ShowRightStatus("This session is full — opening the alternative YouTube session…");
			await OpenLinkedYouTubeFromCourseAsync(linked);
		}
		else
		{
			// Takes the first non-null of the HLS URL, join URL and embed code.
			var url = linked.PlaybackHlsUrl ?? linked.JoinUrl ?? linked.EmbedCode;
			if (!string.IsNullOrWhiteSpace(url))
			{
				ShowRightStatus("This session is full — opening the alternative session…");
				try
				{
					await Launcher.OpenAsync(url);
					// After launching, a join call for the linked session is fired without
					// awaiting it.
					_ = new LiveSessionApiService().ZoomJoinAsync(linked.LiveSessionId);
				}
				catch (Exception ex) { CrashLogger.Log(ex, "CoursePlayerPage.OpenLinkedGeneric"); }
			}
			else
			{
				ShowRightError("This session is full and the alternative session has no join link. Please contact the admin.");
			}
		}
    }
}
